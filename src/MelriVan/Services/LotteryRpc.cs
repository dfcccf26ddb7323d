/*
 * Decides whether the wheel can be drawn by checking, in order, login, the gateway data, the
 * account lock, the daily count and the balance; it returns the first blocking message.
 */
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace Plugins.SharedServices;

/// <summary>转盘可抽判定(向网关取转盘信息):返回不可抽的原因,可抽时返回 null。</summary>
public static class LotteryRpc
{
    public static async Task<string?> PushBlockReasonAsync()
    {
        var auth = MelriVan.App.Auth;
        if (auth == null || !auth.IsLoggedIn) return "请先登录";
        try
        {
            var gw = await auth.EnsureGatewayAsync();
            var info = await gw.GetLotteryAsync();
            if (!info.Enabled || info.Sectors.Count == 0) return "转盘暂未开放";
            if (auth.UserInfo is { ExchangeLocked: true } u) return u.ExchangeLockedText("用户账户校验异常");
            // A DailyLimit of zero or less means there is no daily cap.
            if (info.DailyLimit > 0 && info.TodayCount >= info.DailyLimit) return "今日抽奖次数已用完";
            if (info.Balance < info.CostPoints) return "点数不足";
            return null;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[lottery] 取转盘信息失败: " + ex.Message);
            // Any gateway failure is logged and returned as a blocking reason instead of being
            // thrown.
            return MelriVan.Backend.ErrorMessages.ReadableError(ex);
        }
    }
}

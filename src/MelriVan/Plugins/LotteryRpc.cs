using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan.Plugins.SharedServices;

/// <summary>抽奖信息缓存：主窗口卡片、抽奖提醒共用一次网关查询（30 秒内复用）。</summary>
public sealed class LotteryInfoStore
{
    private CastLotteryInfo? _info;
    private DateTime _fetchedAt;

    public async Task<CastLotteryInfo?> GetAsync(bool force = false, int requestTimeoutMs = 5000)
    {
        if (!force && _info != null && DateTime.UtcNow - _fetchedAt < TimeSpan.FromSeconds(30)) return _info;
        var auth = MelriVan.App.Auth;
        if (auth == null) return null;
        try
        {
            using var cts = new CancellationTokenSource(requestTimeoutMs);
            var gw = await auth.EnsureGatewayAsync(cts.Token);
            _info = await gw.GetLotteryAsync(cts.Token);
            _fetchedAt = DateTime.UtcNow;
            return _info;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[lottery] info unavailable: " + ex.Message);
            return null;
        }
    }
}

/// <summary>抽奖能否进行的判定；null 表示当前用户可以抽奖，否则为不能抽的原因。</summary>
public static class LotteryRpc
{
    public static readonly LotteryInfoStore Store = new();

    public static async Task<string?> PushBlockReasonAsync()
    {
        var auth = MelriVan.App.Auth;
        if (auth == null || !auth.IsLoggedIn) return "未登录";
        var info = await Store.GetAsync();
        if (info == null) return "抽奖信息获取失败";
        if (!info.Enabled || info.Sectors.Count == 0) return "抽奖未开放";
        if (info.DailyLimit > 0) return info.TodayCount < info.DailyLimit ? null : "今日抽奖次数已用完";
        if (info.DailyLimit < 0) return "抽奖未开放";
        return info.CostPoints == 0 || auth.Points >= info.CostPoints ? null : "积分不足";
    }
}

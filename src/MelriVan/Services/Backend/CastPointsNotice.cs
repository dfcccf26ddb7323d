/*
 * Holds a points-change push payload. The change amount and the balance are plain doubles. The
 * daily and pending figures are nullable, so callers must check them before use.
 */
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>积分变动通知的载荷（变动量、余额及可选的今日/待入账数据）。</summary>
public sealed class CastPointsNotice
{
    public double Points { get; set; }
    public double Balance { get; set; }
    public string Remark { get; set; } = string.Empty;
    /// <summary>
    /// The four nullable fields come from NumOpt, while Points and Balance use Num with a default
    /// of 0.
    /// </summary>
    public double? TodayPoints { get; set; }
    public double? TodayMaxPoints { get; set; }
    public double? PendingPoints { get; set; }
    public double? PendingDelta { get; set; }

    /// <summary>把推送载荷的 JSON 解析为对象；未携带／不可解析的字段留空。</summary>
    public static CastPointsNotice Parse(JsonElement e) => new()
    {
        Points = CastJson.Num(e, "points", 0),
        Balance = CastJson.Num(e, "balance", 0),
        Remark = CastJson.Str(e, "remark"),
        TodayPoints = CastJson.NumOpt(e, "today_points"),
        TodayMaxPoints = CastJson.NumOpt(e, "today_max_points"),
        PendingPoints = CastJson.NumOpt(e, "pending_points"),
        PendingDelta = CastJson.NumOpt(e, "pending_delta"),
    };
}

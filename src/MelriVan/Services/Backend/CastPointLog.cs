/*
 * Turns JSON rows of the points ledger into display records. SourceLabel maps the known source
 * codes to Chinese labels and passes any other code through unchanged. SourceText adds the
 * StatusText reason only for statuses 1 to 3. PointsText puts "+" before zero and positive amounts
 * and adds nothing before negative ones.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>客户端可见的积分明细记录。</summary>
public sealed class CastPointLog
{
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Zero counts as income, both for IsIncome and for the "+" prefix.
    /// </summary>
    public double Points { get; set; }
    public long ExtraSeconds { get; set; }
    public int ExtraDays { get; set; }
    public int ExtraDevices { get; set; }
    public string Remark { get; set; } = string.Empty;
    /// <summary>
    /// Only 1 to 3 change SourceText. Every other value, including 0, leaves the plain label, even
    /// though StatusText would read it as a send failure.
    /// </summary>
    public int Status { get; set; }
    public long CreatedAt { get; set; }

    /// <summary>来源的人可读标签，未知来源原样返回。</summary>
    public string SourceLabel => Source switch
    {
        "cool_down_exchange" => "兑换冷却时长",
        "redeem" => "卡密兑换",
        "admin_adjust" => "系统调整",
        "exchange_refund" => "兑换退款",
        _ => Source,
    };

    /// <summary>状态码 (<see cref="Status"/>)：1=napcat 不在线，2=无回执，
    /// 3=通道忙被退回，其余为发送失败。</summary>
    public string StatusText => Status switch
    {
        1 => "napcat 未在线",
        2 => "napcat 无回执",
        3 => "通道忙，转到下个队列",
        _ => "发送失败",
    };

    /// <summary>积分明细「来源」列展示用：有异常状态时拼接原因（如「系统调整：napcat 未在线」）。</summary>
    public string SourceText
    {
        get
        {
            // Example: Source "admin_adjust" with Status 1 gives "系统调整：napcat 未在线", while Status 0
            // gives "系统调整".
            return Status is 1 or 2 or 3 ? SourceLabel + "：" + StatusText : SourceLabel;
        }
    }

    /// <summary>带符号的积分数量。</summary>
    public string PointsText => Points >= 0 ? "+" + CastJson.QtyText(Points) : CastJson.QtyText(Points);

    /// <summary>是否为收入（正向积分）。</summary>
    public bool IsIncome => Points >= 0;

    /// <summary>创建时间的友好展示。</summary>
    public string CreatedText => CastJson.TimeText(CreatedAt);

    /// <summary>解析一条积分明细记录。</summary>
    public static CastPointLog Parse(JsonElement e) => new()
    {
        Source = CastJson.Str(e, "source"),
        Points = CastJson.Num(e, "points", 0),
        ExtraSeconds = CastJson.Int64(e, "extra_seconds", 0),
        ExtraDays = CastJson.Int32(e, "extra_days", 0),
        ExtraDevices = CastJson.Int32(e, "extra_devices", 0),
        Remark = CastJson.Str(e, "remark"),
        Status = CastJson.Int32(e, "status", 0),
        CreatedAt = CastJson.UnixOrRfc3339(e, "created_at") != 0
            ? CastJson.UnixOrRfc3339(e, "created_at")
            : CastJson.UnixOrRfc3339(e, "createdAt"),
    };

    /// <summary>解析积分明细数组。</summary>
    public static List<CastPointLog> ParseList(JsonElement e)
    {
        // Input that is not an array gives an empty list, and the rows keep the input order.
        List<CastPointLog> rows = [];
        if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in e.EnumerateArray())
            {
                rows.Add(Parse(item));
            }
        }

        return rows;
    }
}

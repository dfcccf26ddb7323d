/*
 * Parses shop items from JSON and builds display text for the item type, the stock, the per-user
 * limits and the sale time window. Stock uses negative values for unlimited, 0 for sold out and 1
 * to 9 for low stock. StockDisplay and StockText render it the same way. Dates and hours render in
 * China time through a zone resolved once per process. Parse never sets Affordable or
 * NoExchangeReason, so they stay true and empty until something assigns them. Custom fields may
 * arrive as an array or as a string-encoded array, holding strings or objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>服务器后台维护的积分商城商品（客户端只读）。</summary>
public sealed class CastShopItem
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Type 2 is physical, and every other value, including 0, shows as virtual.
    /// </summary>
    public int Type { get; set; }
    public double PointsCost { get; set; }
    public long Stock { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
    public List<string> CustomFields { get; set; } = [];
    public string ImageUrl { get; set; } = string.Empty;
    public int PerUserTotalLimit { get; set; }
    public int PerUserDailyLimit { get; set; }
    public int PerUserWeeklyLimit { get; set; }
    public long SaleStartAt { get; set; }
    public long SaleEndAt { get; set; }
    /// <summary>
    /// Parse defaults both hours to -1 for "no daily window". TimeLimitText shows a daily window
    /// only when both hours are 0 or more, differ, and the end is at most 24.
    /// </summary>
    public int DailyStartHour { get; set; }
    public int DailyEndHour { get; set; }
    /// <summary>
    /// SaleOpen comes from the server, and OutsideSaleWindow reads 0 as closed only when
    /// HasTimeLimit holds.
    /// </summary>
    public int SaleOpen { get; set; }

    /// <summary>是否为实物；否则为虚拟。</summary>
    public bool IsPhysical => Type == 2;

    /// <summary>类型的人可读标签。</summary>
    public string TypeText => IsPhysical ? "实物" : "虚拟";

    /// <summary>剩余库存展示：负数 → "不限"。</summary>
    public string StockText => Stock < 0 ? "不限" : Stock.ToString(CultureInfo.InvariantCulture);

    /// <summary>是否带图片。</summary>
    public bool HasImage => !string.IsNullOrEmpty(Image);

    /// <summary>是否配置了任一兑换限制。</summary>
    public bool HasLimit => PerUserTotalLimit > 0 || PerUserDailyLimit > 0 || PerUserWeeklyLimit > 0;

    /// <summary>兑换频次限制的人可读摘要（累计/周/日）。</summary>
    public string LimitText
    {
        get
        {
            List<string> parts = [];
            // Parts go in the order total, weekly, daily. Example: a total of 5 and a daily limit
            // of 1 give "累计≤5次 · 每日≤1次". No limits give an empty string.
            if (PerUserTotalLimit > 0)
            {
                parts.Add($"累计≤{PerUserTotalLimit}次");
            }

            if (PerUserWeeklyLimit > 0)
            {
                parts.Add($"每周≤{PerUserWeeklyLimit}次");
            }

            if (PerUserDailyLimit > 0)
            {
                parts.Add($"每日≤{PerUserDailyLimit}次");
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>是否配置了上下架时间窗口。</summary>
    public bool HasTimeLimit => SaleStartAt > 0 || SaleEndAt > 0 || DailyStartHour >= 0;

    /// <summary>时间窗口外（sale_open=0）。</summary>
    public bool OutsideSaleWindow => HasTimeLimit && SaleOpen == 0;

    /// <summary>时间窗口的人可读摘要（日期范围 + 每日上下架时段）。按中国时区渲染，
    /// 不依赖本机时区。</summary>
    public string TimeLimitText
    {
        get
        {
            List<string> parts = [];
            // Both ends give a range, one end gives a "from" or "before" phrase, and values of 0
            // or less count as unset.
            if (SaleStartAt > 0 && SaleEndAt > 0)
            {
                parts.Add($"{ToCst(SaleStartAt):yyyy-MM-dd HH:mm} ～ {ToCst(SaleEndAt):yyyy-MM-dd HH:mm}");
            }
            else if (SaleStartAt > 0)
            {
                parts.Add($"{ToCst(SaleStartAt):yyyy-MM-dd HH:mm} 起上架");
            }
            else if (SaleEndAt > 0)
            {
                parts.Add($"{ToCst(SaleEndAt):yyyy-MM-dd HH:mm} 前上架");
            }

            // Example: hours 9 and 21 give "每日 09:00 ～ 21:00（中国时间）". Equal hours, or an end past
            // 24, drop this part, yet HasTimeLimit still counts any DailyStartHour of 0 or more.
            if (DailyStartHour >= 0 && DailyEndHour >= 0 && DailyStartHour != DailyEndHour
                && DailyEndHour <= 24)
            {
                parts.Add($"每日 {DailyStartHour:D2}:00 ～ {DailyEndHour:D2}:00（中国时间）");
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Looks up the IANA id "Asia/Shanghai". If the lookup throws, it builds a custom zone fixed at
    /// UTC+8 with no daylight rules.
    /// </summary>
    private static TimeZoneInfo ResolveCst()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai");
        }
        catch
        {
            return TimeZoneInfo.CreateCustomTimeZone("CST-8", TimeSpan.FromHours(8), "CST-8", "CST-8");
        }
    }

    /// <summary>
    /// A static initializer, so the lookup runs once when the type is initialized.
    /// </summary>
    private static readonly TimeZoneInfo CstZone = ResolveCst();

    /// <summary>
    /// Converts Unix seconds to wall-clock time in CstZone. FromUnixTimeSeconds throws for values
    /// outside its supported range.
    /// </summary>
    private static DateTime ToCst(long unixSeconds)
    {
        return TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime, CstZone);
    }

    /// <summary>库存是否已售罄（Stock==0）。</summary>
    public bool StockSoldOut => Stock == 0;

    /// <summary>库存是否过低（0&lt;Stock&lt;10）。</summary>
    public bool StockLow => Stock > 0 && Stock < 10;

    /// <summary>卡片库存展示：售罄 → "已售罄"；过低 → "库存仅剩N"；负数 → "库存不限"；否则 → "库存N"。</summary>
    public string StockDisplay => Stock switch
    {
        >= 0 when Stock == 0 => "已售罄",
        >= 0 when StockLow => $"库存仅剩{Stock}",
        >= 0 => $"库存{Stock}",
        _ => "库存不限",
    };

    /// <summary>是否买得起（积分余额 ≥ 单价）。</summary>
    public bool Affordable { get; set; } = true;

    /// <summary>不可兑换原因展示。</summary>
    public string NoExchangeReason { get; set; } = string.Empty;

    /// <summary>解析后台商品 JSON。</summary>
    public static CastShopItem Parse(JsonElement e)
    {
        // Id falls back to "intID" when "id" reads as 0. The daily hours default to -1, so an
        // absent hour means no window rather than midnight.
        CastShopItem item = new()
        {
            Id = CastJson.Int64(e, "id") is not 0 ? CastJson.Int64(e, "id") : CastJson.Int64(e, "intID"),
            Name = CastJson.Str(e, "name"),
            Type = CastJson.Int32(e, "type"),
            PointsCost = CastJson.Num(e, "points_cost"),
            Stock = CastJson.Int64(e, "stock"),
            Description = CastJson.Str(e, "description"),
            Image = CastJson.Str(e, "image"),
            ImageUrl = CastJson.Str(e, "image_url"),
            PerUserTotalLimit = CastJson.Int32(e, "per_user_total_limit"),
            PerUserDailyLimit = CastJson.Int32(e, "per_user_daily_limit"),
            PerUserWeeklyLimit = CastJson.Int32(e, "per_user_weekly_limit"),
            SaleStartAt = CastJson.Int64(e, "sale_start_at"),
            SaleEndAt = CastJson.Int64(e, "sale_end_at"),
            DailyStartHour = CastJson.Int32(e, "daily_start_hour", -1),
            DailyEndHour = CastJson.Int32(e, "daily_end_hour", -1),
            SaleOpen = CastJson.Int32(e, "sale_open"),
        };
        // Without the key, CustomFields keeps its empty initial list.
        if (e.TryGetProperty("custom_fields", out JsonElement cf))
        {
            item.CustomFields = ParseCustomFields(cf);
        }

        return item;
    }

    /// <summary>
    /// A string is parsed as JSON and its root goes through the same rules again. An unparsable
    /// string gives an empty list, and any kind other than a string or an array also gives an empty
    /// list.
    /// </summary>
    internal static List<string> ParseCustomFields(JsonElement cf)
    {
        List<string> list = [];
        if (cf.ValueKind == JsonValueKind.String)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(cf.GetString() ?? string.Empty);
                return ParseCustomFields(doc.RootElement.Clone());
            }
            catch
            {
                return list;
            }
        }

        if (cf.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        // Example: ["电话", {"name":"地址"}, 3] yields 电话 and 地址. The number is skipped, and so are
        // empty strings and objects without a usable name.
        foreach (JsonElement item in cf.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                string v = item.GetString() ?? string.Empty;
                if (v.Length > 0)
                {
                    list.Add(v);
                }
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                // "custom_field" takes precedence, and "name" is used only when "custom_field" is
                // empty.
                string? name = CastJson.Str(item, "custom_field");
                if (string.IsNullOrEmpty(name))
                {
                    name = CastJson.Str(item, "name");
                }

                if (!string.IsNullOrEmpty(name))
                {
                    list.Add(name);
                }
            }
        }

        return list;
    }

    /// <summary>解析商品数组。</summary>
    public static List<CastShopItem> ParseList(JsonElement e)
    {
        // Input that is not an array gives an empty list, and items keep the input order.
        List<CastShopItem> list = [];
        if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in e.EnumerateArray())
            {
                list.Add(Parse(item));
            }
        }

        return list;
    }
}

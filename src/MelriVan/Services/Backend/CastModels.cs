/*
 * Turns loosely typed backend JSON into plain models for the client: handshake config, user
 * profile, plans and plan categories, orders, payment status and redeem results. Each model's
 * static Parse reads fields through the CastJson helpers. Those helpers return a default instead
 * of throwing when a property is missing, has the wrong kind or the element is not an object, so a
 * partial response yields a partly empty model. The exception is Int32, which throws on values
 * outside the int range. ParseList methods map a JSON array one element at a time and return an
 * empty list for any non-array. Display strings are computed on each read from the stored raw
 * fields.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelriVan.Services.Backend;

public static class CastJson
{
    /// <summary>
    /// Shared options for JsonSerializer calls. They match property names case-insensitively and
    /// accept numbers written as JSON strings, such as "12".
    /// </summary>
    public static readonly JsonSerializerOptions Opt = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Returns def when the element is not an object, the property is absent, or its value is not a
    /// JSON string. A number such as 5 therefore yields def, not "5".
    /// </summary>
    public static string Str(JsonElement e, string name, string def = "")
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? def) : def;

    public static long Int64(JsonElement e, string name, long def = 0)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return def;
        // Accepts both a JSON number and a numeric string. A fractional number such as 1.5 fails
        // TryGetInt64 and falls back to def, and so does a string like "1.5".
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt64(out var n) ? n : def,
            JsonValueKind.String => long.TryParse(v.GetString(), out var n) ? n : def,
            _ => def,
        };
    }

    /// <summary>
    /// The checked cast throws OverflowException when the long does not fit in an int. It is the
    /// only helper here that can throw on bad data.
    /// </summary>
    public static int Int32(JsonElement e, string name, int def = 0)
        => checked((int)Int64(e, name, def));

    public static double Num(JsonElement e, string name, double def = 0)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return def;
        // Strings are parsed with the invariant culture and allow thousands separators, so
        // "1,234.5" reads as 1234.5 regardless of the machine's locale.
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetDouble(out var n) ? n : def,
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n) ? n : def,
            _ => def,
        };
    }

    /// <summary>
    /// Works like Num, but reports absence or an unparsable value as null instead of a default.
    /// Callers can then tell "not sent" apart from a real 0.
    /// </summary>
    public static double? NumOpt(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetDouble(out var n) ? n : null,
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n) ? n : null,
            _ => null,
        };
    }

    public static bool Bool(JsonElement e, string name, bool def = false)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return def;
        // A number counts as true only when it is a nonzero integer, so 1 is true and 0 is false.
        // Strings such as "true" and fractional numbers fall back to def.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt64(out var n) && n != 0,
            _ => def,
        };
    }

    public static string TimeText(long unix)
    {
        // Zero or negative input means "no time" and renders as an empty string. Values outside
        // DateTimeOffset's range make FromUnixTimeSeconds throw, and the catch turns that into an
        // empty string as well.
        if (unix <= 0) return "";
        try
        {
            // Converts to the machine's local time zone before formatting, so the same value
            // prints differently on machines with different time zones.
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Prints at most two decimals and drops trailing zeros: 3.0 gives "3" and 1.5 gives "1.5". It
    /// uses the current culture, so the decimal separator follows the machine's locale.
    /// </summary>
    public static string QtyText(double v) => v.ToString("0.##");

    /// <summary>异常的简短文字(首行,最多 80 字),用于 toast。</summary>
    public static string Brief(Exception ex)
    {
        // Only the first line of the readable message is kept. A message of 100 characters becomes
        // its first 80 followed by "…".
        var msg = MelriVan.Backend.ErrorMessages.ReadableError(ex).Split('\n')[0].Trim();
        return msg.Length > 80 ? msg[..80] + "…" : msg;
    }

    /// <summary>解析 unix 或 RFC3339 时间为 unix 秒；无法解析返回 0</summary>
    public static long UnixOrRfc3339(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt64(out var n) ? n : 0;
        if (v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString() ?? "";
            // A numeric string is treated as unix seconds before any date parsing is tried. Date
            // strings go through DateTimeOffset.TryParse with the current culture.
            if (long.TryParse(s, out var n)) return n;
            if (DateTimeOffset.TryParse(s, out var dto)) return dto.ToUnixTimeSeconds();
        }
        return 0;
    }
}

/// <summary>握手返回的服务端配置</summary>
public sealed class CastHandshakeCfg
{
    public string Announcement { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppDownloadUrl { get; set; } = "";
    public string PcVersion { get; set; } = "";
    public string PcDownloadUrl { get; set; } = "";
    public int PcForceUpdate { get; set; }
    public long ServerTime { get; set; }
    public long ClockOffsetSec { get; set; }
    public List<CastBanner> Banners { get; set; } = new();

    /// <summary>解析握手返回</summary>
    public static CastHandshakeCfg Parse(JsonElement root)
    {
        // Returns an empty config with zero times and no banners when the root is not an object.
        var cfg = new CastHandshakeCfg();
        if (root.ValueKind != JsonValueKind.Object) return cfg;
        cfg.ServerTime = CastJson.Int64(root, "server_time");
        // The offset is server time minus local UTC seconds. For example, server_time 1000 with a
        // local clock at 990 gives +10, meaning the server is ahead. The offset stays 0 when the
        // server sends no positive time.
        if (cfg.ServerTime > 0) cfg.ClockOffsetSec = cfg.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (root.TryGetProperty("config", out var c) && c.ValueKind == JsonValueKind.Object)
        {
            cfg.Announcement = CastJson.Str(c, "announcement");
            cfg.AppVersion = CastJson.Str(c, "app_version");
            cfg.AppDownloadUrl = CastJson.Str(c, "app_download_url");
            cfg.PcVersion = CastJson.Str(c, "pc_version");
            cfg.PcDownloadUrl = CastJson.Str(c, "pc_download_url");
            cfg.PcForceUpdate = CastJson.Int32(c, "pc_force_update");
            if (c.TryGetProperty("banners", out var bs) && bs.ValueKind == JsonValueKind.Array)
            {
                // Every array entry becomes a banner. Entries that are not objects still add a
                // banner, with empty Image, Title and Link.
                foreach (var b in bs.EnumerateArray())
                    cfg.Banners.Add(new CastBanner { Image = CastJson.Str(b, "image"), Title = CastJson.Str(b, "title"), Link = CastJson.Str(b, "link") });
            }
        }
        return cfg;
    }
}

public sealed class CastBanner
{
    public string Image { get; set; } = "";
    public string Title { get; set; } = "";
    public string Link { get; set; } = "";
}

/// <summary>用户信息</summary>
public sealed class CastUserInfo
{
    public string User { get; set; } = "";
    public string InviteCode { get; set; } = "";
    public double Points { get; set; }
    public double TotalPoints { get; set; }
    public string Level { get; set; } = "";
    public double LevelRate { get; set; }
    public double BaseRate { get; set; }
    public long PlanExpireAt { get; set; }
    public bool PlanExpired { get; set; }
    public int CastLimit { get; set; }
    public int CastCount { get; set; }
    public double TotalOnlineHours { get; set; }
    public double TodayOnlineHours { get; set; }
    public int UserType { get; set; }
    public List<CastDeviceBrief> CastDevices { get; set; } = new();
    public long ServerTimeUnix { get; set; }
    public long FetchedAtLocalUnix { get; set; }
    public string RegisterTimeText { get; set; } = "";
    public string LastLoginTimeText { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string Phone { get; set; } = "";
    public int NeedBindPhone { get; set; }
    public long ExchangeUnlockAt { get; set; }
    public int ExchangeUnlockDays { get; set; }
    public double PendingPoints { get; set; }

    /// <summary>今天是否已签到</summary>
    public bool TodayCheckedIn { get; set; }

    /// <summary>连续签到天数</summary>
    public long CheckinStreak { get; set; }

    public double? TodayPoints { get; set; }

    public double? TodayMaxPoints { get; set; }

    public double? SpentPoints { get; set; }

    /// <summary>签到卡标题：由 TodayCheckedIn + CheckinStreak 派生</summary>
    public string CheckinTileText
    {
        get
        {
            // Not checked in shows the plain "not checked in" text. A streak of 0 or 1 shows only
            // "checked in". For example, TodayCheckedIn with CheckinStreak 5 shows "已签到 · 连续 5 天".
            if (!TodayCheckedIn) return "今日未签到";
            if (CheckinStreak <= 1) return "已签到";
            return $"已签到 · 连续 {CheckinStreak} 天";
        }
    }

    public static CastUserInfo Parse(JsonElement e)
    {
        var u = new CastUserInfo
        {
            User = CastJson.Str(e, "user"),
            InviteCode = CastJson.Str(e, "invite_code"),
            Points = CastJson.Num(e, "points"),
            TotalPoints = CastJson.Num(e, "total_points"),
            Level = CastJson.Str(e, "level"),
            LevelRate = CastJson.Num(e, "level_rate"),
            BaseRate = CastJson.Num(e, "base_rate"),
            PlanExpireAt = CastJson.Int64(e, "plan_expire_at"),
            PlanExpired = CastJson.Bool(e, "plan_expired"),
            CastLimit = CastJson.Int32(e, "cast_limit"),
            CastCount = CastJson.Int32(e, "cast_count"),
            TotalOnlineHours = CastJson.Num(e, "total_online_hours"),
            TodayOnlineHours = CastJson.Num(e, "today_online_hours"),
            UserType = CastJson.Int32(e, "user_type"),
            TodayCheckedIn = CastJson.Bool(e, "today_is_checkin"),
            CheckinStreak = CastJson.Int64(e, "checkin_run_total"),
            TodayPoints = CastJson.NumOpt(e, "cached_get_checkin_max"),
            TodayMaxPoints = CastJson.NumOpt(e, "cached_get_checkin_max_points"),
            SpentPoints = CastJson.NumOpt(e, "cached_phpo"),
        };
        // Only cast_device_id and cast_device_name are read from each device. An entry that is not
        // an object yields a brief with two empty strings.
        if (e.TryGetProperty("cast_devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in devs.EnumerateArray())
                u.CastDevices.Add(new CastDeviceBrief
                {
                    CastDeviceId = CastJson.Str(d, "cast_device_id"),
                    CastDeviceName = CastJson.Str(d, "cast_device_name"),
                });
        }
        // Register and last-login times go through TimeField, so the server may send them either
        // as unix seconds or as date strings.
        u.RegisterTimeText = TimeField(e, "register_time");
        u.LastLoginTimeText = TimeField(e, "last_login_time");
        u.AvatarUrl = CastJson.Str(e, "avatar_url");
        u.Phone = CastJson.Str(e, "phone");
        u.NeedBindPhone = CastJson.Int32(e, "need_bind_phone");
        u.ExchangeUnlockAt = CastJson.Int64(e, "exchange_unlock_at");
        u.ExchangeUnlockDays = CastJson.Int32(e, "exchange_unlock_days");
        u.PendingPoints = CastJson.Num(e, "pending_points");
        return u;
    }

    /// <summary>
    /// Formats a time property for display. A number is treated as unix seconds. A parsable date
    /// string is shown in local time with the same pattern as TimeText. An unparsable non-empty
    /// string is returned unchanged, and any other kind gives "".
    /// </summary>
    private static string TimeField(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var el)) return "";
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                return CastJson.TimeText(el.TryGetInt64(out var n) ? n : 0);
            case JsonValueKind.String:
                var s = el.GetString() ?? "";
                if (string.IsNullOrEmpty(s)) return "";
                if (DateTimeOffset.TryParse(s, out var dto)) return dto.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
                return s;
            default:
                return "";
        }
    }
}

public sealed class CastDeviceBrief
{
    public string CastDeviceId { get; set; } = "";
    public string CastDeviceName { get; set; } = "";
}

/// <summary>套餐</summary>
public sealed class CastPlan
{
    public long Id { get; set; }
    public long CategoryId { get; set; }
    public string Name { get; set; } = "";
    public int Days { get; set; }
    public long PriceFen { get; set; }
    /// <summary>
    /// Prices arrive in fen. A whole yuan amount prints without decimals, so 3000 gives "30", while
    /// 1990 gives "19.9" through the "0.##" format.
    /// </summary>
    public string PriceText => PriceFen % 100 == 0 ? (PriceFen / 100).ToString() : (PriceFen / 100.0).ToString("0.##");
    public string UserTypeMark { get; set; } = "";
    public string Description { get; set; } = "";
    public int DeviceCount { get; set; }
    public double BonusPoints { get; set; }
    /// <summary>
    /// Empty when there is no positive bonus, so the view can hide the line. For example, 50 bonus
    /// points give "🎁 赠送 50 点数".
    /// </summary>
    public string BonusText => BonusPoints > 0 ? $"🎁 赠送 {CastJson.QtyText(BonusPoints)} 点数" : "";
    public int Sort { get; set; }
    public double DailyPoints { get; set; }
    public int DailyHours { get; set; }
    /// <summary>
    /// Requires both a positive daily cap and positive hours; otherwise all three earnings strings
    /// are empty. For example, 12.5 points over 8 hours gives "💰 最高 12.5 点数/8h". The two badge
    /// properties below split this into "💰 12.5" and "⏱️ 8h".
    /// </summary>
    public string EarningsText => DailyPoints > 0 && DailyHours > 0
        ? $"💰 最高 {CastJson.QtyText(DailyPoints)} 点数/{DailyHours}h"
        : "";
    public string DailyCapBadge => DailyPoints > 0 && DailyHours > 0
        ? $"💰 {CastJson.QtyText(DailyPoints)}"
        : "";
    public string DailyHoursBadge => DailyPoints > 0 && DailyHours > 0
        ? $"⏱️ {DailyHours}h"
        : "";

    public static CastPlan Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "effective_id") != 0 ? CastJson.Int64(e, "effective_id") : CastJson.Int64(e, "id"),
        Name = CastJson.Str(e, "name"),
        CategoryId = CastJson.Int64(e, "category_id"),
        Days = CastJson.Int32(e, "days"),
        PriceFen = CastJson.Int64(e, "price"),
        UserTypeMark = CastJson.Str(e, "user_type_mark"),
        Description = CastJson.Str(e, "description"),
        DeviceCount = CastJson.Int32(e, "device_count"),
        BonusPoints = CastJson.Num(e, "bonus_points"),
        Sort = CastJson.Int32(e, "sort"),
        DailyPoints = CastJson.Num(e, "daily_points"),
        DailyHours = CastJson.Int32(e, "daily_hours"),
    };

    public static List<CastPlan> ParseList(JsonElement e)
    {
        var list = new List<CastPlan>();
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var p in e.EnumerateArray()) list.Add(Parse(p));
        return list;
    }
}

/// <summary>套餐分类</summary>
public sealed class CastPlanCategory
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Days { get; set; }
    public string UserTypeMark { get; set; } = "";
    public string Description { get; set; } = "";
    public int PlanCount { get; set; }

    public static CastPlanCategory Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "id") != 0 ? CastJson.Int64(e, "id") : CastJson.Int64(e, "effective_id"),
        Name = CastJson.Str(e, "name"),
        Days = CastJson.Int32(e, "days"),
        UserTypeMark = CastJson.Str(e, "user_type_mark"),
        Description = CastJson.Str(e, "description"),
        PlanCount = CastJson.Int32(e, "plan_count"),
    };

    public static List<CastPlanCategory> ParseList(JsonElement e)
    {
        var list = new List<CastPlanCategory>();
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var c in e.EnumerateArray()) list.Add(Parse(c));
        return list;
    }
}

/// <summary>
/// A category together with its plans, read from one nested object. Unlike CastPlanCategory, Id is
/// read only from "id", with no effective_id fallback.
/// </summary>
public sealed class CastPlanGroup
{
    // 分类字段（与 CastPlanCategory 一致）
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<CastPlan> Plans { get; set; } = new();

    public static CastPlanGroup Parse(JsonElement e)
    {
        var g = new CastPlanGroup
        {
            Id = CastJson.Int64(e, "id"),
            Name = CastJson.Str(e, "name"),
            Description = CastJson.Str(e, "description"),
        };
        // Each entry of "plans" is parsed with CastPlan.Parse, so a plan's Id follows the
        // effective_id-first rule. A missing or non-array "plans" leaves the list empty.
        if (e.TryGetProperty("plans", out var ps) && ps.ValueKind == JsonValueKind.Array)
            foreach (var p in ps.EnumerateArray()) g.Plans.Add(CastPlan.Parse(p));
        return g;
    }

    public static List<CastPlanGroup> ParseList(JsonElement e)
    {
        var list = new List<CastPlanGroup>();
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var g in e.EnumerateArray()) list.Add(Parse(g));
        return list;
    }
}

/// <summary>订单</summary>
public sealed class CastOrder
{
    public string OrderNo { get; set; } = "";
    public string PlanName { get; set; } = "";
    public long AmountFen { get; set; }
    /// <summary>
    /// Both branches are converted to double and formatted with "0.##", so 3000 fen gives "¥30" and
    /// 1990 gives "¥19.9".
    /// </summary>
    public string AmountText => $"¥{(AmountFen % 100 == 0 ? AmountFen / 100 : AmountFen / 100.0):0.##}";
    public int Days { get; set; }
    public int Status { get; set; }
    /// <summary>
    /// Only status 1 (paid) and 3 (closed) are named. Every other value, including 0 and 2, shows
    /// as pending payment. CastOrderStatus uses the same two codes for IsPaid and IsClosed.
    /// </summary>
    public string StatusText => Status switch { 1 => "已支付", 3 => "已关闭", _ => "待支付" };
    public long PaidAt { get; set; }
    public string PaidText => PaidAt > 0 ? CastJson.TimeText(PaidAt) : "";
    public long CreatedAt { get; set; }
    public bool HasCreatedAtRaw { get; set; }
    public string CreatedText
    {
        get
        {
            var s = CastJson.TimeText(CreatedAt);
            // When CreatedAt is 0 or cannot be formatted, the paid time is shown instead. Both are
            // empty for an unpaid order with no creation time.
            return string.IsNullOrEmpty(s) ? PaidText : s;
        }
    }

    public static CastOrder Parse(JsonElement e)
    {
        // Creation time is read from created_at first, then from order_created_at. Either may be
        // unix seconds or a date string, and each gives 0 when absent or unparsable.
        var createdRaw = CastJson.UnixOrRfc3339(e, "created_at");
        var orderCreatedRaw = CastJson.UnixOrRfc3339(e, "order_created_at");
        return new CastOrder
        {
            OrderNo = CastJson.Str(e, "order_no"),
            PlanName = CastJson.Str(e, "plan_name"),
            AmountFen = CastJson.Int64(e, "amount"),
            Days = CastJson.Int32(e, "days"),
            Status = CastJson.Int32(e, "status"),
            PaidAt = CastJson.Int64(e, "paid_at"),
            CreatedAt = createdRaw != 0 ? createdRaw : orderCreatedRaw,
            HasCreatedAtRaw = createdRaw != 0 || orderCreatedRaw != 0,
        };
    }

    public static List<CastOrder> ParseList(JsonElement e)
    {
        var list = new List<CastOrder>();
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var o in e.EnumerateArray()) list.Add(Parse(o));
        return list;
    }
}

/// <summary>创建订单返回</summary>
public sealed class CastCreateOrderResult
{
    public string OrderNo { get; set; } = "";
    /// <summary>
    /// Passed through as sent. Parse does not check that it is a well-formed URL and leaves it
    /// empty when the field is missing.
    /// </summary>
    public string CodeUrl { get; set; } = "";
    public long AmountFen { get; set; }
    public string PlanName { get; set; } = "";

    public static CastCreateOrderResult Parse(JsonElement e) => new()
    {
        OrderNo = CastJson.Str(e, "order_no"),
        CodeUrl = CastJson.Str(e, "code_url"),
        AmountFen = CastJson.Int64(e, "amount"),
        PlanName = CastJson.Str(e, "plan_name"),
    };
}

/// <summary>查询订单状态返回</summary>
public sealed class CastOrderStatus
{
    public string OrderNo { get; set; } = "";
    public int Status { get; set; }
    /// <summary>
    /// The status codes match CastOrder.StatusText: 1 means paid and 3 means closed. Any other
    /// value means neither flag is set, so the order is still pending.
    /// </summary>
    public bool IsPaid => Status == 1;
    public bool IsClosed => Status == 3;
    public long AmountFen { get; set; }
    public string PlanName { get; set; } = "";
    public string CodeUrl { get; set; } = "";
    public long PaidAt { get; set; }

    public static CastOrderStatus Parse(JsonElement e) => new()
    {
        OrderNo = CastJson.Str(e, "order_no"),
        Status = CastJson.Int32(e, "status"),
        AmountFen = CastJson.Int64(e, "amount"),
        PlanName = CastJson.Str(e, "plan_name"),
        CodeUrl = CastJson.Str(e, "code_url"),
        PaidAt = CastJson.Int64(e, "paid_at"),
    };
}

/// <summary>兑换套餐卡返回</summary>
public sealed class CastRedeemResult
{
    public string PlanName { get; set; } = "";
    public int Days { get; set; }
    public long NewExpireAt { get; set; }
    /// <summary>
    /// Empty when new_expire_at is missing or 0, because TimeText treats non-positive input as no
    /// time.
    /// </summary>
    public string NewExpireText => CastJson.TimeText(NewExpireAt);
    public static CastRedeemResult Parse(JsonElement e) => new()
    {
        PlanName = CastJson.Str(e, "plan_name"),
        Days = CastJson.Int32(e, "days"),
        NewExpireAt = CastJson.Int64(e, "new_expire_at"),
    };
}

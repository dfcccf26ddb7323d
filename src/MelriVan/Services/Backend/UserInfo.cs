/*
 * Holds account state and derives the exchange-lock, check-in and membership views from it. The
 * time checks estimate the server's current time from the server timestamp taken at fetch plus the
 * local seconds elapsed since then. A constant offset in the local clock therefore cancels out,
 * and only the elapsed time depends on it.
 */
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services.Backend;

/// <summary>用户账户信息（会员、积分、签到、兑换锁定）。</summary>
public class UserInfo
{
    public long VipTimeRaw { get; set; }
    public long ServerTimeUnix { get; set; }
    public long FetchedAtLocalUnix { get; set; }
    public double Points { get; set; }
    public double TotalPoints { get; set; }
    public double LevelRate { get; set; }
    public double BaseRate { get; set; }
    public double TodayOnlineHours { get; set; }
    public double TotalOnlineHours { get; set; }
    public int CastLimit { get; set; }
    public int CastCount { get; set; }
    public bool PlanExpired { get; set; }
    public int UserType { get; set; }
    public bool NeedBindPhone { get; set; }
    public long ExchangeUnlockAt { get; set; }
    public int ExchangeUnlockDays { get; set; }

    /// <summary>按拉取时的服务器时间推算的当前服务器时间（无服务器时间时用本机时间）。</summary>
    private long ServerNowUnix
    {
        get
        {
            // Example: server time 1000 fetched at local 900, with local now 960, gives 1060.
            // Without a server time, local time is used directly.
            if (ServerTimeUnix <= 0) return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return ServerTimeUnix + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - FetchedAtLocalUnix);
        }
    }

    /// <summary>
    /// An ExchangeUnlockAt of 0 or less means no lock; otherwise exchange stays locked until the
    /// estimated server time passes it.
    /// </summary>
    public bool ExchangeLocked => ExchangeUnlockAt > 0 && ExchangeUnlockAt > ServerNowUnix;

    public int ExchangeLockedRemainDays
    {
        get
        {
            if (!ExchangeLocked) return 0;
            // Partial days round up: 90000 seconds left gives ceil(1.04) = 2 days, and 10 seconds
            // left still reports 1.
            var days = (int)Math.Ceiling((ExchangeUnlockAt - ServerNowUnix) / 86400.0);
            return days >= 1 ? days : 1;
        }
    }

    public string ExchangeLockedText(string scene)
    {
        // Returns empty text whenever exchange is not locked.
        if (ExchangeLockedRemainDays > 0)
            return $"{UiStrings.ExchangeLockedLead()}{ExchangeUnlockDays}{UiStrings.ExchangeLockedAfterDays()}{scene}{UiStrings.ExchangeLockedAfterScene()}{ExchangeLockedRemainDays}{UiStrings.ExchangeLockedTail()}";
        return "";
    }

    public double PendingPoints { get; set; }
    public double? TodayPoints { get; set; }
    public double? TodayMaxPoints { get; set; }
    public double? SpentPoints { get; set; }
    public bool TodayCheckedIn { get; set; }
    public long CheckinStreak { get; set; }

    public string CheckinTileText
    {
        get
        {
            if (!TodayCheckedIn) return UiStrings.CheckinTileNotChecked();
            // A streak of 0 or 1 shows the plain checked-in text; 2 or more shows the count.
            if (CheckinStreak <= 1) return UiStrings.CheckinTileCheckedToday();
            return $"{UiStrings.CheckinStreakLead()}{CheckinStreak}{UiStrings.CheckinStreakTail()}";
        }
    }

    public bool HasVipLevel => !string.IsNullOrEmpty(VipLevel) && VipLevel != UiStrings.VipLevelNone();

    public bool IsVipActive
    {
        get
        {
            // Checks run in order. The expired flag and a missing level veto first, and a
            // VipTimeRaw of 0 or less means no expiry. Otherwise VipTimeRaw is compared as Unix
            // seconds with the estimated server time. VipExpDate is parsed against local time only
            // when there is no server time.
            if (PlanExpired) return false;
            if (!HasVipLevel) return false;
            if (VipTimeRaw <= 0) return true;
            if (ServerTimeUnix > 0)
            {
                var serverNow = ServerTimeUnix + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - FetchedAtLocalUnix);
                return VipTimeRaw > serverNow;
            }
            return DateTime.TryParse(VipExpDate, out var exp) && exp > DateTime.Now;
        }
    }

    public string Username { get; set; } = "";
    public string VipLevel { get; set; } = UiStrings.VipLevelNone();
    public string VipExpDate { get; set; } = "";
    public int FreeDeviceCount { get; set; } = 2;
    public string RegisterTime { get; set; } = "";
    public string LastLoginTime { get; set; } = "";
    public string InviteCode { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string Phone { get; set; } = "";
}

/*
 * Owns one account session against a gateway connection and turns site settings and gateway pushes
 * into events. InitializeAsync builds AppConfig from the site API, lets handshake data fill any
 * gaps and then logs in the remembered account. Every gateway call goes through
 * EnsureGatewayAsync, which runs one caller at a time on _gwGate, connects lazily and resumes the
 * token on a new connection. EndSession drops the client so the next call builds a fresh one, and
 * the Kicked and Closed handlers ignore clients that are no longer current. Login state, token and
 * user info are shared fields that are also touched from push and reconnect threads.
 */
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services.Backend;

/// <summary>
/// 账号会话:持有网关连接(CastGatewayClient)与当前用户信息,负责登录/续链/登出,
/// 站点配置(SiteApiClient)与网关推送转成事件。事件可能在任意线程触发(推送来自读线程)。
/// token 只在内存;自动登录用 RememberStore 记住的账号密码。
/// </summary>
public sealed class AuthManager : IDisposable
{
    // 网关变量名(cast.var):交流群与联系方式
    private const string QqGroupVar = "qq_group";
    private const string WechatGroupVar = "wechat_group";
    private const string ContactQqVar = "contact_qq";
    private const string ContactWxVar = "contact_wx";

    private readonly AppConfig _cfg;
    /// <summary>
    /// Admits one caller at a time into EnsureGatewayAsync, so two threads never create or connect
    /// separate clients. It is released in finally, even on failure.
    /// </summary>
    private readonly SemaphoreSlim _gwGate = new(1, 1);
    private CastGatewayClient? _gw;
    /// <summary>
    /// An empty string means there is no session. Both the resume step and SessionTokenProvider
    /// read it.
    /// </summary>
    private string _token = "";
    private volatile bool _loggedIn;
    private volatile bool _disposed;
    /// <summary>
    /// A 0-or-1 flag swapped with Interlocked, so at most one reconnect loop runs at a time.
    /// </summary>
    private int _reconnecting;

    public AuthManager(AppConfig cfg)
    {
        _cfg = cfg;
        // 空 = 沿用 Endpoints 出厂默认
        SiteApiClient.Configure(cfg.SiteBaseUrl);
    }

    // ---------- 状态 ----------

    public bool IsLoggedIn => _loggedIn;
    public string Username { get; private set; } = "";
    public UserInfo? UserInfo { get; private set; }
    public CastGatewayClient? Gateway => _gw;
    /// <summary>站点配置 + 握手配置合并后的远端配置;初始化前为 null。</summary>
    public AppConfigData? AppConfig { get; private set; }
    /// <summary>
    /// Falls back to 2 when no user info has been applied.
    /// </summary>
    public int FreeDeviceCount => UserInfo?.FreeDeviceCount ?? 2;
    /// <summary>账号在服务端的投屏路数上限;未登录或服务端未给出时 null(不设上限)。</summary>
    public int? CloudDeviceCount => _loggedIn && UserInfo is { CastLimit: > 0 } u ? u.CastLimit : null;
    public bool IsVipActive => UserInfo?.IsVipActive ?? false;
    public string? VipExpDate => UserInfo?.VipExpDate;
    public double Points => UserInfo?.Points ?? 0;

    /// <summary>
    /// Gives the three-part assembly version, such as 1.2.3. It is empty if the assembly has no
    /// version, and then the comparison in CheckVersionBlocked never fires.
    /// </summary>
    public static string ClientVersion => typeof(AuthManager).Assembly.GetName().Version?.ToString(3) ?? "";

    // ---------- 事件 ----------

    public event EventHandler<string>? Kicked;
    public event EventHandler? Initialized;
    public event EventHandler? LoggedIn;
    public event EventHandler? LoggedOut;
    public event EventHandler? UserInfoChanged;
    public event EventHandler? GatewayResumed;
    public event EventHandler? AppConfigReady;
    public event EventHandler? VersionBlocked;
    public event Action<CastNotice>? Notice;
    public event Action<CastPointsNotice>? PointsNotice;
    public event Action<CastExchangeNotice>? ExchangeNotice;
    public event Action<string>? PlanExpired;
    public event Action<IReadOnlyList<CastUnreadNotice>>? UnreadNotices;

    // ---------- 启动 ----------

    /// <summary>拉站点配置与轮播,然后用记住的账号自动登录。无论成败最后都触发 Initialized。</summary>
    public async Task InitializeAsync()
    {
        // The finally block makes sure Initialized fires exactly once, even if an unexpected
        // exception escapes.
        try
        {
            var cfg = new AppConfigData();
            // Each remote fetch has its own try, so one failure leaves its fields at their
            // defaults instead of aborting start-up.
            try
            {
                var site = await SiteApiClient.FetchAppConfigAsync();
                cfg.Version = site.PcVersion;
                cfg.UpdateUrl = site.PcDownloadUrl;
                cfg.ForceUpdate = site.PcForceUpdate;
                cfg.UpdateNotes = site.Notes;
                cfg.MaintainNotice = site.MaintainNotice;
                cfg.Announcement = site.Announcement;
                cfg.ApkDownloadUrl = site.DownloadUrl;
            }
            catch (Exception ex) { FileLogger.LogWarn("[auth] 站点配置拉取失败: " + ex.Message); }
            try { cfg.Carousels = await SiteApiClient.FetchBannersAsync(); }
            catch (Exception ex) { FileLogger.LogWarn("[auth] 轮播拉取失败: " + ex.Message); }
            // Only an update URL on the same host as the site base URL is marked verified. An
            // empty or relative URL gives false.
            cfg.UpdateSourceVerified = IsSiteHost(cfg.UpdateUrl);
            // Published before the gateway connects, so OnHandshake, which runs inside
            // EnsureGatewayAsync, merges into this same object instead of creating a new one.
            AppConfig = cfg;
            try
            {
                var gw = await EnsureGatewayAsync();
                cfg.QqGroup = await gw.GetVarAsync(QqGroupVar);
                cfg.WechatGroup = await gw.GetVarAsync(WechatGroupVar);
                cfg.ContactQq = await gw.GetVarAsync(ContactQqVar);
                cfg.ContactWx = await gw.GetVarAsync(ContactWxVar);
            }
            catch (Exception ex) { FileLogger.LogWarn("[auth] 群号/联系方式拉取失败: " + ex.Message); }
            // Raised even if every fetch failed; listeners then see an AppConfigData that holds
            // only defaults.
            AppConfigReady?.Invoke(this, EventArgs.Empty);
            CheckVersionBlocked();

            var remembered = RememberStore.Load();
            if (remembered != null)
            {
                try
                {
                    // Auto-login uses the normal login path with captcha id and answer from
                    // UiStrings.ecf(). If the server rejects it, for example by demanding a real
                    // captcha, the error is only logged.
                    await LoginAsync(remembered.Phone, remembered.Password, UiStrings.ecf(), UiStrings.ecf());
                }
                catch (Exception ex)
                {
                    FileLogger.LogWarn("[auth] 自动登录失败: " + ex.Message);
                }
            }
        }
        finally
        {
            Initialized?.Invoke(this, EventArgs.Empty);
        }
    }

    // ---------- 网关 ----------

    /// <summary>
    /// 返回已连接的网关:未连接则连接握手;已登录但连接是新的则用 token 续链(cast.resume)。
    /// 未登录时只连接,供验证码/注册/找回密码使用。失败抛 ObnevelApiException。
    /// </summary>
    public async Task<CastGatewayClient> EnsureGatewayAsync(CancellationToken ct = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AuthManager));
        // The wait honours the token, and the catch below lets OperationCanceledException through
        // without wrapping it.
        await _gwGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reuses the current client or creates one. After EndSession has set _gw to null, this
            // builds a new client with fresh event wiring.
            var gw = _gw ??= CreateGateway();
            if (!gw.Connected)
            {
                await gw.ConnectAsync(ct).ConfigureAwait(false);
                // Every new connection merges the handshake settings again, but they only fill
                // fields that are still empty.
                OnHandshake(gw.Handshake);
            }
            // Resume runs only when the app believes it is logged in but this connection is not,
            // for example after the link dropped and reconnected.
            if (_loggedIn && !gw.LoggedIn && _token.Length > 0)
            {
                try
                {
                    var info = await gw.ResumeAsync(_token, ClientVersion, ct).ConfigureAwait(false);
                    ApplyUserInfo(info);
                }
                catch (ObnevelApiException ex) when (ex.Code > 0)
                {
                    // token 已失效:本地会话作废
                    FileLogger.LogWarn("[auth] 续链被拒: " + ex.Message);
                    // The session ends before LoggedOut is raised, so handlers already see
                    // IsLoggedIn as false. EndSession also disposes this client.
                    EndSession();
                    LoggedOut?.Invoke(this, EventArgs.Empty);
                    throw;
                }
            }
            return gw;
        }
        catch (Exception ex) when (ex is not ObnevelApiException and not OperationCanceledException)
        {
            throw new ObnevelApiException(-1, "连接服务器失败: " + ex.Message);
        }
        finally
        {
            _gwGate.Release();
        }
    }

    private CastGatewayClient CreateGateway()
    {
        // An empty configured address falls back to Endpoints.DefaultTcp, and a blank PEM is
        // passed on as null.
        string addr = string.IsNullOrWhiteSpace(_cfg.GatewayAddress) ? global::App.Models.Endpoints.DefaultTcp : _cfg.GatewayAddress.Trim();
        string? pem = string.IsNullOrWhiteSpace(_cfg.GatewayPublicKeyPem) ? null : _cfg.GatewayPublicKeyPem;
        var gw = new CastGatewayClient(addr, pem)
        {
            HwHash = global::App.Models.MachineId.Value,
            SessionTokenProvider = () => _token,
        };
        // Each handler captures this gw, so the Kicked and Closed callbacks can tell a stale
        // client from the current one.
        gw.Kicked += reason => OnKicked(gw, reason);
        gw.Closed += reason => OnClosed(gw, reason);
        // Pushes are forwarded unchanged on whatever thread the client raises them.
        gw.NoticeArrived += n => Notice?.Invoke(n);
        gw.PointsArrived += p => PointsNotice?.Invoke(p);
        gw.ExchangeArrived += x => ExchangeNotice?.Invoke(x);
        gw.PlanExpiredArrived += m => PlanExpired?.Invoke(m);
        return gw;
    }

    // 握手配置补进 AppConfig(站点没给的字段)
    private void OnHandshake(CastHandshakeCfg hs)
    {
        // Counting a missing AppConfig as a change makes sure a config created here gets
        // published, even if the handshake adds nothing to it.
        var cfg = AppConfig ?? new AppConfigData();
        bool changed = AppConfig == null;
        // The site value wins: the handshake version, URL and force flag are copied only when the
        // site gave no version.
        if (string.IsNullOrEmpty(cfg.Version) && !string.IsNullOrEmpty(hs.PcVersion))
        {
            cfg.Version = hs.PcVersion;
            cfg.UpdateUrl = hs.PcDownloadUrl;
            cfg.ForceUpdate = hs.PcForceUpdate;
            cfg.UpdateSourceVerified = IsSiteHost(cfg.UpdateUrl);
            changed = true;
        }
        if (string.IsNullOrEmpty(cfg.Announcement) && !string.IsNullOrEmpty(hs.Announcement)) { cfg.Announcement = hs.Announcement; changed = true; }
        if (string.IsNullOrEmpty(cfg.ApkDownloadUrl) && !string.IsNullOrEmpty(hs.AppDownloadUrl)) { cfg.ApkDownloadUrl = hs.AppDownloadUrl; changed = true; }
        if (cfg.Carousels.Count == 0 && hs.Banners.Count > 0)
        {
            // Banners get ids starting at 1 and sort orders starting at 0, in handshake order.
            // Three banners become ids 1, 2, 3 with SortOrder 0, 1, 2, all with Status 1.
            cfg.Carousels = hs.Banners.Select((b, i) => new CarouselItem { Id = i + 1, Title = b.Title, Url = b.Link, ImageUrl = b.Image, SortOrder = i, Status = 1 }).ToList();
            changed = true;
        }
        // When nothing new was added, no AppConfigReady is raised, so repeated reconnects do not
        // notify again.
        if (!changed) return;
        AppConfig = cfg;
        AppConfigReady?.Invoke(this, EventArgs.Empty);
        CheckVersionBlocked();
    }

    private void CheckVersionBlocked()
    {
        var cfg = AppConfig;
        // Only a non-zero ForceUpdate can block the client.
        if (cfg == null || cfg.ForceUpdate == 0) return;
        // Blocks only if both versions parse and the remote one is higher. Remote 2.1.0 against
        // local 2.0.5 fires, while a remote version that does not parse never does.
        if (Version.TryParse(cfg.Version, out var remote) && Version.TryParse(ClientVersion, out var local) && remote > local)
            VersionBlocked?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsSiteHost(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && Uri.TryCreate(SiteApiClient.BaseUrl, UriKind.Absolute, out var site)
           && u.Host.Equals(site.Host, StringComparison.OrdinalIgnoreCase);

    private void OnKicked(CastGatewayClient gw, string reason)
    {
        // Ignores clients that were already replaced or dropped, so a kick from an old connection
        // cannot end a newer session.
        if (!ReferenceEquals(gw, _gw)) return;
        EndSession();
        Kicked?.Invoke(this, reason);
    }

    // 已登录时掉线:后台按退避重连并续链,成功后触发 GatewayResumed
    private void OnClosed(CastGatewayClient gw, string reason)
    {
        // Reconnects only for the current client of a live session. A close caused by EndSession
        // disposing the client finds _gw already null and stops here.
        if (_disposed || !_loggedIn || !ReferenceEquals(gw, _gw)) return;
        // A second close while a loop is already running is ignored.
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return;
        FileLogger.LogWarn("[auth] 网关断开,准备重连: " + reason);
        _ = Task.Run(async () =>
        {
            try
            {
                // The delay grows with each attempt and then stays at the last value. Attempts 1
                // to 5 wait 0.5 s, 2 s, 5 s, 10 s and 30 s, and attempt 7 still waits 30 s.
                int[] delaysMs = { 500, 2000, 5000, 10000, 30000 };
                // The loop has no attempt limit. It ends on success, on a rejected resume, or on
                // disposal, logout or a replaced client.
                for (int i = 0; !_disposed && _loggedIn && ReferenceEquals(gw, _gw); i++)
                {
                    await Task.Delay(delaysMs[Math.Min(i, delaysMs.Length - 1)]).ConfigureAwait(false);
                    // Checked again after the delay, because logout or disposal may have happened
                    // while waiting.
                    if (_disposed || !_loggedIn || !ReferenceEquals(gw, _gw)) return;
                    try
                    {
                        // Goes through the shared gate, so this retry and a foreground call never
                        // connect at the same time. The same client object reconnects and then
                        // resumes the token.
                        await EnsureGatewayAsync().ConfigureAwait(false);
                        FileLogger.LogInfo("[auth] 网关已重连并续链");
                        GatewayResumed?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    catch (ObnevelApiException ex) when (ex.Code > 0)
                    {
                        return;   // 续链被拒,会话已作废
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogWarn($"[auth] 第 {i + 1} 次重连失败: {ex.Message}");
                    }
                }
            }
            finally
            {
                // Cleared in finally, so a later disconnect can start a new loop.
                Interlocked.Exchange(ref _reconnecting, 0);
            }
        });
    }

    // ---------- 验证码 / 注册 / 登录 / 找回密码 ----------

    public async Task<CastCaptchaChallenge> GetCaptchaAsync(string scene)
        => await (await EnsureGatewayAsync()).GetCaptchaAsync(scene);

    public async Task<string> CheckRegisterAsync(string phone, string captchaId, string captchaAnswer)
        => await (await EnsureGatewayAsync()).CheckRegisterAsync(phone, captchaId, captchaAnswer);

    public async Task SendRegisterSmsAsync(string ticket)
        => await (await EnsureGatewayAsync()).SendRegisterSmsAsync(ticket);

    public async Task RegisterAsync(string phone, string password, string smsCode, string inviteCode)
        => await (await EnsureGatewayAsync()).RegisterAsync(phone, password, smsCode, inviteCode);

    /// <summary>
    /// 密码登录。需要验证码/封禁/待绑定等情况以 ObnevelApiException 抛给调用方。
    /// 成功后触发 UserInfoChanged 与 LoggedIn。
    /// </summary>
    public async Task LoginAsync(string phone, string password, string captchaId, string captchaAnswer)
    {
        var gw = await EnsureGatewayAsync();
        // Gateway errors, such as a captcha being required, propagate before any field is changed,
        // so the previous state stays untouched.
        var (info, token) = await gw.LoginAsync(phone, password, captchaId, captchaAnswer,
            global::App.Models.MachineId.Value, Environment.MachineName, ClientVersion);
        // Token, user name and flag are set before ApplyUserInfo, so PushVipToNative sees a
        // logged-in session.
        _token = token;
        Username = phone;
        _loggedIn = true;
        FileLogger.LogSensitive("[auth] 登录成功: " + FileLogger.MaskUser(phone));
        ApplyUserInfo(info);
        LoggedIn?.Invoke(this, EventArgs.Empty);
    }

    public async Task ForgotPwdCheckAsync(string phone, string captchaId, string captchaAnswer)
        => await (await EnsureGatewayAsync()).ForgotPwdCheckAsync(phone, captchaId, captchaAnswer);

    public async Task ForgotPwdResetAsync(string phone, string smsCode, string newPassword)
        => await (await EnsureGatewayAsync()).ForgotPwdResetAsync(phone, smsCode, newPassword);

    /// <summary>登出:网关无登出接口,断开连接并清空本地会话。</summary>
    public Task LogoutAsync()
    {
        // Captured first because EndSession clears the flag; LoggedOut is raised only when a
        // session actually ended.
        bool wasLoggedIn = _loggedIn;
        EndSession();
        if (wasLoggedIn) LoggedOut?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    // 清 token/用户/原生 VIP 信息,丢弃网关实例(下次 EnsureGatewayAsync 新建)
    private void EndSession()
    {
        // The flag drops first, so OnClosed and any running reconnect loop stop acting on this
        // session.
        _loggedIn = false;
        _token = "";
        Username = "";
        UserInfo = null;
        // The atomic swap means only one caller gets the old client and disposes it. Errors from
        // Dispose are swallowed.
        var gw = Interlocked.Exchange(ref _gw, null);
        try { gw?.Dispose(); } catch { }
        // Runs after UserInfo has been set to null, so the native VIP info is always cleared here.
        PushVipToNative();
    }

    // ---------- 用户信息 / 点数 ----------

    public async Task RefreshUserInfoAsync()
    {
        var gw = await EnsureGatewayAsync();
        ApplyUserInfo(await gw.GetUserInfoAsync());
    }

    public void ApplyUserInfo(CastUserInfo u)
    {
        // Builds a new UserInfo every time instead of changing the old one. An empty user keeps
        // the current Username, and an empty level uses VipLevelNone().
        var ui = new UserInfo
        {
            Username = string.IsNullOrEmpty(u.User) ? Username : u.User,
            VipLevel = string.IsNullOrEmpty(u.Level) ? UiStrings.VipLevelNone() : u.Level,
            VipTimeRaw = u.PlanExpireAt,
            VipExpDate = CastJson.TimeText(u.PlanExpireAt),
            PlanExpired = u.PlanExpired,
            ServerTimeUnix = u.ServerTimeUnix,
            FetchedAtLocalUnix = u.FetchedAtLocalUnix,
            Points = u.Points,
            TotalPoints = u.TotalPoints,
            LevelRate = u.LevelRate,
            BaseRate = u.BaseRate,
            TodayOnlineHours = u.TodayOnlineHours,
            TotalOnlineHours = u.TotalOnlineHours,
            CastLimit = u.CastLimit,
            CastCount = u.CastCount,
            UserType = u.UserType,
            NeedBindPhone = u.NeedBindPhone != 0,
            ExchangeUnlockAt = u.ExchangeUnlockAt,
            ExchangeUnlockDays = u.ExchangeUnlockDays,
            PendingPoints = u.PendingPoints,
            TodayPoints = u.TodayPoints,
            TodayMaxPoints = u.TodayMaxPoints,
            SpentPoints = u.SpentPoints,
            TodayCheckedIn = u.TodayCheckedIn,
            CheckinStreak = u.CheckinStreak,
            RegisterTime = u.RegisterTimeText,
            LastLoginTime = u.LastLoginTimeText,
            InviteCode = u.InviteCode,
            AvatarUrl = u.AvatarUrl,
            Phone = u.Phone,
        };
        // Replaced before the native push and the event, so both read the new data.
        UserInfo = ui;
        PushVipToNative();
        UserInfoChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyPoints(double balance)
    {
        // Changes only the balance, in place. Does nothing when no user info exists; otherwise it
        // raises UserInfoChanged.
        var ui = UserInfo;
        if (ui == null) return;
        ui.Points = balance;
        UserInfoChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>后台重读用户信息(点数随之更新);失败只记日志。</summary>
    public void RefreshPoints()
    {
        // Fire-and-forget: returns immediately and only logs failures.
        if (!_loggedIn) return;
        _ = Task.Run(async () =>
        {
            try { await RefreshUserInfoAsync(); }
            catch (Exception ex) { FileLogger.LogWarn("[auth] 刷新点数失败: " + ex.Message); }
        });
    }

    // 账号 VIP 状态与路数交给原生库(其 IsVip/会话数门槛由原生库自己判定)
    private void PushVipToNative()
    {
        try
        {
            var ui = UserInfo;
            // Level, user name and cast limit go to the native side only for a logged-in user with
            // active VIP; every other case clears it.
            if (_loggedIn && ui != null && ui.IsVipActive)
                ProtectNative.SetVipInfo(ui.VipLevel, Username, ui.CastLimit);
            else
                ProtectNative.ClearVipInfo();
        }
        catch (Exception ex)
        {
            // Native failures are logged and never thrown, so login, logout and user-info updates
            // still complete.
            FileLogger.LogWarn("[auth] 原生库 VIP 信息同步失败: " + ex.Message);
        }
    }

    // ---------- 配置派生 ----------

    public string? GetAoaAppDownloadUrl()
    {
        var url = AppConfig?.ApkDownloadUrl;
        // Falls back to the current gateway's handshake link when AppConfig has none.
        if (string.IsNullOrEmpty(url)) url = _gw?.Handshake.AppDownloadUrl;
        return string.IsNullOrEmpty(url) ? null : url;
    }

    public string ResolveAvatarUrl(string url) => SiteApiClient.ResolveFileUrl(url);

    /// <summary>本地配置没有 QQ 群号时向网关变量(cast.var)补取并缓存;取不到返回 null。</summary>
    public async Task<string?> EnsureQqGroupAsync()
    {
        var cached = AppConfig?.QqGroup;
        // A cached non-empty value skips the gateway entirely.
        if (!string.IsNullOrEmpty(cached)) return cached;
        try
        {
            var gw = await EnsureGatewayAsync();
            var value = await gw.GetVarAsync(QqGroupVar);
            // Empty answers are not cached, so the next call asks the gateway again.
            if (string.IsNullOrEmpty(value)) return null;
            (AppConfig ??= new AppConfigData()).QqGroup = value;
            return value;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[auth] 取 QQ 群失败: " + ex.Message);
            return null;
        }
    }

    // ---------- 通知 ----------

    /// <summary>拉未读通知,有则触发 UnreadNotices;任何错误只记日志。</summary>
    public async Task FetchUnreadNoticesSafeAsync()
    {
        if (!_loggedIn) return;
        try
        {
            var gw = await EnsureGatewayAsync();
            // Only the item list is used; the other two tuple values are discarded.
            var (items, _, _) = await gw.GetNoticesAsync();
            if (items.Count > 0) UnreadNotices?.Invoke(items);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[auth] 拉未读通知失败: " + ex.Message);
        }
    }

    public async Task MarkNoticeReadAsync(long id)
    {
        var gw = await EnsureGatewayAsync();
        // Wraps the single id in a list for the batch acknowledgement call.
        await gw.AckNoticesAsync(new List<long> { id });
    }

    public void Dispose()
    {
        // Marks the object disposed first, so EnsureGatewayAsync and the reconnect loop stop.
        // Unlike EndSession, it raises no events and leaves the native VIP state alone.
        _disposed = true;
        _loggedIn = false;
        var gw = Interlocked.Exchange(ref _gw, null);
        try { gw?.Dispose(); } catch { }
    }
}

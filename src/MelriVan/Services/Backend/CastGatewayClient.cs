/*
 * Runs one encrypted, full-duplex TCP session to the gateway for a single logged-in user.
 * ConnectAsync makes a random 32-byte AES key and sends it once, RSA-OAEP encrypted with the
 * gateway public key. It then decrypts the first reply with AES-GCM to get the handshake config
 * and clock offset, and starts a background read thread and a ping timer. Every typed API method
 * goes through RequestAsync and RequestRawAsync, which number, timestamp, encrypt and send a frame
 * under a write lock, then wait for the read thread to match the reply by S. Frames with no waiter
 * are treated as pushes and raised as events. Send failures, read errors and three ping failures
 * in a row all funnel into OnConnectionClosed, which fails pending requests and raises Closed at
 * most once per connection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Models;

namespace MelriVan.Services.Backend;

/// <summary>
/// TCP 网关客户端(RSA-OAEP 交换会话密钥 + AES-256-GCM 加密帧)。
/// 裸 TCP 分帧(4 字节大端长度 + 负载) + 全双工(独立读线程分发) +
/// 请求 ID 匹配(TaskCompletionSource) + 推送帧回调 + 被挤下线/断线生命周期。
/// 实例归属每个已登录用户:登录各自 new 一个、登出 Dispose()。
/// </summary>
public sealed class CastGatewayClient(string tcpAddr, string? publicKeyPemOverride = null) : IDisposable
{
    // 网关公钥 PEM(PEM 换行 = \r\n)。RSA 仅用于把 32B AES 会话密钥 RSA-OAEP 后送给服务端。
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA2fkJOGiIQ7kAo1nsmEJ6\r\nBTAIhpw5uW9D3NU4SONVDebdFmGKyWJLw9JVvFVPovD6LFxqsVvRSsEM3A+MBM3Z\r\n3Q4upHUSZbYR6h2nNrKDsT3I+kGZS21mx1pktUs0vv+PdiZ3+db5IU/bAYg8DtlO\r\nxCXl9AohJ7N+KhMAOh1u3cpJ9VIaoU86OGPkaw3Hqr8rBJ6oDWg4r0fMyz/VOWSo\r\nXfmXMV9KpB0kHn9j3jironN/4N997BqC4Gpuao59pqGfkhJav1AB1M3rcFcIdn3S\r\nsmExAEmvRtabESTfcx+/xkZe8iDv68fuxms+djTjtx7nQVhzabUkBmaZI9hM/XWX\r\n9wIDAQAB\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Upper bound, in bytes, that ReadFrame accepts for one incoming frame payload (256 KiB). A
    /// larger or zero length header throws and ends the read loop.
    /// </summary>
    private const int MaxFrameBytes = 262144;
    /// <summary>
    /// Default wait for a matching response. The resource category, list and detail calls pass
    /// 30000 instead.
    /// </summary>
    private const int RequestTimeoutMs = 15000;
    /// <summary>
    /// Applied as the socket ReceiveTimeout only while ConnectAsync blocks on the first reply. It
    /// is cleared to 0 before the read thread starts.
    /// </summary>
    private const int HandshakeTimeoutMs = 10000;
    /// <summary>
    /// Used both as the timer's first due time and as its period, so the first ping goes out 20 s
    /// after the handshake.
    /// </summary>
    private const int PingIntervalMs = 20000;

    /// <summary>响应帧(S/Code/D/Msg/Api)。</summary>
    public sealed class Resp
    {
        /// <summary>
        /// Echo of the request sequence number. ParseResp defaults it to 0, and a value with no
        /// pending waiter sends the frame to push dispatch.
        /// </summary>
        public long S { get; set; }
        /// <summary>
        /// ParseResp yields 500 when the frame carries no code, so such a frame counts as an error
        /// in RequestAsync.
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// The frame's "d" node cloned out of its document, or an empty JSON object when "d" is
        /// absent.
        /// </summary>
        public JsonElement D { get; set; }
        public string Api { get; set; } = "";
        public string Msg { get; set; } = "";
    }

    private readonly string _addr = tcpAddr;
    /// <summary>
    /// Lets the caller supply a different PEM key; null falls back to the built-in constant.
    /// </summary>
    private readonly string _publicKeyPem = publicKeyPemOverride ?? PublicKeyPem;   // 注入 or 常量
    private Socket? _sock;
    private byte[]? _aesKey;                 // 会话 AES-256-GCM 密钥(握手后才有)
    /// <summary>
    /// Incremented with Interlocked inside the write lock. ConnectAsync never resets it, so numbers
    /// keep rising across reconnects of the same instance.
    /// </summary>
    private long _seq;                       // 请求 ID(唯一)
    /// <summary>
    /// Copied from the handshake and added to local UTC seconds for each request timestamp; for
    /// example, local 1000 plus offset 30 sends 1030.
    /// </summary>
    private long _clockOffsetSec;            // 校时偏移(server_time - client_time)
    /// <summary>
    /// Keyed by S. The read thread removes entries when a response matches, RequestRawAsync removes
    /// them on timeout or cancel, and close or disconnect fail whatever is left.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<Resp>> _pending = new();
    /// <summary>
    /// Replaced on every ConnectAsync because the previous one was cancelled by Disconnect. Each
    /// read loop keeps the instance it was started with.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private Thread? _readThread;
    private System.Threading.Timer? _pingTimer;
    private readonly object _writeLock = new();   // 串行化 4B长度+密文 发帧,防并发撕裂
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange in OnConnectionClosed. ConnectAsync resets it so
    /// the next connection can report its own close.
    /// </summary>
    private int _closedFired;                     // 连接关闭事件只触发一次
    /// <summary>
    /// Incremented atomically in OnPingFailed, and reset to 0 by a successful ping, by reaching 3,
    /// by finding the socket gone, or by reconnecting.
    /// </summary>
    private int _pingFailStreak;                  // ping 连续失败计数:攒够 3 次才判死

    // 最近一次握手拿到的配置(server_time/校时 + pc_version/强更)。每次 ConnectAsync 重建。
    public CastHandshakeCfg Handshake { get; private set; } = new();

    // 登录/注册/续链帧携带的硬件码。
    public string HwHash { get; set; } = "";

    /// <summary>
    /// Reads _sock into a local once, so a concurrent Disconnect that nulls the field cannot cause
    /// a null dereference between the check and the use.
    /// </summary>
    public bool Connected
    {
        get
        {
            // Snapshot of the field; the null check and the Connected read both use this same
            // reference.
            Socket? sock = _sock;
            return sock != null && sock.Connected;
        }
    }

    /// <summary>
    /// Set only after login or resume succeed, because RequestAsync throws on a nonzero code. Kick,
    /// Disconnect and close clear it, and HandleNonceChallenge requires it.
    /// </summary>
    public bool LoggedIn { get; set; }

    // 提供当前会话 token,用于应答服务端 nonce 校验。
    public Func<string>? SessionTokenProvider { get; set; }

    // 推送回调(在读线程触发,订阅方自行切回 UI 线程)。
    public event Action<CastNotice>? NoticeArrived;
    /// <summary>
    /// Like the other push events, raised on the read thread inside SafeInvoke, so a handler
    /// exception is logged and does not stop the read loop.
    /// </summary>
    public event Action<CastPointsNotice>? PointsArrived;
    /// <summary>
    /// Raised only when the push carries an object D; other shapes are dropped silently.
    /// </summary>
    public event Action<CastExchangeNotice>? ExchangeArrived;
    // 套餐到期/会话失效提示;payload = D.msg 优先,缺失时回落 Msg。
    public event Action<string>? PlanExpiredArrived;

    // ---------- 生命周期 ----------

    // Kicked = 被挤下线(payload 为后端原因);Closed = 连接失效(payload 为异常消息/原因)。
    public event Action<string>? Kicked;
    /// <summary>
    /// Raised once per connection by OnConnectionClosed, on whichever thread detected the failure:
    /// the read thread, a failing sender, or the ping path through Disconnect(false).
    /// </summary>
    public event Action<string>? Closed;

    /// <summary>
    /// 连接 + 握手:RSA-OAEP 公钥加密 32B AES 密钥发出 → 收首帧 AES 解密 → code != 0 抛 ObnevelApiException。
    /// 握手后起读线程与 20s 间隔的 ping 守护。握手读超时 = 10s。
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Silent teardown of any previous session: timer, token, socket and pending requests. No
        // Closed event fires for the old connection here.
        Disconnect();
        // Reset after Disconnect so that a close on the new connection can fire Closed again.
        _closedFired = 0;   // 重连:复位关闭去重标志
        _pingFailStreak = 0; // 重连:ping 失败计数归零
        // The old source was cancelled by Disconnect, so the new read loop needs a fresh one it
        // can observe.
        _cts = new CancellationTokenSource();
        FileLogger.LogInfo("[obnevel-gw] 正在连接 " + _addr);

        var parts = _addr.Split(':');
        // InterNetwork limits the connection to IPv4.
        _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await _sock.ConnectAsync(parts[0], int.Parse(parts[1]), ct).ConfigureAwait(false);
        // The handshake ReadFrame uses a blocking Receive; this timeout makes it throw if the
        // server stays silent for 10 s.
        _sock.ReceiveTimeout = HandshakeTimeoutMs;

        FileLogger.LogInfo("[obnevel-gw] TCP 已连接,开始双 RSA 握手");

        // ① 生成 AES-256 会话密钥
        _aesKey = RandomNumberGenerator.GetBytes(32);
        // ② 用公钥 RSA-OAEP 加密该密钥发出
        using var rsa = RSA.Create();
        // Throws if the PEM text cannot be parsed, so ConnectAsync fails before anything is sent.
        rsa.ImportFromPem(_publicKeyPem);
        // This RSA ciphertext goes out as the only frame not wrapped in AES-GCM; every later frame
        // uses the key it carries.
        byte[] enc = rsa.Encrypt(_aesKey, RSAEncryptionPadding.OaepSHA256);
        // Sent synchronously under _writeLock. No other writer exists yet because the timer and
        // read thread start later.
        SendFrame(enc);

        // ③ 接首个响应 + AES 解密
        byte[] raw = ReadFrame();
        // The reply is already AES-GCM encrypted under the new key, so it decrypts only if the
        // server recovered that key. A tag mismatch throws out of ConnectAsync.
        Resp resp = ParseResp(AesDecrypt(raw));
        if (resp.Code != 0)
            throw new ObnevelApiException(resp.Code, "握手失败: " + resp.Msg);
        // Handshake is replaced only after a successful code, so a failed connect keeps the
        // previous config.
        Handshake = CastHandshakeCfg.Parse(resp.D);
        // Cached in a field because RequestRawAsync reads it inside the write lock for every
        // frame.
        _clockOffsetSec = Handshake.ClockOffsetSec;
        FileLogger.LogInfo($"[obnevel-gw] 握手响应: server_time={Handshake.ServerTime} offset={Handshake.ClockOffsetSec}s pc {Handshake.PcVersion} fu={Handshake.PcForceUpdate}");

        // Makes sure no waiter survives into the new session before responses start being matched.
        _pending.Clear();
        // ④ 起后台读线程(服务端推送 + 请求响应共用一连接,按 S 分发)
        _sock.ReceiveTimeout = 0;
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "obnevel-gw-read" };
        // Hands this connection's token source to the loop as its state argument.
        _readThread.Start(_cts);

        // ⑤ 起 ping 守护:每 20s 一次
        _pingTimer = new System.Threading.Timer(PingTick, null, PingIntervalMs, PingIntervalMs);
    }

    /// <summary>
    /// token 续链:发 cast.resume → 返回与登录同款的用户信息。
    /// 服务端校验失败抛 ObnevelApiException。
    /// </summary>
    public async Task<CastUserInfo> ResumeAsync(string token, string clientVersion, CancellationToken ct = default)
    {
        // Sends HwHash along with the token, the same as login and register.
        var resp = await RequestAsync(CastCommands.CastResume,
            new { token, client_version = clientVersion, hardware = HwHash }, ct);
        LoggedIn = true;
        // The returned info is stamped with local receive time and estimated server time.
        return StampTime(CastUserInfo.Parse(resp));
    }

    // 把当前服务端时间(本地 UTC + 握手校时偏移)与本地接收时刻记入 UserInfo。
    private CastUserInfo StampTime(CastUserInfo u)
    {
        // Without a handshake server time the offset is 0, so local UTC is used.
        u.FetchedAtLocalUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // For example, fetched at local 1000 with offset -5 gives ServerTimeUnix 995.
        u.ServerTimeUnix = u.FetchedAtLocalUnix + Handshake.ClockOffsetSec;
        return u;
    }

    /// <summary>拉取验证码题面(按场景)。</summary>
    public async Task<CastCaptchaChallenge> GetCaptchaAsync(string scene, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastCaptcha, new { scene }, ct);
        return CastCaptchaChallenge.Parse(resp);
    }

    // ============================================================
    // 注册:CheckRegisterAsync / SendRegisterSmsAsync / RegisterAsync
    // ============================================================

    /// <summary>注册前置校验:提交手机号 + 验证码答案,返回工单号(ticket)。</summary>
    public async Task<string> CheckRegisterAsync(string phone, string captchaId, string captchaAnswer, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastCheckRegister,
            new { phone, captcha_id = captchaId, captcha_answer = captchaAnswer }, ct);
        // Only the ticket field of D is returned; SendRegisterSmsAsync expects it next.
        return CastJson.Str(resp, "ticket");
    }

    /// <summary>凭前置校验得到的 ticket 发注册短信验证码。</summary>
    public Task SendRegisterSmsAsync(string ticket, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastSendRegisterSms, new { ticket }, ct);
    }

    /// <summary>提交注册(密码明文发往后端,由后端处理)。</summary>
    public Task RegisterAsync(string phone, string password, string smsCode, string inviteCode, CancellationToken ct = default)
    {
        // Completes without a value; failure shows up only as ObnevelApiException from
        // RequestAsync.
        return RequestAsync(CastCommands.CastRegister,
            new { phone, password, sms_code = smsCode, invite_code = inviteCode, hardware = HwHash }, ct);
    }

    // ============================================================
    // Login / ForgotPwd / BindPhone
    // ============================================================

    /// <summary>密码登录。返回 (用户信息, 登录 token)。token 不记日志不落盘。</summary>
    public async Task<(CastUserInfo info, string token)> LoginAsync(
        string phone, string password, string captchaId, string captchaAnswer,
        string deviceId, string deviceName, string clientVersion, CancellationToken ct = default)
    {
        // Field names in the anonymous object are sent as written, since ToSerializableValue uses
        // property names as JSON keys.
        var resp = await RequestAsync(CastCommands.CastLogin, new
        {
            phone, password,
            captcha_id = captchaId, captcha_answer = captchaAnswer,
            device_id = deviceId, device_name = deviceName,
            client_version = clientVersion, hardware = HwHash,
        }, ct);
        LoggedIn = true;
        // The token is only returned to the caller. Nonce replies read it back later through
        // SessionTokenProvider.
        return (StampTime(CastUserInfo.Parse(resp)), CastJson.Str(resp, "token"));   // 戳记计时
    }

    /// <summary>找回密码:校验手机号与验证码。</summary>
    public Task ForgotPwdCheckAsync(string phone, string captchaId, string captchaAnswer, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastForgotPwdCheck, new { phone, captcha_id = captchaId, captcha_answer = captchaAnswer }, ct);
    }

    /// <summary>找回密码:提交新密码(明文,后端处理)。</summary>
    public Task ForgotPwdResetAsync(string phone, string smsCode, string newPassword, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastForgotPwdReset, new { phone, sms_code = smsCode, new_password = newPassword }, ct);
    }

    /// <summary>绑定手机:发验证码。</summary>
    public Task SendBindPhoneSmsAsync(string phone, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastSendBindPhoneSms, new { phone }, ct);
    }

    /// <summary>绑定手机:提交。</summary>
    public Task BindPhoneAsync(string phone, string smsCode, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastBindPhone, new { phone, sms_code = smsCode }, ct);
    }

    /// <summary>查询服务端变量 cast.var,返回 D.value。</summary>
    public async Task<string> GetVarAsync(string name, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastVar, new { name }, ct);
        return CastJson.Str(resp, "value");
    }

    /// <summary>拉当前用户信息。</summary>
    public async Task<CastUserInfo> GetUserInfoAsync(CancellationToken ct = default)
    {
        // A null payload makes RequestRawAsync leave the "d" key out of the frame entirely.
        var resp = await RequestAsync(CastCommands.CastUserInfo, null, ct);
        return StampTime(CastUserInfo.Parse(resp));
    }

    /// <summary>修改密码。</summary>
    public Task ChangePwdAsync(string oldPassword, string newPassword, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastChangePwd, new { old_password = oldPassword, new_password = newPassword }, ct);
    }

    // ============================================================
    // 投屏设备 / 开播
    // ============================================================

    /// <summary>拉我的投屏设备列表。</summary>
    public async Task<List<CastDevice>> GetMyDevicesAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastMyDevices, null, ct);
        return CastDevice.ParseList(resp);
    }

    /// <summary>登记投屏设备。</summary>
    public Task RegisterDeviceAsync(string castDeviceId, string castDeviceName, string deviceModel, string serial, string resolution, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastRegisterDevice, new
        {
            cast_device_id = castDeviceId, cast_device_name = castDeviceName,
            device_model = deviceModel, serial, resolution,
        }, ct);
    }

    /// <summary>开始投屏,返回最新用户信息。</summary>
    public async Task<CastUserInfo> StartCastAsync(string castDeviceId, string castDeviceName, string deviceModel, string serial, string resolution, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastStartCast, new
        {
            cast_device_id = castDeviceId, cast_device_name = castDeviceName,
            device_model = deviceModel, serial, resolution,
        }, ct);
        return StampTime(CastUserInfo.Parse(resp));
    }

    /// <summary>停止投屏,返回最新用户信息。</summary>
    public async Task<CastUserInfo> StopCastAsync(string castDeviceId, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastStopCast, new { cast_device_id = castDeviceId }, ct);
        return StampTime(CastUserInfo.Parse(resp));
    }

    // ============================================================
    // 套餐 / 订单 / 积分
    // ============================================================

    /// <summary>拉在售套餐列表(cast.plan_list)。</summary>
    public async Task<List<CastPlan>> GetPlanListAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastPlanList, null, ct);
        // Accepts D as either an object holding a "记录列表" array or the list node itself. The other
        // list methods use the same fallback.
        return CastPlan.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
    }

    /// <summary>拉套餐分类列表(cast.plan_categories)。</summary>
    public async Task<List<CastPlanCategory>> GetPlanCategoriesAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastPlanCategories, null, ct);
        return CastPlanCategory.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
    }

    /// <summary>按分类分组拉套餐(cast.plan_grouped)。</summary>
    public async Task<List<CastPlanGroup>> GetPlanGroupedAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastPlanGrouped, null, ct);
        return CastPlanGroup.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
    }

    /// <summary>建订单(cast.create_order):按套餐 id 建单。</summary>
    public async Task<CastCreateOrderResult> CreateOrderAsync(long planId, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastCreateOrder,
            new { plan_id = planId }, ct);
        return CastCreateOrderResult.Parse(resp);
    }

    /// <summary>查订单状态(cast.order_status)。</summary>
    public async Task<CastOrderStatus> GetOrderStatusAsync(string orderNo, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastOrderStatus,
            new { order_no = orderNo }, ct);
        return CastOrderStatus.Parse(resp);
    }

    /// <summary>拉我的订单历史(cast.my_orders,分页)。</summary>
    public async Task<(List<CastOrder> items, long total)> GetMyOrdersAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastMyOrders,
            new { page, page_size = pageSize }, ct);
        var items = CastOrder.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        // total is read from D itself, next to the record array, not from inside the array.
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    /// <summary>卡密兑换(cast.redeem_card_key)。</summary>
    public async Task<CastRedeemResult> RedeemCardKeyAsync(string code, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastRedeemCardKey,
            new { code }, ct);
        return CastRedeemResult.Parse(resp);
    }

    /// <summary>拉我的积分流水(cast.point_logs,分页)。</summary>
    public async Task<(List<CastPointLog> items, long total)> GetPointLogsAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastPointLogs,
            new { page, page_size = pageSize }, ct);
        var items = CastPointLog.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    /// <summary>拉我的邀请记录(cast.my_invites,分页)。</summary>
    public async Task<(List<CastInviteRecord> items, long total)> GetMyInvitesAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastMyInvites,
            new { page, page_size = pageSize }, ct);
        var items = CastInviteRecord.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    // ====== 积分商店 ======

    /// <summary>拉在售商品列表(cast.shop_items)。</summary>
    public async Task<List<CastShopItem>> GetShopItemsAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastShopItems, null, ct);
        return CastShopItem.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
    }

    /// <summary>兑换商品(cast.exchange):商品 id + 联系方式 + 可选自定义数据。</summary>
    public async Task<CastExchangeResult> ExchangeAsync(
        long itemId, string contactInfo,
        Dictionary<string, string>? customData,
        CancellationToken ct = default)
    {
        // A null customData reaches the frame as custom_data: null, because the anonymous object
        // is reflected property by property.
        var resp = await RequestAsync(CastCommands.CastExchange, new
        {
            item_id = itemId,
            contact_info = contactInfo,
            custom_data = customData,
        }, ct);
        return CastExchangeResult.Parse(resp);
    }

    /// <summary>拉我的兑换记录(cast.my_exchanges,分页)。</summary>
    public async Task<(List<CastExchange> items, long total)> GetMyExchangesAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastMyExchanges,
            new { page, page_size = pageSize }, ct);
        var items = CastExchange.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    // ====== 反馈 ======

    /// <summary>提交反馈(cast.submit_feedback),返回新建反馈 id。</summary>
    public async Task<long> SubmitFeedbackAsync(string content, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastSubmitFeedback, new { content }, ct);
        return CastJson.Int64(resp, "id");
    }

    /// <summary>拉我的反馈列表(cast.my_feedbacks,分页)。</summary>
    public async Task<(List<CastFeedback> items, long total)> GetMyFeedbacksAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastMyFeedbacks,
            new { page, page_size = pageSize }, ct);
        var items = CastFeedback.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    /// <summary>每日签到,返回 (当前积分, app_point)。</summary>
    public async Task<(double credits, long appPoint)> DailyCheckInAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastDailyCheckIn, null, ct);
        // credits is read as a floating number and app_point as an integer.
        return (CastJson.Num(resp, "credits"), CastJson.Int64(resp, "app_point"));
    }

    /// <summary>获取抽奖信息。</summary>
    public async Task<CastLotteryInfo> GetLotteryAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastLotteryInfo, null, ct);
        return CastLotteryInfo.Parse(resp);
    }

    /// <summary>执行一次抽奖。</summary>
    public async Task<CastLotteryDrawResult> LotteryDrawAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastLotteryDraw, null, ct);
        return CastLotteryDrawResult.Parse(resp);
    }

    /// <summary>拉我的抽奖记录(cast.my_lottery_logs,分页)。</summary>
    public async Task<(List<CastLotteryLog> items, long total)> GetMyLotteryLogsAsync(int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastMyLotteryLogs,
            new { page, page_size = pageSize }, ct);
        var items = CastLotteryLog.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    /// <summary>拉未读通知列表,返回 (通知, 游标, 是否还有更多)。</summary>
    public async Task<(List<CastUnreadNotice> items, long lastId, bool hasMore)> GetNoticesAsync(int limit = 20, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastNotices, new { limit }, ct);
        var items = new List<CastUnreadNotice>();
        // When D has no array under this key, the result is an empty list rather than an error.
        if (resp.TryGetProperty("记录列表", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var x in arr.EnumerateArray()) items.Add(CastUnreadNotice.Parse(x));
        // lastId is the Id of the last returned notice, or 0 when none came back; hasMore comes
        // from D.has_more.
        return (items, items.Count > 0 ? items[^1].Id : 0, CastJson.Bool(resp, "has_more"));
    }

    /// <summary>确认通知已读。</summary>
    public Task AckNoticesAsync(List<long> ids, CancellationToken ct = default)
    {
        return RequestAsync(CastCommands.CastAckNotices, new { ids }, ct);
    }

    // ============================================================
    // 资源商城(大结果集命令放宽到 30s 超时)
    // ============================================================

    /// <summary>拉资源分类列表。</summary>
    public async Task<List<CastResourceCategory>> GetResourceCategoriesAsync(CancellationToken ct = default)
    {
        // Uses the overload with an explicit 30 s timeout.
        var resp = await RequestAsync(CastCommands.CastResourceCategories, null, 30000, ct);
        return CastResourceCategory.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
    }

    public async Task<(List<CastResourceItem> items, long total)> GetResourceListAsync(long categoryId, int page, int pageSize, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastResourceList,
            new { category_id = categoryId, page, page_size = pageSize }, 30000, ct);
        var items = CastResourceItem.ParseList(resp.TryGetProperty("记录列表", out var arr) ? arr : resp);
        long total = CastJson.Int64(resp, "total");
        return (items, total);
    }

    public async Task<CastResourceItem> GetResourceDetailAsync(long id, CancellationToken ct = default)
    {
        var resp = await RequestAsync(CastCommands.CastResourceDetail, new { id }, 30000, ct);
        return CastResourceItem.Parse(resp);
    }

    /// <summary>下载资源(cast.resource_download)。</summary>
    public async Task<CastResourceDownload> DownloadResourceAsync(long id, CancellationToken ct = default)
    {
        // Goes through the default 15 s overload, unlike the three resource calls above.
        var resp = await RequestAsync(CastCommands.CastResourceDownload, new { id }, ct);
        return CastResourceDownload.Parse(resp);
    }

    /// <summary>
    /// 通用请求:组帧 → 加密发送 → 等待匹配 S 的响应帧(带超时) → 返回 D 节点。
    /// code != 0 抛 ObnevelApiException。默认超时 = 15s。
    /// </summary>
    public Task<JsonElement> RequestAsync(string api, object? d = null, CancellationToken ct = default)
        => RequestAsync(api, d, RequestTimeoutMs, ct);

    /// <summary>同 RequestAsync,但可指定超时。</summary>
    public async Task<JsonElement> RequestAsync(string api, object? d, int timeoutMs, CancellationToken ct = default)
    {
        // The raw call never throws on a server error code; the translation into
        // ObnevelApiException happens here.
        var resp = await RequestRawAsync(api, d, timeoutMs, ct);
        if (resp.Code != 0)
        {
            // 登录类错误码携带的语义字段
            bool needCaptcha = false, banned = false;
            string banReason = "";
            // needCaptcha, banned and reason are read from D only for code 403; the reason is kept
            // only when banned is true.
            if (resp.Code == 403)
            {
                needCaptcha = CastJson.Bool(resp.D, "needCaptcha");
                banned = CastJson.Bool(resp.D, "banned");
                banReason = banned ? CastJson.Str(resp.D, "reason") : "";
            }
            // Decided by the message text, not by a field in D.
            bool pendingBind = resp.Code == 403 && resp.Msg.Contains("账号预判", StringComparison.Ordinal);
            // For example, code 400 with D {pendingBind: true, unlockRemainingDays: 3} yields 3;
            // any other combination yields 0.
            int unlockRemainingDays = resp.Code == 400 && CastJson.Bool(resp.D, "pendingBind")
                ? CastJson.Int32(resp.D, "unlockRemainingDays")
                : 0;
            // Callers can tell login outcomes apart through these properties, without parsing Msg.
            throw new ObnevelApiException(resp.Code, resp.Msg)
            {
                NeedCaptcha = needCaptcha,
                Banned = banned,
                BanReason = banReason,
                PendingBind = pendingBind,
                UnlockRemainingDays = unlockRemainingDays,
            };
        }
        // Returns only D. Callers that need code, msg or api must use the raw path.
        return resp.D;
    }

    /// <summary>收发原始响应:返回完整 Resp,非零 code 不自动抛。</summary>
    private Task<Resp> RequestRawAsync(string api, object? d, CancellationToken ct)
        => RequestRawAsync(api, d, RequestTimeoutMs, ct);

    /// <summary>同 RequestRawAsync,可指定超时。</summary>
    private async Task<Resp> RequestRawAsync(string api, object? d, int timeoutMs, CancellationToken ct)
    {
        // Fails fast with code -1 before a sequence number is allocated or a waiter is registered.
        if (!Connected) throw new ObnevelApiException(-1, "未连接网关,请重新签发连接密钥");

        // Without asynchronous continuations, TrySetResult on the read thread could run the
        // caller's code inline and stall reading of later frames.
        var tcs = new TaskCompletionSource<Resp>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // S 生成 + 发帧在写锁内完成(S 单调递增且与线序一致);等待响应在锁外
        long sNum = 0;
        try
        {
            lock (_writeLock)
            {
                // Taking the number inside the same lock as the send keeps S increasing in wire
                // order.
                sNum = Interlocked.Increment(ref _seq);
                var utcSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Stamped with the handshake-corrected time, not raw local time.
                long serverTime = utcSec + _clockOffsetSec;
                var frame = new Dictionary<string, object?>
                {
                    ["S"] = sNum,
                    ["客户端时间戳"] = serverTime,
                    ["api"] = api,
                };
                // Converted into plain dictionaries and lists so the serializer writes the runtime
                // shape of nested values.
                if (d != null) frame["d"] = ToSerializableValue(d);
                var body = JsonSerializer.SerializeToUtf8Bytes(frame);
                // Registered before sending, so a response that arrives at once still finds its
                // waiter.
                _pending[sNum] = tcs;
                FileLogger.LogInfo($"[obnevel-gw] 请求帧 api={api} S={sNum}");
                // SendFrame takes _writeLock again on the same thread; Monitor locks are
                // re-entrant, so this does not deadlock.
                SendFrame(AesEncrypt(body));
            }
        }
        catch (Exception ex)
        {
            // A nonzero sNum means the number was allocated and possibly registered, so the stale
            // waiter is removed.
            if (sNum > 0) _pending.TryRemove(sNum, out _);
            FileLogger.LogWarn($"[obnevel-gw] request {api} 失败: {ex.Message}");
            // Any exception in this block, including serialization or encryption errors, is
            // treated as a dead connection and fires the close path.
            OnConnectionClosed(ex.Message);   // 发帧异常=连接不可用
            throw;
        }

        try
        {
            // WaitAsync throws TimeoutException on timeout and OperationCanceledException on ct. A
            // fault set by a close or disconnect passes through as its ObnevelApiException.
            var result = await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), ct);
            FileLogger.LogInfo($"[obnevel-gw] {api} 响应 code={result.Code} {sw.ElapsedMilliseconds}ms");
            return result;
        }
        catch (TimeoutException)
        {
            // Removing the waiter means a late reply finds nothing to match in the read loop.
            _pending.TryRemove(sNum, out _);
            FileLogger.LogWarn($"[obnevel-gw] {api} 超时 连接={(Connected ? "在线" : "已断开")}");
            // -2 marks a timeout, while -1 marks a missing or broken connection.
            throw new ObnevelApiException(-2, "请求超时,网关无响应。请检查网络后重试。");
        }
        catch (OperationCanceledException)
        {
            _pending.TryRemove(sNum, out _);
            throw;
        }
    }

    // 把请求负载(匿名对象/字典/集合/基元)转换成可直接序列化的字典/列表结构。
    internal static object? ToSerializableValue(object? value)
    {
        // A null payload or member stays null in the output.
        if (value == null) return null;
        // Primitive values pass through unchanged for the serializer to write directly.
        if (value is string || value is bool || value is byte || value is sbyte || value is short || value is ushort
            || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal)
            return value;
        // String-valued maps are copied with the values boxed; no recursion is needed.
        if (value is IDictionary<string, string> stringMap)
            return stringMap.ToDictionary(p => p.Key, p => (object?)p.Value);
        // Object-valued maps recurse into each value.
        if (value is IDictionary<string, object> objectMap)
            return objectMap.ToDictionary(p => p.Key, p => ToSerializableValue(p.Value));
        // Non-generic dictionaries use each key's ToString as the JSON key, and a null key becomes
        // the empty string.
        if (value is IDictionary dictionary)
        {
            var map = new Dictionary<string, object?>();
            foreach (DictionaryEntry entry in dictionary)
                map[entry.Key?.ToString() ?? ""] = ToSerializableValue(entry.Value);
            return map;
        }
        // Strings were returned above, so they never reach this branch as character sequences.
        // Lists such as the ids in AckNoticesAsync become JSON arrays.
        if (value is IEnumerable sequence)
        {
            var list = new List<object?>();
            foreach (object? item in sequence)
                list.Add(ToSerializableValue(item));
            return list;
        }
        // Anything else is reflected over its public instance properties; for example, new { page
        // = 1, page_size = 20 } becomes {"page":1,"page_size":20}. Fields are not included.
        var props = new Dictionary<string, object?>();
        foreach (PropertyInfo prop in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers are skipped because GetValue would need index arguments.
            if (prop.GetIndexParameters().Length == 0)
                props[prop.Name] = ToSerializableValue(prop.GetValue(value));
        }
        return props;
    }

    // ---------- ping 守护 ----------

    private void PingTick(object? state)
    {
        StartPing();
    }

    private void StartPing()
    {
        // Fire-and-forget is acceptable because PingAsync catches every exception itself.
        _ = PingAsync();
    }

    // 发 cast.ping(附带推流统计);成功清零失败计数,失败交给 OnPingFailed 判定。
    internal async Task PingAsync()
    {
        Dictionary<string, object>? stats = null;
        try
        {
            // A failure to build the stats only removes them from the ping; the ping is still
            // sent.
            stats = StreamStats.BuildReport();
        }
        catch
        {
            stats = null;
        }
        try
        {
            // The raw call is used, so a nonzero server code still counts as success. Only send
            // errors, disconnects and timeouts feed the failure streak.
            await RequestRawAsync(CastCommands.CastPing, stats, CancellationToken.None);
            _pingFailStreak = 0;
        }
        catch (Exception ex)
        {
            OnPingFailed(ex);
        }
    }

    // ping 连续失败 3 次才判定连接失效并断开。
    private void OnPingFailed(Exception ex)
    {
        try
        {
            // When the socket is already gone, close handling happened elsewhere, so the streak is
            // reset and nothing more is done.
            if (!Connected)
            {
                _pingFailStreak = 0;
                return;
            }
            // For example, three timeouts in a row give streaks 1 and 2, which return, then 3,
            // which disconnects. Any success in between resets the count to 0.
            int streak = Interlocked.Increment(ref _pingFailStreak);
            if (streak < 3)
                return;
            _pingFailStreak = 0;
            FileLogger.LogWarn($"[obnevel-gw] ping 连续失败 {streak} 次({ex.Message}),断开连接");
            // A non-silent Disconnect tears down the session and then fires Closed through
            // OnConnectionClosed.
            Disconnect(false);
        }
        catch
        {
        }
    }

    // ---------- 读线程 / 推送分发 ----------

    private void ReadLoop(object? state)
    {
        // This connection's token, handed over at Start: a reconnect swaps _cts, and a stale loop
        // that starts late must not see the new one.
        var cts = (CancellationTokenSource)state!;
        try
        {
            // Checked only between frames. A loop blocked in Receive is released when Disconnect
            // disposes the socket and Receive throws.
            while (!cts.IsCancellationRequested)
            {
                byte[] frame = ReadFrame();
                Resp resp = ParseResp(AesDecrypt(frame));
                FileLogger.LogInfo($"[obnevel-gw] 收到帧 api={resp.Api} S={resp.S}");
                // Any frame whose S matches a pending request is a response, whatever its api, and
                // is never dispatched as a push.
                if (_pending.TryRemove(resp.S, out var waiter))
                {
                    waiter.TrySetResult(resp);
                    continue;
                }

                string api = resp.Api;
                // A kick ends the loop without raising Closed or disposing the socket. Kicked is
                // called directly, so a handler exception reaches the outer catch instead.
                if (api == CastCommands.PushKicked)
                {
                    // The reason in D wins; Msg is the fallback when it is missing or empty.
                    string reason = CastJson.Str(resp.D, "reason", "");
                    if (string.IsNullOrEmpty(reason))
                        reason = resp.Msg;
                    LoggedIn = false;
                    FileLogger.LogWarn("[obnevel-gw] 被挤下线: " + reason);
                    Kicked?.Invoke(reason);
                    return;
                }
                if (api == CastCommands.PushNotice)
                {
                    if (resp.D.ValueKind == JsonValueKind.Object)
                        SafeInvoke(() => NoticeArrived?.Invoke(CastNotice.Parse(resp.D)));
                }
                else if (api == CastCommands.PushPoints)
                {
                    if (resp.D.ValueKind == JsonValueKind.Object)
                        SafeInvoke(() => PointsArrived?.Invoke(CastPointsNotice.Parse(resp.D)));
                }
                else if (api == CastCommands.PushExchange)
                {
                    if (resp.D.ValueKind == JsonValueKind.Object)
                        SafeInvoke(() => ExchangeArrived?.Invoke(CastExchangeNotice.Parse(resp.D)));
                }
                else if (api == CastCommands.PushPlanExpired)
                {
                    // A non-object D gives null here, so the notice falls back to Msg.
                    string? expiredMsg = resp.D.ValueKind == JsonValueKind.Object ? CastJson.Str(resp.D, "msg", "") : null;
                    string notice = string.IsNullOrEmpty(expiredMsg) ? resp.Msg : expiredMsg;
                    SafeInvoke(() => PlanExpiredArrived?.Invoke(notice));
                }
                else if (api == CastCommands.PushNonce)
                {
                    // Handled on the read thread; the reply itself is sent asynchronously.
                    SafeInvoke(() => HandleNonceChallenge(resp.D));
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[obnevel-gw] 读线程退出: " + ex.Message);
            // A cancelled token means Disconnect caused this exception, so Closed is not raised
            // for it.
            if (!cts.IsCancellationRequested)
                OnConnectionClosed(ex.Message);
        }
    }

    // 服务端 nonce 校验:已登录时用会话 token 计算摘要并上报。
    private void HandleNonceChallenge(JsonElement d)
    {
        // A missing or non-object D gives an empty nonce, which is ignored.
        string nonce = d.ValueKind == JsonValueKind.Object ? CastJson.Str(d, "nonce", "") : "";
        if (string.IsNullOrEmpty(nonce))
            return;
        string token = SessionTokenProvider?.Invoke() ?? "";
        // Both the logged-in flag and a non-empty token are required before any digest is sent.
        if (!LoggedIn || string.IsNullOrEmpty(token))
        {
            FileLogger.LogInfo("[obnevel-gw] 未登录,忽略 nonce 校验");
            return;
        }
        // Not awaited, so the read loop keeps reading; ReportNonceDigestAsync catches its own
        // failures.
        _ = ReportNonceDigestAsync(nonce, HashUtil.ComputeSaltedHash(nonce, token));
    }

    private async Task ReportNonceDigestAsync(string nonce, string digest)
    {
        try
        {
            // The raw call is used, so a nonzero code in the reply is not treated as a failure;
            // only transport errors are logged.
            await RequestRawAsync(CastCommands.CastReportNonceDigest, new Dictionary<string, object>
            {
                ["nonce"] = nonce,
                ["digest"] = digest,
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[obnevel-gw] nonce 上报失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Shields the read loop from exceptions thrown by push parsing or by subscriber handlers.
    /// </summary>
    private static void SafeInvoke(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[obnevel-gw] 推送回调异常: " + ex.Message);
        }
    }

    // 连接失效统一收口:只触发一次,清理资源、让挂起请求失败、通知订阅方。
    private void OnConnectionClosed(string reason)
    {
        // The first caller wins; later callers, from any thread, return at once.
        if (Interlocked.Exchange(ref _closedFired, 1) == 1)
            return;
        try
        {
            // The same teardown as Disconnect. Errors are swallowed so that waiters and
            // subscribers are still notified.
            _pingTimer?.Dispose();
            _pingTimer = null;
            _cts.Cancel();
            _sock?.Dispose();
            _sock = null;
        }
        catch
        {
        }
        LoggedIn = false;
        // Enumerating a ConcurrentDictionary while removing from it is allowed. TryRemove makes
        // sure each waiter is failed only once if the read thread races.
        foreach (var pair in _pending)
        {
            if (_pending.TryRemove(pair.Key, out var waiter))
                waiter.TrySetException(new ObnevelApiException(-1, "网关连接已断开"));
        }
        // Raised outside any lock, on the thread that detected the failure.
        Closed?.Invoke(reason);
    }

    // ---------- 分帧 / 加解密 ----------

    // 读一帧:4 字节大端长度 + 负载。
    private byte[] ReadFrame()
    {
        byte[] header = ReceiveExact(4);
        // Big-endian length; for example, header bytes 00 00 01 00 give 256.
        uint length = (uint)header[0] << 24 | (uint)header[1] << 16 | (uint)header[2] << 8 | header[3];
        // The IOException ends the read loop, or fails ConnectAsync during the handshake.
        if (length == 0 || length > MaxFrameBytes)
            throw new IOException($"帧长度非法: {length}");
        // Blocks until exactly that many payload bytes have arrived.
        return ReceiveExact((int)length);
    }

    private byte[] ReceiveExact(int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        // Snapshot of the field; a concurrent dispose then surfaces as a Receive exception, not as
        // a null dereference.
        Socket sock = _sock ?? throw new IOException("网关未连接");
        while (read < count)
        {
            // Receive may return fewer bytes than asked, so the loop keeps filling the buffer from
            // the current offset.
            int n = sock.Receive(buffer, read, count - read, SocketFlags.None);
            // A zero return means the peer closed the connection.
            if (n <= 0)
                throw new IOException("网关连接已关闭");
            read += n;
        }
        return buffer;
    }

    private void SendFrame(byte[] payload)
    {
        // The lock keeps one frame's header and payload from interleaving with another sender's
        // bytes.
        lock (_writeLock)
        {
            Socket? sock = _sock;
            if (sock == null)
                throw new IOException("网关未连接");
            byte[] frame = new byte[4 + payload.Length];
            // Writes the length big-endian, the same layout ReadFrame decodes.
            frame[0] = (byte)(payload.Length >> 24);
            frame[1] = (byte)(payload.Length >> 16);
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            sock.Send(frame);
        }
    }

    // AES-GCM:输出 = nonce(12) + 密文 + tag(16)。
    private byte[] AesEncrypt(byte[] plain)
    {
        byte[] key = _aesKey ?? throw new IOException("会话密钥未建立");
        // A fresh random 12-byte nonce for every frame, because AES-GCM must not reuse a nonce
        // under the same key.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        using var aes = new AesGcm(key, 16);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        aes.Encrypt(nonce, plain, cipher, tag, null);
        // For example, a 100-byte plaintext becomes 12 + 100 + 16 = 128 bytes.
        byte[] output = new byte[12 + plain.Length + 16];
        Buffer.BlockCopy(nonce, 0, output, 0, 12);
        Buffer.BlockCopy(cipher, 0, output, 12, plain.Length);
        Buffer.BlockCopy(tag, 0, output, 12 + plain.Length, 16);
        return output;
    }

    private byte[] AesDecrypt(byte[] data)
    {
        byte[] key = _aesKey ?? throw new IOException("会话密钥未建立");
        // 28 bytes is nonce plus tag with an empty ciphertext, the smallest valid frame.
        if (data.Length < 28)
            throw new IOException("密文帧过短");
        byte[] nonce = data[..12];
        byte[] rest = data[12..];
        byte[] cipher = rest[..^16];
        byte[] tag = rest[^16..];
        using var aes = new AesGcm(key, 16);
        byte[] plain = new byte[cipher.Length];
        // Decrypt throws if the tag does not verify. In the read loop this ends the connection;
        // during the handshake it fails ConnectAsync.
        aes.Decrypt(nonce, cipher, tag, plain, null);
        return plain;
    }

    private static Resp ParseResp(byte[] json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // Cloned so the elements stay valid after the document is disposed at the end of the
        // method.
        JsonElement root = doc.RootElement.Clone();
        return new Resp
        {
            S = CastJson.Int64(root, "S", 0L),
            Api = CastJson.Str(root, "api", ""),
            Code = CastJson.Int32(root, "code", 500),
            Msg = CastJson.Str(root, "msg", ""),
            D = root.TryGetProperty("d", out var d) ? d.Clone() : JsonSerializer.Deserialize<JsonElement>("{}"),
        };
    }

    // ---------- 断开 / 释放 ----------

    public void Disconnect(bool silent = true)
    {
        // The timer is stopped first so no new ping starts during teardown; each step swallows its
        // own exception.
        try { _pingTimer?.Dispose(); } catch { }
        _pingTimer = null;
        // Cancelling before disposing the socket lets the read loop see its exit as expected and
        // skip the close path.
        try { _cts.Cancel(); } catch { }
        // Disposing the socket makes a blocked Receive on the read thread throw, which ends the
        // loop.
        try { _sock?.Dispose(); } catch { }
        _sock = null;
        LoggedIn = false;
        // Every pending request fails with code -1 rather than waiting for its timeout.
        foreach (var pair in _pending)
        {
            if (_pending.TryRemove(pair.Key, out var waiter))
                waiter.TrySetException(new ObnevelApiException(-1, "网关连接已断开"));
        }
        // Only a non-silent call reaches OnConnectionClosed, which still fires Closed only if this
        // connection has not already done so.
        if (!silent)
            OnConnectionClosed("连接已断开");
    }

    public void Dispose()
    {
        // A silent disconnect, so disposing never raises Closed.
        Disconnect(true);
    }
}

// Stand-in for the product's backend, in memory: the TCP gateway exactly as CastGatewayClient speaks
// it (length frames, RSA-OAEP-SHA256 key frame, AES-256-GCM frames, JSON requests/responses/pushes,
// cast.ping, the nonce check) and the site HTTP API that SiteApiClient reads (banners, app config).
// This file: transport, state and the calls a test (or the console) makes; GatewayApi.cs: the requests.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelriVan.Services.Backend;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Stubs.Backend;

public sealed partial class BackendServer : IDisposable
{
    private const int MaxFrameBytes = 262144;
    public const int FreeCastLimit = 2;

    private readonly object _lock = new();
    private readonly RSA _rsa = RSA.Create(2048);
    private readonly TcpListener _tcp;
    private readonly HttpListener _http = new();
    private readonly int _httpPort;
    private readonly List<Conn> _conns = new();
    private volatile bool _stopped;

    public BackendServer(int tcpPort = 0, int httpPort = 0)
    {
        _tcp = new TcpListener(IPAddress.Loopback, tcpPort);
        _httpPort = httpPort > 0 ? httpPort : FreePort();
    }

    /// <summary>浏览器授权已确认的会话 → 账号</summary>
    public Dictionary<string, string> ConfirmedSessions { get; } = new();
    public string PublicKeyPem => _rsa.ExportSubjectPublicKeyInfoPem();
    public int TcpPort => ((IPEndPoint)_tcp.LocalEndpoint).Port;
    public string GatewayAddress => "127.0.0.1:" + TcpPort;
    /// <summary>站点根地址;带一段路径,接口名直接拼在其后(SiteApiClient 用字符串拼接)。</summary>
    public string SiteBaseUrl => $"http://127.0.0.1:{_httpPort}/site";

    // ---------- 站点与网关下发的配置(测试/控制台可改) ----------
    public SiteAppConfig SiteConfig { get; } = new();
    public List<CarouselItem> Banners { get; } = new();
    public Dictionary<string, string> Vars { get; } = new();

    /// <summary>每条短信验证码发出时触发(手机号, 验证码)。</summary>
    public event Action<string, string>? SmsSent;

    public void Start()
    {
        _tcp.Start();
        _http.Prefixes.Add($"http://127.0.0.1:{_httpPort}/");
        _http.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "stub-gw-accept" }.Start();
        new Thread(HttpLoop) { IsBackground = true, Name = "stub-site" }.Start();
    }

    public void Dispose()
    {
        _stopped = true;
        try { _tcp.Stop(); } catch { }
        try { _http.Close(); } catch { }
        DropConnections();
        _rsa.Dispose();
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // ---------- 站点 HTTP ----------

    private void HttpLoop()
    {
        while (!_stopped)
        {
            HttpListenerContext ctx;
            try { ctx = _http.GetContext(); } catch { return; }
            try
            {
                string path = ctx.Request.Url!.AbsolutePath;
                object? data = null;
                int code = 0;
                string msg = "";
                lock (_lock)
                {
                    if (path.EndsWith(UiStrings.ApiSiteMobileV3Banners(), StringComparison.Ordinal))
                        data = new { list = Banners.ToList() };
                    else if (path.EndsWith(UiStrings.ApiSiteConfigAppV2(), StringComparison.Ordinal))
                        data = SiteConfig;
                    else if (path.EndsWith(UiStrings.DefaultConfirmUrl(), StringComparison.Ordinal) && ctx.Request.HttpMethod == "POST")
                    {
                        // 浏览器授权确认：{session, token}，令牌须属于已登录用户
                        var req = JsonNode.Parse(ctx.Request.InputStream) as JsonObject;
                        string token = req?["token"]?.GetValue<string>() ?? "", session = req?["session"]?.GetValue<string>() ?? "";
                        var u = _users.Values.FirstOrDefault(x => token.Length > 0 && x.Token == token);
                        if (u == null || session.Length == 0) { code = 401; msg = "not logged in or no session"; }
                        else ConfirmedSessions[session] = u.Account;
                        data = new { };
                    }
                }
                ctx.Response.StatusCode = data == null ? 404 : 200;
                if (data != null)
                {
                    var body = JsonSerializer.SerializeToUtf8Bytes(new { code, data, msg });
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body);
                }
                ctx.Response.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    // ---------- 网关传输 ----------

    private sealed class Conn
    {
        public required Socket Sock;
        public byte[] Key = Array.Empty<byte>();
        public readonly object WriteLock = new();
        public User? User;
        public string Token = "";
        public string PendingNonce = "";
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            Socket s;
            try { s = _tcp.AcceptSocket(); } catch { return; }
            var c = new Conn { Sock = s };
            lock (_lock) _conns.Add(c);
            new Thread(() => Serve(c)) { IsBackground = true, Name = "stub-gw-conn" }.Start();
        }
    }

    private void Serve(Conn c)
    {
        try
        {
            // 首帧:RSA-OAEP-SHA256 加密的 32 字节会话密钥
            c.Key = _rsa.Decrypt(ReadFrame(c.Sock), RSAEncryptionPadding.OaepSHA256);
            if (c.Key.Length != 32) return;
            var cfg = new JsonObject
            {
                ["announcement"] = SiteConfig.Announcement,
                ["app_version"] = SiteConfig.Version,
                ["app_download_url"] = SiteConfig.DownloadUrl,
                ["pc_version"] = SiteConfig.PcVersion,
                ["pc_download_url"] = SiteConfig.PcDownloadUrl,
                ["pc_force_update"] = SiteConfig.PcForceUpdate,
                ["banners"] = new JsonArray(Banners.Select(b => (JsonNode)new JsonObject { ["image"] = b.ImageUrl, ["title"] = b.Title, ["link"] = b.Url }).ToArray()),
            };
            Send(c, new JsonObject { ["code"] = 0, ["msg"] = "", ["d"] = new JsonObject { ["server_time"] = Now, ["config"] = cfg } });
            while (!_stopped)
            {
                using var doc = JsonDocument.Parse(Decrypt(c.Key, ReadFrame(c.Sock)));
                var req = doc.RootElement;
                long s = req.TryGetProperty("S", out var sv) && sv.TryGetInt64(out var n) ? n : 0;
                string api = req.TryGetProperty("api", out var av) ? av.GetString() ?? "" : "";
                JsonElement d = req.TryGetProperty("d", out var dv) ? dv : default;
                var resp = new JsonObject { ["S"] = s, ["api"] = api };
                Action? after = null;
                try
                {
                    // 请求须带客户端时间戳(本地时间 + 握手校时偏移),与服务器时间差超过 5 分钟即拒绝
                    if (!req.TryGetProperty("客户端时间戳", out var ts) || !ts.TryGetInt64(out long t) || Math.Abs(t - Now) > 300)
                        throw new ApiError(401, "客户端时间与服务器不一致");
                    JsonNode? result;
                    lock (_lock) result = Handle(c, api, d, ref after);
                    resp["code"] = 0;
                    resp["msg"] = "";
                    resp["d"] = result ?? new JsonObject();
                }
                catch (ApiError e)
                {
                    resp["code"] = e.Code;
                    resp["msg"] = e.Message;
                    resp["d"] = e.D ?? new JsonObject();
                }
                Send(c, resp);
                after?.Invoke();
            }
        }
        catch { }
        finally
        {
            lock (_lock) _conns.Remove(c);
            try { c.Sock.Dispose(); } catch { }
        }
    }

    private static byte[] ReadFrame(Socket s)
    {
        var head = ReadExact(s, 4);
        int len = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
        if (len <= 0 || len > MaxFrameBytes) throw new IOException("bad frame length " + len);
        return ReadExact(s, len);
    }

    private static byte[] ReadExact(Socket s, int count)
    {
        var buf = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = s.Receive(buf, read, count - read, SocketFlags.None);
            if (n <= 0) throw new IOException("closed");
            read += n;
        }
        return buf;
    }

    private static void Send(Conn c, JsonObject msg)
    {
        byte[] plain = Encoding.UTF8.GetBytes(msg.ToJsonString());
        byte[] nonce = RandomNumberGenerator.GetBytes(12), cipher = new byte[plain.Length], tag = new byte[16];
        using (var aes = new AesGcm(c.Key, 16)) aes.Encrypt(nonce, plain, cipher, tag);
        int len = 12 + cipher.Length + 16;
        var frame = new byte[4 + len];
        frame[0] = (byte)(len >> 24); frame[1] = (byte)(len >> 16); frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
        nonce.CopyTo(frame, 4);
        cipher.CopyTo(frame, 16);
        tag.CopyTo(frame, 16 + cipher.Length);
        lock (c.WriteLock)
        {
            try { c.Sock.Send(frame); } catch { }
        }
    }

    private static byte[] Decrypt(byte[] key, byte[] data)
    {
        if (data.Length < 28) throw new IOException("short frame");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(data.Length - 16), plain);
        return plain;
    }

    private static void Push(Conn c, string api, JsonObject d, string msg = "")
        => Send(c, new JsonObject { ["S"] = 0, ["api"] = api, ["code"] = 0, ["msg"] = msg, ["d"] = d });

    // 推给某账号的所有在线连接(调用方持有 _lock)
    private void PushTo(User u, string api, JsonObject d)
    {
        foreach (var c in _conns.Where(c => c.User == u).ToList())
            Push(c, api, (JsonObject)d.DeepClone());
    }

    /// <summary>服务器时钟相对本机 UTC 的偏差(秒),用来模拟客户端时钟不准。</summary>
    public long ClockSkewSec { get; set; }
    private long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockSkewSec;

    // ---------- 测试 / 控制台可用的操作 ----------

    /// <summary>断开所有连接(模拟网络中断)。</summary>
    public void DropConnections()
    {
        List<Conn> all;
        lock (_lock) all = _conns.ToList();
        foreach (var c in all)
        {
            try { c.Sock.Shutdown(SocketShutdown.Both); } catch { }
            try { c.Sock.Dispose(); } catch { }
        }
    }

    /// <summary>建一个账号(后台建号:免短信)。needBindPhone = 该账号尚未绑定手机。</summary>
    public void AddUser(string account, string password, bool needBindPhone = false, double points = 0)
    {
        lock (_lock)
        {
            var u = NewUser(account, password);
            u.NeedBindPhone = needBindPhone;
            u.Phone = needBindPhone ? "" : account;
            u.Points = u.TotalPoints = points;
        }
    }

    /// <summary>最近一次发给该手机号的短信验证码;没有则 null。</summary>
    public string? LastSms(string phone)
    {
        lock (_lock) return _sms.TryGetValue(phone, out var s) ? s.Code : null;
    }

    /// <summary>验证码题的答案(即图中文字),给测试"看图"用。</summary>
    public string? CaptchaAnswer(string captchaId)
    {
        lock (_lock) return _captchas.TryGetValue(captchaId, out var c) ? c.Answer : null;
    }

    public bool NonceVerified(string account)
    {
        lock (_lock) return _users.TryGetValue(account, out var u) && u.NonceVerified;
    }

    public double PointsOf(string account)
    {
        lock (_lock) return _users[account].Points;
    }

    /// <summary>发布一条通知:记为该账号(或所有人)未读,并推送给在线连接。</summary>
    public long PublishNotice(string title, string content, bool popup, string? account = null)
    {
        lock (_lock)
        {
            var n = new Notice(++_noticeSeq, title, content, popup, Now, account);
            _notices.Add(n);
            foreach (var u in _users.Values.Where(u => account == null || u.Account == account))
                PushTo(u, CastCommands.PushNotice, new JsonObject { ["title"] = title, ["content"] = content, ["popup"] = popup ? 1 : 0 });
            return n.Id;
        }
    }

    /// <summary>后台调整点数,记流水并推送点数变动。</summary>
    public void AdjustPoints(string account, double delta, string remark)
    {
        lock (_lock)
        {
            var u = _users[account];
            AddPoints(u, delta, "admin", remark);
            PushTo(u, CastCommands.PushPoints, new JsonObject { ["points"] = delta, ["balance"] = u.Points, ["remark"] = remark });
        }
    }

    /// <summary>后台给实物兑换发货,推送兑换状态。</summary>
    public void DeliverExchange(long exchangeId, string deliverText)
    {
        lock (_lock)
        {
            foreach (var u in _users.Values)
                foreach (var x in u.Exchanges.Where(x => x.Id == exchangeId))
                {
                    x.Status = 2;
                    x.DeliverText = deliverText;
                    PushTo(u, CastCommands.PushExchange, new JsonObject { ["item_name"] = x.ItemName, ["status"] = 2, ["msg"] = "兑换已发货", ["deliver_text"] = deliverText });
                }
        }
    }

    /// <summary>锁定账号的兑换/抽奖若干天(风控)。</summary>
    public void LockExchange(string account, int days)
    {
        lock (_lock)
        {
            _users[account].ExchangeUnlockAt = Now + days * 86400L;
            _users[account].ExchangeUnlockDays = days;
        }
    }

    /// <summary>账单:订单只有测试自己调用这里才算已支付(开通套餐)。</summary>
    public void MarkOrderPaid(string orderNo)
    {
        lock (_lock)
        {
            var o = _orders[orderNo];
            if (o.Status == 1) return;
            o.Status = 1;
            o.PaidAt = Now;
            GrantPlan(_users[o.Account], Plans.First(p => p.Id == o.PlanId));
        }
    }

    /// <summary>账单:登记一张可兑换某套餐的卡密(只有测试自己调用才存在)。</summary>
    public void AddCardKey(string code, long planId)
    {
        lock (_lock) _cardKeys[code] = planId;
    }
}

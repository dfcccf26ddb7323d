// Part of the backend stand-in (see BackendServer.cs): the gateway's requests, doing the real work on
// the in-memory state. Billing answers unpaid: an order is paid and a card key exists only when a
// test calls MarkOrderPaid / AddCardKey.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using App.Models;
using MelriVan.Services.Backend;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Stubs.Backend;

public sealed partial class BackendServer
{
    public const double CheckinPoints = 10;
    public const double InviteReward = 20;

    private sealed class ApiError(int code, string msg, JsonObject? d = null) : Exception(msg)
    {
        public int Code { get; } = code;
        public JsonObject? D { get; } = d;
    }

    private sealed class User
    {
        public required string Account;
        public string Phone = "", InviteCode = "", Level = "", BanReason = "", Token = "";
        public byte[] Salt = Array.Empty<byte>(), PwdHash = Array.Empty<byte>();
        public long RegisterTime, LastLoginTime, PlanExpireAt, ExchangeUnlockAt, Streak;
        public double Points, TotalPoints, Spent;
        public int CastLimit = FreeCastLimit, LotteryToday, LotteryTotal, ExchangeUnlockDays;
        public bool NeedBindPhone, NonceVerified;
        public string CheckinDay = "", LotteryDay = "";
        public readonly Dictionary<string, Device> Devices = new();
        public readonly HashSet<long> ReadNotices = new(), OwnedResources = new();
        public readonly List<JsonObject> PointLogs = new(), Feedbacks = new(), LotteryLogs = new(), Invites = new();
        public readonly List<ExchangeRec> Exchanges = new();
    }

    private sealed class Device
    {
        public string Id = "", Name = "", Model = "", Serial = "", Resolution = "";
        public long FirstOnline, LastOnline, OnlineSeconds, ActiveSince;
        public bool Active;
    }

    private sealed class ExchangeRec
    {
        public long Id, CreatedAt;
        public string ItemName = "", DeliverText = "", ContactInfo = "";
        public double PointsSpent;
        public int ItemType, Status;
    }

    private sealed class Order
    {
        public string No = "", Account = "", PlanName = "";
        public long PlanId, AmountFen, CreatedAt, PaidAt;
        public int Status;
    }

    private sealed record Notice(long Id, string Title, string Content, bool Popup, long CreatedAt, string? Account);

    public sealed record Plan(long Id, long CategoryId, string Name, int Days, long PriceFen, int DeviceCount, double BonusPoints, string Level);
    public sealed record Category(long Id, string Name);
    public sealed class ShopItem
    {
        public long Id; public string Name = "", Description = ""; public int Type, Stock, PerUserTotalLimit; public double PointsCost;
    }
    public sealed record Resource(long Id, long CategoryId, string Name, string Version, long FileSize, string Intro, double RequiredPoints, bool VipOnly);
    public sealed record Sector(long Id, string Name, int Type, double Points, double Rate, int Days);
    public sealed class LotteryConfig
    {
        public bool Enabled = true; public string Title = ""; public double CostPoints; public int DailyLimit;
        public List<Sector> Sectors = new();
    }

    // ---------- 状态 ----------
    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, int> _failedLogins = new();
    private readonly Dictionary<string, (string Answer, long Expires)> _captchas = new();
    private readonly Dictionary<string, (string Code, string Purpose, long Expires)> _sms = new();
    private readonly Dictionary<string, string> _tickets = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, long> _cardKeys = new();
    private readonly List<Notice> _notices = new();
    private long _noticeSeq, _seq;

    public List<Category> PlanCategories { get; } = new();
    public List<Plan> Plans { get; } = new();
    public List<ShopItem> ShopItems { get; } = new();
    public List<Category> ResourceCategories { get; } = new();
    public List<Resource> Resources { get; } = new();
    public LotteryConfig Lottery { get; } = new();

    /// <summary>一份小目录:套餐、商品、资源、转盘、站点配置。</summary>
    public void SeedCatalog()
    {
        lock (_lock)
        {
            SiteConfig.AppName = "MelriVan";
            SiteConfig.Announcement = "欢迎使用";
            SiteConfig.PcVersion = "1.0.0";
            SiteConfig.DownloadUrl = SiteBaseUrl + "/files/app.apk";
            Banners.Add(new CarouselItem { Id = 1, Title = "新版上线", Url = "#", ImageUrl = "banner/1.png", SortOrder = 0, Status = 1 });
            Vars["qq_group"] = "10000";
            Vars["wechat_group"] = "https://weixin.example/group";
            Vars["contact_qq"] = "20000";
            PlanCategories.Add(new Category(1, "会员"));
            Plans.Add(new Plan(1, 1, "月卡", 30, 1990, 5, 100, "vip"));
            Plans.Add(new Plan(2, 1, "年卡", 365, 19900, 10, 1000, "vip"));
            ShopItems.Add(new ShopItem { Id = 1, Name = "会员体验码", Type = 1, PointsCost = 50, Stock = 3, PerUserTotalLimit = 0, Description = "兑换后自动发放" });
            ShopItems.Add(new ShopItem { Id = 2, Name = "定制鼠标垫", Type = 2, PointsCost = 500, Stock = 1, PerUserTotalLimit = 1, Description = "实物,人工发货" });
            ResourceCategories.Add(new Category(1, "脚本"));
            ResourceCategories.Add(new Category(2, "工具"));
            Resources.Add(new Resource(1, 1, "自动点赞脚本", "1.2", 20480, "免费脚本", 0, false));
            Resources.Add(new Resource(2, 2, "批量安装工具", "2.0", 1048576, "需要点数", 30, false));
            Resources.Add(new Resource(3, 2, "会员工具箱", "1.0", 4096, "会员专享", 0, true));
            Lottery.Title = "积分转盘";
            Lottery.CostPoints = 10;
            Lottery.DailyLimit = 5;
            Lottery.Sectors.AddRange(new[]
            {
                new Sector(1, "谢谢参与", 0, 0, 40, 0), new Sector(2, "5 萌点", 1, 5, 30, 0),
                new Sector(3, "20 萌点", 1, 20, 20, 0), new Sector(4, "1 天会员", 4, 0, 10, 1),
            });
        }
    }

    // ---------- 请求分发(持有 _lock) ----------

    private JsonNode? Handle(Conn c, string api, JsonElement d, ref Action? after)
    {
        switch (api)
        {
            case CastCommands.CastPing: return null;
            case CastCommands.CastCaptcha: return NewCaptcha();
            case CastCommands.CastVar: return new JsonObject { ["value"] = Vars.GetValueOrDefault(Str(d, "name"), "") };
            case CastCommands.CastCheckRegister:
            {
                string phone = Str(d, "phone");
                if (!IsPhone(phone)) throw new ApiError(400, "手机号格式不正确");
                if (_users.ContainsKey(phone)) throw new ApiError(409, "该手机号已注册");
                CheckCaptcha(d);
                string ticket = Hex(16);
                _tickets[ticket] = phone;
                return new JsonObject { ["ticket"] = ticket };
            }
            case CastCommands.CastSendRegisterSms:
                if (!_tickets.Remove(Str(d, "ticket"), out var regPhone)) throw new ApiError(400, "请先完成验证");
                SendSms(regPhone, "register");
                return null;
            case CastCommands.CastRegister:
            {
                string phone = Str(d, "phone"), pwd = Str(d, "password");
                if (_users.ContainsKey(phone)) throw new ApiError(409, "该手机号已注册");
                CheckSms(phone, "register", Str(d, "sms_code"));
                CheckPassword(pwd);
                var u = NewUser(phone, pwd);
                u.Phone = phone;
                var inviter = _users.Values.FirstOrDefault(x => x != u && x.InviteCode == Str(d, "invite_code"));
                if (inviter != null)
                {
                    inviter.Invites.Insert(0, new JsonObject { ["intID"] = ++_seq, ["account"] = phone[..3] + "****" + phone[^4..], ["created_at"] = Now, ["reward_granted"] = 1 });
                    AddPoints(inviter, InviteReward, "invite", "邀请注册奖励");
                }
                return null;
            }
            case CastCommands.CastLogin: return Login(c, d, ref after);
            case CastCommands.CastResume:
            {
                string token = Str(d, "token");
                var u = _users.Values.FirstOrDefault(x => token.Length > 0 && x.Token == token)
                        ?? throw new ApiError(401, "登录已失效,请重新登录");
                StartSession(c, u, ref after);
                return UserJson(u);
            }
            case CastCommands.CastForgotPwdCheck:
            {
                string phone = Str(d, "phone");
                CheckCaptcha(d);
                if (!_users.Values.Any(u => u.Account == phone || u.Phone == phone)) throw new ApiError(404, "该手机号未注册");
                SendSms(phone, "forgot");
                return null;
            }
            case CastCommands.CastForgotPwdReset:
            {
                string phone = Str(d, "phone"), pwd = Str(d, "new_password");
                CheckSms(phone, "forgot", Str(d, "sms_code"));
                CheckPassword(pwd);
                var u = _users.Values.First(x => x.Account == phone || x.Phone == phone);
                SetPassword(u, pwd);
                u.Token = "";
                return null;
            }
            case CastCommands.CastReportNonceDigest:
            {
                string nonce = Str(d, "nonce");
                if (c.User == null || c.PendingNonce.Length == 0 || nonce != c.PendingNonce) throw new ApiError(400, "无效的校验");
                c.PendingNonce = "";
                if (Str(d, "digest") == HashUtil.ComputeSaltedHash(nonce, c.Token))
                {
                    c.User.NonceVerified = true;
                    return null;
                }
                var bad = c;
                bad.User.Token = "";
                bad.User = null;
                after = () => Push(bad, CastCommands.PushKicked, new JsonObject { ["reason"] = "会话校验失败" });
                return null;
            }
        }

        // 以下都需要登录
        var me = c.User ?? throw new ApiError(401, "请先登录");
        switch (api)
        {
            case CastCommands.CastUserInfo: return UserJson(me);
            case CastCommands.CastChangePwd:
                if (!VerifyPassword(me, Str(d, "old_password"))) throw new ApiError(400, "原密码错误");
                CheckPassword(Str(d, "new_password"));
                SetPassword(me, Str(d, "new_password"));
                return null;
            case CastCommands.CastSendBindPhoneSms:
            {
                string phone = Str(d, "phone");
                if (!IsPhone(phone)) throw new ApiError(400, "手机号格式不正确");
                if (_users.Values.Any(u => u != me && (u.Phone == phone || u.Account == phone))) throw new ApiError(409, "该手机号已被其他账号使用");
                SendSms(phone, "bind:" + me.Account);
                return null;
            }
            case CastCommands.CastBindPhone:
                CheckSms(Str(d, "phone"), "bind:" + me.Account, Str(d, "sms_code"));
                me.Phone = Str(d, "phone");
                me.NeedBindPhone = false;
                return null;
            case CastCommands.CastMyDevices:
                return new JsonArray(me.Devices.Values.Select(v => (JsonNode)new JsonObject
                {
                    ["device_id"] = v.Id, ["device_name"] = v.Name, ["device_model"] = v.Model, ["serial"] = v.Serial,
                    ["resolution"] = v.Resolution, ["first_online_at"] = v.FirstOnline, ["last_online_at"] = v.LastOnline,
                    ["online_seconds"] = OnlineSeconds(v), ["cast_active"] = v.Active, ["cast_name"] = v.Name, ["status"] = 1,
                }).ToArray());
            case CastCommands.CastRegisterDevice: UpsertDevice(me, d); return null;
            case CastCommands.CastStartCast:
            {
                if (me.NeedBindPhone) throw new ApiError(403, "请先绑定手机号");
                var dev = UpsertDevice(me, d);
                if (!dev.Active)
                {
                    if (me.Devices.Values.Count(x => x.Active) >= CastLimitOf(me)) throw new ApiError(429, "投屏路数已达上限");
                    dev.Active = true;
                    dev.ActiveSince = Now;
                }
                return UserJson(me);
            }
            case CastCommands.CastStopCast:
                if (me.Devices.TryGetValue(Str(d, "cast_device_id"), out var stopDev) && stopDev.Active)
                {
                    stopDev.OnlineSeconds = OnlineSeconds(stopDev);
                    stopDev.Active = false;
                    stopDev.LastOnline = Now;
                }
                return UserJson(me);
            case CastCommands.CastPlanList: return List(new JsonArray(Plans.Select(p => (JsonNode)PlanJson(p)).ToArray()));
            case CastCommands.CastPlanCategories:
                return List(new JsonArray(PlanCategories.Select(k => (JsonNode)new JsonObject { ["id"] = k.Id, ["name"] = k.Name, ["plan_count"] = Plans.Count(p => p.CategoryId == k.Id) }).ToArray()));
            case CastCommands.CastPlanGrouped:
                return List(new JsonArray(PlanCategories.Select(k => (JsonNode)new JsonObject
                {
                    ["id"] = k.Id, ["name"] = k.Name, ["description"] = "",
                    ["plans"] = new JsonArray(Plans.Where(p => p.CategoryId == k.Id).Select(p => (JsonNode)PlanJson(p)).ToArray()),
                }).ToArray()));
            case CastCommands.CastCreateOrder:
            {
                var plan = Plans.FirstOrDefault(p => p.Id == Long(d, "plan_id")) ?? throw new ApiError(404, "套餐不存在");
                var o = new Order { No = $"MV{Now}{++_seq:D4}", Account = me.Account, PlanId = plan.Id, PlanName = plan.Name, AmountFen = plan.PriceFen, CreatedAt = Now };
                _orders[o.No] = o;
                return new JsonObject { ["order_no"] = o.No, ["code_url"] = "stubpay://order/" + o.No, ["amount"] = o.AmountFen, ["plan_name"] = o.PlanName };
            }
            case CastCommands.CastOrderStatus:
            {
                if (!_orders.TryGetValue(Str(d, "order_no"), out var o) || o.Account != me.Account) throw new ApiError(404, "订单不存在");
                return new JsonObject { ["order_no"] = o.No, ["status"] = o.Status, ["amount"] = o.AmountFen, ["plan_name"] = o.PlanName, ["code_url"] = "stubpay://order/" + o.No, ["paid_at"] = o.PaidAt };
            }
            case CastCommands.CastMyOrders:
                return Page(_orders.Values.Where(o => o.Account == me.Account).OrderByDescending(o => o.CreatedAt).Select(o => new JsonObject
                {
                    ["order_no"] = o.No, ["plan_name"] = o.PlanName, ["amount"] = o.AmountFen, ["days"] = Plans.First(p => p.Id == o.PlanId).Days,
                    ["status"] = o.Status, ["paid_at"] = o.PaidAt, ["created_at"] = o.CreatedAt,
                }), d);
            case CastCommands.CastRedeemCardKey:
            {
                if (!_cardKeys.Remove(Str(d, "code").Trim(), out var planId)) throw new ApiError(404, "卡密无效或已被使用");
                var plan = Plans.First(p => p.Id == planId);
                GrantPlan(me, plan);
                return new JsonObject { ["plan_name"] = plan.Name, ["days"] = plan.Days, ["new_expire_at"] = me.PlanExpireAt };
            }
            case CastCommands.CastPointLogs: return Page(me.PointLogs, d);
            case CastCommands.CastMyInvites: return Page(me.Invites, d);
            case CastCommands.CastShopItems:
                return List(new JsonArray(ShopItems.Select(i => (JsonNode)new JsonObject
                {
                    ["id"] = i.Id, ["name"] = i.Name, ["type"] = i.Type, ["points_cost"] = i.PointsCost, ["stock"] = i.Stock,
                    ["description"] = i.Description, ["per_user_total_limit"] = i.PerUserTotalLimit, ["sale_open"] = 1,
                }).ToArray()));
            case CastCommands.CastExchange: return Exchange(me, d);
            case CastCommands.CastMyExchanges:
                return Page(me.Exchanges.Select(x => new JsonObject
                {
                    ["id"] = x.Id, ["item_name"] = x.ItemName, ["points_spent"] = x.PointsSpent, ["item_type"] = x.ItemType,
                    ["deliver_text"] = x.DeliverText, ["contact_info"] = x.ContactInfo, ["status"] = x.Status, ["created_at"] = x.CreatedAt,
                }), d);
            case CastCommands.CastSubmitFeedback:
            {
                string content = Str(d, "content").Trim();
                if (content.Length == 0) throw new ApiError(400, "反馈内容不能为空");
                if (content.Length > 500) throw new ApiError(400, "反馈内容过长");
                long id = ++_seq;
                me.Feedbacks.Insert(0, new JsonObject { ["id"] = id, ["content"] = content, ["reply"] = "", ["status"] = 0, ["created_at"] = Now });
                return new JsonObject { ["id"] = id };
            }
            case CastCommands.CastMyFeedbacks: return Page(me.Feedbacks, d);
            case CastCommands.CastDailyCheckIn:
            {
                if (me.NeedBindPhone) throw new ApiError(403, "请先绑定手机号后再签到");
                if (me.CheckinDay == Day(0)) throw new ApiError(409, "今日已签到");
                me.Streak = me.CheckinDay == Day(-1) ? me.Streak + 1 : 1;
                me.CheckinDay = Day(0);
                AddPoints(me, CheckinPoints, "checkin", "每日签到");
                return new JsonObject { ["credits"] = me.Points, ["app_point"] = me.Streak };
            }
            case CastCommands.CastLotteryInfo:
                ResetLotteryDay(me);
                return new JsonObject
                {
                    ["enabled"] = Lottery.Enabled, ["title"] = Lottery.Title, ["cost_points"] = Lottery.CostPoints,
                    ["daily_limit"] = Lottery.DailyLimit, ["total_limit"] = 0, ["today_count"] = me.LotteryToday,
                    ["total_count"] = me.LotteryTotal, ["balance"] = me.Points, ["wheel_url"] = "",
                    ["sectors"] = new JsonArray(Lottery.Sectors.Select(s => (JsonNode)new JsonObject
                    {
                        ["id"] = s.Id, ["name"] = s.Name, ["type"] = s.Type, ["points"] = s.Points, ["rate"] = s.Rate, ["is_filler"] = s.Type == 0,
                    }).ToArray()),
                };
            case CastCommands.CastLotteryDraw: return Draw(me);
            case CastCommands.CastMyLotteryLogs: return Page(me.LotteryLogs, d);
            case CastCommands.CastNotices:
            {
                var unread = _notices.Where(n => (n.Account == null || n.Account == me.Account) && !me.ReadNotices.Contains(n.Id)).ToList();
                int limit = Math.Max(1, (int)Long(d, "limit", 20));
                return new JsonObject
                {
                    ["记录列表"] = new JsonArray(unread.Take(limit).Select(n => (JsonNode)new JsonObject
                    {
                        ["id"] = n.Id, ["title"] = n.Title, ["content"] = n.Content, ["popup"] = n.Popup, ["created_at"] = n.CreatedAt,
                    }).ToArray()),
                    ["total"] = unread.Count,
                    ["has_more"] = unread.Count > limit,
                };
            }
            case CastCommands.CastAckNotices:
                if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
                    foreach (var id in ids.EnumerateArray()) me.ReadNotices.Add(id.GetInt64());
                return null;
            case CastCommands.CastResourceCategories:
                return List(new JsonArray(ResourceCategories.Select(k => (JsonNode)new JsonObject { ["id"] = k.Id, ["name"] = k.Name, ["count"] = Resources.Count(r => r.CategoryId == k.Id) }).ToArray()));
            case CastCommands.CastResourceList:
            {
                long cat = Long(d, "category_id");
                return Page(Resources.Where(r => cat == 0 || r.CategoryId == cat).Select(r => ResourceJson(me, r)), d);
            }
            case CastCommands.CastResourceDetail:
                return ResourceJson(me, Resources.FirstOrDefault(r => r.Id == Long(d, "id")) ?? throw new ApiError(404, "资源不存在"));
            case CastCommands.CastResourceDownload:
            {
                var r = Resources.FirstOrDefault(x => x.Id == Long(d, "id")) ?? throw new ApiError(404, "资源不存在");
                if (r.VipOnly && !VipActive(me)) throw new ApiError(403, "会员专享资源");
                double charged = 0;
                if (r.RequiredPoints > 0 && !me.OwnedResources.Contains(r.Id))
                {
                    if (me.Points < r.RequiredPoints) throw new ApiError(400, "点数不足");
                    charged = r.RequiredPoints;
                    AddPoints(me, -charged, "resource", "下载 " + r.Name);
                    me.Spent += charged;
                }
                me.OwnedResources.Add(r.Id);
                return new JsonObject { ["down_url"] = $"{SiteBaseUrl}/files/res{r.Id}.zip", ["name"] = r.Name, ["charged_points"] = charged };
            }
        }
        throw new ApiError(404, "未知接口: " + api);
    }

    // ---------- 登录 / 会话 ----------

    private JsonNode Login(Conn c, JsonElement d, ref Action? after)
    {
        string phone = Str(d, "phone");
        // 连续输错 2 次后要求验证码
        if (_failedLogins.GetValueOrDefault(phone) >= 2)
        {
            if (Str(d, "captcha_id") == UiStrings.ecf()) throw new ApiError(403, "请完成安全验证", new JsonObject { ["needCaptcha"] = true });
            CheckCaptcha(d);
        }
        var u = _users.Values.FirstOrDefault(x => x.Account == phone || x.Phone == phone);
        if (u == null || !VerifyPassword(u, Str(d, "password")))
        {
            _failedLogins[phone] = _failedLogins.GetValueOrDefault(phone) + 1;
            throw new ApiError(401, "账号或密码错误");
        }
        if (u.BanReason.Length > 0) throw new ApiError(403, "账号已被封禁", new JsonObject { ["banned"] = true, ["reason"] = u.BanReason });
        _failedLogins.Remove(phone);
        // 单点登录:旧连接被挤下线,旧 token 作废
        var kicked = _conns.Where(x => x != c && x.User == u).ToList();
        foreach (var k in kicked) k.User = null;
        u.Token = Hex(32);
        u.LastLoginTime = Now;
        StartSession(c, u, ref after);
        var first = after;
        after = () =>
        {
            foreach (var k in kicked) Push(k, CastCommands.PushKicked, new JsonObject { ["reason"] = "账号已在其他设备登录" });
            first?.Invoke();
        };
        var info = UserJson(u);
        info["token"] = u.Token;
        return info;
    }

    // 会话建立后:发 nonce 校验(未答对前每秒重发,最多 5 次);套餐 3 天内到期时提示
    private void StartSession(Conn c, User u, ref Action? after)
    {
        c.User = u;
        c.Token = u.Token;
        u.NonceVerified = false;
        bool expiring = VipActive(u) && u.PlanExpireAt - Now < 3 * 86400;
        after = () => _ = Task.Run(async () =>
        {
            if (expiring) Push(c, CastCommands.PushPlanExpired, new JsonObject { ["msg"] = "您的套餐将于 3 天内到期,请及时续费" });
            for (int i = 0; i < 5; i++)
            {
                await Task.Delay(300 + i * 700);
                string nonce;
                lock (_lock)
                {
                    if (c.User != u || u.NonceVerified) return;
                    nonce = c.PendingNonce = Hex(16);
                }
                Push(c, CastCommands.PushNonce, new JsonObject { ["nonce"] = nonce });
            }
        });
    }

    private User NewUser(string account, string password)
    {
        var u = new User { Account = account, RegisterTime = Now, InviteCode = Hex(4).ToUpperInvariant() };
        SetPassword(u, password);
        _users[account] = u;
        return u;
    }

    private static void SetPassword(User u, string password)
    {
        u.Salt = RandomNumberGenerator.GetBytes(16);
        u.PwdHash = Rfc2898DeriveBytes.Pbkdf2(password, u.Salt, 10000, HashAlgorithmName.SHA256, 32);
    }

    private static bool VerifyPassword(User u, string password)
        => CryptographicOperations.FixedTimeEquals(u.PwdHash, Rfc2898DeriveBytes.Pbkdf2(password, u.Salt, 10000, HashAlgorithmName.SHA256, 32));

    private static void CheckPassword(string pwd)
    {
        if (pwd.Length < 6 || pwd.Length > 32) throw new ApiError(400, "密码长度需为 6-32 位");
    }

    private static bool IsPhone(string s) => Regex.IsMatch(s, "^1[0-9]{10}$");

    // ---------- 验证码 / 短信 ----------

    private JsonObject NewCaptcha()
    {
        string id = Hex(12), answer = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        _captchas[id] = (answer, Now + 300);
        return new JsonObject
        {
            ["captcha_id"] = id, ["type"] = "image", ["expires_in"] = 300,
            ["data"] = new JsonObject { ["image"] = Convert.ToBase64String(CaptchaImage.Png(answer)) },
        };
    }

    // 一次性:无论对错都作废
    private void CheckCaptcha(JsonElement d)
    {
        if (!_captchas.Remove(Str(d, "captcha_id"), out var c) || c.Expires < Now
            || !string.Equals(c.Answer, Str(d, "captcha_answer").Trim(), StringComparison.OrdinalIgnoreCase))
            throw new ApiError(400, "验证码错误或已过期");
    }

    private void SendSms(string phone, string purpose)
    {
        string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        _sms[phone] = (code, purpose, Now + 300);
        SmsSent?.Invoke(phone, code);
    }

    private void CheckSms(string phone, string purpose, string code)
    {
        if (!_sms.TryGetValue(phone, out var s) || s.Purpose != purpose || s.Expires < Now || s.Code != code.Trim())
            throw new ApiError(400, "短信验证码错误或已过期");
        _sms.Remove(phone);
    }

    // ---------- 点数 / 套餐 / 兑换 / 抽奖 ----------

    private void AddPoints(User u, double delta, string source, string remark)
    {
        u.Points += delta;
        if (delta > 0) u.TotalPoints += delta;
        u.PointLogs.Insert(0, new JsonObject { ["source"] = source, ["points"] = delta, ["remark"] = remark, ["status"] = 0, ["created_at"] = Now });
    }

    private bool VipActive(User u) => u.Level.Length > 0 && u.PlanExpireAt > Now;
    private int CastLimitOf(User u) => VipActive(u) ? u.CastLimit : FreeCastLimit;

    private void GrantPlan(User u, Plan p)
    {
        u.PlanExpireAt = Math.Max(Now, u.PlanExpireAt) + p.Days * 86400L;
        u.Level = p.Level;
        u.CastLimit = p.DeviceCount;
        if (p.BonusPoints > 0) AddPoints(u, p.BonusPoints, "plan", "开通" + p.Name + "赠送");
    }

    private JsonObject Exchange(User me, JsonElement d)
    {
        var item = ShopItems.FirstOrDefault(i => i.Id == Long(d, "item_id")) ?? throw new ApiError(404, "商品不存在");
        if (me.ExchangeUnlockAt > Now) throw new ApiError(403, "账户兑换功能暂被锁定");
        if (item.Stock <= 0) throw new ApiError(409, "库存不足");
        if (item.PerUserTotalLimit > 0 && me.Exchanges.Count(x => x.ItemName == item.Name) >= item.PerUserTotalLimit) throw new ApiError(409, "已达兑换次数上限");
        if (me.Points < item.PointsCost) throw new ApiError(400, "点数不足");
        string contact = Str(d, "contact_info").Trim();
        if (item.Type == 2 && contact.Length == 0) throw new ApiError(400, "请填写收货联系方式");
        item.Stock--;
        AddPoints(me, -item.PointsCost, "exchange", "兑换 " + item.Name);
        me.Spent += item.PointsCost;
        var x = new ExchangeRec
        {
            Id = ++_seq, ItemName = item.Name, PointsSpent = item.PointsCost, ItemType = item.Type, ContactInfo = contact, CreatedAt = Now,
            // 虚拟商品即时发放兑换码;实物待人工发货
            Status = item.Type == 2 ? 0 : 1, DeliverText = item.Type == 2 ? "" : Hex(8).ToUpperInvariant(),
        };
        me.Exchanges.Insert(0, x);
        return new JsonObject
        {
            ["intID"] = x.Id, ["item_name"] = x.ItemName, ["deliver_text"] = x.DeliverText, ["status"] = item.Type == 2 ? 4 : x.Status,
            ["new_points"] = me.Points, ["new_stock"] = item.Stock,
        };
    }

    private void ResetLotteryDay(User u)
    {
        if (u.LotteryDay == Day(0)) return;
        u.LotteryDay = Day(0);
        u.LotteryToday = 0;
    }

    private JsonObject Draw(User me)
    {
        ResetLotteryDay(me);
        if (!Lottery.Enabled || Lottery.Sectors.Count == 0) throw new ApiError(403, "转盘暂未开放");
        if (me.NeedBindPhone) throw new ApiError(403, "请先绑定手机号");
        if (me.ExchangeUnlockAt > Now) throw new ApiError(403, "账户抽奖功能暂被锁定");
        if (Lottery.DailyLimit > 0 && me.LotteryToday >= Lottery.DailyLimit) throw new ApiError(409, "今日抽奖次数已用完");
        if (me.Points < Lottery.CostPoints) throw new ApiError(400, "点数不足");
        AddPoints(me, -Lottery.CostPoints, "lottery", "转盘抽奖");
        me.Spent += Lottery.CostPoints;
        me.LotteryToday++;
        me.LotteryTotal++;
        double roll = Random.Shared.NextDouble() * Lottery.Sectors.Sum(s => s.Rate);
        int idx = 0;
        for (; idx < Lottery.Sectors.Count - 1 && roll >= Lottery.Sectors[idx].Rate; idx++) roll -= Lottery.Sectors[idx].Rate;
        var s = Lottery.Sectors[idx];
        string deliver = "";
        int status = 1;
        if (s.Type == 1) AddPoints(me, s.Points, "lottery", "转盘中奖 " + s.Name);
        else if (s.Type == 2) deliver = Hex(8).ToUpperInvariant();
        else if (s.Type == 4) me.PlanExpireAt = Math.Max(Now, me.PlanExpireAt) + s.Days * 86400L;
        var log = new JsonObject
        {
            ["prize_name"] = s.Name, ["prize_type"] = s.Type, ["points"] = s.Points, ["cost_points"] = Lottery.CostPoints,
            ["deliver"] = deliver, ["days"] = s.Days, ["status"] = status, ["created_at"] = Now,
        };
        me.LotteryLogs.Insert(0, log);
        var r = (JsonObject)log.DeepClone();
        r["balance"] = me.Points;
        r["today_count"] = me.LotteryToday;
        r["sector_idx"] = idx;
        return r;
    }

    // ---------- JSON ----------

    private JsonObject UserJson(User u)
    {
        var active = u.Devices.Values.Where(v => v.Active).ToList();
        return new JsonObject
        {
            ["user"] = u.Account, ["invite_code"] = u.InviteCode, ["points"] = u.Points, ["total_points"] = u.TotalPoints,
            ["level"] = u.Level, ["level_rate"] = 1, ["base_rate"] = 1, ["plan_expire_at"] = u.PlanExpireAt,
            ["plan_expired"] = u.PlanExpireAt > 0 && u.PlanExpireAt <= Now, ["cast_limit"] = CastLimitOf(u), ["cast_count"] = active.Count,
            ["total_online_hours"] = Math.Round(u.Devices.Values.Sum(OnlineSeconds) / 3600.0, 2), ["today_online_hours"] = 0,
            ["user_type"] = VipActive(u) ? 1 : 0, ["today_is_checkin"] = u.CheckinDay == Day(0), ["checkin_run_total"] = u.Streak,
            ["cached_phpo"] = u.Spent,
            ["cast_devices"] = new JsonArray(active.Select(v => (JsonNode)new JsonObject { ["cast_device_id"] = v.Id, ["cast_device_name"] = v.Name }).ToArray()),
            ["register_time"] = u.RegisterTime, ["last_login_time"] = u.LastLoginTime, ["avatar_url"] = "", ["phone"] = u.Phone,
            ["need_bind_phone"] = u.NeedBindPhone ? 1 : 0, ["exchange_unlock_at"] = u.ExchangeUnlockAt, ["exchange_unlock_days"] = u.ExchangeUnlockDays, ["pending_points"] = 0,
        };
    }

    private static JsonObject PlanJson(Plan p) => new()
    {
        ["id"] = p.Id, ["name"] = p.Name, ["category_id"] = p.CategoryId, ["days"] = p.Days, ["price"] = p.PriceFen,
        ["description"] = "", ["device_count"] = p.DeviceCount, ["bonus_points"] = p.BonusPoints, ["sort"] = p.Id,
    };

    private JsonObject ResourceJson(User me, Resource r) => new()
    {
        ["id"] = r.Id, ["name"] = r.Name, ["version"] = r.Version, ["file_size"] = r.FileSize.ToString(), ["icon"] = "", ["intro"] = r.Intro,
        ["type"] = r.CategoryId, ["type_name"] = ResourceCategories.FirstOrDefault(k => k.Id == r.CategoryId)?.Name ?? "",
        ["required_points"] = r.RequiredPoints, ["locked"] = r.VipOnly && !VipActive(me), ["lock_reason"] = r.VipOnly && !VipActive(me) ? "会员专享" : "",
        ["owned"] = me.OwnedResources.Contains(r.Id),
    };

    private Device UpsertDevice(User u, JsonElement d)
    {
        string id = Str(d, "cast_device_id");
        if (id.Length == 0) throw new ApiError(400, "缺少设备标识");
        if (!u.Devices.TryGetValue(id, out var v)) u.Devices[id] = v = new Device { Id = id, FirstOnline = Now };
        v.Name = Str(d, "cast_device_name");
        v.Model = Str(d, "device_model");
        v.Serial = Str(d, "serial");
        v.Resolution = Str(d, "resolution");
        v.LastOnline = Now;
        return v;
    }

    private long OnlineSeconds(Device v) => v.OnlineSeconds + (v.Active ? Now - v.ActiveSince : 0);

    // 列表型应答:客户端从 d["记录列表"] 读
    private static JsonObject List(JsonArray items) => new() { ["记录列表"] = items };

    private static JsonObject Page(IEnumerable<JsonObject> all, JsonElement d)
    {
        var list = all.ToList();
        int page = Math.Max(1, (int)Long(d, "page", 1)), size = Math.Clamp((int)Long(d, "page_size", 20), 1, 100);
        return new JsonObject
        {
            ["记录列表"] = new JsonArray(list.Skip((page - 1) * size).Take(size).Select(x => x.DeepClone()).ToArray()),
            ["total"] = list.Count,
        };
    }

    private static string Str(JsonElement d, string name)
        => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static long Long(JsonElement d, string name, long def = 0)
        => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : def;

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    private string Day(int offset) => DateTimeOffset.FromUnixTimeSeconds(Now).AddDays(offset).ToString("yyyy-MM-dd");
}

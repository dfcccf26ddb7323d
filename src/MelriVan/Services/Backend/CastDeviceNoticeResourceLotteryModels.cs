/*
 * Turns backend JSON responses into plain mutable objects: devices, feedback, notices, captcha
 * challenges, resources, app variables and lottery data. Each type's static Parse reads fields
 * from a JsonElement by snake_case key through the CastJson helpers. Each ParseList wraps Parse
 * over an array. Read-only properties then derive display text or flags from the parsed values,
 * such as OnlineHoursText, ProgressPercent, PointsText and ResultText. Some fields have a fallback
 * key, tried only when the first key reads as 0: createtime before created_at, and id before
 * app_id. String properties default to "" and lists to empty, so a freshly built object never
 * holds null in them.
 */
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>由后台合作商代播的一台设备(<c>device.list</c> 的一项)。</summary>
public sealed class CastDevice
{
    /// <summary>设备 ID。</summary>
    public string DeviceId { get; set; } = "";
    /// <summary>后台记录的设备名。</summary>
    public string DeviceName { get; set; } = "";
    /// <summary>机型。</summary>
    public string DeviceModel { get; set; } = "";
    /// <summary>序列号。</summary>
    public string Serial { get; set; } = "";
    /// <summary>分辨率,如 <c>720*1280</c>。</summary>
    public string Resolution { get; set; } = "";
    /// <summary>首次上线 Unix 时间。</summary>
    public long FirstOnlineAt { get; set; }
    /// <summary>最近一次上线 Unix 时间。</summary>
    public long LastOnlineAt { get; set; }
    /// <summary>累计在线秒数。</summary>
    public long OnlineSeconds { get; set; }
    /// <summary>当前是否在投屏。</summary>
    public bool CastActive { get; set; }
    /// <summary>当前正在播放的内容名称。</summary>
    public string CastName { get; set; } = "";
    /// <summary>归属状态:1 正常、0 已停用。</summary>
    public int Status { get; set; } = 1;

    /// <summary>在线时长文案(分钟或小时)。</summary>
    public string OnlineHoursText =>
        OnlineSeconds < 3600 ? $"{OnlineSeconds / 60.0:0.#} 分钟" : $"{OnlineSeconds / 3600.0:0.#} 小时";
    /// <summary>最近上线的显示文案。</summary>
    public string LastOnlineText => CastJson.TimeText(LastOnlineAt);

    /// <summary>设备是否已被禁用。</summary>
    public bool Disabled => Status == 0;

    /// <summary>是否下发了免验证推进度。</summary>
    public bool HasProgressFields { get; set; }

    /// <summary>免验证任务当前已完成秒数。</summary>
    public long ProgressSec { get; set; }
    /// <summary>免验证任务总需秒数。</summary>
    public long ThresholdSec { get; set; }

    /// <summary>服务端真正下发进度时才显示进度条。</summary>
    public bool HasProgress => HasProgressFields && ProgressSec > 0 && ThresholdSec > 0;
    /// <summary>免验证任务完成百分比，上限钉死 100，按秒换算。</summary>
    public double ProgressPercent => ThresholdSec <= 0
        ? 0
        : Math.Clamp(ProgressSec * 100.0 / ThresholdSec, 0, 100);
    /// <summary>免验证任务进度文本，按分钟显示。</summary>
    public string ProgressText => $"累计 {Math.Max(0, ProgressSec) / 60} / {ThresholdSec / 60} 分钟";

    /// <summary>停用状态的文案。</summary>
    public string DisabledText => Disabled ? "已暂停投屏" : "";

    /// <summary>从 JSON 解析。</summary>
    public static CastDevice Parse(JsonElement e) => new()
    {
        DeviceId = CastJson.Str(e, "device_id"),
        DeviceName = CastJson.Str(e, "device_name"),
        DeviceModel = CastJson.Str(e, "device_model"),
        Serial = CastJson.Str(e, "serial"),
        Resolution = CastJson.Str(e, "resolution"),
        FirstOnlineAt = CastJson.UnixOrRfc3339(e, "first_online_at"),
        LastOnlineAt = CastJson.UnixOrRfc3339(e, "last_online_at"),
        OnlineSeconds = CastJson.Int64(e, "online_seconds"),
        CastActive = CastJson.Bool(e, "cast_active"),
        CastName = CastJson.Str(e, "cast_name"),
        Status = CastJson.Int32(e, "status", 1),
        HasProgressFields = e.TryGetProperty("progress_sec", out _) || e.TryGetProperty("threshold_sec", out _),
        ProgressSec = CastJson.Int64(e, "progress_sec"),
        ThresholdSec = CastJson.Int64(e, "threshold_sec"),
    };

    /// <summary>解析设备列表。</summary>
    public static List<CastDevice> ParseList(JsonElement e)
    {
        // A new list is built on every call, so the caller owns it and can change it without
        // affecting later parses.
        var list = new List<CastDevice>();
        // EnumerateArray throws when the element is not an array, so this check makes null, an
        // object or an undefined element yield an empty list. Items are parsed one by one with no
        // filtering, so server order and any duplicate devices are kept.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) list.Add(Parse(item));
        // An empty list, not null, is returned when the input was not an array, so callers can
        // bind or iterate it directly.
        return list;
    }
}

/// <summary>历史反馈。<c>reply</c> 即工作人员回复。</summary>
public sealed class CastFeedback
{
    /// <summary>反馈内容。</summary>
    public string Content { get; set; } = "";
    /// <summary>工作人员回复;为空时栏位不显示。</summary>
    public string Reply { get; set; } = "";
    /// <summary>0 待处理、1 已处理。</summary>
    public int Status { get; set; }
    /// <summary>提交时间。</summary>
    public long CreatedAt { get; set; }
    /// <summary>提交时间文案。</summary>
    public string CreatedText => CastJson.TimeText(CreatedAt);
    /// <summary>是否已有工作人员回复。</summary>
    public bool HasReply => !string.IsNullOrEmpty(Reply);

    /// <summary>从 JSON 解析。</summary>
    public static CastFeedback Parse(JsonElement e) => new()
    {
        Content = CastJson.Str(e, "content"),
        Reply = CastJson.Str(e, "reply"),
        Status = CastJson.Int32(e, "status"),
        CreatedAt = CastJson.UnixOrRfc3339(e, "createtime") != 0
            ? CastJson.UnixOrRfc3339(e, "createtime")
            : CastJson.UnixOrRfc3339(e, "created_at"),
    };

    /// <summary>解析反馈历史。</summary>
    public static List<CastFeedback> ParseList(JsonElement e)
    {
        // Feedback history gets a new list per call, the same as the other ParseList methods.
        var list = new List<CastFeedback>();
        // Without this check, a response whose history node is null or an object would throw in
        // EnumerateArray; with it, that case shows as no history. Entries keep server order.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) list.Add(Parse(item));
        // The result is empty when the node is missing or not an array, so callers cannot tell "no
        // feedback" from "malformed node".
        return list;
    }
}

/// <summary>登录前拉取的公告(<c>app.notice</c>)。</summary>
public sealed class CastNotice
{
    /// <summary>公告标题。</summary>
    public string Title { get; set; } = "";
    /// <summary>公告正文,纯文本。</summary>
    public string Content { get; set; } = "";
    /// <summary>客户端拿到公告的时间。</summary>
    public DateTime ReceivedAt { get; set; } = DateTime.Now;
    /// <summary>是否以弹窗样式展示。</summary>
    public bool Popup { get; set; }

    /// <summary>从 JSON 解析。</summary>
    public static CastNotice Parse(JsonElement e) => new()
    {
        Title = CastJson.Str(e, "title"),
        Content = CastJson.Str(e, "content"),
        Popup = CastJson.Bool(e, "popup"),
    };
}

/// <summary>远程消息(<c>notice.unread</c> 的一项),对应后台"远程消息"。</summary>
public sealed class CastUnreadNotice
{
    /// <summary>消息 ID。</summary>
    public long Id { get; set; }
    /// <summary>消息标题。</summary>
    public string Title { get; set; } = "";
    /// <summary>消息正文,纯文本。</summary>
    public string Content { get; set; } = "";
    /// <summary>是否以弹窗样式展示。</summary>
    public bool Popup { get; set; }
    /// <summary>发送时间。</summary>
    public long SentAt { get; set; }
    /// <summary>发送时间文案。</summary>
    public string SentText => CastJson.TimeText(SentAt);

    /// <summary>从 JSON 解析。</summary>
    public static CastUnreadNotice Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "id"),
        Title = CastJson.Str(e, "title"),
        Content = CastJson.Str(e, "content"),
        Popup = CastJson.Bool(e, "popup"),
        SentAt = CastJson.Int64(e, "created_at"),
    };
}

/// <summary>登录响应里附带的兑换提示(<c>notice</c> 节点)。</summary>
public sealed class CastExchangeNotice
{
    /// <summary>兑换的权益名称。</summary>
    public string ItemName { get; set; } = "";
    /// <summary>提示文案。</summary>
    public string Msg { get; set; } = "";
    /// <summary>发货结果文案。</summary>
    public string DeliverText { get; set; } = "";
    /// <summary>0 待处理、1 已完成。</summary>
    public int Status { get; set; }

    /// <summary>从 JSON 解析。</summary>
    public static CastExchangeNotice Parse(JsonElement e) => new()
    {
        ItemName = CastJson.Str(e, "item_name"),
        Status = CastJson.Int32(e, "status"),
        Msg = CastJson.Str(e, "msg"),
        DeliverText = CastJson.Str(e, "deliver_text"),
    };
}

/// <summary>登录验证码的一次验证挑战。没启用验证码时服务端直接返回
/// <c>{"no_captcha": true}</c>,此时 <see cref="NoCaptcha"/> 为真、其余字段为空。
/// </summary>
public sealed class CastCaptchaChallenge
{
    /// <summary>服务端未启用验证码。</summary>
    public bool NoCaptcha { get; set; }
    /// <summary>兑换 token 的凭证,提交登录时要原样带回。</summary>
    public string CaptchaId { get; set; } = "";
    /// <summary>挑战类型:<c>WORD</c> 按文字点选、<c>image</c> 文字输入、<c>DRAG_RADIO/DRAG_NEG</c> 拼图。</summary>
    public string Type { get; set; } = "";
    /// <summary>整张背景图 Base64。文字输入时就是题图;拼图时只作参考,不用来算差值。</summary>
    public string Image { get; set; } = "";
    /// <summary>透明背景的拼图大底图 Base64,客户端拿它算缺口差值。</summary>
    public string MasterImage { get; set; } = "";
    /// <summary>滑块要移动的小块 Base64。</summary>
    public string TileImage { get; set; } = "";
    /// <summary>滑块小块宽度(服务端原图像素)。</summary>
    public double TileWidth { get; set; }
    /// <summary>滑块小块高度(服务端原图像素)。</summary>
    public double TileHeight { get; set; }
    /// <summary>点选题干缩略图 Base64(指示用户点哪些字)。</summary>
    public string ThumbImage { get; set; } = "";
    /// <summary>要按顺序点选的文字列表,顺序即题意。</summary>
    public List<string> Texts { get; set; } = new();
    /// <summary>拼图小圆点直径(服务端原图像素)。</summary>
    public double DotSize { get; set; }
    /// <summary>距过期还剩的秒数。</summary>
    public long ExpiresIn { get; set; }

    /// <summary>是否是点选题(<see cref="Texts"/> 去点)。</summary>
    public bool IsClickWord => Type == "WORD";
    /// <summary>是否是拼图题。</summary>
    public bool IsDrag => Type is "DRAG_RADIO" or "DRAG_NEG";
    /// <summary>是否是文字输入题:用户看图后在输入框输入背景上随机出现的一串文字再提交。</summary>
    public bool IsImageInput => Type == "image";

    /// <summary>从 JSON 解析。</summary>
    public static CastCaptchaChallenge Parse(JsonElement e)
    {
        // Starts from defaults: NoCaptcha false, all strings empty, sizes 0 and Texts empty. Each
        // early return below hands back this partly filled object.
        var c = new CastCaptchaChallenge();
        // A non-object payload such as null or an array returns the empty challenge. Because Type
        // is "", none of IsClickWord, IsDrag or IsImageInput is true, and NoCaptcha is also false,
        // so callers see neither a puzzle nor the no-captcha flag.
        if (e.ValueKind != JsonValueKind.Object) return c;
        // The no_captcha flag is checked before anything else. When it is true, every other field
        // in the payload is ignored, even if the server sent some.
        if (CastJson.Bool(e, "no_captcha"))
        {
            // Only NoCaptcha is set on this path, which matches the class contract that all other
            // fields stay empty.
            c.NoCaptcha = true;
            // Returning here skips reading captcha_id, so CaptchaId stays "" and has nothing to
            // send back at login.
            return c;
        }
        // The id and type are read at the top level, outside the data node, so they are set even
        // when data is missing.
        c.CaptchaId = CastJson.Str(e, "captcha_id");
        // Type is later compared case-sensitively: "WORD", "DRAG_RADIO" and "DRAG_NEG" are upper
        // case but "image" is lower case. A value like "IMAGE" or "word" therefore matches no
        // kind.
        c.Type = CastJson.Str(e, "type");
        // ExpiresIn is a remaining-seconds count as sent. It is not converted to an absolute time
        // here, so any countdown must start from when the response arrived.
        c.ExpiresIn = CastJson.Int64(e, "expires_in");
        // All image and geometry fields sit under the nested data object. If data is absent or not
        // an object, they keep their defaults ("" and 0), while CaptchaId, Type and ExpiresIn are
        // still filled.
        if (e.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            // Image is read for every type. For drag puzzles it is only a reference, and
            // MasterImage below is the one used for the gap calculation.
            c.Image = CastJson.Str(data, "image");
            c.MasterImage = CastJson.Str(data, "master_image");
            c.TileImage = CastJson.Str(data, "tile_image");
            // Tile size and dot size are read with Num into doubles in the server image's pixel
            // units. A client drawing at another scale has to convert them itself.
            c.TileWidth = CastJson.Num(data, "tile_width");
            c.TileHeight = CastJson.Num(data, "tile_height");
            // ThumbImage is the prompt image for word-click challenges. It is read for every type
            // and simply stays "" when the server omits it.
            c.ThumbImage = CastJson.Str(data, "thumb_image");
            c.DotSize = CastJson.Num(data, "dot_size");
            // Only string elements with at least one character are kept, and in their original
            // order, because the click order is the answer. For example ["甲", "", 3, null, "乙"]
            // gives Texts = ["甲", "乙"]. A non-array texts node leaves Texts empty.
            if (data.TryGetProperty("texts", out var texts) && texts.ValueKind == JsonValueKind.Array)
                foreach (var t in texts.EnumerateArray())
                    if (t.ValueKind == JsonValueKind.String && t.GetString() is { Length: > 0 } s) c.Texts.Add(s);
        }
        // Reached with data parsed or skipped. Callers should check the IsClickWord, IsDrag or
        // IsImageInput flags, because an unknown Type still returns a populated object.
        return c;
    }
}

/// <summary>资源分类。</summary>
public sealed class CastResourceCategory
{
    /// <summary>分类 ID。</summary>
    public long Id { get; set; }
    /// <summary>分类名称。</summary>
    public string Name { get; set; } = "";
    /// <summary>分类下的资源数。</summary>
    public int Count { get; set; }

    /// <summary>从 JSON 解析。</summary>
    public static CastResourceCategory Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "id") != 0 ? CastJson.Int64(e, "id") : CastJson.Int64(e, "app_id"),
        Name = CastJson.Str(e, "name"),
        Count = CastJson.Int32(e, "count"),
    };

    /// <summary>解析分类列表。</summary>
    public static List<CastResourceCategory> ParseList(JsonElement e)
    {
        // A new category list is built per call.
        var list = new List<CastResourceCategory>();
        // A missing or non-array categories node yields an empty list instead of an exception.
        // Each item's Id falls back from id to app_id inside Parse.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) list.Add(Parse(item));
        // Categories are returned in server order, with no sorting or de-duplication by Id.
        return list;
    }
}

/// <summary>资源列表的一项。</summary>
public sealed class CastResourceItem
{
    /// <summary>资源 ID。</summary>
    public long Id { get; set; }
    /// <summary>资源名称。</summary>
    public string Name { get; set; } = "";
    /// <summary>版本号,如 <c>1.10.1</c>。</summary>
    public string Version { get; set; } = "";
    /// <summary>安装包大小文案,带单位。</summary>
    public string Size { get; set; } = "";
    /// <summary>图标地址,服务端输出。</summary>
    public string Icon { get; set; } = "";
    /// <summary>简介。</summary>
    public string Intro { get; set; } = "";
    /// <summary>所属分类 ID。</summary>
    public long CategoryId { get; set; }
    /// <summary>所属分类名称。</summary>
    public string CategoryName { get; set; } = "";

    /// <summary>兑换所需萌点,≤0 表示免费。</summary>
    public double RequiredPoints { get; set; }
    /// <summary>当前用户是否无权获取这个资源。</summary>
    public bool Locked { get; set; }
    /// <summary>无权获取时展示的原因文案。</summary>
    public string LockReason { get; set; } = "";
    /// <summary>当前用户是否已兑换过该资源。</summary>
    public bool Owned { get; set; }

    /// <summary>价格文案;免费显示"免费"。</summary>
    public string PointsText => RequiredPoints > 0 ? CastJson.QtyText(RequiredPoints) + " 萌点" : "免费";
    /// <summary>是否因权限不足而 <see cref="Locked"/>,且确实有可展示的原因。</summary>
    public bool HasLock => Locked && !string.IsNullOrEmpty(LockReason);
    /// <summary>是否有版本号可展示。</summary>
    public bool HasVersion => !string.IsNullOrEmpty(Version);
    /// <summary>是否有图标可显示。</summary>
    public bool HasIcon => !string.IsNullOrEmpty(IconImage);
    /// <summary>图标显示源。</summary>
    public string IconImage { get; set; } = "";

    /// <summary>从 JSON 解析。</summary>
    public static CastResourceItem Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "id") != 0 ? CastJson.Int64(e, "id") : CastJson.Int64(e, "app_id"),
        Name = CastJson.Str(e, "name"),
        Version = CastJson.Str(e, "version"),
        Size = CastJson.Str(e, "file_size"),
        Icon = CastJson.Str(e, "icon"),
        Intro = CastJson.Str(e, "intro"),
        CategoryId = CastJson.Int64(e, "type"),
        CategoryName = CastJson.Str(e, "type_name"),
        RequiredPoints = CastJson.Num(e, "required_points"),
        Locked = CastJson.Bool(e, "locked"),
        LockReason = CastJson.Str(e, "lock_reason"),
        Owned = CastJson.Bool(e, "owned"),
    };

    /// <summary>解析资源列表。</summary>
    public static List<CastResourceItem> ParseList(JsonElement e)
    {
        // Resource items get their own list per call, built the same way as the other ParseList
        // methods.
        var list = new List<CastResourceItem>();
        // Non-array input gives an empty list. Parse maps the server's type and type_name keys to
        // CategoryId and CategoryName, and id to Id with an app_id fallback.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) list.Add(Parse(item));
        // IconImage is not filled by Parse, so HasIcon is false for every returned item until a
        // caller sets IconImage, even when Icon holds an address.
        return list;
    }
}

/// <summary>资源下载链接。<see cref="ChargedPoints"/> 是按次扣费时本次实扣。</summary>
public sealed class CastResourceDownload
{
    /// <summary>下载地址。</summary>
    public string Url { get; set; } = "";
    /// <summary>文件名。</summary>
    public string Name { get; set; } = "";
    /// <summary>按次扣费时本次实扣的萌点;未开启按次扣费则为 0。</summary>
    public double ChargedPoints { get; set; }

    /// <summary>从 JSON 解析。</summary>
    public static CastResourceDownload Parse(JsonElement e) => new()
    {
        Url = CastJson.Str(e, "down_url"),
        Name = CastJson.Str(e, "name"),
        ChargedPoints = CastJson.Num(e, "charged_points"),
    };
}

/// <summary>启动器变量(<c>mofeiapp.var.list</c> 的一项)。</summary>
public sealed class CastAppVar
{
    /// <summary>变量键。</summary>
    public string Name { get; set; } = "";
    /// <summary>变量类型:<c>text</c> 等,决定客户端按什么口径读<see cref="Content"/>。</summary>
    public string Type { get; set; } = "";
    /// <summary>变量内容,原样返回;按<see cref="Type"/>读。</summary>
    public string Content { get; set; } = "";

    /// <summary>从 JSON 解析。</summary>
    public static CastAppVar Parse(JsonElement e) => new()
    {
        Name = CastJson.Str(e, "name"),
        Type = CastJson.Str(e, "type"),
        Content = CastJson.Str(e, "content"),
    };
}

/// <summary>QQ/微信等联系方式。</summary>
public sealed class ContactInfo
{
    /// <summary>运营 QQ 号;原样保存,空表示未配置。</summary>
    public string QQ { get; set; } = "";
    /// <summary>微信号;原样保存,空表示未配置。</summary>
    public string WX { get; set; } = "";
}

/// <summary>抽奖奖品/转盘扇区。</summary>
public sealed class CastLotterySector
{
    /// <summary>奖品 ID。</summary>
    public long Id { get; set; }
    /// <summary>奖品名称。</summary>
    public string Name { get; set; } = "";
    /// <summary>奖品类型:萌点、优惠券等。</summary>
    public int Type { get; set; }
    /// <summary>萌点奖品的数值;其它奖品类型为 0。</summary>
    public double Points { get; set; }
    /// <summary>中奖概率权重。</summary>
    public int Rate { get; set; }
    /// <summary>是否垫转盘角度的占位扇区。</summary>
    public bool IsFiller { get; set; }

    /// <summary>从 JSON 解析。</summary>
    public static CastLotterySector Parse(JsonElement e) => new()
    {
        Id = CastJson.Int64(e, "id"),
        Name = CastJson.Str(e, "name"),
        Type = CastJson.Int32(e, "type"),
        Points = CastJson.Num(e, "points"),
        Rate = CastJson.Int32(e, "rate"),
        IsFiller = CastJson.Bool(e, "is_filler"),
    };
}

/// <summary>抽奖界面的配置(<c>lottery.info</c>)。禁用时 <see cref="Enabled"/> 为假,其余字段按零值保留。</summary>
public sealed class CastLotteryInfo
{
    /// <summary>抽奖活动是否开放。</summary>
    public bool Enabled { get; set; }
    /// <summary>界面标题。</summary>
    public string Title { get; set; } = "";
    /// <summary>转盘图地址。</summary>
    public string WheelUrl { get; set; } = "";
    /// <summary>每次抽奖消耗的萌点。</summary>
    public double CostPoints { get; set; }
    /// <summary>用户当日抽奖上限。</summary>
    public int DailyLimit { get; set; }
    /// <summary>用户累计抽奖上限。</summary>
    public int TotalLimit { get; set; }
    /// <summary>用户当日已抽次数。</summary>
    public long TodayCount { get; set; }
    /// <summary>用户累计已抽次数。</summary>
    public long TotalCount { get; set; }
    /// <summary>当前萌点余额。</summary>
    public double Balance { get; set; }
    /// <summary>转盘扇区列表。</summary>
    public List<CastLotterySector> Sectors { get; set; } = new();

    /// <summary>解析界面配置。</summary>
    public static CastLotteryInfo Parse(JsonElement e)
    {
        // The flat fields are read straight from the top-level object. When Enabled is false, the
        // other fields still take whatever values the payload holds, or their defaults.
        var info = new CastLotteryInfo
        {
            Enabled = CastJson.Bool(e, "enabled"),
            Title = CastJson.Str(e, "title"),
            CostPoints = CastJson.Num(e, "cost_points"),
            DailyLimit = CastJson.Int32(e, "daily_limit"),
            TotalLimit = CastJson.Int32(e, "total_limit"),
            TodayCount = CastJson.Int64(e, "today_count"),
            TotalCount = CastJson.Int64(e, "total_count"),
            Balance = CastJson.Num(e, "balance"),
            WheelUrl = CastJson.Str(e, "wheel_url"),
        };
        // TryGetProperty itself requires e to be a JSON object. When sectors is missing,
        // default(JsonElement) is passed, whose ValueKind is Undefined, so ParseSectorList returns
        // an empty list and Sectors is never null.
        info.Sectors = ParseSectorList(e.TryGetProperty("sectors", out var sectors) ? sectors : default);
        // The returned info keeps Sectors as built above, replacing the empty default list from
        // construction.
        return info;
    }

    /// <summary>解析扇区列表。</summary>
    public static List<CastLotterySector> ParseSectorList(JsonElement e)
    {
        // ParseSectorList is public and static, so it can also parse a bare sector array from
        // another response.
        var list = new List<CastLotterySector>();
        // Any non-array input, including the Undefined default passed from Parse, yields no
        // sectors. Filler sectors are not filtered out, so IsFiller entries stay in their served
        // positions.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) list.Add(CastLotterySector.Parse(item));
        // Sector order matches the server array, so a position in this list counts filler sectors
        // too.
        return list;
    }
}

/// <summary>一次抽奖的结果(<c>lottery.draw</c>)。</summary>
public sealed class CastLotteryDrawResult
{
    /// <summary>中奖奖品名称。</summary>
    public string PrizeName { get; set; } = "";
    /// <summary>中奖奖品类型:萌点/优惠券等。</summary>
    public int PrizeType { get; set; }
    /// <summary>中奖萌点奖品的数值;其它奖品类型为 0。</summary>
    public double Points { get; set; }
    /// <summary>优惠券卡密类奖品的兑换凭证。</summary>
    public string Deliver { get; set; } = "";
    /// <summary>抽奖后的萌点余额。</summary>
    public double Balance { get; set; }
    /// <summary>本次消耗的萌点。</summary>
    public double CostPoints { get; set; }
    /// <summary>当日抽奖次数。</summary>
    public long TodayCount { get; set; }
    /// <summary>落入的转盘扇区下标,客户端据此转动转盘。</summary>
    public int SectorIndex { get; set; }
    /// <summary>延长到期奖品的天数。</summary>
    public int Days { get; set; }
    /// <summary>抽奖记录状态。</summary>
    public int Status { get; set; }

    /// <summary>中奖与否。</summary>
    public bool IsWin => PrizeType != 0;
    /// <summary>中奖萌点的显示文案。</summary>
    public string PointsText => $"获得 {CastJson.QtyText(Points)}";
    /// <summary>本次消耗的萌点显示文案。</summary>
    public string CostText => CastJson.QtyText(CostPoints);

    /// <summary>从 JSON 解析。</summary>
    public static CastLotteryDrawResult Parse(JsonElement e) => new()
    {
        PrizeName = CastJson.Str(e, "prize_name"),
        PrizeType = CastJson.Int32(e, "prize_type"),
        Points = CastJson.Num(e, "points"),
        Deliver = CastJson.Str(e, "deliver"),
        Balance = CastJson.Num(e, "balance"),
        CostPoints = CastJson.Num(e, "cost_points"),
        TodayCount = CastJson.Int64(e, "today_count"),
        SectorIndex = CastJson.Int32(e, "sector_idx"),
        Days = CastJson.Int32(e, "days"),
        Status = CastJson.Int32(e, "status"),
    };
}

/// <summary>抽奖记录的一项(<c>lottery.logs</c>)。</summary>
public sealed class CastLotteryLog
{
    /// <summary>中奖奖品名称。</summary>
    public string PrizeName { get; set; } = "";
    /// <summary>中奖奖品类型。</summary>
    public int PrizeType { get; set; }
    /// <summary>中奖萌点奖品的数值。</summary>
    public double Points { get; set; }
    /// <summary>本次消耗的萌点。</summary>
    public double CostPoints { get; set; }
    /// <summary>优惠券卡密类奖品的兑换凭证。</summary>
    public string Deliver { get; set; } = "";
    /// <summary>延长到期奖品的天数。</summary>
    public int Days { get; set; }
    /// <summary>抽奖记录状态。</summary>
    public int Status { get; set; }
    /// <summary>抽奖时间。</summary>
    public long CreatedAt { get; set; }

    /// <summary>中奖与否。</summary>
    public bool IsWin => PrizeType != 0;
    /// <summary>结果的展示文案,按奖品类型拼接说明。</summary>
    public string ResultText => PrizeType switch
    {
        1 => $"获得 {CastJson.QtyText(Points)} 萌点",
        2 => string.IsNullOrEmpty(Deliver) ? "优惠券已发放" : Deliver,
        4 => $"获得 {Days} 天",
        5 => Status == 1 ? "发货审核中" : Status == 2 ? "发货成功" : "发货失败",
        _ => "未中奖",
    };
    /// <summary>本次消耗的萌点显示文案。</summary>
    public string CostText => CostPoints > 0 ? $"消耗 {CastJson.QtyText(CostPoints)}" : "免费";
    /// <summary>抽奖时间的显示文案。</summary>
    public string CreatedText => CastJson.TimeText(CreatedAt);

    /// <summary>从 JSON 解析。</summary>
    public static CastLotteryLog Parse(JsonElement e) => new()
    {
        PrizeName = CastJson.Str(e, "prize_name"),
        PrizeType = CastJson.Int32(e, "prize_type"),
        Points = CastJson.Num(e, "points"),
        CostPoints = CastJson.Num(e, "cost_points"),
        Deliver = CastJson.Str(e, "deliver"),
        Days = CastJson.Int32(e, "days"),
        Status = CastJson.Int32(e, "status"),
        CreatedAt = CastJson.UnixOrRfc3339(e, "createtime") != 0
            ? CastJson.UnixOrRfc3339(e, "createtime")
            : CastJson.UnixOrRfc3339(e, "created_at"),
    };

    /// <summary>解析记录列表。</summary>
    public static List<CastLotteryLog> ParseList(JsonElement e)
    {
        // The lottery history gets a new list per call.
        var list = new List<CastLotteryLog>();
        // A non-array logs node yields an empty history. Each entry's CreatedAt is taken from
        // createtime, or from created_at when createtime reads as 0.
        if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) list.Add(Parse(item));
        // Records come back in server order, and ResultText for each is derived later from
        // PrizeType, Points, Deliver, Days and Status.
        return list;
    }
}

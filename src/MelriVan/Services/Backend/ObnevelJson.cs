using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelriVan.Services.Backend;

/// <summary>反序列化用的 JSON 选项:snake_case、写出时忽略 null、大小写不敏感。
/// <para>数值用 AllowReadingFromString:后端有的数值字段是字符串类型,
/// 不开这个选项反序列化会抛异常。</para>
/// </summary>
public static class ObnevelJson
{
    /// <summary>全局唯一的反序列化选项实例。</summary>
    public static readonly JsonSerializerOptions Opt = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}

/// <summary>启动器通用配置。</summary>
public class AppConfigData
{
    /// <summary>更新说明。</summary>
    public string UpdateNotes { get; set; } = "";
    /// <summary>版本号。</summary>
    public string Version { get; set; } = "";
    /// <summary>强制更新标志。</summary>
    public int ForceUpdate { get; set; } = 0;
    /// <summary>更新下载地址。</summary>
    public string UpdateUrl { get; set; } = "";
    /// <summary>更新文件名。</summary>
    public string UpdateFileName { get; set; } = "";
    /// <summary>更新文件 MD5。</summary>
    public string UpdateMd5 { get; set; } = "";
    /// <summary>维护公告。</summary>
    public string MaintainNotice { get; set; } = "";
    /// <summary>安卓安装包下载地址。</summary>
    public string ApkDownloadUrl { get; set; } = "";
    /// <summary>登录公告。</summary>
    public string Announcement { get; set; } = "";
    /// <summary>QQ 交流群。</summary>
    public string QqGroup { get; set; } = "";
    /// <summary>微信群。</summary>
    public string WechatGroup { get; set; } = "";
    /// <summary>联系 QQ。</summary>
    public string ContactQq { get; set; } = "";
    /// <summary>联系微信。</summary>
    public string ContactWx { get; set; } = "";
    /// <summary>banner 轮播。</summary>
    public List<CarouselItem> Carousels { get; set; } = new();
    /// <summary>下载包是否经可信源校验。</summary>
    public bool UpdateSourceVerified { get; set; }
}

/// <summary>站点下发的应用配置,字段名按服务端驼峰映射。</summary>
public class SiteAppConfig
{
    /// <summary>应用名称。</summary>
    [JsonPropertyName("appName")] public string AppName { get; set; } = "";
    /// <summary>版本号(非本客户端版本号)。</summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>下载地址(手机端口径)。</summary>
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
    /// <summary>更新说明(手机端口径)。</summary>
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    /// <summary>PC 端强制更新标志。</summary>
    [JsonPropertyName("pcForceUpdate")] public int PcForceUpdate { get; set; } = 0;
    /// <summary>PC 端版本号。</summary>
    [JsonPropertyName("pcVersion")] public string PcVersion { get; set; } = "";
    /// <summary>PC 端下载地址。</summary>
    [JsonPropertyName("pcDownloadUrl")] public string PcDownloadUrl { get; set; } = "";
    /// <summary>维护公告。</summary>
    [JsonPropertyName("maintainNotice")] public string MaintainNotice { get; set; } = "";
    /// <summary>系统公告。</summary>
    [JsonPropertyName("announcement")] public string Announcement { get; set; } = "";
}

/// <summary>首页 banner 轮播项。</summary>
public class CarouselItem
{
    /// <summary>轮播项 id。</summary>
    [JsonPropertyName("ID")] public int Id { get; set; }
    /// <summary>banner 文案。</summary>
    public string Title { get; set; } = "";
    /// <summary>点击跳转 URL(可为 <c>#</c>)。</summary>
    [JsonPropertyName("link")] public string Url { get; set; } = "";
    /// <summary>banner 图片直接 URL。</summary>
    [JsonPropertyName("image")] public string ImageUrl { get; set; } = "";
    /// <summary>排序(0 优先)。</summary>
    [JsonPropertyName("sort")] public int SortOrder { get; set; }
    /// <summary>0=已下架(隐藏)/1=正常。</summary>
    [JsonPropertyName("status")] public int Status { get; set; }
}

/*
 * Reads the site's banner list and app configuration over HTTP from a shared base URL that can be
 * replaced. Each fetch sends a GET and turns a non-success status into an HttpRequestException. It
 * then unwraps a JSON envelope whose code must be 0 before the data is returned. Banner image
 * addresses are rewritten against BaseUrl at parse time, so Configure has to run first for them to
 * point at the configured host.
 */
using System.Net.Http;
using System.Text.Json;
using MelriVan.Models;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services.Backend;

/// <summary>站点 API：首页轮播与应用配置读取。</summary>
public static class SiteApiClient
{
    public static readonly string DefaultBaseUrl = global::App.Models.Endpoints.DefaultHttp;
    public static string BaseUrl { get; private set; } = DefaultBaseUrl;

    /// <summary>由启动时从服务器拉到的 httpBase 覆盖；空则沿用出厂默认。</summary>
    public static void Configure(string httpBase)
    {
        if (!string.IsNullOrWhiteSpace(httpBase)) BaseUrl = httpBase.TrimEnd('/');
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Case-insensitive matching lets lowercase code, data and msg keys fill the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new() { PropertyNameCaseInsensitive = true };

    private sealed class ApiEnvelope<T> { public int Code { get; set; } public T? Data { get; set; } public string? Msg { get; set; } }
    private sealed class BannerPayload { public List<CarouselItem>? List { get; set; } }

    /// <summary>拉取首页轮播列表（已把相对路径补成绝对 URL）。</summary>
    public static async Task<List<CarouselItem>> FetchBannersAsync(CancellationToken ct = default)
    {
        using var resp = await Http.GetAsync(BaseUrl + UiStrings.ApiSiteMobileV3Banners(), ct);
        EnsureOk(resp, UiStrings.BannersErrLabel());
        var txt = await resp.Content.ReadAsStringAsync(ct);
        return ParseBanners(txt);
    }

    internal static List<CarouselItem> ParseBanners(string json)
    {
        var env = ParseEnvelope<BannerPayload>(json, UiStrings.BannersErrLabel());
        // A missing data or list value gives an empty list rather than an exception.
        var list = env.Data?.List ?? new List<CarouselItem>();
        foreach (var it in list) it.ImageUrl = ResolveSafeUrl(it.ImageUrl);
        return list;
    }

    /// <summary>拉取应用配置。</summary>
    public static async Task<SiteAppConfig> FetchAppConfigAsync(CancellationToken ct = default)
    {
        using var resp = await Http.GetAsync(BaseUrl + UiStrings.ApiSiteConfigAppV2(), ct);
        EnsureOk(resp, UiStrings.AppConfigErrLabel());
        var txt = await resp.Content.ReadAsStringAsync(ct);
        return ParseAppConfig(txt);
    }

    internal static SiteAppConfig ParseAppConfig(string json)
        => ParseEnvelope<SiteAppConfig>(json, UiStrings.AppConfigErrLabel()).Data ?? new SiteAppConfig();

    private static void EnsureOk(HttpResponseMessage resp, string label)
    {
        if (resp.IsSuccessStatusCode) return;
        var code = (int)resp.StatusCode;
        // Each listed status code maps to a fixed hint, and any other code gets the generic one.
        // The exception carries the status code so callers can inspect it.
        var hint = code switch { 404 => UiStrings.BannersHttp404(), 401 => UiStrings.BannersHttp401(), 403 => UiStrings.BannersHttp403(),
            408 => UiStrings.BannersHttp408(), 500 => UiStrings.BannersHttp500(), 502 => UiStrings.BannersHttp502(), 503 => UiStrings.BannersHttp503(), _ => UiStrings.BannersHttpUnknown() };
        throw new HttpRequestException($"{label}: HTTP {code} {hint}", null, resp.StatusCode);
    }

    private static ApiEnvelope<T> ParseEnvelope<T>(string json, string label)
    {
        // JSON null throws here, and malformed JSON throws from the deserializer itself. A nonzero
        // code throws with the server's code and message.
        var env = JsonSerializer.Deserialize<ApiEnvelope<T>>(json, JsonOpt) ?? throw new InvalidOperationException(label + UiStrings.EnvelopeParseFailed());
        if (env.Code != 0) throw new InvalidOperationException($"{label}: {env.Code} {env.Msg}");
        return env;
    }

    /// <summary>仅信任与当前 BaseUrl 同主机的 http/https 绝对地址。</summary>
    private static bool IsTrustedSiteUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var abs)) return false;
        if (abs.Scheme != Uri.UriSchemeHttp && abs.Scheme != Uri.UriSchemeHttps) return false;
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var site)) return false;
        // The host comparison ignores case and port, so only the scheme and host are checked.
        return abs.Host.Equals(site.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>图地址安全解析：本站绝对地址原样返回，外站地址返回空串，相对路径拼到当前 BaseUrl 下。</summary>
    private static string ResolveSafeUrl(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // An absolute address is kept only if it is http or https on the BaseUrl host; otherwise
        // it becomes empty. A relative path has its leading slashes trimmed and goes under the
        // landing prefix, e.g. "/img/a.png" becomes BaseUrl + prefix + "img/a.png".
        if (Uri.TryCreate(raw, UriKind.Absolute, out _))
            return IsTrustedSiteUrl(raw) ? raw : "";
        return BaseUrl + UiStrings.ApiSiteLandingV2Prefix() + raw.TrimStart('/');
    }

    /// <summary>把相对资产路径补成绝对 URL。
    /// 已是完整 URL 则原样返回；空串返回空串。</summary>
    public static string ResolveFileUrl(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        if (Uri.TryCreate(path, UriKind.Absolute, out _)) return path;
        return BaseUrl + UiStrings.ApiSiteFilePrefix() + path.TrimStart('/');
    }
}

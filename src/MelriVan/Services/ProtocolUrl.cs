/*
 * Extracts and validates the session carried by a protocol link.
 */
using System;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services;

/// <summary>浏览器协议链接：前缀 <see cref="UiStrings.gis"/> 之后即授权 session。</summary>
public sealed class ProtocolUrl
{
    public string Session { get; }

    private ProtocolUrl(string session) => Session = session;

    /// <summary>解析协议链接；前缀不符、session 为空或含非法字符时返回 null。</summary>
    public static ProtocolUrl? Parse(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim();
        var prefix = UiStrings.gis();
        if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        string session;
        // Trailing slashes are dropped before unescaping; for example, the prefix followed by
        // "ab%2Dc/" yields session "ab-c".
        try { session = Uri.UnescapeDataString(url.Substring(prefix.Length).TrimEnd('/')); }
        catch { return null; }
        // session 只允许 URL 非保留字符，长度 1..512
        if (session.Length == 0 || session.Length > 512) return null;
        // Only RFC 3986 unreserved ASCII characters pass; any other character, such as an
        // unescaped space, rejects the whole link.
        foreach (var c in session)
            if (!(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '~')) return null;
        return new ProtocolUrl(session);
    }
}

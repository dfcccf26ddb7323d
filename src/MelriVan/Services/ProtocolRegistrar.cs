/*
 * Writes the per-user registry entries that make the link scheme open this executable, and skips
 * the writes when they already point here.
 */
using System;
using Microsoft.Win32;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services;

/// <summary>在当前用户下登记浏览器协议（HKCU\Software\Classes\&lt;scheme&gt;），指向本程序。</summary>
public static class ProtocolRegistrar
{
    public static void EnsureRegistered()
    {
        if (!OperatingSystem.IsWindows()) return;
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        // 协议名即链接前缀里 ':' 之前的部分
        var scheme = UiStrings.gis().Split(':')[0];
        if (scheme.Length == 0) return;
        // The quotes keep paths with spaces intact; Windows replaces %1 with the full link.
        string command = "\"" + exe + "\" \"%1\"";
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme);
        using var cmd = key.CreateSubKey(@"shell\open\command");
        // 已指向本程序则不重写
        if (string.Equals(cmd.GetValue("") as string, command, StringComparison.OrdinalIgnoreCase)) return;
        key.SetValue("", "URL:" + scheme);
        // The empty "URL Protocol" value marks the key as a URL handler.
        key.SetValue("URL Protocol", "");
        cmd.SetValue("", command);
        FileLogger.LogInfo("已登记协议 " + scheme);
    }
}

/*
 * Stores one remembered phone and password as JSON in the config directory for automatic login at
 * start-up. Load returns null for a missing file, bad JSON or an empty field. Save and Clear
 * swallow errors, so callers never see I/O failures.
 */
using System.IO;
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>
/// 记住的登录账号与密码(启动时自动登录用)。存于数据目录下的单独文件;token 从不落盘。
/// </summary>
public static class RememberStore
{
    private const string FileName = "remember.json";

    public sealed class Entry
    {
        public string Phone { get; set; } = "";
        public string Password { get; set; } = "";
    }

    /// <summary>
    /// Follows ConfigManager.Dir, so changing the config directory moves this file too.
    /// </summary>
    private static string FilePath => Path.Combine(ConfigManager.Dir, FileName);

    /// <summary>读取记住的账号;没有或读不出时返回 null。</summary>
    public static Entry? Load()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return null;
            var e = JsonSerializer.Deserialize<Entry>(System.IO.File.ReadAllText(FilePath));
            // Either field being empty counts as nothing remembered.
            return e == null || string.IsNullOrEmpty(e.Phone) || string.IsNullOrEmpty(e.Password) ? null : e;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[remember] 读取失败: " + ex.Message);
            return null;
        }
    }

    public static void Save(string phone, string password)
    {
        try
        {
            Directory.CreateDirectory(ConfigManager.Dir);
            System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(new Entry { Phone = phone, Password = password }));
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[remember] 保存失败: " + ex.Message);
        }
    }

    public static void Clear()
    {
        // Deleting a missing file raises no error, and any other failure is ignored.
        try { System.IO.File.Delete(FilePath); } catch { }
    }

    /// <summary>改密/找回密码后:若该账号被记住,同步改写记住的密码(否则下次自动登录会失败)。</summary>
    public static void UpdatePasswordIfRemembered(string account, string newPassword)
    {
        var e = Load();
        // Trimmed values are compared ordinally, so a difference in case does not match. The
        // stored phone is rewritten exactly as it was.
        if (e != null && string.Equals(e.Phone.Trim(), account?.Trim(), StringComparison.Ordinal))
            Save(e.Phone, newPassword);
    }
}

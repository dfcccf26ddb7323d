/*
 * Defines the saved user settings and keeps one shared AppConfig per process. Load reads
 * config.json under Dir once and caches it, falling back to defaults when the file is missing or
 * unreadable and putting the reason in LastLoadError. Save replaces the cache with the given
 * object and writes it through a temp file that is then moved over the target. Reset drops the
 * cache so the next Load reads the file again. All three lock on the same object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MelriVan.Services;

/// <summary>用户配置（%AppData%\MelriVan\config.json）</summary>
public sealed class AppConfig
{
    // 后端地址（空 = Endpoints 默认值）
    public string GatewayAddress { get; set; } = "";        // host:port
    public string SiteBaseUrl { get; set; } = "";
    public string GatewayPublicKeyPem { get; set; } = "";

    // 外观
    public string Theme { get; set; } = "";
    public int CardSize { get; set; } = 200;
    public bool CardLandscape { get; set; }
    public int ThumbnailFps { get; set; } = 5;
    public bool CenterCollapsed { get; set; }
    public bool GuideShown { get; set; }
    public double VolumeHint { get; set; } = 0.5;
    public string LotteryNudgeDate { get; set; } = "";

    // 设备别名 / 分组 / 序号（键为序列号，无序列号时为设备路径）
    public Dictionary<string, string> DeviceAliases { get; set; } = new();
    public Dictionary<string, string> DeviceGroups { get; set; } = new();
    public Dictionary<string, int> DeviceIndexOverrides { get; set; } = new();

    // 编码
    public int EncodeWidth { get; set; } = 1280;
    public int EncodeHeight { get; set; } = 720;
    public int EncodeFps { get; set; } = 30;
    public int EncodeBitrate { get; set; } = 4_000_000;
    public string EncodeCodec { get; set; } = "avc";      // "hevc" / "avc"
    public string RenderMode { get; set; } = "gpu";

    // 输入
    public bool KeyboardForwarding { get; set; } = true;
    public bool EnterToSend { get; set; } = true;
    public bool HumanizeInput { get; set; }
    public bool InputJitter { get; set; }
    public bool EnhancedHidDescriptor { get; set; }
    public bool KeepAliveEnabled { get; set; }
    public int KeepAliveInterval { get; set; } = 60;
    public int CoopStaggerMs { get; set; } = 50;
    /// <summary>热键覆盖：动作 Id → 手势文本（空串 = 禁用）</summary>
    public Dictionary<string, string> Hotkeys { get; set; } = new();

    // 使用统计
    public string StatsDate { get; set; } = "";
    public int StatsTodayCount { get; set; }
    public long StatsTotalSeconds { get; set; }
    public string StatsLastDevice { get; set; } = "";

    // 无线
    public bool WirelessEnabled { get; set; } = true;
    public int WirelessPort { get; set; } = 26888;
    public bool WirelessAutoAcceptTrusted { get; set; } = true;
    public List<WirelessTrustedDevice> WirelessTrusted { get; set; } = new();
}

/// <summary>已记住（免确认）的无线设备</summary>
public sealed class WirelessTrustedDevice
{
    public string Serial { get; set; } = "";
    public string AndroidId { get; set; } = "";
    public string Model { get; set; } = "";
    public string Brand { get; set; } = "";
}

/// <summary>配置读写：进程内共享同一个 AppConfig 实例。</summary>
public static class ConfigManager
{
    /// <summary>
    /// Guards both _current and the file access, so Load, Save and Reset never interleave.
    /// </summary>
    private static readonly object Lock = new();
    private static AppConfig? _current;
    /// <summary>
    /// Gives indented output when writing; the same options are used when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>配置目录（可被测试改写）。</summary>
    public static string Dir { get; set; } = App.DataDir;
    public static string FilePath => Path.Combine(Dir, App.File.ConfigFileName);

    /// <summary>最近一次加载失败的原因；成功为 null。</summary>
    public static string? LastLoadError { get; private set; }

    public static AppConfig Load()
    {
        lock (Lock)
        {
            // Once cached, the file is not read again until Reset, so later changes made on disk
            // are not seen.
            if (_current != null) return _current;
            LastLoadError = null;
            try
            {
                // A missing file is not an error: LastLoadError stays null and the defaults are
                // used.
                if (File.Exists(FilePath))
                    _current = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), Options);
            }
            catch (Exception ex) { LastLoadError = ex.Message; }
            // Also covers a file holding JSON null, which deserializes to null and leaves
            // LastLoadError null.
            return _current ??= new AppConfig();
        }
    }

    public static void Save(AppConfig config)
    {
        lock (Lock)
        {
            // Cached before writing, so the in-memory config changes even when the disk write
            // fails.
            _current = config;
            try
            {
                Directory.CreateDirectory(Dir);
                // Writing to a temp file and then moving it over the target means a failed write
                // leaves the previous config.json intact.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(config, Options));
                File.Move(tmp, FilePath, true);
            }
            catch (Exception ex) { FileLogger.LogWarn("配置保存失败：" + ex.Message); }
        }
    }

    /// <summary>丢弃缓存，下次 Load 重新读文件。</summary>
    internal static void Reset()
    {
        lock (Lock) _current = null;
    }
}

/*
 * Holds the bindable state of one phone card and tells the UI about each change through
 * PropertyChanged. Every settable property writes through Set, which ignores equal values and
 * otherwise raises the property's own name plus up to two dependent names. That is how the
 * computed ShortName, LogTag and IsWireless refresh when their inputs change. ShortName takes the
 * first non-empty of model, product, serial tail and path, and LogTag builds on it; for example,
 * serial "ABC12345" with no model or product gives "2345".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelriVan.Services;

namespace MelriVan.Models;

/// <summary>
/// 一台手机（USB 或无线）的卡片数据：标识、命名分组、连接与投屏状态、手机状态、功能进度与性能数据。
/// 属性变化经 PropertyChanged 通知界面；WPF 类型的缩略图在只由程序编译的分部文件中。
/// </summary>
public partial class DeviceInfo : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The type's default comparer decides equality, so setting the same value raises nothing. The
    /// property's own name comes from CallerMemberName, and dependents are raised after it in
    /// order.
    /// </summary>
    private void Set<T>(ref T field, T value, string? dependent1 = null, string? dependent2 = null, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
        if (dependent1 != null) Raise(dependent1);
        if (dependent2 != null) Raise(dependent2);
    }

    private string _devicePath = "";
    /// <summary>
    /// DevicePath, Serial, Product and Model are the inputs of ShortName and LogTag, so each also
    /// raises those two names. A new input that affects either must list them the same way.
    /// </summary>
    public string DevicePath { get => _devicePath; set => Set(ref _devicePath, value, nameof(ShortName), nameof(LogTag)); }

    private int _vid;
    public int Vid { get => _vid; set => Set(ref _vid, value); }

    private int _pid;
    public int Pid { get => _pid; set => Set(ref _pid, value); }

    private string? _serial;
    public string? Serial { get => _serial; set => Set(ref _serial, value, nameof(ShortName), nameof(LogTag)); }

    private string? _pnpInstanceId;
    public string? PnpInstanceId { get => _pnpInstanceId; set => Set(ref _pnpInstanceId, value); }

    private string? _product;
    public string? Product { get => _product; set => Set(ref _product, value, nameof(ShortName), nameof(LogTag)); }

    private string? _manufacturer;
    /// <summary>
    /// Manufacturer and Brand do not feed ShortName, so they raise only their own names.
    /// </summary>
    public string? Manufacturer { get => _manufacturer; set => Set(ref _manufacturer, value); }

    private string? _model;
    public string? Model { get => _model; set => Set(ref _model, value, nameof(ShortName), nameof(LogTag)); }

    private string? _brand;
    public string? Brand { get => _brand; set => Set(ref _brand, value); }

    private int _bus;
    public int Bus { get => _bus; set => Set(ref _bus, value); }

    private int _address;
    public int Address { get => _address; set => Set(ref _address, value); }

    private string? _alias;
    public string? Alias { get => _alias; set => Set(ref _alias, value); }

    private string? _group;
    public string? Group { get => _group; set => Set(ref _group, value); }

    private int _displayIndex;
    public int DisplayIndex { get => _displayIndex; set => Set(ref _displayIndex, value); }

    private bool _isActive;
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

    private bool _isAoa;
    public bool IsAoa { get => _isAoa; set => Set(ref _isAoa, value); }

    private bool _isConnected;
    public bool IsConnected { get => _isConnected; set => Set(ref _isConnected, value); }

    private ConnectionKind _connectionKind;
    /// <summary>
    /// IsWireless is computed from ConnectionKind, so its change is raised here.
    /// </summary>
    public ConnectionKind ConnectionKind { get => _connectionKind; set => Set(ref _connectionKind, value, nameof(IsWireless)); }

    private bool _isAwaitingFirstFrame;
    public bool IsAwaitingFirstFrame { get => _isAwaitingFirstFrame; set => Set(ref _isAwaitingFirstFrame, value); }

    private bool _isVideoStale;
    public bool IsVideoStale { get => _isVideoStale; set => Set(ref _isVideoStale, value); }

    private string _disconnectReason = "";
    public string DisconnectReason { get => _disconnectReason; set => Set(ref _disconnectReason, value); }

    private DateTime? _disconnectedAt;
    public DateTime? DisconnectedAt { get => _disconnectedAt; set => Set(ref _disconnectedAt, value); }

    private int _width;
    public int Width { get => _width; set => Set(ref _width, value); }

    private int _height;
    public int Height { get => _height; set => Set(ref _height, value); }

    private int _fps;
    public int Fps { get => _fps; set => Set(ref _fps, value); }

    /// <summary>
    /// Starts at -1 rather than 0, so a first real reading of 0 still differs from the initial
    /// value and raises a change.
    /// </summary>
    private int _battery = -1;
    public int Battery { get => _battery; set => Set(ref _battery, value); }

    /// <summary>
    /// Starts at -1 for the same reason as Battery: a first reading of 0 still notifies.
    /// </summary>
    private int _brightnessPct = -1;
    public int BrightnessPct { get => _brightnessPct; set => Set(ref _brightnessPct, value); }

    private int _rttMs;
    public int RttMs { get => _rttMs; set => Set(ref _rttMs, value); }

    private bool _isA11yEnabled;
    public bool IsA11yEnabled { get => _isA11yEnabled; set => Set(ref _isA11yEnabled, value); }

    private string _appVersion = "";
    public string AppVersion { get => _appVersion; set => Set(ref _appVersion, value); }

    private int _appVersionCode;
    public int AppVersionCode { get => _appVersionCode; set => Set(ref _appVersionCode, value); }

    private string? _rootBadge;
    public string? RootBadge { get => _rootBadge; set => Set(ref _rootBadge, value); }

    private string _rootDetail = "";
    public string RootDetail { get => _rootDetail; set => Set(ref _rootDetail, value); }

    private string _wirelessStatusText = "";
    public string WirelessStatusText { get => _wirelessStatusText; set => Set(ref _wirelessStatusText, value); }

    private bool _isAudioForward;
    public bool IsAudioForward { get => _isAudioForward; set => Set(ref _isAudioForward, value); }

    private bool _isReceivingFile;
    public bool IsReceivingFile { get => _isReceivingFile; set => Set(ref _isReceivingFile, value); }

    private string _fileProgressText = "";
    public string FileProgressText { get => _fileProgressText; set => Set(ref _fileProgressText, value); }

    /// <summary>
    /// Set compares doubles exactly, so even a tiny progress step raises a change.
    /// </summary>
    private double _fileProgressPercent;
    public double FileProgressPercent { get => _fileProgressPercent; set => Set(ref _fileProgressPercent, value); }

    private bool _isCoopSendFailed;
    public bool IsCoopSendFailed { get => _isCoopSendFailed; set => Set(ref _isCoopSendFailed, value); }

    private string _coopFailReason = "";
    public string CoopFailReason { get => _coopFailReason; set => Set(ref _coopFailReason, value); }

    private bool _castProgressVisible;
    public bool CastProgressVisible { get => _castProgressVisible; set => Set(ref _castProgressVisible, value); }

    private double _castProgressPercent;
    public double CastProgressPercent { get => _castProgressPercent; set => Set(ref _castProgressPercent, value); }

    private string _castProgressText = "";
    public string CastProgressText { get => _castProgressText; set => Set(ref _castProgressText, value); }

    private int _perfFps;
    public int PerfFps { get => _perfFps; set => Set(ref _perfFps, value); }

    private double _perfDecodeLatencyMs;
    public double PerfDecodeLatencyMs { get => _perfDecodeLatencyMs; set => Set(ref _perfDecodeLatencyMs, value); }

    private double _perfUsbBwMbps;
    public double PerfUsbBwMbps { get => _perfUsbBwMbps; set => Set(ref _perfUsbBwMbps, value); }

    private double _perfBitrateMbps;
    public double PerfBitrateMbps { get => _perfBitrateMbps; set => Set(ref _perfBitrateMbps, value); }

    private double _perfDropRate;
    public double PerfDropRate { get => _perfDropRate; set => Set(ref _perfDropRate, value); }

    /// <summary>
    /// True only for Wifi; every other ConnectionKind counts as not wireless.
    /// </summary>
    public bool IsWireless => ConnectionKind == ConnectionKind.Wifi;

    /// <summary>卡片短名：型号 → 产品名 → 序列号尾 4 位 → 路径。</summary>
    public string ShortName =>
        !string.IsNullOrEmpty(Model) ? Model!
        : !string.IsNullOrEmpty(Product) ? Product!
        : !string.IsNullOrEmpty(Serial) ? (Serial!.Length > 4 ? Serial[^4..] : Serial)
        : DevicePath;

    /// <summary>日志前缀：短名 + 序列号（无序列号时用路径）。</summary>
    public string LogTag => ShortName + "/" + (string.IsNullOrEmpty(Serial) ? DevicePath : Serial);

    /// <summary>
    /// With no subscribers nothing happens. The method is protected, so derived types can raise
    /// names as well.
    /// </summary>
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

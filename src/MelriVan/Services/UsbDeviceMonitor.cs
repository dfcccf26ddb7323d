/*
 * Polls Windows WMI every two seconds for USB Android devices, decides for each one whether to ask
 * AoaSwitcher to switch it into AOA mode, and reports what it finds through events. A
 * System.Threading.Timer drives Scan, which drops overlapping runs and calls DoScan. While Paused,
 * DoScan only reports whether a device is present. Otherwise it enumerates devices, starts at most
 * one background switch per round, and raises DevicesChanged when the set of device paths changes.
 * Per-device state is keyed by a "VID:PID:Serial" string and guarded by _dictLock, because switch
 * results are written back from Task.Run threads; Start begins polling and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelriVan.Models;

namespace MelriVan.Services;

/// <summary>
/// USB设备监控服务：定时扫描Android USB设备
/// </summary>
public class UsbDeviceMonitor : IDisposable
{
    // 用 VID:PID:Serial 作为 key 存储已切换设备的切换时间
    private readonly Dictionary<string, DateTime> _switchedDevices = new();
    // 记录每个设备的AOA失败次数，用于阶梯式冷却
    private readonly Dictionary<string, int> _switchFailCounts = new();
    /// <summary>
    /// This set changes only when a scan finds at least one device, so an empty scan keeps the old
    /// set and the next non-empty scan is compared against it.
    /// </summary>
    private readonly HashSet<string> _knownPaths = new(); // 全量路径集合，用于检测首次扫描
    /// <summary>
    /// This set is swapped for the new one when the paths differ and is cleared by
    /// ResetScanSnapshot, both under _dictLock; an empty scan after a non-empty one still counts as
    /// a change.
    /// </summary>
    private HashSet<string> _lastEventPaths = new(); // 上轮扫描已推给 UI 的路径集合，用于 DevicesChanged 去重
    /// <summary>
    /// Guards the per-device maps and both path sets; it is taken by the timer thread, by the
    /// switch tasks and by the public reset methods.
    /// </summary>
    private readonly object _dictLock = new();

    private System.Threading.Timer? _scanTimer;
    private const int ScanIntervalMs = 2000;
    /// <summary>
    /// When true, DoScan only reports whether any device is present and never starts a switch;
    /// because it starts true, nothing is switched until a caller clears it.
    /// </summary>
    public volatile bool Paused = true; // 默认暂停
    private bool _disposed;
    /// <summary>
    /// Counts empty scans cumulatively; only ResetScanSnapshot resets it.
    /// </summary>
    private int _emptyScanCount;
    private int _pausedLogSkip;
    /// <summary>
    /// _pausedDeviceNotified is kept equal to _pausedAnyDevice, so a device appearing raises
    /// PausedDevicePresence once and its removal raises it once more.
    /// </summary>
    private bool _pausedAnyDevice;
    private bool _pausedDeviceNotified;
    private int _scanning; // 0=idle, 1=scanning, Interlocked 防并发执行（Timer回调异步）
    // 免费版超限时提示过一次的设备 key，避免重复弹窗
    private readonly HashSet<string> _vipPromptedKeys = new();

    /// <summary>
    /// 注入：当前是否 VIP（true=不限设备数）
    /// </summary>
    public Func<bool>? IsVipCheck;

    /// <summary>
    /// 注入：免费版自动切换数量上限（未注入时为 0）
    /// </summary>
    public Func<int>? GetFreeDeviceLimit;

    /// <summary>
    /// 注入：取 App 下载链接。为空则不下发 URL
    /// </summary>
    public Func<string?>? GetAppDownloadUrl;
    // AOA切换后重试冷却：15秒
    private const int AoaReswitchCooldownMs = 15000;

    /// <summary>
    /// Cmd1 ACK 成功但设备仍未切入 AOA 时的快速重试冷却
    /// </summary>
    private const int AoaAckRetryCooldownMs = 6000;
    /// <summary>
    /// The ACK-only threshold that DoScan and GetCooldownMs share.
    /// </summary>
    private const int AoaAckQuickRetryMax = 3;
    /// <summary>Cmd1 ACK 成功的累计次数（设备仍停在Android态时累积），超过 AoaAckQuickRetryMax 后进入卡死通知路径</summary>
    private readonly Dictionary<string, int> _switchAckOnlyCounts = new();
    // 卡死通知冷却：同一设备60秒内只触发一次
    private readonly Dictionary<string, DateTime> _softReplugTimes = new();

    /// <summary>
    /// Descriptions matching an entry are treated as peripheral interfaces, ignoring case;
    /// IsPeripheralService rejects null or empty input before looking here.
    /// </summary>
    private static readonly HashSet<string> PeripheralServices = new(StringComparer.OrdinalIgnoreCase)
    {
        global::Localization.UiStrings.gom(),
        global::Localization.UiStrings.gon(),
        global::Localization.UiStrings.goo(),
        global::Localization.UiStrings.gop(),
        global::Localization.UiStrings.goq(),
        global::Localization.UiStrings.gor(),
        global::Localization.UiStrings.gos(),
        global::Localization.UiStrings.got(),
        global::Localization.UiStrings.gou()
    };

    /// <summary>
    /// A non-AOA entry whose description is in this set is kept even when its VID also exposes a
    /// peripheral interface.
    /// </summary>
    private static readonly HashSet<string> PhoneConfirmedServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "",
        global::Localization.UiStrings.gov(),
        global::Localization.UiStrings.gow(),
        global::Localization.UiStrings.gmw(),
        global::Localization.UiStrings.gmv(),
        global::Localization.UiStrings.gmt(),
        global::Localization.UiStrings.gmu(),
        global::Localization.UiStrings.gmx(),
        global::Localization.UiStrings.gmy()
    };

    /// <summary>
    /// Raised only while Paused: true when a device appears, false when the last one goes.
    /// </summary>
    public event Action<bool>? PausedDevicePresence;
    /// <summary>免费版：超出自动切换数量上限时触发（参数为产品名）</summary>
    public event Action<string>? VipLimitPrompt;
    /// <summary>
    /// 无感切换疑似卡死：Cmd1 ACK 多次成功但设备仍未切入 AOA，同一设备60秒内最多触发一次。
    /// </summary>
    public event Action<DeviceInfo>? AoaSwitchStuck;
    /// <summary>启动 AOA 切换后台任务前触发</summary>
    public event Action<DeviceInfo>? AoaSwitchStarted;
    /// <summary>
    /// Raised on the scanning thread, outside _dictLock, and only when the set of DevicePath values
    /// differs from the last set pushed.
    /// </summary>
    public event Action<List<DeviceInfo>>? DevicesChanged;
    public event Action<string>? Log;

    public void Start()
    {
        // 订阅 AOA 切换日志事件并转发到 Log
        AoaSwitcher.Log += OnAoaSwitcherLog;
        // Due time 0 runs the first scan at once on a thread-pool thread; later scans follow every
        // ScanIntervalMs.
        _scanTimer = new System.Threading.Timer(_ => Scan(), null, 0, ScanIntervalMs);
    }

    private void Scan()
    {
        // Timer ticks and ScanNow can arrive while a scan is still running; the compare-exchange
        // lets only one in, and the others return at once instead of queueing.
        if (Interlocked.CompareExchange(ref _scanning, 1, 0) != 0)
            return; // 上轮扫描还没结束，跳过本次（不累积）

        try
        {
            DoScan();
        }
        finally
        {
            // Released in finally, so an exception in DoScan cannot leave scanning blocked for
            // good.
            Volatile.Write(ref _scanning, 0);
        }
    }

    private void DoScan()
    {
        if (Paused)
        {
            try
            {
                // The no-op logger keeps skip messages out of the log while paused; enumeration
                // errors are swallowed so the paused log line below still runs.
                var pausedDevices = EnumerateAndroidDevices(_ => { });
                var hasDevice = pausedDevices.Count > 0;
                // Example: the first paused scan with a device has hasDevice true and
                // _pausedDeviceNotified false, so true is raised; later scans match both fields
                // and stay quiet; after unplugging, hasDevice differs and false is raised.
                if (hasDevice != _pausedAnyDevice || (hasDevice && !_pausedDeviceNotified))
                {
                    _pausedAnyDevice = hasDevice;
                    _pausedDeviceNotified = hasDevice;
                    PausedDevicePresence?.Invoke(hasDevice);
                }
            }
            catch { }
            // _pausedLogSkip cycles 1, 2, 3, 4, 0, so the paused message appears on every fifth
            // paused scan, about every ten seconds at the 2000 ms interval.
            _pausedLogSkip = (_pausedLogSkip + 1) % 5;
            if (_pausedLogSkip == 0)
            {
                Log?.Invoke(Translations.Tr("paused-skip"));
            }
            return;
        }

        try
        {
            var devices = EnumerateAndroidDevices(msg => Log?.Invoke(msg));

            lock (_dictLock)
            {
                if (devices.Count > 0)
                {
                    var currentPaths = devices.Select(d => d.DevicePath).ToHashSet();
                    // 仅首次/换设备时报"发现Android USB设备"（放进锁内保证首次仅打一条）
                    if (!currentPaths.SetEquals(_knownPaths))
                    {
                        _knownPaths.Clear();
                        _knownPaths.UnionWith(currentPaths);
                        Log?.Invoke(Translations.Tr("usb-discovered", ("count", devices.Count)));
                        foreach (var d in devices)
                            Log?.Invoke(Translations.Tr("usb-device", ("product", d.Product), ("vid", $"0x{d.Vid:X4}"), ("pid", $"0x{d.Pid:X4}"), ("isAoa", d.IsAoa)));
                    }
                }
                else
                {
                    // 每 3 次空扫描报一次诊断
                    _emptyScanCount++;
                    if (_emptyScanCount % 3 == 0)
                    {
                        Log?.Invoke(Translations.Tr("usb-empty-scan", ("n", _emptyScanCount)));
                    }
                }

                var aoaDevices = devices.Count(d => d.IsAoa);
                var androidDevices = devices.Count(d => !d.IsAoa);

                // 检查哪些 Android 设备还在冷却期内
                int inCooldown = 0;
                int outOfCooldown = 0;
                // This pass only counts Android-mode devices inside and outside their cooldown for
                // the summary log; it changes no state.
                foreach (var d in devices.Where(d => !d.IsAoa))
                {
                    // Key example: Vid 0x1234, Pid 0x00AB and Serial "X1" give "1234:00AB:X1";
                    // every per-device map uses this format.
                    var key = $"{d.Vid:X4}:{d.Pid:X4}:{d.Serial}";
                    if (_switchedDevices.TryGetValue(key, out DateTime t))
                    {
                        var cooldownMs = GetCooldownMs(key);
                        if ((DateTime.Now - t).TotalMilliseconds < cooldownMs)
                            inCooldown++;
                        else
                            outOfCooldown++;
                    }
                    else
                        outOfCooldown++;
                }
                if (androidDevices > 0)
                {
                    Log?.Invoke(Translations.Tr("usb-aoa", ("android", androidDevices), ("aoa", aoaDevices), ("token", inCooldown), ("cooldown", outOfCooldown)));
                }

                // Holds the AOA-device limit for non-VIP users; it is 0 when GetFreeDeviceLimit is
                // not injected, so aoaDevices >= vip then always holds.
                var vip = GetFreeDeviceLimit?.Invoke() ?? 0;

                // 每轮最多对一台 Android 设备发起切换
                foreach (var d in devices.Where(d => !d.IsAoa))
                {
                    var key = $"{d.Vid:X4}:{d.Pid:X4}:{d.Serial}";

                    // Example: a limit of 1 with one device already in AOA gives 1 >= 1, so unless
                    // IsVipCheck returns true no Android device is switched this round. The prompt
                    // fires once per key, and later rounds end silently until that key is cleared.
                    if (aoaDevices >= vip && IsVipCheck?.Invoke() != true)
                    {
                        if (!_vipPromptedKeys.Add(key))
                        {
                            break;
                        }
                        Log?.Invoke(Translations.Tr("switch-vip-prompt", ("limit", vip), ("product", d.Product)));
                        VipLimitPrompt?.Invoke(d.Product);
                        break;
                    }

                    // 检查是否已经切换过这个设备（记录时间戳）
                    if (_switchedDevices.TryGetValue(key, out DateTime switchTime))
                    {
                        var cooldownMs = GetCooldownMs(key);
                        if ((DateTime.Now - switchTime).TotalMilliseconds < cooldownMs)
                        {
                            // While cooling down, this skips to the next Android device rather
                            // than ending the round.
                            continue;
                        }

                        // 冷却到期：若 Cmd1 ACK 累计次数超过阈值，
                        // 60 秒内最多通知一次切换卡死，本轮不再重发
                        bool handled = false;
                        // Reached only after the cooldown has expired; ackCnt above
                        // AoaAckQuickRetryMax means at least four attempts were acknowledged while
                        // the device stayed in Android mode.
                        if (_switchAckOnlyCounts.TryGetValue(key, out int ackCnt) && ackCnt > AoaAckQuickRetryMax)
                        {
                            // The 60000 ms window limits AoaSwitchStuck to one call per device per
                            // minute; inside the window, control falls through and the device is
                            // switched again now.
                            if (!_softReplugTimes.TryGetValue(key, out DateTime lastReplug)
                                || (DateTime.Now - lastReplug).TotalMilliseconds > 60000)
                            {
                                _softReplugTimes[key] = DateTime.Now;
                                Log?.Invoke(Translations.Tr("switch-ack-blocked", ("product", d.Product), ("n", ackCnt)));
                                var devForReplug = d; // 闭包取独立引用
                                // Running the event on the thread pool keeps its handlers from
                                // blocking the scan, and they do not run under _dictLock.
                                Task.Run(() =>
                                {
                                    AoaSwitchStuck?.Invoke(devForReplug);
                                });
                                handled = true;
                            }
                        }

                        // The record is dropped either way; after the stuck path, the next scan
                        // finds no record and starts a new switch without waiting.
                        _switchedDevices.Remove(key);
                        if (handled)
                        {
                            continue; // 下一轮扫描重新发起切换
                        }
                    }

                    // The timestamp is written before the task starts, so the next scan treats the
                    // device as cooling down even while TrySwitch is still running.
                    _switchedDevices[key] = DateTime.Now;
                    // This handler runs on the scanning thread while _dictLock is held; its
                    // exceptions are swallowed so a failing subscriber cannot stop the switch.
                    try { AoaSwitchStarted?.Invoke(d); } catch { }
                    // d and key are per-iteration foreach variables, so the lambda captures this
                    // device's values.
                    Task.Run(() =>
                    {
                        try
                        {
                            var downloadUrl = GetAppDownloadUrl?.Invoke();
                            // TrySwitch runs outside the lock; only the counter updates below take
                            // _dictLock.
                            var success = AoaSwitcher.TrySwitch(d.Vid, d.Pid, downloadUrl);
                            lock (_dictLock)
                            {
                                // Success clears the failure count and raises the ACK count,
                                // capped at 99; failure raises the failure count, capped at 5, and
                                // leaves the ACK count alone. Example: three successes give
                                // ackCount 3 and 6 s cooldowns; a fourth gives 4, the cooldown
                                // returns to 15 s, and its expiry takes the stuck path.
                                if (success)
                                {
                                    _switchFailCounts.Remove(key);
                                    // 仅成功时+1并封顶
                                    var old = _switchAckOnlyCounts.TryGetValue(key, out int c) ? c : 0;
                                    _switchAckOnlyCounts[key] = Math.Min(old + 1, 99);
                                }
                                else
                                {
                                    // 失败累积计数（上限5），驱动阶梯式冷却
                                    var old = _switchFailCounts.TryGetValue(key, out int c) ? c : 0;
                                    _switchFailCounts[key] = Math.Min(old + 1, 5);
                                }
                            }
                            Log?.Invoke(Translations.Tr("switch-switch-result", ("product", d.Product), ("vid", $"0x{d.Vid:X4}"), ("pid", $"0x{d.Pid:X4}"), ("result", success ? Translations.Tr("usb-success") : Translations.Tr("usb-failed")), ("url", string.IsNullOrEmpty(downloadUrl) ? "" : Translations.Tr("usb-with-url"))));
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the URL provider or from TrySwitch are only logged
                            // and leave both counters unchanged.
                            Log?.Invoke(Translations.Tr("switch-switch-error", ("product", d.Product), ("msg", ex.Message)));
                        }
                    });
                    // Ends the round after one switch is started, so each scan switches at most
                    // one device.
                    break;
                }

                // 清理已断开设备的切换记录
                var currentKeys = devices.Select(d => $"{d.Vid:X4}:{d.Pid:X4}:{d.Serial}").ToHashSet();
                // Only keys that still have a _switchedDevices record are checked, and every
                // per-device map drops entries for those no longer present; ToList copies the keys
                // because removing entries during enumeration would throw.
                foreach (var k in _switchedDevices.Keys.Where(k => !currentKeys.Contains(k)).ToList())
                {
                    _switchedDevices.Remove(k);
                    _switchFailCounts.Remove(k);
                    _switchAckOnlyCounts.Remove(k);
                    _softReplugTimes.Remove(k);
                    _vipPromptedKeys.Remove(k);
                }
            }

            // 通知UI（用 DevicePath 集合判定变化）
            var eventPaths = devices.Select(d => d.DevicePath).ToHashSet();
            bool eventChanged;
            lock (_dictLock)
            {
                // SetEquals ignores order, so a reordered enumeration is not pushed again, while a
                // scan that empties the list is pushed once.
                eventChanged = !eventPaths.SetEquals(_lastEventPaths); // 去重：一样就不推给UI
                if (eventChanged) _lastEventPaths = eventPaths;
            }
            if (eventChanged)
                DevicesChanged?.Invoke(devices);
        }
        catch (Exception ex)
        {
            // WMI or other errors end only this round with a log entry; the timer keeps running.
            Log?.Invoke(Translations.Tr("switch-scan-error", ("msg", ex.Message)));
        }
    }

    /// <summary>
    /// 获取冷却时间：默认15秒，失败次数越多冷却越长
    /// </summary>
    private int GetCooldownMs(string key)
    {
        // A missing key leaves failCount at 0.
        _switchFailCounts.TryGetValue(key, out int failCount);
        // Failures take priority over ACKs. Worked values: failCount 1 gives 15000*2 = 30000, 2
        // gives 60000, 3 gives 120000, 4 gives 240000, and 5 gives 480000, capped to 300000.
        if (failCount > 0)
        {
            // 1次30s,2次60s,3次120s,4次及以上封顶300s
            return Math.Min(AoaReswitchCooldownMs * (1 << Math.Min(failCount, 5)), 300000);
        }

        // Cmd1 已ACK但次数 ≤3：缩短冷却快速重发(6s)
        if (_switchAckOnlyCounts.TryGetValue(key, out int ackCount)
            && ackCount > 0 && ackCount <= AoaAckQuickRetryMax)
        {
            return AoaAckRetryCooldownMs;
        }

        // No counts at all, or more than AoaAckQuickRetryMax ACKs, give the 15 s default.
        return AoaReswitchCooldownMs;
    }

    /// <summary>
    /// 清除已切换记录及全部计数（指定VID:PID:Serial），使下一轮扫描不受冷却期限制。
    /// </summary>
    public void ClearSwitchedDevice(int vid, int pid, string? serial)
    {
        // A null serial formats as an empty string, so null and "" map to the same key.
        var key = $"{vid:X4}:{pid:X4}:{serial}";
        bool removed;
        lock (_dictLock)
        {
            removed = _switchedDevices.Remove(key);
            _switchFailCounts.Remove(key);
            _switchAckOnlyCounts.Remove(key);
            _softReplugTimes.Remove(key);
            _vipPromptedKeys.Remove(key);
        }
        // removed reports only whether a _switchedDevices record existed.
        Log?.Invoke(Translations.Tr("switch-clear-switched", ("key", key), ("removed", removed)));
    }

    /// <summary>
    /// 清除"已切换"标记 + 重置切换计数，放行下轮重试。
    /// </summary>
    public void ResetSwitchForRetry(int vid, int pid, string? serial)
    {
        var key = $"{vid:X4}:{pid:X4}:{serial}";
        lock (_dictLock)
        {
            // Unlike ClearSwitchedDevice, this keeps _softReplugTimes and _vipPromptedKeys, so the
            // one-minute stuck-notice window and the one-time VIP prompt still apply.
            _switchedDevices.Remove(key);
            _switchFailCounts.Remove(key);
            _switchAckOnlyCounts.Remove(key); //清除"切换反复卡死"门槛计数
        }
        Log?.Invoke(Translations.Tr("switch-reset-for-retry", ("key", key)));
    }

    /// <summary>
    /// 在字符串中查找标记（不区分大小写），解析其后紧跟的 4 位十六进制数；失败返回 -1
    /// </summary>
    private static int ParseHexAfter(string text, string marker)
    {
        int start = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return -1;
        start += marker.Length;
        // Four characters must follow the marker; fewer return -1.
        if (start + 4 > text.Length) return -1;

        int value = 0;
        for (int i = 0; i < 4; i++)
        {
            char ch = text[start + i];
            int digit = ch >= '0' && ch <= '9' ? ch - '0'
                : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10
                : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10
                : -1;
            if (digit < 0) return -1;
            // Example: "USB\VID_1234&PID_00AB\X1" with marker "VID_" reads 1, 2, 3, 4 into 0x1234
            // = 4660; any non-hex character among the four returns -1.
            value = (value << 4) | digit;
        }
        return value;
    }

    private static bool IsPeripheralService(string? service)
    {
        return !string.IsNullOrEmpty(service) && PeripheralServices.Contains(service);
    }

    private static bool IsPhoneConfirmedService(string service)
    {
        return PhoneConfirmedServices.Contains(service);
    }

    /// <summary>
    /// 枚举Android USB设备（含AOA模式设备），通过 WMI 查询
    /// </summary>
    public static List<DeviceInfo> EnumerateAndroidDevices(Action<string>? logger = null)
    {
        var devices = new List<DeviceInfo>();
        var rawDevices = new List<(int vid, int pid, string serial, string product, bool isAoa, string? service, string? manufacturer, string pnpId)>();
        var peripheralVids = new HashSet<int>(); // 记录哪些 VID 带有外设类接口

        // The WMI filter and the StartsWith check below both require USB instance IDs; the using
        // blocks release the searcher, the result collection and each object.
        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceID,Description,Service,Manufacturer FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%'"))
        using (var collection = searcher.Get())
        {
            foreach (var obj in collection)
            using (var mo = obj)
            {
                var pnp = mo["DeviceID"]?.ToString();
                if (string.IsNullOrEmpty(pnp)) continue;
                // 仅处理 USB 开头的设备实例ID
                if (!pnp.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) continue;

                // 解析VID和PID
                int vid = ParseHexAfter(pnp, "VID_");
                // An entry with no readable VID is dropped, while a missing PID becomes 0.
                if (vid < 0) continue;

                int pid = ParseHexAfter(pnp, "PID_");
                if (pid < 0) pid = 0;

                // 检测AOA模式（Google VID 0x18D1）和厂商原生模式
                bool isAoa = vid == 0x18D1 && Protocol.AoaPids.Contains(pid);
                bool isKnownAndroidVid = Protocol.AndroidVids.Contains(vid);

                // isAoa and isAndroid are mutually exclusive, and an entry matching neither VID
                // list is ignored.
                bool isAndroid = isKnownAndroidVid && !isAoa;
                if (!isAoa && !isAndroid) continue;

                // 提取SerialNumber
                string serial = "";
                // The serial is the third backslash segment, cut at the first '&':
                // "USB\VID_1234&PID_00AB\X1" gives "X1", a segment "5&ab&0" gives "5", and fewer
                // than three segments give "".
                var pnpParts = pnp.Split('\\');
                if (pnpParts.Length >= 3)
                {
                    serial = pnpParts[2]; // 第3段是Serial Number
                }
                // 去除末尾的&
                if (serial.Contains('&'))
                {
                    serial = serial.Substring(0, serial.IndexOf('&'));
                }

                // Description, not Service, goes into the tuple's product field that the
                // peripheral checks read; Service and Manufacturer only feed DeviceInfo.Product
                // later.
                var deviceDesc = mo["Description"]?.ToString() ?? "";
                var serviceRaw = mo["Service"]?.ToString();
                var manufacturerRaw = mo["Manufacturer"]?.ToString();
                rawDevices.Add((vid, pid, serial, deviceDesc, isAoa, serviceRaw, manufacturerRaw, pnp));

                // These VIDs are collected over all entries first, so the second pass can filter a
                // VID by any of its interfaces regardless of WMI order.
                if (IsPeripheralService(deviceDesc)) peripheralVids.Add(vid);
            }
        }

        // ========== 第二轮：过滤外设接口，生成设备列表（同 VID/PID/Serial 只收录一次）==========
        {
            foreach (var device in rawDevices)
            {
                // AOA entries bypass both peripheral filters.
                if (!device.isAoa)
                {
                    if (IsPeripheralService(device.product))
                    {
                        logger?.Invoke(Translations.Tr("usb-skip-no-driver", ("vid", $"0x{device.vid:X4}"), ("pid", $"0x{device.pid:X4}"), ("product", device.product)));
                        continue;
                    }

                    // Once any interface of a VID is peripheral, its other non-AOA entries survive
                    // only when their description is in PhoneConfirmedServices.
                    if (peripheralVids.Contains(device.vid) && !IsPhoneConfirmedService(device.product))
                    {
                        logger?.Invoke(Translations.Tr("usb-skip-peripheral-vid", ("vid", $"0x{device.vid:X4}"), ("pid", $"0x{device.pid:X4}"), ("product", device.product)));
                        continue;
                    }
                }

                // DevicePath example: "USB#VID_1234&PID_00AB#X1". IsConnected mirrors IsAoa, and
                // Product falls back from Service to Manufacturer to a translated label.
                var info = new DeviceInfo
                {
                    DevicePath = $"USB#VID_{device.vid:X4}&PID_{device.pid:X4}#{device.serial}",
                    Vid = device.vid,
                    Pid = device.pid,
                    Serial = device.serial,
                    PnpInstanceId = device.pnpId,
                    IsAoa = device.isAoa,
                    IsConnected = device.isAoa,
                    Product = device.service ?? device.manufacturer
                        ?? (device.isAoa
                            ? Translations.Tr("usb-aoa-product")
                            : Translations.Tr("usb-unknown-product", ("vid", $"{device.vid:X4}"), ("pid", $"{device.pid:X4}")))
                };

                // Several interfaces can share VID, PID and serial; the first one that passed the
                // filters is kept.
                if (!devices.Any(x => x.Vid == device.vid && x.Pid == device.pid && x.Serial == device.serial))
                    devices.Add(info);
            }
        }

        return devices;
    }

    /// <summary>
    /// 检查指定VID/PID是否还在PnP设备列表中（用于拔出检测）
    /// </summary>
    public static bool IsPnpDevicePresent(int vid, int pid)
    {
        try
        {
            // LIKE matches the VID and PID anywhere in DeviceID, in that order; the first returned
            // row proves presence.
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT PNPClass FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{vid:X4}%PID_{pid:X4}%'");
            foreach (var _ in searcher.Get())
            {
                return true;
            }
            return false;
        }
        catch
        {
            return true; // 枚举失败时按仍存在处理，不误判
        }
    }

    /// <summary>
    /// 重置扫描快照，使下一轮扫描必触发 DevicesChanged
    /// </summary>
    public void ResetScanSnapshot()
    {
        // Clearing both sets makes the next scan that finds a device log the discovery again and
        // raise DevicesChanged.
        lock (_dictLock)
        {
            // 清空事件快照和已知路径集合 → 下一轮扫描必触发DevicesChanged
            _lastEventPaths.Clear();
            _knownPaths.Clear();
        }
        // 清空"未找到设备"计数器
        _emptyScanCount = 0;
        Log?.Invoke(Translations.Tr("switch-reset-snapshot"));
    }
    /// <summary>
    /// 立即执行一轮设备扫描
    /// </summary>
    public void ScanNow()
    {
        // Runs on the caller's thread and returns at once if a timer scan is already running.
        Scan();
    }

    /// <summary>
    /// 释放资源：停定时器 + 移除 AoaSwitcher.Log 事件订阅（防止静态事件持有本实例）
    /// </summary>
    public void Dispose()
    {
        // A second call does nothing. Disposing the timer stops future ticks, but a scan already
        // under way and any switch tasks already started still run to the end.
        if (_disposed) return;
        _disposed = true;
        _scanTimer?.Dispose();
        AoaSwitcher.Log -= OnAoaSwitcherLog;
    }

    /// <summary>
    /// 转发 AoaSwitcher.Log 事件到本类的 Log 事件
    /// </summary>
    private void OnAoaSwitcherLog(string msg)
    {
        Log?.Invoke(msg);
    }
}

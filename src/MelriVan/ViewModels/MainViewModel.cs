/*
 * Acts as the hub between device discovery, per-device streaming sessions, video and audio
 * decoding, rendering and the account backend. The USB monitor (through OnDevicesChanged) and the
 * wireless server (through HandleWirelessAccepted) create DeviceInfo cards and call StartSession.
 * StartSession applies the login and device-count gates, builds a DeviceSession, wires its events
 * and starts it on the thread pool. Decoded frames from OnVideoNal feed exporters, the virtual
 * camera and card thumbnails; for the active device they go to the GPU renderer or a
 * WriteableBitmap through a single render slot. Disconnects go through OnSessionDisconnected,
 * which tears down the per-path dictionaries and schedules retries counted by RetryKey. Other
 * threads read _devicesSnapshot rather than the Devices collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using MelriVan.Models;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using MelriVan.Services;
using MelriVan.Services.Backend;
using System.Windows.Media;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using App.Models;
using Usb;

namespace MelriVan.ViewModels
{
    /// <summary>
    /// Owns every per-device resource in ConcurrentDictionaries keyed by DevicePath, so the session
    /// event callbacks can touch them from their own threads. UI-bound state such as Devices,
    /// ActiveDevice and the bitmaps is changed inside dispatcher callbacks.
    /// </summary>
    public class MainViewModel : IDisposable
    {
        /// <summary>
        /// Created on first use by PlayNotifySound and then reused by rewinding it, so the sound
        /// file is opened only once. Dispose closes it.
        /// </summary>
        private System.Windows.Media.MediaPlayer? _notifyPlayer;
        /// <summary>
        /// The big-view CPU bitmap. RenderNv12Frame and ActivateDevice replace it on the
        /// dispatcher, and ClearVideo sets it to null so the next frame builds a new one.
        /// </summary>
        private WriteableBitmap? _videoBitmap;
        /// <summary>
        /// Stays null until EnsureD3dRenderer succeeds. It is set back to null by
        /// ApplyRenderMode(false) and by CheckD3dRendererHealth after repeated errors, which sends
        /// rendering down the CPU path.
        /// </summary>
        private D3DVideoRenderer? _d3dRenderer;
        /// <summary>
        /// Once set, EnsureD3dRenderer stops trying to create a renderer. Only
        /// ApplyRenderMode(true) clears it, so one failed GPU initialisation keeps the app on CPU
        /// until the user switches the mode again.
        /// </summary>
        private bool _d3dRendererFailed;
        /// <summary>
        /// Set by ObserveFrontBufferHealth after a long front-buffer outage. While it is true,
        /// frames take the CPU bitmap path and D3dImage returns null even though the renderer still
        /// exists.
        /// </summary>
        private volatile bool _bigWindowCpuMode;
        /// <summary>
        /// Start of the current front-buffer outage, or null while the buffer is available. It is
        /// used to measure the 2-second grace period.
        /// </summary>
        private DateTime? _frontBufferLostAt;
        private DispatcherTimer? _frontBufferHeartbeat;
        /// <summary>
        /// Last frame size sent to the D3D renderer. A mismatch with the incoming frame counts as a
        /// resize and re-announces the video to the view. ClearVideo and ApplyRenderMode zero it so
        /// the next frame always counts as a resize.
        /// </summary>
        private int _d3dFrameW;
        private int _d3dFrameH;
        private readonly AppConfig _config;
        /// <summary>
        /// Render-slot flag changed only through Interlocked: 1 while a frame is queued or being
        /// drawn on the dispatcher, 0 when ReleaseRenderSlot frees the slot.
        /// </summary>
        private int _rendering;
        /// <summary>
        /// Holds at most one waiting frame. Each new frame that finds the slot busy overwrites it,
        /// so only the newest frame is drawn when the slot frees.
        /// </summary>
        private PendingRender? _pendingRender;
        /// <summary>
        /// Reusable copy buffer for pending frames. It is set to null while a pending render is
        /// drawing from it and is handed back by ReleaseRenderSlot, so a new pending copy never
        /// writes into an array that is being drawn.
        /// </summary>
        private byte[]? _pendingRenderBuf;
        /// <summary>
        /// When true, the next rendered frame creates a new WriteableBitmap even if the size is
        /// unchanged. Device switches use this so a bitmap borrowed from a card thumbnail is never
        /// written with full-size frames.
        /// </summary>
        private volatile bool _forceBitmapRebuild;
        private int _frameCount;
        /// <summary>
        /// When true, the GPU path also copies frames into _videoBitmap (at most every 200 ms) for
        /// code that reads the bitmap rather than the D3D image.
        /// </summary>
        private volatile bool _bitmapConsumerActive;
        private readonly PerformanceMonitor _perf;
        private readonly ApiHost _apiHost;
        private InputHandler? _input;
        private ScriptEngine? _scriptEngine;
        private CoopController? _coop;
        private AccessibilityApi? _a11y;

        /// <summary>
        /// AAC 探测: 真实 ADTS 帧的 frame_length 字段 ≤ 包长, 而填充垃圾为 0 / 远大于包长。
        /// 对齐到包长的字段比较：帧尾之后仍有 ≥512B 视为填充包。
        /// </summary>
        private static bool LooksLikePaddedAac(byte[] data)
        {
            // Packets under 512 bytes can never have 512 trailing bytes after a frame, so they are
            // rejected outright.
            if (data.Length < 512) return false;
            if (data[0] == 0 && data[1] == 0) return false; // 全零包自身不是 AAC
            // Example: a 1024-byte packet for which AacDecoder.FindAdtsFrameEnd returns 300 leaves
            // 724 bytes after the frame, which is at least 512, so the packet is treated as padded
            // AAC.
            return data.Length - AacDecoder.FindAdtsFrameEnd(data) >= 512;
        }

        /// <summary>
        /// Written from outside (the view) and read by RenderNv12Frame on the dispatcher. It is
        /// backed by a volatile field.
        /// </summary>
        public bool BitmapConsumerActive
        {
            get => _bitmapConsumerActive;
            set => _bitmapConsumerActive = value;
        }

        // 热路径零分配：BGRA 中转复用的专属缓冲区
        private byte[] _renderBgraBuf = Array.Empty<byte>();
        /// <summary>
        /// Grows the shared buffer to w*h*4 bytes and never shrinks it, then converts NV12 into it.
        /// For example, 1080x2400 needs 10,368,000 bytes. Every call returns the same array, so the
        /// result is overwritten by the next call.
        /// </summary>
        private byte[] GetRenderBgra(byte[] nv12, int w, int h)
        {
            int bgraLen = w * h * 4;
            if (_renderBgraBuf.Length < bgraLen) _renderBgraBuf = new byte[bgraLen];
            MfVideoDecoder.Nv12ToBgra(nv12, w, h, _renderBgraBuf);
            return _renderBgraBuf;
        }

        /// <summary>
        /// 缩略图真实长边上限(后台缩放目标)：CardSize×8/3，限定在 [320, 640]。
        /// </summary>
        private int ThumbLongEdge => Math.Clamp(_config.CardSize * 8 / 3, 320, 640);
        /// <summary>
        /// Size of the video display area, set by the view. It is passed to InputHandler.UpdateSize
        /// as the widget size together with the decoded frame size.
        /// </summary>
        public double VideoBorderW { get; set; }
        public double VideoBorderH { get; set; }

        /// <summary>_devicesSnapshot = Devices 只读快照</summary>
        private void RebuildDevicesSnapshot()
        {
            // Builds a new list instead of changing the old one, so a thread still iterating the
            // previous snapshot keeps a consistent copy. Every change to Devices must be followed
            // by this call, or API and thumbnail readers keep seeing stale cards.
            _devicesSnapshot = Devices.ToList();
        }

        /// <summary>
        /// The device shown in the big view. It is changed through ActivateDevice or directly by
        /// the removal paths, which then pick the first remaining card.
        /// </summary>
        public DeviceInfo? ActiveDevice { get; private set; }

        /// <summary>未登录 VIP 试用：提示主界面弹升级框（产品名作参数）。</summary>
        public event Action<string>? VipLimitPrompt;

        /// <summary>连接数达到上限：提示界面展示被释放数与上限。</summary>
        public event Action<int, int>? DeviceLimitExceeded;

        /// <summary>已登录但未绑定手机号时主动投屏：引导绑定/重新登录。</summary>
        public event Action? PendingBindBlocked;

        /// <summary>
        /// 主动投屏门控：必须已登录，且未要求绑定手机号。
        /// </summary>
        internal bool CastAllowed
        {
            get
            {
                // No auth object or a logged-out account both block casting.
                var auth = App.Auth;
                if (auth == null || !auth.IsLoggedIn) return false;
                var user = auth.UserInfo;
                // A null UserInfo counts as allowed; only an explicit NeedBindPhone blocks.
                return !(user != null && user.NeedBindPhone);
            }
        }

        // ===== 使用统计（设置关于页消费）=====
        public event Action? UsageStatsChanged;

        /// <summary>
        /// Counts sessions per local calendar day and remembers when this path's session began.
        /// Config is saved on every call, so counts survive a crash. Exceptions are logged and
        /// swallowed so statistics can never break session start.
        /// </summary>
        private void UsageSessionBegin(string path, string deviceName)
        {
            try
            {
                var today = DateTime.Now.ToString("yyyyMMdd");
                // The day is compared as a yyyyMMdd string, so the first session after midnight
                // resets the counter to 0 before incrementing it.
                if (_config.StatsDate != today) { _config.StatsDate = today; _config.StatsTodayCount = 0; }
                _config.StatsTodayCount++;
                _config.StatsLastDevice = deviceName;
                // A second begin for the same path overwrites the earlier start time, so only the
                // latest session for a path is timed.
                _usageStarts[path] = (DateTime.Now, deviceName);
                ConfigManager.Save(_config);
                UsageStatsChanged?.Invoke();
            }
            catch (Exception ex) { FileLogger.LogWarn("[Stats] 记录会话开始失败: " + ex.Message); }
        }

        private void UsageSessionEnd(string path)
        {
            try
            {
                // TryRemove makes the end idempotent: teardown and OnSessionDisconnected may both
                // call this for the same path, but the elapsed time is added only once.
                if (_usageStarts.TryRemove(path, out var st))
                {
                    var secs = (long)(DateTime.Now - st.start).TotalSeconds;
                    // Negative durations (for example after the wall clock moves back) are clamped
                    // to 0 so the stored total never decreases.
                    if (secs < 0) secs = 0;
                    _config.StatsTotalSeconds += secs;
                    ConfigManager.Save(_config);
                    UsageStatsChanged?.Invoke();
                }
            }
            catch (Exception ex) { FileLogger.LogWarn("[Stats] 记录会话结束失败: " + ex.Message); }
        }

        /// <summary>
        /// Returns the persisted totals plus the running time of sessions still in progress,
        /// without saving anything. For example, a stored total of 3600 s plus one session started
        /// 120 s ago gives 3720.
        /// </summary>
        public (int todayCount, long totalSeconds, string lastDevice) GetUsageStats()
        {
            var total = _config.StatsTotalSeconds;
            foreach (var kv in _usageStarts)   // 含进行中会话的实时累计
            {
                var secs = (long)(DateTime.Now - kv.Value.start).TotalSeconds;
                if (secs > 0) total += secs;
            }
            return (_config.StatsTodayCount, total, _config.StatsLastDevice);
        }

        /// <summary>
        /// Falls back to 0 when there is no auth object, which makes EnforceDeviceLimit release
        /// every session for non-VIP users.
        /// </summary>
        private static int FreeUserMaxDevices => App.Auth?.FreeDeviceCount ?? 0;

        /// <summary>跨重枚举稳定的设备指纹：序列号优先，退化到 DevicePath。</summary>
        private static string RetryKey(DeviceInfo d) =>
            string.IsNullOrEmpty(d.Serial) ? d.DevicePath : "S:" + d.Serial;

        /// <summary>
        /// 执行设备数上限：只保留（前 N 台）在线设备的会话，超出的释放并从列表移除，返回被释放数。
        /// </summary>
        public int EnforceDeviceLimit()
        {
            // Sessions whose path is no longer in Devices can never be among the kept paths, so
            // they are always released.
            if (IsVipActive) return 0;
            int cap = FreeUserMaxDevices;
            if (_sessions.Count <= cap) return 0;

            // 保留当前在线设备里的前 N 台，其余释放
            var activePaths = Devices
                .Select(d => d.DevicePath)
                .Where(p => _sessions.ContainsKey(p))
                .Take(cap)
                .ToHashSet();

            // The keys are copied to a list first because TeardownDeviceResources removes entries
            // from _sessions during the loop.
            var toRelease = _sessions.Keys.Where(p => !activePaths.Contains(p)).ToList();
            foreach (var path in toRelease)
            {
                TeardownDeviceResources(path);
                var dev = Devices.FirstOrDefault(d => d.DevicePath == path);
                if (dev != null) Devices.Remove(dev);
            }
            // Devices was changed above, so the snapshot must be rebuilt for readers on other
            // threads.
            RebuildDevicesSnapshot();

            // If the active device was released, the first remaining card becomes active.
            if (ActiveDevice != null && !_sessions.ContainsKey(ActiveDevice.DevicePath))
            {
                ActiveDevice.IsActive = false;
                ActiveDevice = Devices.FirstOrDefault();
            }
            OnPropertyChanged("DeviceCountText");
            OnPropertyChanged("ConnectedCount");
            OnPropertyChanged("BrokenCount");

            int released = toRelease.Count;
            // At least one session is released whenever this line is reached, because at most cap
            // paths are kept while more than cap sessions exist.
            DeviceLimitExceeded?.Invoke(released, cap);
            return released;
        }

        /// <summary>退出登录：无账号不可投屏，立即停止全部投屏会话。</summary>
        public void TeardownAllSessionsForLoggedOut()
        {
            // Cards without a session are left untouched. Only devices that were casting are torn
            // down and removed.
            if (_sessions.IsEmpty) return;
            var paths = _sessions.Keys.ToList();
            foreach (var path in paths)
            {
                TeardownDeviceResources(path);
                var dev = Devices.FirstOrDefault(d => d.DevicePath == path);
                if (dev != null) Devices.Remove(dev);
            }
            RebuildDevicesSnapshot();
            if (ActiveDevice != null)
            {
                ActiveDevice.IsActive = false;
                ActiveDevice = Devices.FirstOrDefault();
            }
            OnPropertyChanged("DeviceCountText");
            OnPropertyChanged("ConnectedCount");
            OnPropertyChanged("BrokenCount");
            OnLog($"已停止全部投屏会话（{paths.Count} 台，未登录=不能投屏）", FileLogger.Category.Device);
        }

        /// <summary>投屏会话上报服务端计分（未登录时跳过，失败记日志不影响投屏）。</summary>
        private async Task ReportCastStartAsync(DeviceInfo device)
        {
            // Catches every exception, so callers can discard the returned task without leaving an
            // unobserved failure.
            try
            {
                var auth = App.Auth;
                // Logged-out users are never reported. The method also runs from the
                // reconciliation and gateway-resume paths, which check login separately.
                if (auth == null || !auth.IsLoggedIn) return;
                var gateway = await auth.EnsureGatewayAsync();
                // Sends the cast id, a display name (the alias or else the short name), model,
                // serial, and a resolution such as "1080x2400" only when both dimensions are
                // positive, otherwise an empty string.
                var result = await gateway.StartCastAsync(CastDeviceId(device), string.IsNullOrEmpty(device.Alias) ? device.ShortName : device.Alias, device.Model ?? "", device.Serial ?? "", device.Width > 0 && device.Height > 0 ? $"{device.Width}x{device.Height}" : "");
                // The response carries updated account info, including the cast count and limit
                // logged below.
                auth.ApplyUserInfo(result);
                OnLog($"[{device.LogTag}] 已上报服务端（投屏路数 {result.CastCount}/{result.CastLimit}）", FileLogger.Category.Device);
                // 开始投屏后立即触发一次进度刷新
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(1500); // 等服务端入账完成
                        await RefreshCastProgressAsync();
                    }
                    catch { }
                });
            }
            catch (ObnevelApiException ex)
            {
                OnLog("[" + device.LogTag + "] 上报投屏会话失败: " + ex.Message, FileLogger.Category.Device);
                // A pending-bind rejection also raises PendingBindBlocked so the UI can guide the
                // user to bind a phone.
                if (ex.PendingBind) PendingBindBlocked?.Invoke();
            }
            catch (Exception ex)
            {
                OnLog("[" + device.LogTag + "] 上报投屏会话异常: " + ex.Message, FileLogger.Category.Device);
            }
        }

        /// <summary>网关重连完成：补报存量投屏会话。</summary>
        private void OnGatewayResumed(object? sender, EventArgs e)
        {
            // Re-reports only sessions that were reported before (present in _castStartReported)
            // and are still connected. Sessions that never produced a frame are reported later by
            // OnVideoNal.
            int n = 0;
            foreach (var kv in _sessions)
            {
                var device = kv.Value.Device;
                if (device == null || !device.IsConnected || !_castStartReported.ContainsKey(device.DevicePath)) continue;
                n++;
                _ = ReportCastStartAsync(device);
            }
            if (n > 0) OnLog($"[Auth] 网关断线恢复，已补报 {n} 路投屏会话（服务端清账后续计分）", FileLogger.Category.Device);
            // Restarts the 60-second progress loop if it is not running, for example after it was
            // stopped by a logout.
            if (_castProgressCts == null) StartCastProgressLoop();
            // 重连后立即刷新进度
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500); // 等服务端入账完成
                    await RefreshCastProgressAsync();
                }
                catch { }
            });
        }

        /// <summary>
        /// Always cancels any earlier loop first, so at most one loop runs. The local cts is
        /// captured so the loop checks its own token even after the field is replaced by a later
        /// start.
        /// </summary>
        private void StartCastProgressLoop()
        {
            StopCastProgressLoop();
            var cts = _castProgressCts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    // Refresh errors are swallowed so one failed poll does not end the loop.
                    try { await RefreshCastProgressAsync(cts.Token); }
                    catch { }
                    // Cancellation during the 60-second wait ends the loop immediately instead of
                    // waiting out the delay.
                    try { await Task.Delay(TimeSpan.FromSeconds(60), cts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }, cts.Token);
        }

        /// <summary>
        /// Clears the field before the loop sees the cancellation, so StartCastProgressLoop or
        /// OnGatewayResumed can start a new loop at once. Progress bars are hidden on the
        /// dispatcher because Devices is UI-bound.
        /// </summary>
        private void StopCastProgressLoop()
        {
            _castProgressCts?.Cancel();
            _castProgressCts = null;
            _ = Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var dev in Devices)
                    dev.CastProgressVisible = false;
            }));
        }

        // ===== 计分任务进度 =====
        private CancellationTokenSource? _castProgressCts;
        /// <summary>
        /// 1 while a refresh is running. Concurrent callers return immediately instead of waiting,
        /// so polls never pile up.
        /// </summary>
        private int _castProgressBusy; // Interlocked：单飞拉取
        /// <summary>
        /// Read by AllowKeyNalRefeed: a cached IDR may be refed only when decoding has produced
        /// nothing for at least this long.
        /// </summary>
        internal const int KeyNalRefeedStaleGuardMs = 30000; // 补喂缓存 IDR 冻结防护
        /// <summary>对账补报冷却：同一设备 5 分钟内不重复补报。</summary>
        private static readonly TimeSpan ReconcileCooldown = TimeSpan.FromMinutes(5);
        /// <summary>暂停态设备在线回调（由界面注册）</summary>
        private Action<bool>? _pausedPresenceHandler;

        /// <summary>
        /// 拉取全量账本快照，按 deviceId 匹配本地在线投屏设备并刷新进度 UI。
        /// 账本里存在但未在投屏的在线设备会被对账补报。
        /// </summary>
        private async Task RefreshCastProgressAsync(CancellationToken ct = default)
        {
            // The early return happens before the try block, so a caller that did not take the
            // flag never resets it in the finally below.
            if (Interlocked.Exchange(ref _castProgressBusy, 1) == 1) return; // 单飞：未完成即不重拉
            try
            {
                var auth = App.Auth;
                if (auth == null || !auth.IsLoggedIn) return;
                var gateway = await auth.EnsureGatewayAsync(ct);
                var devices = await gateway.GetMyDevicesAsync(ct);
                var byId = new Dictionary<string, CastDevice>();
                // Entries without a DeviceId are skipped. If the ledger repeats an id, the later
                // entry wins.
                foreach (var d in devices)
                    if (!string.IsNullOrEmpty(d.DeviceId)) byId[d.DeviceId] = d;
                foreach (var kv in _sessions)
                {
                    var device = kv.Value.Device;
                    if (device == null || !device.IsConnected || !_castStartReported.ContainsKey(device.DevicePath)) continue;
                    // Only devices the ledger knows but shows as not active are re-reported.
                    // Devices missing from the ledger are left alone.
                    if (!byId.TryGetValue(CastDeviceId(device), out var ledgerEntry) || ledgerEntry.CastActive) continue;
                    var key = RetryKey(device);
                    var now = DateTime.UtcNow;
                    // Example: a retry at 10:00 blocks further retries for that device until
                    // 10:05, even across several 60-second polls.
                    if (_reconcileLastTry.TryGetValue(key, out var last) && (now - last) < ReconcileCooldown) continue;
                    _reconcileLastTry[key] = now;
                    OnLog($"[{device.LogTag}] 服务端账本缺路，对账补报", FileLogger.Category.Device);
                    _ = ReportCastStartAsync(device);
                }
                // The UI update runs on the dispatcher and checks login again, because a logout
                // may have happened while the request was in flight.
                _ = Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (App.Auth?.IsLoggedIn != true) return;
                    foreach (var dev in Devices)
                    {
                        var on = dev.IsConnected && _sessions.ContainsKey(dev.DevicePath);
                        CastDevice? cd = null;
                        if (on) byId.TryGetValue(CastDeviceId(dev), out cd);
                        // The bar is shown only for a connected device with a live session whose
                        // ledger entry is active and carries progress.
                        var complete = cd != null && cd.CastActive && cd.HasProgress;
                        if (dev.CastProgressVisible != complete) dev.CastProgressVisible = complete;
                        if (complete)
                        {
                            // The percent is written only when it changes by more than 0.01, which
                            // avoids a property notification on every poll.
                            if (Math.Abs(dev.CastProgressPercent - cd!.ProgressPercent) > 0.01) dev.CastProgressPercent = cd.ProgressPercent;
                            dev.CastProgressText = cd.ProgressText;
                        }
                    }
                }));
            }
            catch (OperationCanceledException) { }
            catch (ObnevelApiException ex) { OnLog("计分进度刷新失败: " + ex.Message, FileLogger.Category.Device); }
            catch (Exception ex) { OnLog("计分进度刷新异常: " + ex.Message, FileLogger.Category.Device); }
            finally { Interlocked.Exchange(ref _castProgressBusy, 0); }
        }

        /// <summary>
        /// Uses the existing gateway without reconnecting. If the gateway is down, the stop is
        /// skipped, and errors are ignored so disconnect handling never waits on it.
        /// </summary>
        private async Task ReportCastStopAsync(DeviceInfo device)
        {
            try
            {
                var auth = App.Auth;
                if (auth == null || !auth.IsLoggedIn) return;
                var gateway = auth.Gateway;
                if (gateway == null || !gateway.Connected) return;
                await auth.Gateway!.StopCastAsync(CastDeviceId(device));
            }
            catch { }
        }

        /// <summary>
        /// 计分设备标识：合法序列号（8-64 字符）直接用，否则由 DevicePath 派生。
        /// </summary>
        internal static string CastDeviceId(DeviceInfo device)
        {
            // A trimmed serial of 8 to 64 characters is used directly. For example, a 5-character
            // serial falls through to the derived id.
            var serial = device.Serial?.Trim() ?? "";
            if (serial.Length is >= 8 and <= 64) return serial;
            var raw = device.DevicePath ?? "";
            var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
            // Lowercase hex of the MD5 of the UTF-8 DevicePath, cut to 30 characters and prefixed
            // with "PC", which gives a stable 32-character id for the same path.
            return "PC" + Convert.ToHexString(hash).ToLowerInvariant()[..30];
        }

        /// <summary>自动扫描开关：关闭时清快照并断开全部设备，重开立即重扫。</summary>
        public void SetScanEnabled(bool enabled)
        {
            // Pausing stops automatic scans. Turning scanning back on runs ScanNow on the thread
            // pool so the caller is not blocked by enumeration.
            _usbMonitor.Paused = !enabled;
            if (enabled)
            {
                System.Threading.Tasks.Task.Run(() => _usbMonitor.ScanNow());
            }
            else
            {
                // Clearing the monitor's snapshot before disconnecting means the next scan after
                // re-enabling starts from a fresh comparison.
                _usbMonitor.ResetScanSnapshot();
                DisconnectAll();
            }
        }

        /// <summary>注册暂停态设备在线回调。</summary>
        public void HookPausedDevicePresence(Action<bool> onPresence) => _pausedPresenceHandler = onPresence;

        /// <summary>
        /// 断开全部：释放全部会话并清空列表。
        /// </summary>
        private void DisconnectAll()
        {
            // The keys are copied first because teardown removes entries. Afterwards every card is
            // removed, including cards that had no session.
            var paths = _sessions.Keys.ToList();
            foreach (var path in paths)
            {
                TeardownDeviceResources(path);
            }
            Devices.Clear();
            RebuildDevicesSnapshot();
            ActiveDevice = null;
            ClearVideo();
            OnPropertyChanged("DeviceCountText");
            OnPropertyChanged("ConnectedCount");
            OnPropertyChanged("BrokenCount");
        }

        /// <summary>
        /// Native-library check only. The USB monitor's VIP delegate set in the constructor also
        /// requires the account to be VIP.
        /// </summary>
        private static bool IsVipActive => ProtectNative.IsVip();

        /// <summary>
        /// With releaseSession false, the session, decoder, caches, exporter, performance
        /// registration and usage timing stay in place, but audio, the AAC decoder and the
        /// thumbnail ring are still released. Every step uses TryGetValue or TryRemove, so calling
        /// this twice for a path is harmless. Each Dispose is wrapped so one failure does not skip
        /// the rest.
        /// </summary>
        private void TeardownDeviceResources(string path, bool releaseSession = true)
        {
            if (releaseSession)
            {
                // Usage is settled before the session is disposed.
                UsageSessionEnd(path);
                if (_sessions.TryGetValue(path, out var s))
                {
                    try { s.Dispose(); }
                    catch (Exception ex) { FileLogger.LogWarn($"会话释放失败: {ex.Message}"); }
                    _sessions.TryRemove(path, out _);
                }
                if (_decoders.TryGetValue(path, out var d))
                {
                    try { d.Dispose(); }
                    catch (Exception ex) { FileLogger.LogWarn($"解码器释放失败: {ex.Message}"); }
                    _decoders.TryRemove(path, out _);
                }
                // These caches are cleared so a later session on the same path starts without an
                // old CSD or IDR to refeed and without an "already produced output" mark.
                _lastVideoCsd.TryRemove(path, out _);
                _lastVideoKeyNal.TryRemove(path, out _);
                _lastRefedKeyNal.TryRemove(path, out _);
                _gotDecodeOutput.TryRemove(path, out _);
                _lastDecodeOutputMs.TryRemove(path, out _);
                // Clearing this lets the next session on the path report its cast start again on
                // its first decoded frame.
                _castStartReported.TryRemove(path, out _);
                _lastFrames.TryRemove(path, out _);
                _perf.Unregister(path);
                if (_exporters.TryGetValue(path, out var e))
                {
                    try { e.Dispose(); }
                    catch (Exception ex) { FileLogger.LogWarn($"导出器释放失败: {ex.Message}"); }
                    _exporters.TryRemove(path, out _);
                    // The hook marker is cleared together with the exporter so a newly created
                    // exporter gets its OnShmDead handler attached.
                    _shmDeadHooked.TryRemove(path, out _);
                }
            }
            if (_audioPlayers.TryGetValue(path, out var ap))
            {
                try { ap.Dispose(); }
                catch (Exception ex) { FileLogger.LogWarn($"音频播放器释放失败: {ex.Message}"); }
                _audioPlayers.TryRemove(path, out _);
            }
            if (_aacDecoders.TryGetValue(path, out var aac))
            {
                try { aac.Dispose(); }
                catch (Exception ex) { FileLogger.LogWarn($"AAC解码器释放失败: {ex.Message}"); }
                _aacDecoders.TryRemove(path, out _);
            }
            _audioOrphanAacWarned.TryRemove(path, out _);
            _audioPktDiagCount.TryRemove(path, out _);
            _thumbRings.TryRemove(path, out _);
        }

        // Auth 状态变更时刷新 API 服务并启停计分进度循环。
        private void HookAuthForApiService()
        {
            // Called once from the constructor. If auth has not been created yet, no handlers are
            // attached at all.
            var auth = App.Auth;
            if (auth == null) return;
            auth.Initialized += (_, _) => RefreshApiService();
            // Login starts the server-side progress loop and logout stops it, so polling only
            // happens while an account is available.
            auth.LoggedIn += (_, _) => { RefreshApiService(); StartCastProgressLoop(); };
            auth.LoggedOut += (_, _) => { RefreshApiService(); StopCastProgressLoop(); };
            auth.UserInfoChanged += (_, _) => RefreshApiService();
            auth.GatewayResumed += OnGatewayResumed;
            // 订阅前可能已登录，需同步检查状态
            if (auth.IsLoggedIn) { RefreshApiService(); StartCastProgressLoop(); }
        }

        /// <summary>
        /// Only ever starts the API host, and only if it is not running. The start is posted to the
        /// dispatcher, so it happens asynchronously.
        /// </summary>
        private void RefreshApiService()
        {
            var svc = _apiHost;
            if (svc == null) return;
            _ = Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!svc.IsRunning) svc.Start();
            }));
        }

        public WriteableBitmap? VideoBitmap => _videoBitmap;

        /// <summary>
        /// 已选中设备、尚未收到首帧画面时为 true。UI 据此在视频区显示加载态。
        /// 仅在状态翻转时通知 UI，避免逐帧 dispatch。
        /// </summary>
        public bool IsAwaitingVideo
        {
            // The setter ignores writes that do not change the value, so frame-rate code paths can
            // set it freely without flooding the UI.
            get => _isAwaitingVideo;
            private set
            {
                if (_isAwaitingVideo == value) return;
                _isAwaitingVideo = value;
                OnPropertyChanged("IsAwaitingVideo");
            }
        }
        private bool _isAwaitingVideo;

        // 配置加载失败原因（启动后以 Toast 提示）
        private string? _configLoadError;

        /// <summary>
        /// Returns null in big-window CPU mode so the view falls back to VideoBitmap while the
        /// front buffer is unavailable.
        /// </summary>
        public D3DImage? D3dImage => _bigWindowCpuMode ? null : _d3dRenderer?.Image;  // GPU 模式下传给视图

        public string FpsText => _perf.FpsText;

        public int VideoHeight
        {
            get
            {
                // Reports 0 when there is no active device or its decoder has not been created
                // yet.
                if (ActiveDevice == null || !_decoders.TryGetValue(ActiveDevice.DevicePath, out var d))
                    return 0;
                return d._dstHeight;
            }
        }

        public int VideoWidth
        {
            get
            {
                if (ActiveDevice == null || !_decoders.TryGetValue(ActiveDevice.DevicePath, out var d))
                    return 0;
                return d._dstWidth;
            }
        }

        public int VideoTargetW => ActiveDevice?.Width ?? 0;
        public int VideoTargetH => ActiveDevice?.Height ?? 0;
        /// <summary>
        /// These are computed from Devices on every read, so callers raise the matching property
        /// names after each list change.
        /// </summary>
        public string DeviceCountText => Devices.Count.ToString();
        public int ConnectedCount => Devices.Count(d => d.IsConnected);
        public int BrokenCount => Devices.Count(d => !d.IsConnected);

        /// <summary>
        /// 视频管线实况：当前设备的解码路径与画面渲染路径（有 GPU 渲染器即 GPU，否则 CPU）。
        /// </summary>
        public string PipelineStatusText => ActiveDevice != null
            ? "解码: " + ActiveDecoderPath + " | 渲染: " + (_d3dRenderer != null ? "GPU" : "CPU")
            : "";

        private string ActiveDecoderPath =>
            ActiveDevice != null && _decoders.TryGetValue(ActiveDevice.DevicePath, out var d)
                ? d.DecoderPath
                : "未启动";
        public string StatusText => ConnectedCount > 0 ? $"{ConnectedCount} 台设备在线" : "等待设备";

        /// <summary>
        /// Leaves the D3D renderer alive. Resetting the frame size and forcing a rebuild makes the
        /// next frame recreate the bitmap and re-announce its size.
        /// </summary>
        public void ClearVideo()
        {
            _videoBitmap = null;
            _d3dFrameW = 0;
            _d3dFrameH = 0;
            _forceBitmapRebuild = true;
            _bigWindowCpuMode = false;
            _frontBufferLostAt = null;
            // 取消未消费的 pending 帧（防止清除后又被旧帧重绘出来）
            Volatile.Write(ref _pendingRender, null);
            OnPropertyChanged("VideoBitmap");
        }

        public InputHandler? Input => _input;
        public ScriptEngine? ScriptEngine => _scriptEngine;
        public CoopController? Coop => _coop;
        public AccessibilityApi? Accessibility => _a11y;
        public AppConfig Config => _config;

        private readonly UsbDeviceMonitor _usbMonitor = new();
        /// <summary>
        /// Wireless devices use "wifi:" plus the serial or Android id as their path. The Count of
        /// this dictionary is what the cloud cap and the native session count are checked against.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceSession> _sessions = new();
        /// <summary>
        /// Created lazily by OnVideoNal on the first NAL for a path. It is removed on codec change
        /// and on teardown so the next NAL builds a fresh decoder.
        /// </summary>
        private readonly ConcurrentDictionary<string, VideoDecoder> _decoders = new();
        /// <summary>
        /// Latest config NAL per device. It is replayed into a recreated decoder so it has
        /// parameter sets before the next picture.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _lastVideoCsd = new();
        /// <summary>
        /// Latest IDR NAL per device. TryRefeedKeyNal uses it to get a picture out right after a
        /// config or decoder rebuild.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _lastVideoKeyNal = new();
        /// <summary>最后一次被补喂到解码器的 IDR NAL 引用：同一枚 IDR 不重复补喂。</summary>
        private readonly ConcurrentDictionary<string, byte[]> _lastRefedKeyNal = new();
        /// <summary>
        /// Created only after session.Start succeeds. The exporter receives every decoded frame of
        /// its device, not only the active one.
        /// </summary>
        private readonly ConcurrentDictionary<string, FrameExporter> _exporters = new();
        private readonly VirtualCameraService _vcam = new();
        /// <summary>
        /// Created muted at session start; SetAudioForward unmutes the player of the forwarding
        /// device.
        /// </summary>
        private readonly ConcurrentDictionary<string, AudioPlayer> _audioPlayers = new();
        private readonly ConcurrentDictionary<string, AacDecoder> _aacDecoders = new();
        /// <summary>
        /// Records that the "AAC without decoder" warning was logged, so it is written at most once
        /// per device session.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _audioOrphanAacWarned = new();
        /// <summary>
        /// Keycode to the TickCount64 of the last toast. It is shared by all devices and accessed
        /// under its own lock because failures arrive on session threads.
        /// </summary>
        private readonly Dictionary<int, long> _a11yKeyFailGate = new();
        private readonly ConcurrentDictionary<string, int> _audioPktDiagCount = new();  // [AudioDiag] 前3必打+每500 每设备
        // 位图刷新节流（单调时钟）
        private long _lastBitmapRefreshMs = int.MinValue;
        // 损坏帧 IDR 请求频控（最多 2/秒）
        private long _lastCorruptIdrReqMs = int.MinValue;
        /// <summary>
        /// Time of the last thumbnail conversion per device, used as the thumbnail frame-rate gate.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _thumbLastUpdate = new();
        /// <summary>卡片截帧: 每设备 BGRA 环形缓冲池</summary>
        private readonly ConcurrentDictionary<string, ThumbnailRing> _thumbRings = new();
        /// <summary>
        /// 每台设备最近一帧 Nv12 快照：解码线程写、UI 线程读取，均在 LastFrameCache.Lock 内更新/拷贝。
        /// 切换大屏时据此立即回放，避免等待下一个 IDR 的空窗。
        /// </summary>
        private readonly ConcurrentDictionary<string, LastFrameCache> _lastFrames = new();
        public ObservableCollection<DeviceInfo> Devices { get; } = new();

        /// <summary>
        /// 只读快照 List&lt;DeviceInfo&gt;，由 RebuildDevicesSnapshot() 重建。
        /// 热路径（HTTP 请求/缩略图）用此替代 Devices.ToList()。
        /// </summary>
        private volatile System.Collections.Generic.List<DeviceInfo> _devicesSnapshot = new();
        // 使用统计：进行中的会话起点
        private readonly ConcurrentDictionary<string, (DateTime start, string device)> _usageStarts = new();

        // 首帧/断流自动重连计数（按 RetryKey），首帧到达即清空。
        private readonly ConcurrentDictionary<string, int> _firstFrameRetry = new();

        // 启动失败重试耗尽后的短期拉起封锁：RetryKey → 封锁起点 UTC。
        private readonly ConcurrentDictionary<string, DateTime> _startFailBlocked = new();
        /// <summary>
        /// After StartFailRetryMax failures, StartSession ignores automatic starts without a
        /// transport for this long. ReconnectDevice clears the block at once.
        /// </summary>
        private static readonly TimeSpan StartFailBlockTtl = TimeSpan.FromSeconds(60);

        // app 存活但视频停转时的退避重连计数（RetryKey → 次数）。
        private readonly ConcurrentDictionary<string, int> _stallBackoffRetry = new();

        // 已提示过「正在准备投屏模式」的设备 → 上次提示时间；60s 去重。
        private readonly object _aoaTipLock = new();
        /// <summary>
        /// Serial-or-path key to the last "preparing" toast time. Accessed under _aoaTipLock
        /// because the monitor raises the event on its own thread.
        /// </summary>
        private readonly Dictionary<string, DateTime> _aoaTipTimes = new();

        private const int StallBackoffRetryDelayMs = 30000;     // 停转退避重连延迟（30 秒）
        private const int StallBackoffMaxRetry = 10;            // 停转退避重连上限

        /// <summary>
        /// One timestamp for all devices, so at most one audio-stall toast appears every 5 minutes
        /// across the whole app.
        /// </summary>
        private DateTime _lastAudioStallToast = DateTime.MinValue; // 音频断流 Toast 节流

        /// <summary>
        /// Counts consecutive failed Start calls per RetryKey. It is cleared by a successful
        /// resize, by reconnect or by card removal.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _startFailRetry = new();        // 启动失败自动重试次数
        private const int StartFailRetryMax = 5;
        /// <summary>
        /// Upper bound on quick reconnect attempts after first-frame, stall, no-consumer, I/O-error
        /// or heartbeat disconnects; the last attempt is a forced reswitch.
        /// </summary>
        private const int FirstFrameMaxRetry = 3;

        /// <summary>
        /// Ensures the exporter's OnShmDead handler is attached only once per path, because
        /// GetOrAdd may return an existing exporter on a restart.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _shmDeadHooked = new();
        /// <summary>
        /// Limits the UAC-declined toast to once per 60 seconds.
        /// </summary>
        private DateTime _lastUacDeclineToast = DateTime.MinValue;
        /// <summary>
        /// Marks paths that have produced at least one picture. Frames that fail to decode are
        /// counted as drops only after that, so startup frames are not counted.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _gotDecodeOutput = new();
        /// <summary>
        /// TickCount64 of the last picture, used by the 30-second guard that decides whether
        /// refeeding a cached IDR is allowed.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _lastDecodeOutputMs = new();
        /// <summary>
        /// Set on the first decoded picture of a session so the cast start is reported once.
        /// Clearing it on disconnect makes the next session report again.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _castStartReported = new();
        private readonly ConcurrentDictionary<string, DateTime> _reconcileLastTry = new();
        private DateTime _lastWirelessReadOnlyToast = DateTime.MinValue;

        /// <summary>
        /// Public so clipboard-sync code elsewhere can compare against the last text pushed to the
        /// PC.
        /// </summary>
        public string? LastSyncedClip;   // 最近一次同步到电脑的剪贴板文本

        /// <summary>
        /// Non-null exactly while a UI file transfer runs; IsFileTransferBusy reads it and
        /// CancelFileTransfer cancels it.
        /// </summary>
        private CancellationTokenSource? _uiFileTransferCts;

        /// <summary>
        /// The config is loaded first because almost every field initialiser and delegate below
        /// reads _config. Devices are not scanned here; StartSubsystems does that.
        /// </summary>
        public MainViewModel()
        {
            _config = ConfigManager.Load();
            if (ConfigManager.LastLoadError != null)
            {
                _configLoadError = ConfigManager.LastLoadError;
                // The load error is shown at ApplicationIdle priority so the toast appears after
                // the main window is up.
                _ = Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    ToastService.Show("配置加载失败，已使用默认配置：" + _configLoadError, ToastType.Warn)),
                    DispatcherPriority.ApplicationIdle);
            }
            _perf = new PerformanceMonitor(Devices, _ => OnPropertyChanged("FpsText"));
            _usbMonitor.DevicesChanged += OnDevicesChanged;
            _usbMonitor.Log += msg => OnLog(msg, FileLogger.Category.Device);
            _usbMonitor.GetAppDownloadUrl = () => App.Auth?.GetAoaAppDownloadUrl() ?? "";
            _usbMonitor.GetFreeDeviceLimit = () => App.Auth?.FreeDeviceCount ?? 0;
            // Both the account flag and the native check must agree before the monitor lifts the
            // free-user device limit.
            _usbMonitor.IsVipCheck = () => App.Auth?.IsVipActive == true && IsVipActive;   // 账号 VIP 且原生库认可
            _usbMonitor.VipLimitPrompt += product => VipLimitPrompt?.Invoke(product);
            _usbMonitor.AoaSwitchStarted += d =>
            {
                // Deduplicates by serial, or by path when there is no serial, within 60 seconds,
                // so repeated switch attempts on one phone show the toast only once a minute.
                var tipKey = string.IsNullOrEmpty(d.Serial) ? d.DevicePath : d.Serial;
                lock (_aoaTipLock)
                {
                    if (_aoaTipTimes.TryGetValue(tipKey, out var last) && (DateTime.UtcNow - last).TotalSeconds < 60)
                        return;
                    _aoaTipTimes[tipKey] = DateTime.UtcNow;
                }
                var name = string.IsNullOrEmpty(d.Alias) ? d.ShortName : d.Alias;
                ToastService.Show("正在为「" + name + "」准备投屏模式，首次接入可能需要授权，请稍候…", ToastType.Info);
            };
            _usbMonitor.PausedDevicePresence += present =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => _pausedPresenceHandler?.Invoke(present)));
            _usbMonitor.AoaSwitchStuck += dev =>
            {
                OnLog("[" + dev.LogTag + "] 自动切换持续无效（手机确认指令但未进入投屏模式），尝试软拔插恢复...", FileLogger.Category.System);
                // Runs the elevated restart on the thread pool and waits for its result. On
                // success the switch state is reset so the monitor retries at once instead of
                // after its cooldown.
                if (Task.Run(() => ElevatedHelper.RunRestartDevice(dev.PnpInstanceId, dev.ShortName)).GetAwaiter().GetResult())
                {
                    OnLog("[" + dev.LogTag + "] 软拔插完成，重置切换状态立即重试", FileLogger.Category.System);
                    _usbMonitor.ResetSwitchForRetry(dev.Vid, dev.Pid, dev.Serial);
                    return;
                }
                OnLog("[" + dev.LogTag + "] 软拔插未执行（未授权/失败），继续按冷却节奏自动重试", FileLogger.Category.System);
            };
            // The resolver uses an explicit path or serial when given; an empty path resolves to
            // the active device's session.
            _a11y = new AccessibilityApi(path =>
            {
                if (!string.IsNullOrEmpty(path)) return GetSessionByPath(path);
                if (ActiveDevice == null || !_sessions.TryGetValue(ActiveDevice.DevicePath, out var s)) return null;
                return s;
            });
            // The API host gets delegates rather than copies, so it always sees the current
            // snapshot, session lookup, encode settings and active device. The codec name is
            // normalised so only "hevc" or "avc" ever leaves this class.
            _apiHost = new ApiHost(new HttpServerDeps(
                () => _devicesSnapshot,
                GetSessionByPath,
                GetActivePath,
                SetActiveByPath,
                GetFrameExporterByPath,
                _a11y,
                () => (_config.EncodeWidth, _config.EncodeHeight, _config.EncodeFps, _config.EncodeBitrate),
                (w, h, fps, br, codec) => UpdateEncodeParams(w, h, fps, br, codec),
                () => _config.EncodeCodec == "hevc" ? "hevc" : "avc"),
                msg => OnLog(msg, FileLogger.Category.Api));
            HookAuthForApiService();
            // The GPU renderer is not created here. EnsureD3dRenderer builds it lazily on the
            // dispatcher when the first frame is rendered.
            _d3dRenderer = null;
            OnLog("程序启动", FileLogger.Category.System);
        }

        /// <summary>
        /// Must run after construction. It starts automatic scanning, the wireless listener (only
        /// if enabled in config) and the API host.
        /// </summary>
        public void StartSubsystems()
        {
            _usbMonitor.Paused = false;   // 自动扫描默认开启（F8 实验开关可暂停）
            _usbMonitor.Start();
            InitWirelessServer();
            RefreshApiService();
        }

        /// <summary>
        /// Runs on the dispatcher from RenderNv12Frame. It tries to create the renderer only while
        /// RenderMode is "gpu" and no earlier attempt has failed.
        /// </summary>
        private void EnsureD3dRenderer()
        {
            if (_d3dRenderer != null || _d3dRendererFailed) return;
            if (_config.RenderMode != "gpu") return;
            try
            {
                var renderer = new D3DVideoRenderer();
                if (renderer.TryInitialize())
                {
                    _d3dRenderer = renderer;
                    // When the front buffer comes back, big-window CPU mode ends and
                    // VideoFrameReady makes the view bind to the D3D image again.
                    renderer.FrontBufferRestored += () =>
                    {
                        _frontBufferLostAt = null;
                        if (_bigWindowCpuMode)
                        {
                            _bigWindowCpuMode = false;
                            OnLog("[Render] D3DImage 前缓冲恢复，大窗切回 GPU 渲染", FileLogger.Category.Device);
                        }
                        _forceBitmapRebuild = false;
                        VideoFrameReady?.Invoke();
                    };
                    // The heartbeat watches front-buffer health even when no frames arrive, for
                    // example while the stream is stalled during a lock screen.
                    StartFrontBufferHeartbeat();
                    OnLog("[Render] GPU 渲染已启用（D3D9 共享表面 + D3D11 渲染）", FileLogger.Category.Device);
                }
                else
                {
                    renderer.Dispose();
                    // A failed initialisation disposes the half-built renderer and latches the
                    // failure flag so later frames do not retry creation.
                    _d3dRendererFailed = true;
                    OnLog("[Render] GPU 渲染初始化失败，回退 CPU WriteableBitmap", FileLogger.Category.Device);
                }
            }
            catch (Exception ex)
            {
                _d3dRendererFailed = true;
                OnLog("[Render] GPU 渲染初始化异常: " + ex.Message + "，回退 CPU", FileLogger.Category.Device);
            }
            OnPropertyChanged("PipelineStatusText");
        }

        /// <summary>
        /// Turning GPU off disposes the renderer and latches the failure flag so EnsureD3dRenderer
        /// does not recreate it. Turning it on only clears the flags; the renderer is built on the
        /// next rendered frame.
        /// </summary>
        public void ApplyRenderMode(bool enableGpu)
        {
            if (!enableGpu)
            {
                if (_d3dRenderer != null)
                {
                    StopFrontBufferHeartbeat();
                    OnLog("[Render] 渲染模式切为 CPU，销毁 GPU 渲染器", FileLogger.Category.Device);
                    try { _d3dRenderer.Dispose(); } catch { }
                    _d3dRenderer = null;
                }
                _d3dRendererFailed = true;
                _bigWindowCpuMode = false;
                _frontBufferLostAt = null;
                _forceBitmapRebuild = true;
                // VideoFrameReady makes the view switch to the bitmap, which the forced rebuild
                // recreates on the next frame.
                VideoFrameReady?.Invoke();
            }
            else
            {
                _d3dRendererFailed = false;
                _bigWindowCpuMode = false;
                _frontBufferLostAt = null;
                // Zeroing the size makes the first GPU frame count as a resize, which notifies the
                // view and updates input mapping.
                _d3dFrameW = _d3dFrameH = 0;
            }
            OnPropertyChanged("PipelineStatusText");
        }

        /// <summary>D3DImage 前缓冲持续不可用 2s 以上时，大窗临时降级 CPU 位图；返回是否可走 GPU 路径。</summary>
        private bool ObserveFrontBufferHealth()
        {
            // No renderer, or already in CPU mode, means "do not use the GPU path". The outage
            // timer is reset so a later GPU phase starts fresh.
            if (_d3dRenderer == null || _bigWindowCpuMode)
            {
                _frontBufferLostAt = null;
                return false;
            }
            var image = _d3dRenderer.Image;
            // A null image counts as healthy, because only an image that reports its front buffer
            // as unavailable starts the outage timer.
            if (image != null && !image.IsFrontBufferAvailable)
            {
                if (!_frontBufferLostAt.HasValue) _frontBufferLostAt = DateTime.UtcNow;
                // Example: the buffer is lost at t=0, and heartbeats come every 500 ms. The GPU
                // path stays in use until the check at or after t=2.0 s switches to CPU mode.
                // Short outages under 2 s never switch.
                if ((DateTime.UtcNow - _frontBufferLostAt.Value).TotalSeconds >= 2)
                {
                    _bigWindowCpuMode = true;
                    _forceBitmapRebuild = true;
                    OnLog("[Render] D3DImage 前缓冲持续不可用（远程会话/锁屏），大窗临时降级 CPU 位图显示", FileLogger.Category.Device);
                    VideoFrameReady?.Invoke();
                    return false;
                }
            }
            else
            {
                _frontBufferLostAt = null;
            }
            return true;
        }

        /// <summary>
        /// At Background priority every 500 ms. The timer stops itself once the renderer is gone,
        /// and creating it twice is prevented by the null check.
        /// </summary>
        private void StartFrontBufferHeartbeat()
        {
            if (_frontBufferHeartbeat != null) return;
            _frontBufferHeartbeat = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            _frontBufferHeartbeat.Tick += (_, _) =>
            {
                if (_d3dRenderer == null)
                {
                    StopFrontBufferHeartbeat();
                    return;
                }
                ObserveFrontBufferHealth();
            };
            _frontBufferHeartbeat.Start();
        }

        private void StopFrontBufferHeartbeat()
        {
            _frontBufferHeartbeat?.Stop();
            _frontBufferHeartbeat = null;
        }

        /// <summary>
        /// Called after each GPU render. Ten or more consecutive errors dispose the renderer, latch
        /// the failure flag and send the view back to the CPU bitmap.
        /// </summary>
        private void CheckD3dRendererHealth()
        {
            var renderer = _d3dRenderer;
            if (renderer == null) return;
            if (renderer.ConsecutiveErrors < 10) return;
            OnLog($"[Render] GPU 渲染连续异常 {renderer.ConsecutiveErrors} 次，回退 CPU WriteableBitmap", FileLogger.Category.Device);
            StopFrontBufferHeartbeat();
            try { renderer.Dispose(); } catch { }
            _d3dRenderer = null;
            _d3dRendererFailed = true;
            _forceBitmapRebuild = true;
            _bigWindowCpuMode = false;
            _frontBufferLostAt = null;
            VideoFrameReady?.Invoke();
            OnPropertyChanged("PipelineStatusText");
        }

        /// <summary>
        /// Accepts either a DevicePath or a serial. Serials are resolved through the snapshot, so
        /// this is safe to call from the API host thread.
        /// </summary>
        public DeviceSession? GetSessionByPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_sessions.TryGetValue(path, out var s)) return s;
            var dev = _devicesSnapshot.FirstOrDefault(d => d.Serial == path);
            if (dev != null && _sessions.TryGetValue(dev.DevicePath, out s)) return s;
            return null;
        }

        /// <summary>
        /// Unlike RetryKey this has no prefix. Saved aliases, groups and index overrides in config
        /// use this key form, so changing it would orphan existing entries.
        /// </summary>
        private static string DeviceAliasKey(DeviceInfo d) =>
            string.IsNullOrEmpty(d.Serial) ? d.DevicePath : d.Serial;

        public void SetDeviceAlias(DeviceInfo dev, string alias)
        {
            if (dev == null) return;
            alias = (alias ?? "").Trim();
            // Aliases are trimmed and cut to 20 characters; an empty alias deletes the saved
            // entry.
            if (alias.Length > 20) alias = alias.Substring(0, 20);
            var key = DeviceAliasKey(dev);
            if (string.IsNullOrEmpty(key)) return;
            dev.Alias = alias;
            if (string.IsNullOrEmpty(alias)) _config.DeviceAliases.Remove(key);
            else _config.DeviceAliases[key] = alias;
            ConfigManager.Save(_config);
            // "DevicesChanged" is raised only when the renamed device is the active one.
            if (ActiveDevice == dev) OnPropertyChanged("DevicesChanged");
        }

        public void SetDeviceIndexOverride(DeviceInfo dev, string text)
        {
            if (dev == null) return;
            var key = DeviceAliasKey(dev);
            if (string.IsNullOrEmpty(key)) return;
            text = (text ?? "").Trim();
            // Example: " 12 " parses to 12 and is valid, "0" or "1000" are out of range, and "abc"
            // fails to parse.
            bool valid = int.TryParse(text, out var idx) && idx >= 1 && idx <= 999;
            if (string.IsNullOrEmpty(text))
            {
                // Clearing the text removes the override, and the config is saved only if an entry
                // actually existed.
                if (_config.DeviceIndexOverrides.Remove(key)) ConfigManager.Save(_config);
            }
            else if (valid)
            {
                _config.DeviceIndexOverrides[key] = idx;
                ConfigManager.Save(_config);
            }
            else
            {
                // Invalid input shows a toast and returns before re-sorting, so nothing about the
                // list changes.
                ToastService.Show("序号需为 1-999 的数字", ToastType.Warn);
                return;
            }
            ApplyDeviceIndexOverrides();
            SortDevicesByIndex();
            if (ActiveDevice == dev) OnPropertyChanged("DevicesChanged");
        }

        /// <summary>
        /// Insertion sort that uses ObservableCollection.Move, so bound views see move
        /// notifications instead of a reset. Cards with equal DisplayIndex keep their current
        /// relative order.
        /// </summary>
        private void SortDevicesByIndex()
        {
            for (int i = 1; i < Devices.Count; i++)
            {
                for (int j = i; j > 0 && Devices[j - 1].DisplayIndex > Devices[j].DisplayIndex; j--)
                    Devices.Move(j - 1, j);
            }
        }

        /// <summary>
        /// Overrides are applied after OnDevicesChanged renumbers cards 1..n, so an override can
        /// duplicate another card's index. The stable sort then keeps them in list order.
        /// </summary>
        private void ApplyDeviceIndexOverrides()
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                var key = DeviceAliasKey(Devices[i]);
                if (!string.IsNullOrEmpty(key) && _config.DeviceIndexOverrides.TryGetValue(key, out var idx))
                    Devices[i].DisplayIndex = idx;
            }
        }

        public void SetDeviceGroup(DeviceInfo dev, string group)
        {
            if (dev == null) return;
            group = (group ?? "").Trim();
            // Group names are trimmed and cut to 12 characters; an empty name deletes the saved
            // group.
            if (group.Length > 12) group = group.Substring(0, 12);
            var key = DeviceAliasKey(dev);
            if (string.IsNullOrEmpty(key)) return;
            dev.Group = group;
            if (string.IsNullOrEmpty(group)) _config.DeviceGroups.Remove(key);
            else _config.DeviceGroups[key] = group;
            ConfigManager.Save(_config);
        }

        /// <summary>
        /// Taken from config, so groups of devices that are not currently connected are included.
        /// Sorting uses the default string comparer.
        /// </summary>
        public List<string> AllGroups() =>
            _config.DeviceGroups.Values.Where(g => !string.IsNullOrEmpty(g)).Distinct().OrderBy(g => g).ToList();

        private string? GetActivePath()
        {
            if (ActiveDevice == null) return null;
            // The serial is preferred so API clients see the same id that NotifyDeviceOnline and
            // the other notifications use.
            return string.IsNullOrEmpty(ActiveDevice.Serial) ? ActiveDevice.DevicePath : ActiveDevice.Serial;
        }

        /// <summary>
        /// Can be called from the API host's thread. The lookup and activation run on the
        /// dispatcher, and the task completes with whether a card matched the serial or path.
        /// </summary>
        private Task<bool> SetActiveByPath(string path)
        {
            var app = Application.Current;
            if (app == null) return Task.FromResult(false);
            // RunContinuationsAsynchronously keeps the awaiting API code from running inline on
            // the UI thread when the result is set.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                var dev = Devices.FirstOrDefault(d => d.Serial == path || d.DevicePath == path);
                if (dev != null) ActivateDevice(dev);
                tcs.TrySetResult(dev != null);
            }));
            return tcs.Task;
        }

        public DeviceSession? GetActiveSession()
        {
            if (ActiveDevice == null) return null;
            return _sessions.TryGetValue(ActiveDevice.DevicePath, out var s) ? s : null;
        }

        public FrameExporter? GetFrameExporterByPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_exporters.TryGetValue(path, out var e)) return e;
            var dev = _devicesSnapshot.FirstOrDefault(d => d.Serial == path);
            if (dev != null && _exporters.TryGetValue(dev.DevicePath, out e)) return e;
            return null;
        }

        public FrameExporter? GetActiveExporter()
        {
            if (ActiveDevice == null) return null;
            return _exporters.TryGetValue(ActiveDevice.DevicePath, out var e) ? e : null;
        }

        public event Action<string>? Log;
        public event Action? VideoFrameReady;
        public event Action<string>? VideoResizeRequested;  // 设备推送 resize 时触发，携带 "WxH"
        public event Action? ActiveDeviceChanged;  // 投屏中切换设备时触发
        public event Action<DeviceInfo>? DeviceBrightnessChanged;

        private void OnLog(string msg, FileLogger.Category cat = FileLogger.Category.System)
        {
            // Sensitive messages go only to the separate sensitive log; they skip the category log
            // and the Log event that feeds the UI.
            if (IsSensitiveLog(msg))
            {
                FileLogger.LogSensitive(msg);
                return;
            }
            FileLogger.Log(cat, msg);
            Log?.Invoke(msg);
        }

        /// <summary>
        /// Pure substring checks. A message is sensitive if it contains any of the listed markers,
        /// or contains a driver-install phrase together with a USB id fragment.
        /// </summary>
        private static bool IsSensitiveLog(string msg)
        {
            if (msg.Contains("SendString[") || msg.Contains("AOA Protocol") || msg.Contains("AOA Start") || msg.Contains("尝试切换 VID="))
                return true;
            if (msg.Contains("serial=")) return true;
            if (msg.Contains("device info:")) return true;
            if ((msg.Contains("安装 WinUSB 驱动") || msg.Contains("WinUSB 驱动安装"))
                && (msg.Contains("VID_") || msg.Contains("USB\\")))
                return true;
            return false;
        }

        /// <summary>
        /// Called by the USB monitor with the current list of wired devices. All work is posted to
        /// the dispatcher because Devices and ActiveDevice are UI-bound.
        /// </summary>
        private void OnDevicesChanged(List<DeviceInfo> devices)
        {
            if (Application.Current?.Dispatcher == null) return;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var existing = Devices.ToDictionary(d => d.DevicePath);
                var present = devices.Select(d => d.DevicePath).ToHashSet();
                // Walks backwards so RemoveAt does not shift cards that have not been visited yet.
                for (int i = Devices.Count - 1; i >= 0; i--)
                {
                    var dev = Devices[i];
                    // Wireless cards never appear in the USB list, so they are only refreshed here
                    // and never removed.
                    if (dev.IsWireless)
                    {
                        if (dev.IsConnected) dev.DisconnectedAt = null;   // 离线无线卡保留掉线时间
                    }
                    else if (!present.Contains(dev.DevicePath))
                    {
                        var path = dev.DevicePath;
                        var key = RetryKey(dev);
                        // A wired card missing from the scan is unplugged: its resources are
                        // released, the monitor forgets its switch state so a replug switches
                        // again, and the API host is told it went offline.
                        TeardownDeviceResources(path);
                        _usbMonitor.ClearSwitchedDevice(dev.Vid, dev.Pid, dev.Serial);
                        var did = !string.IsNullOrEmpty(dev.Serial) ? dev.Serial : path;
                        _apiHost.NotifyDeviceOffline(did, "device_removed");
                        if (ActiveDevice == dev)
                        {
                            ActiveDevice = null;
                            ClearVideo();
                            // If a reconnect is already pending for this device, the loading state
                            // is kept, because the device is expected to come back under a new
                            // path.
                            if (!_firstFrameRetry.ContainsKey(key) && !_stallBackoffRetry.ContainsKey(key))
                                IsAwaitingVideo = false;
                        }
                        Devices.RemoveAt(i);
                        // Start-failure and backoff counters are cleared, so a replug starts with
                        // a full retry budget. The first-frame counter is kept.
                        _startFailRetry.TryRemove(key, out _);
                        _startFailBlocked.TryRemove(key, out _);
                        _stallBackoffRetry.TryRemove(key, out _);
                        // Another card is activated at once so the big view does not stay empty
                        // while other devices remain.
                        if (ActiveDevice == null && Devices.Count > 0)
                            ActivateDevice(Devices[0]);
                    }
                    else
                    {
                        dev.DisconnectedAt = null;
                        // Cards still present in the scan are marked connected and lose any
                        // disconnect timestamp.
                        dev.IsConnected = true;
                    }
                }
                foreach (var p in devices)
                {
                    // Only AOA-mode entries become cards; other USB devices in the list are
                    // ignored here.
                    if (!p.IsAoa) continue;
                    if (existing.TryGetValue(p.DevicePath, out var cur))
                    {
                        // For an existing card, properties are updated in place so bindings on
                        // that card object keep working.
                        cur.Product = p.Product;
                        cur.Manufacturer = p.Manufacturer;
                        if (!string.IsNullOrEmpty(p.Model)) cur.Model = p.Model;
                        if (!string.IsNullOrEmpty(p.Brand)) cur.Brand = p.Brand;
                        cur.IsAoa = p.IsAoa;
                        cur.Serial = p.Serial;
                        cur.Vid = p.Vid;
                        cur.Pid = p.Pid;
                        cur.PnpInstanceId = p.PnpInstanceId;
                        cur.IsConnected = p.IsConnected;
                    }
                    else
                    {
                        // The first card ever added becomes the active device. Its DisplayIndex is
                        // provisional until the renumbering below.
                        p.IsActive = Devices.Count == 0;
                        p.DisplayIndex = Devices.Count + 1;
                        ElevatedHelper.ClearDeclined(p.Vid, p.Pid);
                        var aliasKey = DeviceAliasKey(p);
                        if (!string.IsNullOrEmpty(aliasKey) && _config.DeviceAliases.TryGetValue(aliasKey, out var alias))
                            p.Alias = alias;
                        if (!string.IsNullOrEmpty(aliasKey) && _config.DeviceGroups.TryGetValue(aliasKey, out var group))
                            p.Group = group;
                        // Renaming the active device raises "DevicesChanged" so views showing its
                        // name refresh.
                        p.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == "Alias" && ReferenceEquals(ActiveDevice, s))
                                OnPropertyChanged("DevicesChanged");
                        };
                        Devices.Add(p);
                        if (p.IsActive) ActiveDevice = p;
                    }
                    // Any AOA device without a session gets one. The existing card object is
                    // preferred so session events update the card the UI already shows.
                    if (p.IsAoa && !_sessions.ContainsKey(p.DevicePath))
                        StartSession(existing.TryGetValue(p.DevicePath, out var known) ? known : p, null);
                }
                // Covers an active device that disappeared by other means; the first card takes
                // over and is flagged active.
                if (ActiveDevice != null && !Devices.Contains(ActiveDevice))
                {
                    ActiveDevice = Devices.FirstOrDefault();
                    if (ActiveDevice != null) ActiveDevice.IsActive = true;
                }
                // Cards are renumbered 1..n in list order first, then overrides are applied, then
                // the list is sorted.
                for (int i = 0; i < Devices.Count; i++)
                    Devices[i].DisplayIndex = i + 1;
                ApplyDeviceIndexOverrides();
                SortDevicesByIndex();
                OnPropertyChanged("DeviceCountText");
                OnPropertyChanged("StatusText");
                OnPropertyChanged("BrokenCount");
                OnPropertyChanged("DevicesChanged");
                RebuildDevicesSnapshot();
            }));
        }

        /// <summary>
        /// Only wireless cards (which arrive with a transport) are removed when a gate rejects
        /// them. A rejected USB card stays visible as disconnected.
        /// </summary>
        private void RollbackWirelessCardOnGateReject(DeviceInfo device, DeviceBase? transport)
        {
            if (transport == null || !Devices.Contains(device)) return;
            Devices.Remove(device);
            RebuildDevicesSnapshot();
            OnPropertyChanged("DevicesChanged");
            OnLog("[" + device.LogTag + "] 门控拒绝，已回收设备卡", FileLogger.Category.Device);
        }

        /// <summary>
        /// Runs on the dispatcher. The gates are checked in order: start-fail block (automatic USB
        /// starts only), login, USB taking over from a wireless session, the cloud device cap, then
        /// the native session count. A rejected transport is disposed so the phone's connection
        /// does not linger.
        /// </summary>
        private void StartSession(DeviceInfo device, DeviceBase? transport = null)
        {
            if (transport == null && _startFailBlocked.TryGetValue(RetryKey(device), out var blockedAt))
            {
                // The block expires 60 s after it was set and is then dropped, so the next
                // automatic start proceeds normally.
                if (DateTime.UtcNow - blockedAt < StartFailBlockTtl) return;
                _startFailBlocked.TryRemove(RetryKey(device), out _);
            }
            if (!CastAllowed)
            {
                OnLog("[" + device.LogTag + "] 未绑定手机号，投屏不可用（未绑定=未登录身份）", FileLogger.Category.Device);
                RollbackWirelessCardOnGateReject(device, transport);
                transport?.Dispose();
                PendingBindBlocked?.Invoke();
                return;
            }
            // USB 接入同序列号设备：无线会话让位
            if (transport == null && !string.IsNullOrEmpty(device.Serial))
            {
                string? wifiKey = null;
                foreach (var k in _sessions.Keys)
                {
                    if (k.Length > 5 && k.StartsWith("wifi:", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(k.Substring(5), device.Serial, StringComparison.OrdinalIgnoreCase))
                    {
                        wifiKey = k;
                        break;
                    }
                }
                if (wifiKey != null && _sessions.TryRemove(wifiKey, out var wifiSession))
                {
                    OnLog("[" + device.LogTag + "] USB 数据线已插入，无线会话让位断开", FileLogger.Category.Device);
                    try { wifiSession.Dispose(); } catch { }
                }
            }
            var cloudCap = App.Auth?.CloudDeviceCount;
            // The cloud cap counts every session, wired and wireless. The session this call would
            // create is not counted yet, hence >=.
            if (cloudCap.HasValue && _sessions.Count >= cloudCap.Value)
            {
                OnLog($"设备数已达上限 {cloudCap.Value} 台", FileLogger.Category.System);
                RollbackWirelessCardOnGateReject(device, transport);
                transport?.Dispose();
                DeviceLimitExceeded?.Invoke(1, cloudCap.Value);
                return;
            }
            // The native counter is only incremented when this check passes; the disconnect
            // handlers balance it with ProtectNative.EndSession.
            if (!ProtectNative.BeginSession())
            {
                OnLog($"设备数已达上限 {FreeUserMaxDevices} 台（以登录账号套餐为准）", FileLogger.Category.System);
                RollbackWirelessCardOnGateReject(device, transport);
                transport?.Dispose();
                DeviceLimitExceeded?.Invoke(1, FreeUserMaxDevices);
                return;
            }
            device.IsConnected = true;
            // The loading state is raised only for the device that is or will be shown in the big
            // view.
            if (ActiveDevice == null || ActiveDevice == device) IsAwaitingVideo = true;
            device.IsAwaitingFirstFrame = true;
            var session = new DeviceSession(device, transport);
            if (device.IsWireless) session.WlanA11yReady = device.IsA11yEnabled;
            session.EncodeWidth = _config.EncodeWidth;
            session.EncodeHeight = _config.EncodeHeight;
            session.EncodeFps = _config.EncodeFps;
            session.EncodeBitrate = _config.EncodeBitrate;
            // 2 selects HEVC and 1 selects AVC; any other config value falls back to AVC.
            session.CodecPref = _config.EncodeCodec == "hevc" ? 2 : 1;
            session.HumanizeInput = _config.HumanizeInput;
            session.InputJitter = _config.InputJitter;
            session.EnhancedHidDescriptor = _config.EnhancedHidDescriptor;
            if (_config.KeepAliveEnabled) session.SetKeepAlive(true, _config.KeepAliveInterval);

            session.Log += msg => OnLog("[" + device.LogTag + "] " + msg, FileLogger.Category.Device);
            session.OnAudioStalled += silentMs =>
            {
                OnLog($"[{device.LogTag}] 音频断流 {silentMs / 1000}s（视频仍活）——声音面可能已死", FileLogger.Category.Device);
                // The stall is always logged, but the toast shares one 5-minute throttle across
                // all devices.
                if ((DateTime.UtcNow - _lastAudioStallToast).TotalMinutes < 5) return;
                _lastAudioStallToast = DateTime.UtcNow;
                var name = string.IsNullOrEmpty(device.Alias) ? device.LogTag : device.Alias;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    ToastService.Show("「" + name + "」声音已断流（画面正常），可尝试重连恢复", ToastType.Warn)));
            };
            session.OnHidDead += fails =>
            {
                OnLog($"[{device.LogTag}] HID 触摸通道连续 {fails} 次发送失败，尝试自动重建注册…", FileLogger.Category.Device);
                // HID re-registration runs on the thread pool so the session thread that raised
                // the event is not blocked. A toast appears only if the rebuild fails.
                Task.Run(() =>
                {
                    if (session.RebuildHid()) return;
                    var name = string.IsNullOrEmpty(device.Alias) ? device.LogTag : device.Alias;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        ToastService.Show("「" + name + "」触摸通道异常且自动恢复失败，请重连设备", ToastType.Warn)));
                });
            };
            session.OnInstallResult += json =>
            {
                // Only failures whose JSON contains "ok":false are logged; successes and null
                // results are ignored.
                if (json == null || !json.Contains("\"ok\":false", StringComparison.OrdinalIgnoreCase)) return;
                OnLog("[" + device.LogTag + "] 静默安装失败（root 自动装包）：" + json, FileLogger.Category.Device);
            };
            session.SeedCodecFromPref();
            // Audio forwarding starts off: the player is created muted and the mic flag is 0 until
            // SetAudioForward turns it on for one device.
            device.IsAudioForward = false;
            device.BrightnessPct = -1;
            _audioPlayers.GetOrAdd(device.DevicePath, _ => new AudioPlayer()).Muted = true;
            session.EnableMic = 0;
            // The first resize means video is flowing. It clears every retry counter and block for
            // the device, so the next failure starts with a full retry budget.
            session.OnResize += (w, h) =>
            {
                var key = RetryKey(device);
                _firstFrameRetry.TryRemove(key, out _);
                _stallBackoffRetry.TryRemove(key, out _);
                _startFailRetry.TryRemove(key, out _);
                _startFailBlocked.TryRemove(key, out _);
                device.IsAwaitingFirstFrame = false;
                // Card dimensions are written on the dispatcher, but the API notification below is
                // sent directly from the session thread.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    device.Width = w;
                    device.Height = h;
                    VideoResizeRequested?.Invoke($"{w}x{h}");
                }));
                var did = !string.IsNullOrEmpty(device.Serial) ? device.Serial : device.DevicePath;
                _apiHost.NotifyDeviceResize(did, w, h);
            };
            session.OnBattery += bat =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => device.Battery = bat));
            // The raw event JSON is always forwarded to API clients. Only "a11y_status" messages
            // with an "enabled" field update the card, and parse errors are ignored.
            session.OnA11yEvent += json =>
            {
                var did = !string.IsNullOrEmpty(device.Serial) ? device.Serial : device.DevicePath;
                _apiHost.NotifyA11yEvent(did, json);
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("type", out var type) && type.GetString() == "a11y_status"
                        && doc.RootElement.TryGetProperty("enabled", out var en))
                    {
                        bool enabled = en.GetBoolean();
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() => device.IsA11yEnabled = enabled));
                    }
                }
                catch { }
            };
            session.OnAppVersion += (version, versionCode) =>
            {
                device.AppVersion = version;
                device.AppVersionCode = versionCode;
                OnLog($"[{device.LogTag}] 手机端 App 版本: {version} ({versionCode})", FileLogger.Category.Device);
            };
            session.OnRootState += rs =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!rs.HasSuperUser || !rs.Enabled)
                    {
                        device.RootBadge = null;
                    }
                    else
                    {
                        // Example: 7 items with 5 of them "ok" gives "root 5/7". With no items
                        // reported, the denominator defaults to 7, giving "root 0/7".
                        int ok = rs.Items.Values.Count(v => v == "ok");
                        int total = rs.Items.Count > 0 ? rs.Items.Count : 7;
                        device.RootBadge = $"root {ok}/{total}";
                    }
                    device.RootDetail = "root授权:" + rs.Auth + " 启用:" + (rs.Enabled ? "开" : "关")
                        + (rs.ApkSilent ? " 静默装包:开" : "") + " "
                        + string.Join(" ", rs.Items.Select(kv => kv.Key + "=" + kv.Value))
                        + (string.IsNullOrEmpty(rs.Size) ? "" : " 目标:" + rs.Size + "@" + rs.Density);
                }));
            session.OnBrightnessChanged += _ =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => DeviceBrightnessChanged?.Invoke(device)));
            // The system-key failure toast is throttled to once every 5 seconds per keycode,
            // shared across devices.
            session.OnA11yKeyFail += (dev, keycode) =>
            {
                string keyName = keycode switch
                {
                    Protocol.SysKey.HOME => "Home",
                    Protocol.SysKey.RECENT => "最近任务",
                    Protocol.SysKey.POWER => "电源",
                    Protocol.SysKey.NOTIFY => "通知栏",
                    Protocol.SysKey.BACK => "返回",
                    _ => $"按键({keycode})"
                };
                long now = Environment.TickCount64;
                lock (_a11yKeyFailGate)
                {
                    if (_a11yKeyFailGate.TryGetValue(keycode, out var last) && now - last < 5000) return;
                    _a11yKeyFailGate[keycode] = now;
                }
                var app = Application.Current;
                if (app == null) return;
                app.Dispatcher.BeginInvoke(new Action(() =>
                    ToastService.Show($"[{dev.LogTag}] {keyName} 按键需要手机开启无障碍服务（设置 → 无障碍 → 黑猫投屏）", ToastType.Warn)));
            };
            session.OnFileProgress += (pct, msg) =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    device.IsReceivingFile = true;
                    device.FileProgressText = msg;
                    device.FileProgressPercent = pct;
                    if (device == ActiveDevice) FileProgress?.Invoke(pct, msg);
                }));
            session.OnFileComplete += (ok, msg) =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    device.FileProgressText = ok ? "传输完成" : "失败: " + msg;
                    device.IsReceivingFile = false;
                }));
            session.OnCodecChanged += newCodec =>
            {
                if (_decoders.TryRemove(device.DevicePath, out var old))
                {
                    try { old.Dispose(); }
                    catch (Exception ex) { FileLogger.LogWarn("codec 变化解码器释放失败: " + ex.Message); }
                }
                OnLog($"[Decoder] codec 变化为 {newCodec}，解码器已销毁待重建", FileLogger.Category.Device);
            };
            session.OnVideoNal += (data, isConfig) => OnVideoNal(device, session, data, isConfig);
            session.OnAudioFrame += (data, isConfig) => OnAudioFrame(device, data, isConfig);
            session.OnClipboardText += text =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        LastSyncedClip = text;
                        Clipboard.SetText(text);
                    }
                    catch { }
                }));
            session.OnHeartbeatRtt += rtt =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => device.RttMs = rtt));
            // Captured per session by the lambda below, so resync-triggered IDR requests are
            // limited to one every 500 ms for each session independently.
            long lastResyncIdrMs = 0;
            session.OnStrmResync += _ =>
            {
                long now = Environment.TickCount64;
                if (now - lastResyncIdrMs < 500) return;
                lastResyncIdrMs = now;
                try { session.SendRequestIdr(); }
                catch (Exception ex) { FileLogger.LogWarn(FileLogger.Category.Device, "resync 补发 IDR 失败: " + ex.Message); }
            };
            session.OnWlanStatus += (projection, a11y) =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The transition is worked out before IsA11yEnabled is overwritten, so the
                    // toast reflects the change from the previous state.
                    var transition = ClassifyA11yTransition(device.IsA11yEnabled, a11y);
                    device.WirelessStatusText = device.IsConnected && !projection ? "等待手机授权…" : "";
                    device.IsA11yEnabled = a11y;
                    if (transition == WlanA11yTransition.Stopped)
                        ToastService.Show("「" + device.ShortName + "」手机无障碍服务已停止，无线投屏转为只读（不能触摸）", ToastType.Warn);
                    else if (transition == WlanA11yTransition.Ready)
                        ToastService.Show("「" + device.ShortName + "」无障碍已就绪，现在可以触摸操控", ToastType.Success);
                }));
            // The session reference is passed along so the disconnect handler can tell a
            // superseded session from the current one.
            session.OnDisconnected += reason =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnSessionDisconnected(device, reason, session)));
            // The session is registered before the native count check. If the registry then holds
            // more sessions than the native counter allows, the new entry is removed and disposed.
            _sessions[device.DevicePath] = session;
            if (_sessions.Count > ProtectNative.SessionCount())
            {
                OnLog("设备数校验未通过，已断开本次连接", FileLogger.Category.System);
                _sessions.TryRemove(device.DevicePath, out _);
                try { session.Dispose(); } catch { }
                DeviceLimitExceeded?.Invoke(1, FreeUserMaxDevices);
                return;
            }
            // Usage timing starts only after every gate has passed, so rejected devices do not
            // count as sessions.
            UsageSessionBegin(device.DevicePath, string.IsNullOrEmpty(device.Alias) ? device.ShortName : device.Alias);
            // Input, scripting and coop controllers are created once, on the first session. They
            // look up the active session through delegates on every use, so later sessions need no
            // rewiring.
            if (_input == null)
            {
                _input = new InputHandler(GetActiveSession);
                _scriptEngine = new ScriptEngine(_input);
                _scriptEngine.Log += msg => OnLog(msg, FileLogger.Category.Plugin);
                _coop = new CoopController(
                    () => _sessions.Values,
                    () => ActiveDevice != null && _sessions.TryGetValue(ActiveDevice.DevicePath, out var active) ? active : null)
                {
                    StaggerMs = Math.Clamp(_config.CoopStaggerMs, 0, 10000)
                };
                _coop.Log += msg => OnLog(msg, FileLogger.Category.Device);
                _coop.BroadcastResult += (path, _, reason) =>
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var dev = Devices.FirstOrDefault(d => d.DevicePath == path);
                        if (dev == null) return;
                        dev.IsCoopSendFailed = reason != null;
                        dev.CoopFailReason = reason ?? "";
                    }));
                _input.OnTextAck += (_, reason) =>
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (reason != null)
                        {
                            OnLog("文本发送失败：" + reason, FileLogger.Category.Device);
                            ToastService.Show("文本发送失败：" + reason, ToastType.Error);
                        }
                    }));
                _input.OnWirelessReadOnly += () =>
                {
                    // The read-only warning is throttled to once every 30 seconds.
                    if ((DateTime.UtcNow - _lastWirelessReadOnlyToast).TotalSeconds < 30) return;
                    _lastWirelessReadOnlyToast = DateTime.UtcNow;
                    OnLog("[Input] 无线会话只读（手机端无障碍未就绪），触摸/功能键不下发", FileLogger.Category.Device);
                    ToastService.Show("无线连接为只读：请到手机 App 开启「无障碍」服务（我的→无障碍→黑猫投屏），开启后即可操控", ToastType.Warn);
                };
                _input.Coop = _coop;
            }
            // Start blocks, so it runs on the thread pool. The UI thread only sees the results
            // through session events and dispatcher posts.
            Task.Run(async () =>
            {
                try
                {
                    if (session.Start())
                    {
                        // USB 的 bus/address 由 Start 填入，导出器名称依赖它们，故在 Start 之后创建
                        var exporter = _exporters.GetOrAdd(device.DevicePath,
                            _ => new FrameExporter(device.Vid, device.Pid, device.Bus, device.Address, device.Serial));
                        if (_shmDeadHooked.TryAdd(device.DevicePath, true))
                        {
                            exporter.OnShmDead += shm =>
                            {
                                OnLog($"[{device.LogTag}] 画面导出通道异常（{shm}）——脚本侧将持续无帧，重连设备可重建", FileLogger.Category.Device);
                                var name = string.IsNullOrEmpty(device.Alias) ? device.LogTag : device.Alias;
                                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                    ToastService.Show("「" + name + "」画面导出通道异常，脚本侧将持续无帧", ToastType.Warn)));
                            };
                        }
                        var did = !string.IsNullOrEmpty(device.Serial) ? device.Serial : device.DevicePath;
                        _apiHost.NotifyDeviceOnline(did);
                        try
                        {
                            // Capability is queried with a 5000 ms limit; errors and timeouts
                            // leave the card's accessibility state as it was.
                            A11yCapability? cap = _a11y != null
                                ? await _a11y.GetCapabilityAsync(device.DevicePath, 5000).ConfigureAwait(false)
                                : null;
                            if (cap != null)
                                Application.Current?.Dispatcher.BeginInvoke(new Action(() => device.IsA11yEnabled = cap.Enabled));
                        }
                        catch { }
                    }
                    else
                    {
                        OnLog(string.IsNullOrEmpty(session.LastStartFailReason)
                            ? "[" + device.LogTag + "] 会话启动失败"
                            : "[" + device.LogTag + "] 会话启动失败：" + session.LastStartFailReason, FileLogger.Category.System);
                        // A failed start releases everything for the path, so the next attempt
                        // rebuilds the session from scratch.
                        TeardownDeviceResources(device.DevicePath);
                        device.IsConnected = false;
                        device.IsAwaitingFirstFrame = false;
                        if (ActiveDevice == null || ActiveDevice == device) IsAwaitingVideo = false;
                        var key = RetryKey(device);
                        int tries = _startFailRetry.TryGetValue(key, out var t) ? t : 0;
                        // Example: failures 1 to 5 each increment the counter and reset the scan
                        // snapshot so the next scan retries; the sixth failure finds 5 and sets
                        // the 60-second block instead.
                        if (tries < StartFailRetryMax)
                        {
                            _startFailRetry[key] = tries + 1;
                            _usbMonitor.ResetScanSnapshot();
                        }
                        else
                        {
                            _startFailBlocked[key] = DateTime.UtcNow;
                            OnLog($"[{device.LogTag}] 启动失败重试已达上限，{StartFailBlockTtl.TotalSeconds:F0}s 内不再自动拉起（拔插或手动重连立即重试）", FileLogger.Category.Device);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnLog("[" + device.LogTag + "] 会话启动异常: " + ex.Message, FileLogger.Category.System);
                }
            });
        }

        /// <summary>
        /// Runs on the session's callback thread for every video NAL. It caches config and key
        /// NALs, sniffs the codec, decodes, and hands the picture to the exporter, the virtual
        /// camera, the thumbnails and, for the active device, the render slot.
        /// </summary>
        private void OnVideoNal(DeviceInfo device, DeviceSession session, byte[] data, bool isConfig)
        {
            var path = device.DevicePath;
            _perf.OnBytesReceived(path, data.Length);
            if (isConfig && data.Length != 0)
            {
                _lastVideoCsd[path] = data;
                if (data.Length >= 5)
                {
                    // Accepts a 3-byte or 4-byte Annex-B start code; anything else skips sniffing
                    // and keeps the session codec.
                    int off = data[0] == 0 && data[1] == 0 && data[2] == 1 ? 3
                        : (data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 1 ? 4 : -1);
                    if (off >= 0)
                    {
                        byte nalType = (byte)((data[off] >> 1) & 0x3F);
                        MfVideoDecoder.VideoCodec sniffed;
                        // HEVC NAL types 32 to 34 are VPS, SPS and PPS. Otherwise the H.264 header
                        // is read, where types 1, 5, 7 and 8 are slice, IDR, SPS and PPS.
                        if (nalType >= 32 && nalType <= 34)
                            sniffed = MfVideoDecoder.VideoCodec.HEVC;
                        else
                        {
                            nalType = (byte)(data[off] & 0x1F);   // H.264 NAL 头：低 5 位为类型
                            sniffed = nalType == 1 || nalType == 5 || nalType == 7 || nalType == 8
                                ? MfVideoDecoder.VideoCodec.H264
                                : session.Codec;
                        }
                        // The correction happens before the decoder lookup below, which creates
                        // new decoders from session.Codec.
                        if (sniffed != session.Codec)
                        {
                            OnLog($"[Decoder] CSD 嗅探纠偏: codec {session.Codec} -> {sniffed}（NAL type={nalType}，手机上报缺失/谎报）", FileLogger.Category.Device);
                            session.SetCodec(sniffed);
                        }
                    }
                }
            }
            // Only IDR NALs are cached, so a refeed always starts from a picture the decoder can
            // decode on its own.
            if (!isConfig && TrySniffKeyNal(data, out _))
                _lastVideoKeyNal[path] = data;

            bool decoderRecreated = false;
            // The flag is set only when the factory actually runs, which marks a brand-new decoder
            // that still needs the cached CSD.
            var decoder = _decoders.GetOrAdd(path, _ =>
            {
                decoderRecreated = true;
                var d = new VideoDecoder(session.Codec, true);
                d.Log += msg => OnLog("[Decoder] " + msg, FileLogger.Category.Device);
                // A hardware-to-software fallback requests a new IDR so the replacement decoder
                // can start from a key frame.
                d.HardwareFallbackOccurred += () =>
                {
                    try { session.SendRequestIdr(); } catch { }
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged("PipelineStatusText")));
                };
                d.DecodeModeChangedForUi += () =>
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged("PipelineStatusText")));
                return d;
            });
            bool csdRefed = false;
            if (decoderRecreated && _lastVideoCsd.TryGetValue(path, out var csd))
            {
                OnLog($"[Decoder] 补喂缓存 CSD len={csd.Length}（解码器重建后恢复 SPS/PPS）", FileLogger.Category.Device);
                decoder.DecodeNv12(csd, true);
                csdRefed = true;
            }
            // Only picture NALs are timed, so config packets do not skew the decode-time
            // statistics.
            var sw = isConfig ? null : Stopwatch.StartNew();
            var result = decoder.DecodeNv12(data, isConfig);
            sw?.Stop();
            // A config NAL or a CSD refeed produces no picture by itself. The cached IDR, if
            // allowed, gets a picture out at once instead of waiting for the phone's next key
            // frame.
            if ((isConfig || csdRefed) && !result.HasValue)
                result = TryRefeedKeyNal(decoder, session, path, isConfig ? "CSD 应用后恢复首帧" : "codec 重建后立即恢复画面");

            byte[]? nv12 = null;
            int w = 0, h = 0;
            if (result.HasValue)
            {
                nv12 = result.Value.Item1;
                w = result.Value.Item2;
                h = result.Value.Item3;
            }
            else if (decoder.LastFrameCorrupted)
            {
                // Corruption-triggered IDR requests share one timer across all devices and are
                // sent at most once per 500 ms.
                long now = Environment.TickCount64;
                if (now - _lastCorruptIdrReqMs >= 500)
                {
                    _lastCorruptIdrReqMs = now;
                    session.SendRequestIdr();
                }
            }
            if (w <= 0 || h <= 0)
            {
                // Empty output counts as a drop only for picture NALs on a device that has already
                // produced output, so startup and config packets are not counted.
                if (!isConfig && _gotDecodeOutput.ContainsKey(path))
                {
                    _perf.OnFrameDropped(path);
                    StreamStats.OnFrameDropped();
                }
                return;
            }
            _gotDecodeOutput[path] = true;
            _lastDecodeOutputMs[path] = Environment.TickCount64;
            // TryAdd returns true only the first time, so the cast start is reported once per
            // session.
            if (_castStartReported.TryAdd(path, true))
            {
                session.CastStartReported = true;
                _ = ReportCastStartAsync(device);
            }
            if (sw != null) _perf.OnFrameDecoded(path, sw.Elapsed.TotalMilliseconds);
            StreamStats.OnFrameDecoded(sw != null ? sw.Elapsed.TotalMilliseconds : 0d, session.IsWireless, decoder);
            if (device.IsAwaitingFirstFrame)
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => device.IsAwaitingFirstFrame = false));

            if (nv12 != null)
            {
                // Stores the array reference as returned by the decoder. ActivateDevice copies it
                // under the same lock before using it.
                var lf = _lastFrames.GetOrAdd(path, _ => new LastFrameCache());
                lock (lf.Lock)
                {
                    lf.Nv12 = nv12;
                    lf.W = w;
                    lf.H = h;
                }
            }
            if (_exporters.TryGetValue(path, out var exporter))
                exporter.UpdateFrameNv12(nv12!, w, h);
            if (_vcam.Enabled && ActiveDevice?.DevicePath == path)
                _vcam.Push(nv12!, w, h);
            if (ActiveDevice?.DevicePath != path)
            {
                // A ThumbnailFps of 0 or less means uncapped, unless more than 8 devices are
                // connected. For example, 0 with 10 devices becomes 8 fps, while 0 with 5 devices
                // stays uncapped.
                int thumbFps = _config.ThumbnailFps;
                if (thumbFps <= 0 && _devicesSnapshot.Count(d => d.IsConnected) > 8)
                    thumbFps = 8;
                UpdateCardThumbnail(device, nv12!, w, h, thumbFps);
                return;
            }
            _frameCount++;
            _perf.IncrementFpsFrame();
            // The active device also refreshes its own card thumbnail, using the configured rate
            // without the 8-fps fallback.
            UpdateCardThumbnail(device, nv12!, w, h, _config.ThumbnailFps);
            // Only one frame is in flight to the dispatcher at a time. While the slot is busy, the
            // newest frame replaces the pending one, so a slow UI skips frames instead of queuing
            // them.
            if (Interlocked.CompareExchange(ref _rendering, 1, 0) != 0)
            {
                // 正在渲染：存为 pending 帧，渲染完成后补渲染最新一帧
                var pending = new PendingRender { W = w, H = h };
                var buf = Volatile.Read(ref _pendingRenderBuf);
                // The pending buffer only grows. The frame is copied into a buffer owned by the
                // render path, so the pending frame does not depend on the decoder's array.
                if (buf == null || buf.Length < nv12!.Length)
                {
                    buf = new byte[nv12!.Length];
                    Volatile.Write(ref _pendingRenderBuf, buf);
                }
                Array.Copy(nv12, buf, nv12.Length);
                pending.Nv12 = buf;
                Volatile.Write(ref _pendingRender, pending);
                return;
            }
            RenderNv12Frame(nv12!, w, h);
        }

        /// <summary>
        /// The CPU path converts to BGRA on the calling thread before dispatch. The GPU path
        /// converts on the dispatcher only when the bitmap must be refreshed. ownsBuffer marks a
        /// pending-frame buffer that must be handed back for reuse.
        /// </summary>
        private void RenderNv12Frame(byte[] nv12Cap, int fw, int fh, bool ownsBuffer = false)
        {
            byte[]? cpuBgra = null;
            if (_d3dRenderer == null || _bigWindowCpuMode)
            {
                try { cpuBgra = GetRenderBgra(nv12Cap, fw, fh); }
                catch (Exception ex)
                {
                    FileLogger.Log("[Render] 转换失败: " + ex.Message);
                    ReleaseRenderSlot(ownsBuffer ? nv12Cap : null);
                    return;
                }
            }
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    EnsureD3dRenderer();
                    // EnsureD3dRenderer runs first so the health check sees a renderer that was
                    // just created.
                    if (ObserveFrontBufferHealth())
                    {
                        // A size change tells the view to re-layout and updates input mapping, so
                        // touch coordinates follow the new frame size.
                        if (_d3dFrameW != fw || _d3dFrameH != fh)
                        {
                            _d3dFrameW = fw;
                            _d3dFrameH = fh;
                            VideoFrameReady?.Invoke();
                            _input?.UpdateSize((int)VideoBorderW, (int)VideoBorderH, fw, fh);
                        }
                        _d3dRenderer!.RenderNv12(nv12Cap, fw, fh);
                        CheckD3dRendererHealth();
                        bool rebuild = _forceBitmapRebuild || _videoBitmap == null || _videoBitmap.PixelWidth != fw || _videoBitmap.PixelHeight != fh;
                        long now = Environment.TickCount64;
                        bool throttled = now - _lastBitmapRefreshMs < 200;
                        // A rebuild always writes the bitmap. Otherwise it is refreshed only while
                        // a consumer is active and 200 ms have passed; at 60 fps that is roughly
                        // one copy every 12 frames.
                        if (rebuild || (BitmapConsumerActive && !throttled))
                        {
                            if (rebuild)
                            {
                                _videoBitmap = new WriteableBitmap(fw, fh, 96, 96, PixelFormats.Bgra32, null);
                                _forceBitmapRebuild = false;
                                FileLogger.Log($"[Render] D3D bitmap={fw}x{fh}");
                            }
                            _lastBitmapRefreshMs = now;
                            var bgra = GetRenderBgra(nv12Cap, fw, fh);
                            _videoBitmap!.WritePixels(new Int32Rect(0, 0, fw, fh), bgra, fw * 4, 0);
                            if (rebuild) VideoFrameReady?.Invoke();
                        }
                    }
                    else
                    {
                        // CPU path, or GPU in big-window CPU mode. A new bitmap is created on
                        // rebuild or size change and the view is told to rebind.
                        if (_forceBitmapRebuild || _videoBitmap == null || _videoBitmap.PixelWidth != fw || _videoBitmap.PixelHeight != fh)
                        {
                            _videoBitmap = new WriteableBitmap(fw, fh, 96, 96, PixelFormats.Bgra32, null);
                            FileLogger.Log($"[Render] bitmap={fw}x{fh} raw={fw}x{fh}");
                            VideoFrameReady?.Invoke();
                            _input?.UpdateSize((int)VideoBorderW, (int)VideoBorderH, fw, fh);
                            _forceBitmapRebuild = false;
                        }
                        // cpuBgra is null if the renderer existed when this frame was prepared but
                        // the CPU branch was taken on the dispatcher, so the frame is converted
                        // here.
                        _videoBitmap.WritePixels(new Int32Rect(0, 0, fw, fh), cpuBgra ?? MfVideoDecoder.Nv12ToBgra(nv12Cap, fw, fh), fw * 4, 0);
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Log("[Render] " + ex.Message);
                }
                finally
                {
                    // Always frees the render slot, even when drawing throws, so a single
                    // exception cannot stall rendering for good.
                    ReleaseRenderSlot(ownsBuffer ? nv12Cap : null);
                }
            }));
        }

        /// <summary>
        /// Hands back the pending buffer, frees the slot, then takes the waiting frame if there is
        /// one. If another frame grabbed the slot in between, the taken frame is dropped and the
        /// other render proceeds.
        /// </summary>
        private void ReleaseRenderSlot(byte[]? bufBack)
        {
            if (bufBack != null) Volatile.Write(ref _pendingRenderBuf, bufBack);
            Volatile.Write(ref _rendering, 0);
            var pending = Interlocked.Exchange(ref _pendingRender, null);
            if (pending == null) return;
            if (Interlocked.CompareExchange(ref _rendering, 1, 0) != 0) return;
            // Clearing the shared buffer stops a new pending copy from overwriting the array this
            // render is about to draw; the array comes back through ownsBuffer.
            Volatile.Write(ref _pendingRenderBuf, null);
            // The catch-up render runs on the thread pool so it is not nested inside the
            // dispatcher callback that just finished.
            Task.Run(() =>
            {
                try { RenderNv12Frame(pending.Nv12, pending.W, pending.H, true); }
                catch (Exception ex)
                {
                    FileLogger.Log("[Render] pending 补渲染失败: " + ex.Message);
                    // If scheduling the catch-up render throws, the slot and the buffer are
                    // released here so later frames can still render.
                    ReleaseRenderSlot(pending.Nv12);
                }
            });
        }

        /// <summary>
        /// Runs on the session thread. A config packet replaces the AAC decoder, and each data
        /// packet takes the first matching route: decoder, padded AAC with the default config,
        /// large packets passed through, or a one-time warning.
        /// </summary>
        private void OnAudioFrame(DeviceInfo device, byte[] data, bool isConfig)
        {
            try
            {
                var path = device.DevicePath;
                // Packets that arrive after the session was removed are ignored, so a late packet
                // does not recreate an audio player.
                if (!_sessions.ContainsKey(path)) return;
                int n = _audioPktDiagCount.AddOrUpdate(path, 1, (_, c) => c + 1);
                // Logs packets 1, 2 and 3, then every 500th (500, 1000, …), separately per device.
                if (n <= 3 || n % 500 == 0)
                    FileLogger.Log(FileLogger.Category.Device, $"[AudioDiag] #{n} cfg={isConfig} len={data.Length} head={BitConverter.ToString(data, 0, Math.Min(16, data.Length))}");
                var player = _audioPlayers.GetOrAdd(path, _ => new AudioPlayer());
                if (isConfig)
                {
                    if (_aacDecoders.TryRemove(path, out var old))
                    {
                        try { old.Dispose(); } catch { }
                    }
                    // If creation fails, no decoder is registered, so later packets take the
                    // fallback routes below.
                    try { _aacDecoders[path] = new AacDecoder(data); }
                    catch (Exception ex) { FileLogger.LogWarn("[Audio] AAC decoder init failed: " + ex.Message); }
                    return;
                }
                if (_aacDecoders.TryGetValue(path, out var aac))
                {
                    var pcm = aac.Decode(data);
                    if (pcm != null && pcm.Length != 0) player.Write(pcm);
                }
                else if (data.Length >= 512 && LooksLikePaddedAac(data))
                {
                    try
                    {
                        // Without any config from the phone, a decoder is built from DefaultAacAsc
                        // once and then kept for later packets.
                        var dec = new AacDecoder(DefaultAacAsc);
                        _aacDecoders[path] = dec;
                        var pcm = dec.Decode(data);
                        if (pcm != null && pcm.Length != 0) player.Write(pcm);
                        FileLogger.Log(FileLogger.Category.Device, $"[Audio] 手机未发 CSD，已按默认 ASC 自建解码器（包 {data.Length}B，零尾 {data.Length - AacDecoder.FindAdtsFrameEnd(data)}B）");
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogWarn(FileLogger.Category.Device, "[Audio] 默认 ASC 解码器创建失败: " + ex.Message);
                    }
                }
                else if (data.Length >= 4096)
                {
                    // Packets of 4096 bytes or more with no decoder are written to the player
                    // unchanged.
                    player.Write(data);
                }
                else
                {
                    _audioOrphanAacWarned.TryGetValue(path, out var warned);
                    if (!warned)
                    {
                        _audioOrphanAacWarned[path] = true;
                        FileLogger.LogWarn(FileLogger.Category.Device, $"[Audio] 收到 AAC 帧但无解码器（手机未发 CSD），已丢弃 {data.Length}B；" + "若持续无声请重插手机触发重连");
                        // The user sees a toast only when audio forwarding is on; otherwise the
                        // problem is just logged.
                        if (device.IsAudioForward)
                        {
                            var name = string.IsNullOrEmpty(device.Alias) ? device.LogTag : device.Alias;
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                                ToastService.Show("「" + name + "」传音未生效（手机未发送音频配置），请重插手机或重连", ToastType.Warn)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn("[Audio] " + ex.Message);
            }
        }

        /// <summary>无线会话协议断开原因 → 服务端上报枚举。</summary>
        internal static string MapOfflineReason(DisconnectReason reason) => reason switch
        {
            DisconnectReason.PeerBye => "peer_bye",
            DisconnectReason.Cancelled => "yielded",
            DisconnectReason.HeartbeatTimeout => "heartbeat_timeout",
            DisconnectReason.UsbRemoved => "usb_removed",
            DisconnectReason.ConsecutiveErrors => "io_errors",
            DisconnectReason.FirstFrameTimeout => "first_frame_timeout",
            DisconnectReason.SinkNoConsumer => "no_consumer",
            DisconnectReason.VideoStall => "video_stall",
            _ => "unknown",
        };

        // 无线接入服务
        private WirelessServer? _wirelessServer;

        /// <summary>
        /// False both when the listener is not running and when wireless is disabled in config,
        /// since then no server is created.
        /// </summary>
        public bool WirelessListening => _wirelessServer?.IsListening == true;

        /// <summary>USB 已占用判定：已接入的有线设备持相同序列号（大小写不敏感）。</summary>
        internal static bool SerialOccupiedByUsb(IEnumerable<DeviceInfo> devices, string? serial)
        {
            if (string.IsNullOrEmpty(serial)) return false;
            foreach (var d in devices)
            {
                if (d.IsConnected && !d.IsWireless &&
                    string.Equals(d.Serial, serial, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>无障碍就绪状态过渡。</summary>
        internal enum WlanA11yTransition { None, Stopped, Ready }

        /// <summary>
        /// Examples: (false, true) gives Ready, (true, false) gives Stopped, and equal values give
        /// None, so no toast is shown.
        /// </summary>
        internal static WlanA11yTransition ClassifyA11yTransition(bool wasReady, bool nowReady)
        {
            if (wasReady == nowReady) return WlanA11yTransition.None;
            return nowReady ? WlanA11yTransition.Ready : WlanA11yTransition.Stopped;
        }

        /// <summary>加载已信任设备库 + 启动无线监听。</summary>
        private void InitWirelessServer()
        {
            try
            {
                if (!_config.WirelessEnabled)
                {
                    OnLog("[无线] 配置总开关关闭，不启动监听（设置窗可开启）", FileLogger.Category.Device);
                    return;
                }
                _wirelessServer = new WirelessServer(_config.WirelessPort)
                {
                    AutoAcceptTrusted = _config.WirelessAutoAcceptTrusted,
                    IsSerialOnUsb = serial => SerialOccupiedByUsb(_devicesSnapshot, serial),
                    IsTrusted = (serial, aid) => _config.WirelessTrusted.Exists(t =>
                        (!string.IsNullOrEmpty(t.Serial) && t.Serial == serial) ||
                        (!string.IsNullOrEmpty(t.AndroidId) && t.AndroidId == aid)),
                    RememberDevice = hello =>
                    {
                        // Removes any earlier entry matching either id before adding, so a phone
                        // is remembered only once.
                        _config.WirelessTrusted.RemoveAll(t =>
                            (!string.IsNullOrEmpty(hello.Serial) && t.Serial == hello.Serial) ||
                            (!string.IsNullOrEmpty(hello.AndroidId) && t.AndroidId == hello.AndroidId));
                        _config.WirelessTrusted.Add(new WirelessTrustedDevice
                        { Serial = hello.Serial, AndroidId = hello.AndroidId, Model = hello.Model, Brand = hello.Brand });
                        ConfigManager.Save(_config);
                        OnLog($"[无线] {hello.DisplayName} 已记住（下次免确认）", FileLogger.Category.Device);
                    },
                    // 未信任的手机先问用户；无界面或未选允许时拒绝
                    ConfirmHandler = (hello, _) => Application.Current?.Dispatcher.InvokeAsync(() =>
                        MsgBox.Show($"{hello.DisplayName} 请求无线接入，是否允许并记住该手机？", "无线接入", MessageBoxButton.YesNo,
                            MessageBoxImage.Question, "允许并记住", "拒绝", dangerousDefault: true) == MessageBoxResult.Yes
                            ? WirelessTrustDecision.AllowAndRemember : WirelessTrustDecision.Deny).Task
                        ?? Task.FromResult(WirelessTrustDecision.Deny)
                };
                _wirelessServer.Log += msg => OnLog(msg, FileLogger.Category.Device);
                // Accepted sockets are handed to the dispatcher, because HandleWirelessAccepted
                // changes Devices.
                _wirelessServer.SessionAccepted += (transport, hello) =>
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => HandleWirelessAccepted(transport, hello)));
                _wirelessServer.StartListening();
            }
            catch (Exception ex)
            {
                OnLog("[无线] 服务初始化失败：" + ex.Message, FileLogger.Category.Device);
            }
        }

        /// <summary>设置窗更改端口后重启监听。</summary>
        public void RestartWirelessServer()
        {
            _wirelessServer?.StopListening();
            _wirelessServer?.Dispose();
            _wirelessServer = null;
            InitWirelessServer();
        }

        /// <summary>
        /// Runs on the dispatcher. The card key is "wifi:" plus the serial, or the Android id when
        /// there is no serial, so a reconnecting phone lands on its existing card.
        /// </summary>
        private void HandleWirelessAccepted(WirelessSocket transport, WlanHello hello)
        {
            try
            {
                var path = "wifi:" + (!string.IsNullOrEmpty(hello.Serial) ? hello.Serial : hello.AndroidId);
                // A pending 90-second removal timer for this card is cancelled, so a quick
                // reconnect keeps the card.
                CancelWirelessCardGc(path);
                // 同序列号重连：接管旧会话
                if (_sessions.TryRemove(path, out var old)) { try { old.Dispose(); } catch { } }
                var device = Devices.FirstOrDefault(d => d.DevicePath == path);
                if (device == null)
                {
                    device = new DeviceInfo
                    {
                        DevicePath = path,
                        ConnectionKind = ConnectionKind.Wifi,
                        Serial = hello.Serial,
                        Product = string.IsNullOrEmpty(hello.Model) ? hello.DisplayName : hello.Model,
                        Model = hello.Model,
                        Brand = hello.Brand,
                        IsAoa = true,
                        AppVersion = hello.AppVer,
                        AppVersionCode = hello.AppCode
                    };
                    Devices.Add(device);
                }
                else
                {
                    device.ConnectionKind = ConnectionKind.Wifi;
                    if (!string.IsNullOrEmpty(hello.Serial)) device.Serial = hello.Serial;
                    if (!string.IsNullOrEmpty(hello.Model)) { device.Model = hello.Model; device.Product = hello.Model; }
                    if (!string.IsNullOrEmpty(hello.Brand)) device.Brand = hello.Brand;
                    device.AppVersion = hello.AppVer;
                    device.AppVersionCode = hello.AppCode;
                }
                // Accessibility and projection state from the hello message decide between
                // read-only and full control before any status event arrives.
                device.IsA11yEnabled = hello.A11y == 1;
                device.WirelessStatusText = hello.Projection == 1 ? "" : "等待手机授权…";
                device.IsVideoStale = false;
                RebuildDevicesSnapshot();
                OnPropertyChanged("DevicesChanged");
                OnLog($"[无线] {hello.DisplayName} 接入（app {hello.AppVer}，无障碍 {(hello.A11y == 1 ? "已开" : "未开·只读")}）",
                    FileLogger.Category.Device);
                // If StartSession's gates reject the phone, it removes the card and disposes the
                // transport itself.
                StartSession(device, transport);
                if (ActiveDevice == null) ActivateDevice(device);
            }
            catch (Exception ex)
            {
                OnLog("[无线] 会话接入失败：" + ex.Message, FileLogger.Category.Device);
                // A failure here disposes the socket so the phone sees the connection close.
                transport.Dispose();
            }
        }

        /// <summary>
        /// Wireless counterpart of OnSessionDisconnected. A clean leave removes the card at once,
        /// while an unexpected drop keeps it for 90 seconds in case the phone reconnects.
        /// </summary>
        private void HandleWirelessDisconnected(DeviceInfo device, DisconnectReason reason, DeviceSession? from)
        {
            // 已被新会话接管的旧会话：只做收尾
            if (from != null && _sessions.TryGetValue(device.DevicePath, out var current) && !ReferenceEquals(current, from))
            {
                OnLog($"[{device.LogTag}] 旧无线会话清理完成（新会话已接管）", FileLogger.Category.Device);
                // A session already replaced by a newer one only releases its native count; the
                // card and the new session are left untouched.
                ProtectNative.EndSession();
                return;
            }
            device.IsConnected = false;
            device.Battery = -1;
            device.IsAwaitingFirstFrame = false;
            device.DisconnectedAt = DateTime.Now;
            device.DisconnectReason = reason switch
            {
                DisconnectReason.Cancelled => "让位断开",
                DisconnectReason.HeartbeatTimeout => "心跳超时",
                DisconnectReason.PeerBye => "手机端断开",
                _ => "连接断开"
            };
            // PeerBye and Cancelled count as deliberate leaves. All other reasons are treated as
            // unexpected drops.
            var yielded = reason == DisconnectReason.Cancelled || reason == DisconnectReason.PeerBye;
            device.WirelessStatusText = yielded ? "" : "离线·等待手机…";
            device.Thumbnail = null;
            if (ActiveDevice == device)
            {
                ClearVideo();
                IsAwaitingVideo = false;
            }
            PlayNotifySound();

            var did = !string.IsNullOrEmpty(device.Serial) ? device.Serial : device.DevicePath;
            _apiHost.NotifyDeviceOffline(did, MapOfflineReason(reason));
            OnLog($"[{device.LogTag}] 无线已断开 - {device.DisconnectReason}", FileLogger.Category.System);
            // Unlike the wired path, this teardown releases the session entry as well, because a
            // superseded session already returned above.
            TeardownDeviceResources(device.DevicePath);
            ProtectNative.EndSession();

            if (yielded)
            {
                // 让位/主动离开 → 摘卡片，回退到其他设备或等待页
                if (ActiveDevice == device)
                {
                    var fallback = Devices.FirstOrDefault(d => !ReferenceEquals(d, device));
                    if (fallback != null) ActivateDevice(fallback);
                    else { ActiveDevice = null; ClearVideo(); IsAwaitingVideo = false; }
                }
                Devices.Remove(device);
                RebuildDevicesSnapshot();
                OnPropertyChanged("DevicesChanged");
            }
            else
            {
                // 意外掉线：保留卡片，90s 未重连再回收
                CancelWirelessCardGc(device.DevicePath);
                // Runs on the dispatcher thread. The tick removes the card only if it is still a
                // disconnected wireless card, so a reconnect within 90 s survives.
                var gc = new DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
                var gcPath = device.DevicePath;
                gc.Tick += (_, _) =>
                {
                    CancelWirelessCardGc(gcPath);
                    var dead = Devices.FirstOrDefault(d => d.DevicePath == gcPath);
                    if (dead != null && !dead.IsConnected && dead.IsWireless)
                    {
                        OnLog($"[{dead.ShortName}] 无线离线 90s 无重连，收卡", FileLogger.Category.Device);
                        if (ActiveDevice == dead)
                        {
                            var fallback = Devices.FirstOrDefault(d => !ReferenceEquals(d, dead));
                            if (fallback != null) ActivateDevice(fallback);
                            else { ActiveDevice = null; ClearVideo(); IsAwaitingVideo = false; }
                        }
                        Devices.Remove(dead);
                        RebuildDevicesSnapshot();
                        OnPropertyChanged("DevicesChanged");
                        OnPropertyChanged("StatusText");
                        OnPropertyChanged("ConnectedCount");
                        OnPropertyChanged("BrokenCount");
                    }
                };
                _wirelessCardGc[device.DevicePath] = gc;
                gc.Start();
            }
            OnPropertyChanged("StatusText");
            OnPropertyChanged("ConnectedCount");
            OnPropertyChanged("BrokenCount");
        }

        /// <summary>
        /// Only used inside dispatcher callbacks and DispatcherTimer ticks, so this plain
        /// Dictionary is not locked.
        /// </summary>
        private readonly Dictionary<string, DispatcherTimer> _wirelessCardGc = new();

        /// <summary>
        /// Stops and forgets the timer for a path; unknown paths are ignored.
        /// </summary>
        private void CancelWirelessCardGc(string devicePath)
        {
            if (_wirelessCardGc.Remove(devicePath, out var t)) t.Stop();
        }

        /// <summary>
        /// Runs on the dispatcher for every session disconnect. Wired devices keep their card,
        /// release decoding resources and may be retried according to the reason and the counters
        /// kept per RetryKey.
        /// </summary>
        private void OnSessionDisconnected(DeviceInfo device, DisconnectReason reason, DeviceSession session)
        {
            if (device.IsWireless) { HandleWirelessDisconnected(device, reason, session); return; }
            device.IsConnected = false;
            device.Battery = -1;
            device.DisconnectReason = reason switch
            {
                DisconnectReason.HeartbeatTimeout => "心跳超时",
                DisconnectReason.UsbRemoved => "USB 已拔出",
                DisconnectReason.ConsecutiveErrors => "传输错误",
                DisconnectReason.Cancelled => "主动断开",
                DisconnectReason.FirstFrameTimeout => "首帧超时",
                DisconnectReason.SinkNoConsumer => "手机端无响应",
                DisconnectReason.VideoStall => "视频断流",
                _ => "未知原因"
            };
            // Only I/O-error disconnects mark the picture as stale right away; the give-up paths
            // below set it for other reasons.
            device.IsVideoStale = reason == DisconnectReason.ConsecutiveErrors;
            device.IsAwaitingFirstFrame = false;
            device.DisconnectedAt = DateTime.Now;
            // 下线卡片移除截图
            device.Thumbnail = null;
            if (ActiveDevice == device)
            {
                ClearVideo();
                IsAwaitingVideo = false;
            }
            PlayNotifySound();

            // 断开上报：序列号优先，退化到 DevicePath
            var did = !string.IsNullOrEmpty(device.Serial) ? device.Serial : device.DevicePath;
            _apiHost.NotifyDeviceOffline(did, MapOfflineReason(reason));

            OnLog($"[{device.LogTag}] 已断开 - {device.DisconnectReason}", FileLogger.Category.System);
            // 仅移除仍绑定为本会话的条目
            TeardownDeviceResources(device.DevicePath, releaseSession: false);
            if (_sessions.TryGetValue(device.DevicePath, out var current) && ReferenceEquals(current, session))
            {
                _sessions.TryRemove(device.DevicePath, out _);
                UsageSessionEnd(device.DevicePath);                    // 使用时长在断开时结算
                _castStartReported.TryRemove(device.DevicePath, out _); // 下次会话首帧重新上报
            }
            // Always called once per disconnect to balance the BeginSession that admitted the
            // session.
            ProtectNative.EndSession();
            // 会话结束上报服务端
            if (session.CastStartReported) _ = ReportCastStopAsync(device);

            // Only these reasons start automatic recovery. A Cancelled disconnect keeps the
            // existing counters, and every other reason clears them in the else branch.
            if (reason == DisconnectReason.FirstFrameTimeout
                || reason == DisconnectReason.SinkNoConsumer
                || reason == DisconnectReason.VideoStall
                || reason == DisconnectReason.ConsecutiveErrors
                || reason == DisconnectReason.HeartbeatTimeout)
            {
                if (!CastAllowed)
                {
                    OnLog($"[{device.LogTag}] 已退出登录，跳过自动重连（未登录=不能投屏）", FileLogger.Category.Device);
                    try { session.Dispose(); } catch { } // the channel closes on Dispose, not on disconnect
                    return;
                }
                var key = RetryKey(device);
                var label = reason switch
                {
                    DisconnectReason.VideoStall => "视频断流",
                    DisconnectReason.SinkNoConsumer => "手机端无响应",
                    DisconnectReason.ConsecutiveErrors => "传输错误",
                    DisconnectReason.HeartbeatTimeout => "心跳超时",
                    _ => "首帧超时"
                };
                var retried = _firstFrameRetry.TryGetValue(key, out var retry) ? retry : 0;
                // The app was still alive when video stopped. That case gets slow backoff
                // reconnects instead of the quick retries.
                bool appAliveStall = session.AppAliveAtDisconnect &&
                    (reason == DisconnectReason.VideoStall || reason == DisconnectReason.FirstFrameTimeout);
                var backoffTries = _stallBackoffRetry.TryGetValue(key, out var backoff) ? backoff : 0;
                // Example: backoff 0 to 9 each schedule a reconnect 30 s later; the eleventh stall
                // finds 10 and gives up.
                if (appAliveStall && backoffTries < StallBackoffMaxRetry)
                {
                    // 熄屏/静止屏心跳活而视频停：退避重连
                    _stallBackoffRetry[key] = backoffTries + 1;
                    OnLog($"[{device.LogTag}] {label}（app 存活，熄屏/静止屏可能），{StallBackoffRetryDelayMs / 1000}s 后退避重连（第 {backoffTries + 1}/{StallBackoffMaxRetry} 次）", FileLogger.Category.System);
                    if (ActiveDevice == null || ActiveDevice == device) IsAwaitingVideo = true;
                    device.IsAwaitingFirstFrame = true;
                    // After the delay the device is looked up again by RetryKey, because
                    // re-enumeration may have given it a new path. The reconnect is skipped if a
                    // session already exists or the user logged out.
                    _ = Application.Current?.Dispatcher.BeginInvoke(async () =>
                    {
                        try
                        {
                            await Task.Delay(StallBackoffRetryDelayMs);
                            var dev = Devices.FirstOrDefault(d => RetryKey(d) == key);
                            if (CastAllowed && dev != null && !_sessions.ContainsKey(dev.DevicePath))
                                ReconnectDevice(dev.DevicePath, true);
                        }
                        catch { }
                    });
                }
                else if (appAliveStall)
                {
                    // The counter is cleared at the limit, so a later manual reconnect starts with
                    // a full backoff budget.
                    _stallBackoffRetry.TryRemove(key, out _);
                    OnLog($"[{device.LogTag}] {label}（app 存活）退避重连已达上限 {StallBackoffMaxRetry} 次，停止自动重连（亮屏后点「重连」立即恢复）", FileLogger.Category.System);
                    device.IsVideoStale = true;
                    device.DisconnectReason = "熄屏/静止屏退避重连达上限，亮屏后点「重连」恢复";
                }
                else if (retried < FirstFrameMaxRetry)
                {
                    _firstFrameRetry[key] = retried + 1;
                    // 末次重试改为强制软拔插；心跳超时或重试中时先发 App 冷启动指令
                    bool forceReswitch = (retried + 1) >= FirstFrameMaxRetry;
                    bool sendAppRestart = reason == DisconnectReason.HeartbeatTimeout;
                    // The app restart goes through the old session before it is disposed below. It
                    // is skipped on the reswitch attempt and when the phone did not respond at
                    // all.
                    if (!forceReswitch && (sendAppRestart || retried >= 1)
                        && reason != DisconnectReason.SinkNoConsumer)
                    {
                        try
                        {
                            OnLog($"[{device.LogTag}] {label}持续，发送 App 冷启动指令（免重启恢复）", FileLogger.Category.System);
                            session.SendAppRestart();
                        }
                        catch (Exception ex) { OnLog($"[{device.LogTag}] App 冷启动指令发送失败: " + ex.Message, FileLogger.Category.System); }
                    }
                    OnLog($"[{device.LogTag}] {label}，自动重连（第 {retried + 1}/{FirstFrameMaxRetry} 次{(forceReswitch ? "，强制软拔插" : "")}）", FileLogger.Category.System);
                    if (ActiveDevice == null || ActiveDevice == device) IsAwaitingVideo = true;
                    device.IsAwaitingFirstFrame = true;
                    if (forceReswitch)
                        _ = Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            var dev = Devices.FirstOrDefault(d => RetryKey(d) == key);
                            if (dev != null) ForceAoaReswitchDevice(dev.DevicePath);
                        });
                    else
                        _ = Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            var dev = Devices.FirstOrDefault(d => RetryKey(d) == key);
                            if (dev != null) ReconnectDevice(dev.DevicePath, auto: true);
                        });
                }
                else
                {
                    // The counter is cleared at the limit, so the next manual reconnect or replug
                    // starts over.
                    _firstFrameRetry.TryRemove(key, out _);
                    OnLog($"[{device.LogTag}] 自动重连已达上限 {FirstFrameMaxRetry} 次（含强制 AOA 重切），停止自动重连", FileLogger.Category.System);
                    device.IsVideoStale = true;
                    device.DisconnectReason = "已自动重切仍未恢复，请拔插手机或重启手机";
                }
            }
            else if (reason != DisconnectReason.Cancelled)
            {
                _firstFrameRetry.TryRemove(RetryKey(device), out _);
                _stallBackoffRetry.TryRemove(RetryKey(device), out _);
            }

            // The session is disposed in a later dispatcher turn, after the retry has been
            // scheduled and the UI state updated.
            _ = Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try { session.Dispose(); }
                catch (Exception ex) { OnLog($"[{device.LogTag}] 旧会话释放失败: " + ex.Message, FileLogger.Category.Device); }
            });
            OnPropertyChanged("StatusText");
            OnPropertyChanged("ConnectedCount");
            OnPropertyChanged("BrokenCount");
        }

        /// <summary>
        /// Called on the decode thread. The YUV-to-BGRA conversion and any downscale happen there;
        /// only the pixel copy runs on the dispatcher.
        /// </summary>
        private void UpdateCardThumbnail(DeviceInfo device, byte[] nv12, int w, int h, int fpsCap)
        {
            // 低频刷新：卡片缩略图有独立 FPS 上限
            if (fpsCap > 0 && _thumbLastUpdate.TryGetValue(device.DevicePath, out var lastThumb))
            {
                // Example: a cap of 8 fps means at least 125 ms between conversions; a cap of 0 or
                // less converts every frame.
                if ((DateTime.UtcNow - lastThumb).TotalMilliseconds < 1000.0 / fpsCap)
                    return;
            }
            _thumbLastUpdate[device.DevicePath] = DateTime.UtcNow;

            // 解码线程完成 YUV→BGRA 转换，主线程只做 WritePixels 拷贝
            int tw = w, th = h;
            // Downscaling keeps the aspect ratio. With a long-edge limit of 400, a 1080x2400 frame
            // scales by min(400/1080, 400/2400) ≈ 0.167 to 180x400. Each side is at least 1.
            if (tw > ThumbLongEdge || th > ThumbLongEdge)
            {
                double scale = Math.Min((double)ThumbLongEdge / tw, (double)ThumbLongEdge / th);
                tw = Math.Max(1, (int)(tw * scale));
                th = Math.Max(1, (int)(th * scale));
            }
            // The buffer comes from the device's ThumbnailRing, created here with arguments 4 and
            // 0 on first use and dropped on teardown.
            var ring = _thumbRings.GetOrAdd(device.DevicePath, _ => new ThumbnailRing(4, 0));
            byte[] thumbBgra = ring.GetBuf(tw * th * 4);
            if (tw == w && th == h)
                MfVideoDecoder.Nv12ToBgra(nv12, w, h, thumbBgra);   // 尺寸未缩放走快速路径
            else
                MfVideoDecoder.Nv12ToBgraDownscaled(nv12, w, h, tw, th, thumbBgra);

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // The card bitmap is recreated only when its size changes; otherwise the same
                    // bitmap is written in place.
                    if (device.Thumbnail == null
                        || (device.Thumbnail as WriteableBitmap)?.PixelWidth != tw
                        || (device.Thumbnail as WriteableBitmap)?.PixelHeight != th)
                    {
                        device.Thumbnail = new WriteableBitmap(tw, th, 96, 96, PixelFormats.Bgra32, null);
                    }
                    (device.Thumbnail as WriteableBitmap)?.WritePixels(
                        new Int32Rect(0, 0, tw, th), thumbBgra, tw * 4, 0);
                }
                catch (Exception ex) { FileLogger.LogWarn($"缩略图写入失败: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Switches the big view to a device. The screen is filled at once from the cached last
        /// frame or the card thumbnail, then the API host and listeners are notified.
        /// </summary>
        public void ActivateDevice(DeviceInfo device)
        {
            if (ActiveDevice != null && ActiveDevice != device)
            {
                ActiveDevice.IsActive = false;
                // Turning off the previous device's audio forwarding means only the shown device
                // can forward sound after a switch.
                if (ActiveDevice.IsAudioForward)
                    SetAudioForward(ActiveDevice, false);
            }
            device.IsActive = true;
            ActiveDevice = device;

            // Forces the next frame to create a new bitmap, so a thumbnail bitmap borrowed below
            // is never overwritten with full-size frames.
            _forceBitmapRebuild = true;
            if (_decoders.TryGetValue(device.DevicePath, out var dec) && dec._dstWidth > 0)
                _input?.UpdateSize((int)VideoBorderW, (int)VideoBorderH, VideoWidth, VideoHeight);

            // 切换大屏优先载入该设备最近一帧 Nv12 快照
            bool decoding = device.IsConnected || _firstFrameRetry.ContainsKey(RetryKey(device)) || _stallBackoffRetry.ContainsKey(RetryKey(device));
            byte[]? snapNv12 = null; int snapW = 0, snapH = 0;
            if (_lastFrames.TryGetValue(device.DevicePath, out var lfStale))
            {
                lock (lfStale.Lock)
                {
                    if (lfStale.Nv12 != null && lfStale.W > 0 && lfStale.H > 0)
                    {
                        // The snapshot is copied under the lock, because the decode thread can
                        // replace lf.Nv12 at any time.
                        snapNv12 = new byte[lfStale.Nv12.Length]; Array.Copy(lfStale.Nv12, snapNv12, snapNv12.Length);
                        snapW = lfStale.W; snapH = lfStale.H;
                    }
                }
            }
            if (snapNv12 != null && decoding)
            {
                // Conversion runs off the UI thread. The result is applied only if the device is
                // still active by the time the dispatcher runs it.
                _ = Task.Run(() =>  // 后台转换，主线程只做贴图
                {
                    try
                    {
                        byte[] tBgra = MfVideoDecoder.Nv12ToBgra(snapNv12, snapW, snapH);
                        Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            if (ActiveDevice != device) return;  // 已切到另一台
                            if (_d3dRenderer != null)
                            {
                                _d3dRenderer.RenderBgra(tBgra, snapW, snapH);
                            }
                            _videoBitmap = new WriteableBitmap(snapW, snapH, 96, 96, PixelFormats.Bgra32, null);
                            _videoBitmap.WritePixels(new Int32Rect(0, 0, snapW, snapH), tBgra, snapW * 4, 0);
                            _forceBitmapRebuild = false;
                            VideoFrameReady?.Invoke();
                            IsAwaitingVideo = false;
                        });
                    }
                    catch (Exception convEx) { FileLogger.LogWarn($"切换大屏回放帧转换失败: {convEx.Message}"); }
                });
            }
            else
            {
                // 快照不可用：回落缩略图
                var thumbBitmap = device.Thumbnail as WriteableBitmap;
                if (thumbBitmap != null && decoding)
                {
                    // The card's own bitmap is shown in the big view until the first real frame
                    // builds a new one.
                    _videoBitmap = thumbBitmap;
                    if (_d3dRenderer != null && thumbBitmap.PixelWidth > 0 && thumbBitmap.PixelHeight > 0)
                    {
                        byte[] tBgra = new byte[thumbBitmap.PixelWidth * thumbBitmap.PixelHeight * 4];
                        thumbBitmap.CopyPixels(tBgra, thumbBitmap.PixelWidth * 4, 0);
                        _d3dRenderer.RenderBgra(tBgra, thumbBitmap.PixelWidth, thumbBitmap.PixelHeight);
                    }
                    VideoFrameReady?.Invoke();
                    IsAwaitingVideo = false;
                }
                else
                {
                    _videoBitmap = null;
                    // 无大屏画面可用：设备已连接时显示加载态
                    IsAwaitingVideo = device.IsConnected;
                    OnPropertyChanged("VideoBitmap");
                }
            }

            OnPropertyChanged("PipelineStatusText");
            var did = !string.IsNullOrEmpty(device.Serial) ? device.Serial : device.DevicePath;
            _apiHost.NotifyDeviceActive(did);
            ActiveDeviceChanged?.Invoke();
        }

        /// <summary>
        /// Runs the scan synchronously on the caller's thread; results arrive through
        /// OnDevicesChanged.
        /// </summary>
        public void RefreshDevices()
        {
            _usbMonitor.ScanNow();
        }

        /// <summary>
        /// 设置设备传音开关。同一时刻只允许一台设备传音，开启新的会关闭其他设备。
        /// </summary>
        public void SetAudioForward(DeviceInfo? dev, bool on)
        {
            if (dev == null || dev.IsAudioForward == on) return;
            if (on)
            {
                // Turning one device on first turns every other forwarding device off through this
                // same method.
                foreach (var d in Devices)
                    if (d.IsAudioForward && d != dev) SetAudioForward(d, false);
            }
            dev.IsAudioForward = on;
            if (_audioPlayers.TryGetValue(dev.DevicePath, out var ap))
                ap.Muted = !on;
            if (_sessions.TryGetValue(dev.DevicePath, out var session))
            {
                session.EnableMic = on ? 1 : 0;
                // The session update is sent on the thread pool, so toggling from the UI never
                // blocks on device I/O.
                _ = Task.Run(() => { try { session.SendSinkBundle(true); } catch (Exception ex) { FileLogger.LogWarn("传音下发失败: " + ex.Message); } });
            }
        }

        /// <summary>
        /// Returns the new forwarding state, or null when no device is active.
        /// </summary>
        public bool? ToggleActiveAudioForward()
        {
            var dev = ActiveDevice;
            if (dev == null) return null;
            SetAudioForward(dev, !dev.IsAudioForward);
            return dev.IsAudioForward;
        }

        /// <summary>切换虚拟摄像头（DirectShow Softcam）。</summary>
        public bool ToggleVirtualCamera()
        {
            // Returns the new state after flipping it and announcing it in a toast and the log.
            _vcam.Enabled = !_vcam.Enabled;
            ToastService.Show(
                _vcam.Enabled
                    ? "虚拟摄像头已开启：OBS/会议软件中选择「DirectShow Softcam」即可采集"
                    : "虚拟摄像头已关闭",
                _vcam.Enabled ? ToastType.Success : ToastType.Info
            );
            OnLog(_vcam.Enabled
                ? "虚拟摄像头已开启：OBS/会议软件中选择「DirectShow Softcam」即可采集手机画面"
                : "虚拟摄像头已关闭", FileLogger.Category.Device);
            return _vcam.Enabled;
        }

        /// <summary>虚拟摄像头是否正被外部应用捕获（UI 指示用）</summary>
        public bool IsVirtualCameraConsumed => _vcam.IsConsumed;

        /// <summary>设备断开提示音</summary>
        public void PlayNotifySound()
        {
            // Errors such as a missing resource or media failure are only logged, so a sound
            // problem never breaks disconnect handling.
            try
            {
                if (_notifyPlayer == null)
                {
                    _notifyPlayer = new System.Windows.Media.MediaPlayer();
                    _notifyPlayer.Open(new Uri("pack://application:,,,/Assets/notify.mp3"));
                }
                // Rewinding lets the same player replay the sound for every disconnect.
                _notifyPlayer.Position = TimeSpan.Zero;
                _notifyPlayer.Play();
            }
            catch (Exception ex) { FileLogger.LogWarn($"[Notify] {ex.Message}"); }
        }

        /// <summary>寻找设备：让手机响铃/震动</summary>
        public void PlayDeviceBeep(string devicePath)
        {
            // Does nothing when the path has no session; send errors are logged on the thread
            // pool.
            if (_sessions.TryGetValue(devicePath, out var session))
            {
                _ = Task.Run(() =>
                {
                    try { session.SendFindDevice(); }
                    catch (Exception ex) { FileLogger.LogWarn("[FindDevice] 发送失败: " + ex.Message); }
                });
            }
        }

        /// <summary>从 Annex-B 数据判定 IDR NAL：HEVC NAL 类型 16..23，或 H.264 类型 5。</summary>
        private static bool TrySniffKeyNal(byte[] d, out MfVideoDecoder.VideoCodec codec)
        {
            // codec stays H264 unless an HEVC key frame is found; it also stays H264 when false is
            // returned.
            codec = MfVideoDecoder.VideoCodec.H264;
            if (d.Length < 5 || d[0] != 0 || d[1] != 0)
                return false;
            int off = d[2] == 1 ? 3 : (d[2] == 0 && d[3] == 1 ? 4 : -1);
            if (off < 0) return false;
            var b = d[off];
            // Example: 0x65 has low bits 5 and is an H.264 IDR. 0x26 has low bits 6 but HEVC type
            // (0x26>>1)&0x3F = 19 and is an HEVC key frame.
            if ((b & 0x1F) == 5) return true;   // H.264 IDR 先判：nal_ref_idc=1 的 0x25 按 HEVC 位读是 18
            var hevc = (b >> 1) & 0x3F;
            // HEVC types 16 to 23 are the IRAP range (BLA, IDR, CRA and reserved IRAP types).
            if (hevc >= 16 && hevc <= 23) { codec = MfVideoDecoder.VideoCodec.HEVC; return true; }
            return false;
        }

        /// <summary>
        /// 补喂缓存 IDR 的门控判定：尚无解码输出，或最后解码输出已超过 30s，才允许补喂。
        /// </summary>
        internal static bool AllowKeyNalRefeed(bool hasDecodeOutput, long lastDecodeOutputMs, long nowMs)
            => !hasDecodeOutput || nowMs - lastDecodeOutputMs >= KeyNalRefeedStaleGuardMs;

        /// <summary>
        /// Returns the decoder's result for the cached IDR, or null when any gate blocks the
        /// refeed.
        /// </summary>
        private ValueTuple<byte[], int, int>? TryRefeedKeyNal(VideoDecoder decoder, DeviceSession session,
            string devicePath, string why)
        {
            // A missing timestamp makes TryGetValue return false, which the guard reads as "no
            // output yet" and allows.
            if (!AllowKeyNalRefeed(_lastDecodeOutputMs.TryGetValue(devicePath, out var lastOutputMs),
                    lastOutputMs, Environment.TickCount64))
                return null;
            if (!_lastVideoKeyNal.TryGetValue(devicePath, out var key)) return null;
            _lastRefedKeyNal.TryGetValue(devicePath, out var refed);
            // Compared by reference: the same cached array is refed at most once, while a newly
            // received IDR is a new array and qualifies again.
            if (ReferenceEquals(key, refed)) return null;            // 这枚 IDR 已补喂过
            // An IDR cached for the other codec is never fed to this decoder, for example after a
            // codec correction.
            if (!TrySniffKeyNal(key, out var keyCodec) || keyCodec != session.Codec) return null;
            _lastRefedKeyNal[devicePath] = key;
            OnLog($"[Decoder] 补喂缓存 IDR len={key.Length}（{why}）", FileLogger.Category.Device);
            return decoder.DecodeNv12(key, false);
        }

        /// <summary>
        /// 重连设备（清理旧会话和解码器，重新触发枚举）。
        /// 手动重连时若自动重连已累计 ≥2 次，直接改走强制软拔插。
        /// </summary>
        public void ReconnectDevice(string devicePath, bool auto = false)
        {
            var dev = Devices.FirstOrDefault(d => d.DevicePath == devicePath);
            if (dev == null) return;
            // A manual reconnect after two or more automatic retries goes straight to the forced
            // reswitch instead of repeating a plain reconnect.
            if (!auto && _firstFrameRetry.TryGetValue(RetryKey(dev), out var retries) && retries >= 2)
            {
                ForceAoaReswitchDevice(devicePath);
                return;
            }
            TeardownDeviceResources(devicePath);
            _startFailRetry.TryRemove(RetryKey(dev), out _);
            _startFailBlocked.TryRemove(RetryKey(dev), out _);  // 手动/自动重连清拉起封锁
            _usbMonitor.ClearSwitchedDevice(dev.Vid, dev.Pid, dev.Serial);
            dev.IsVideoStale = false;
            dev.DisconnectReason = "";
            dev.RttMs = 0;
            // Marks the card disconnected so the UI shows reconnect progress until the new session
            // starts.
            dev.IsConnected = false;   // 显示重连进度
            _usbMonitor.ResetScanSnapshot();
            OnLog($"[{dev.LogTag}] {(auto ? "自动重连" : "手动重连")}...", FileLogger.Category.System);
            // The scan runs synchronously on the caller's thread.
            _usbMonitor.ScanNow();
        }

        /// <summary>
        /// 强制软拔插：重启设备的 USB 节点（需 UAC 授权），失败时回落普通重连。
        /// </summary>
        private async void ForceAoaReswitchDevice(string devicePath)
        {
            try
            {
                var dev = Devices.FirstOrDefault(d => d.DevicePath == devicePath);
                if (dev == null) return;
                OnLog($"[{dev.LogTag}] 手机持续无响应，强制软拔插（重启 USB 设备节点，须 UAC 授权）...", FileLogger.Category.System);
                // 先清旧会话/解码器
                TeardownDeviceResources(devicePath);
                if (string.IsNullOrEmpty(dev.PnpInstanceId))
                {
                    OnLog($"[{dev.LogTag}] 缺少设备实例 ID（可能已重枚举离线），无法软拔插，回落普通重连", FileLogger.Category.System);
                    ReconnectDevice(devicePath, auto: true);
                    return;
                }
                // The elevated device restart runs on the thread pool, so the UAC wait does not
                // block the UI.
                if (!await Task.Run(() => ElevatedHelper.RunRestartDevice(dev.PnpInstanceId, dev.ShortName)))
                {
                    OnLog($"[{dev.LogTag}] 软拔插未执行（UAC 被拒绝或设备已离线），回落普通重连；手动拔插手机可立即恢复", FileLogger.Category.System);
                    // The decline toast is limited to once per 60 seconds.
                    if ((DateTime.UtcNow - _lastUacDeclineToast).TotalSeconds > 60)
                    {
                        _lastUacDeclineToast = DateTime.UtcNow;
                        _ = Application.Current?.Dispatcher.BeginInvoke(() =>
                            ToastService.Show("深度修复未成功（UAC 被拒绝或设备已离线），已改用普通重连；如未恢复请手动拔插手机", ToastType.Warn));
                    }
                    ReconnectDevice(devicePath, auto: true);
                    return;
                }
                OnLog($"[{dev.LogTag}] 软拔插已执行，等待设备掉线重枚举（app 将冷启动并请求录制权限）...", FileLogger.Category.System);
                // The 4-second wait gives the phone time to re-enumerate before the scan state is
                // reset and a scan is triggered.
                await Task.Delay(4000);   // 给冷启动留时间
                _usbMonitor.ClearSwitchedDevice(dev.Vid, dev.Pid, dev.Serial);
                _usbMonitor.ResetScanSnapshot();
                // No scan is needed if the monitor already started a session during the wait.
                if (!_sessions.ContainsKey(devicePath)) _usbMonitor.ScanNow();
            }
            catch (Exception ex)
            {
                OnLog("强制软拔插异常: " + ex.Message, FileLogger.Category.System);
            }
        }

        public void SendSysKey(int actionCode) => _input?.SendSysKey(actionCode);

        public void SendText(string text) => _input?.SendText(text);

        public void ClearText() => _input?.ClearText();

        /// <summary>
        /// Returns false when no input handler exists yet, that is, before the first session was
        /// created.
        /// </summary>
        public bool SendHidKey(byte usage, bool down) => _input?.SendHidKey(usage, down) ?? false;

        public void ReleaseHidKeys() => _input?.ReleaseHidKeys();

        /// <summary>
        /// Saved to config so sessions started later get the same setting in StartSession; live
        /// sessions are updated here.
        /// </summary>
        public void SetKeepAlive(bool enabled, int intervalSec)
        {
            _config.KeepAliveEnabled = enabled;
            _config.KeepAliveInterval = intervalSec;
            ConfigManager.Save(_config);
            foreach (var s in _sessions.Values)
                s.SetKeepAlive(enabled, intervalSec);
        }

        public void ApplyInputHumanize(bool humanize, bool jitter)
        {
            _config.HumanizeInput = humanize;
            _config.InputJitter = jitter;
            ConfigManager.Save(_config);
            foreach (var s in _sessions.Values)
                s.ApplyInputHumanize(humanize, jitter);
        }

        public void StartScriptRecording(string name) => _scriptEngine?.StartRecording(name);

        public void StopScriptRecording(string name) => _scriptEngine?.StopRecording(name);

        public async Task RunScriptAsync(string path)
        {
            // A script that fails to load is skipped without error; the await forwards exceptions
            // from the run.
            var script = _scriptEngine?.LoadScript(path);
            if (script != null)
                await _scriptEngine!.RunScriptAsync(script);
        }

        public void StopScript() => _scriptEngine?.StopRun();

        /// <summary>
        /// Raised on the dispatcher with a percent and a status text for the active device or the
        /// multi-device transfer.
        /// </summary>
        public event Action<double, string>? FileProgress;

        public void CancelFileTransfer() => _uiFileTransferCts?.Cancel();

        public bool IsFileTransferBusy => _uiFileTransferCts != null;

        /// <summary>在线设备列表：当前设备排首位，其余按序号排列。</summary>
        public IReadOnlyList<DeviceInfo> GetOnlineDevices()
        {
            // Lists only devices with a live, connected session. The active one comes first, the
            // rest follow DisplayIndex order.
            var list = _sessions.Values.Select(s => s.Device).Where(d => d.IsConnected).ToList();
            var active = ActiveDevice;
            list.Sort((a, b) =>
            {
                int ra = a == active ? 0 : 1;
                int rb = b == active ? 0 : 1;
                int c = ra.CompareTo(rb);
                return c != 0 ? c : a.DisplayIndex.CompareTo(b.DisplayIndex);
            });
            return list;
        }

        public bool IsApkSilent(DeviceInfo dev)
        {
            // Reads the session's root state; false when there is no session or no root info.
            if (_sessions.TryGetValue(dev.DevicePath, out var s))
                return s.Root?.ApkSilent ?? false;
            return false;
        }

        /// <summary>向多台设备并发发送文件，返回每台设备的结果（null=成功，否则为失败原因）。</summary>
        public async Task<IReadOnlyList<(DeviceInfo, string?)>> SendFileToDevicesAsync(string filePath, IReadOnlyCollection<DeviceInfo> devices)
        {
            var results = new List<(DeviceInfo, string?)>();
            var involved = new List<(DeviceInfo, DeviceSession)>();
            foreach (var dev in devices)
            {
                if (!_sessions.TryGetValue(dev.DevicePath, out var s))
                    results.Add((dev, "设备已断开"));
                else
                    involved.Add((dev, s));
            }
            if (involved.Count == 0) return results;

            var cts = new CancellationTokenSource();
            _uiFileTransferCts = cts;
            int total = involved.Count;
            var progressMap = new Dictionary<string, double>();
            int finished = 0;

            // progressMap and finished are only changed inside dispatcher callbacks, so this runs
            // without locking. Example: two devices at 40 and 80 give 60, shown as "0/2 台 · 60%".
            void ReportProgress()
            {
                double avg = progressMap.Count == 0 ? 0 : progressMap.Values.Average();
                FileProgress?.Invoke(avg, $"{finished}/{total} 台 · {avg:F0}%");
            }

            var handlers = new List<(DeviceSession, Action<double, string>)>();
            foreach (var (dev, s) in involved)
            {
                progressMap[dev.DevicePath] = 0;
                // Each device gets its own progress handler; they are removed in the finally block
                // so later transfers do not report into this map.
                Action<double, string> handler = (pct, _) =>
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        progressMap[dev.DevicePath] = pct;
                        ReportProgress();
                    }));
                s.OnFileProgress += handler;
                handlers.Add((s, handler));
            }
            try
            {
                await Task.WhenAll(involved.Select(async pair =>
                {
                    string? error = null;
                    // Cancellation becomes "已取消"; any other exception becomes its message, and
                    // null means success.
                    try { await pair.Item2.SendFileAsync(filePath, 0, cts.Token); }
                    catch (OperationCanceledException) { error = "已取消"; }
                    catch (Exception ex) { error = ex.Message; }
                    // Locked because tasks finish on different threads while appending to the
                    // shared results list.
                    lock (results) results.Add((pair.Item1, error));
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        finished++;
                        ReportProgress();
                    }));
                }));
            }
            finally
            {
                foreach (var (s, handler) in handlers)
                    s.OnFileProgress -= handler;
                // Clears the busy state and the receiving flags whether the transfer succeeded,
                // failed or was cancelled.
                _uiFileTransferCts = null;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var (dev, _) in involved)
                        dev.IsReceivingFile = false;
                }));
            }
            return results;
        }

        /// <summary>
        /// Only one UI transfer at a time. The file goes to the active device plus any coop
        /// secondary sessions, and exceptions from WhenAll reach the caller after cleanup.
        /// </summary>
        public async Task SendFileAsync(string filePath)
        {
            if (IsFileTransferBusy)
            {
                ToastService.Show("有文件传输正在进行，请稍候再试", ToastType.Warn);
                return;
            }
            var cts = new CancellationTokenSource();
            _uiFileTransferCts = cts;
            var tasks = new List<Task>();
            var involved = new List<DeviceInfo>();
            if (ActiveDevice != null && _sessions.TryGetValue(ActiveDevice.DevicePath, out var session))
            {
                tasks.Add(session.SendFileAsync(filePath, 0, cts.Token));
                involved.Add(ActiveDevice);
            }
            if (_coop != null)
            {
                tasks.Add(_coop.BroadcastFile(filePath, cts.Token));
                foreach (var s in _coop.SecondarySessions())
                    involved.Add(s.Device);
            }
            if (tasks.Count > 0)
            {
                try
                {
                    await Task.WhenAll(tasks);
                }
                finally
                {
                    _uiFileTransferCts = null;
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var dev in involved)
                            dev.IsReceivingFile = false;
                    }));
                }
            }
            else
            {
                // Nothing to send, so the busy flag is cleared at once.
                _uiFileTransferCts = null;
            }
        }

        /// <summary>
        /// The widget size comes from the view; the frame size comes from the active device's
        /// decoder.
        /// </summary>
        public void UpdateInputSize(int widgetW, int widgetH)
        {
            _input?.UpdateSize(widgetW, widgetH, VideoWidth, VideoHeight);
        }

        public void UpdateEncodeParams(int width, int height, int fps, int bitrate, string? codec = null)
        {
            // Example: a requested width of 100 is stored as 240, and 5000 as 4096. Fps and
            // bitrate are stored as given.
            width = Math.Clamp(width, 240, 4096);
            height = Math.Clamp(height, 240, 4096);
            _config.EncodeWidth = width;
            _config.EncodeHeight = height;
            _config.EncodeFps = fps;
            _config.EncodeBitrate = bitrate;
            // A null codec keeps the current setting; any value other than "hevc" becomes "avc".
            if (codec != null)
                _config.EncodeCodec = codec == "hevc" ? "hevc" : "avc";
            ConfigManager.Save(_config);
            int codecPref = _config.EncodeCodec == "hevc" ? 2 : 1;
            var targets = _sessions.Values.ToList();
            foreach (var s in targets)
            {
                s.EncodeWidth = width;
                s.EncodeHeight = height;
                s.EncodeFps = fps;
                s.EncodeBitrate = bitrate;
                s.CodecPref = codecPref;
            }
            if (targets.Count > 0)
            {
                // The changes are pushed to each session one after another on a single background
                // task; each failure is logged and the loop continues.
                Task.Run(() =>
                {
                    foreach (var s in targets)
                    {
                        try { s.SendSinkBundle(true); }
                        catch (Exception ex) { FileLogger.LogWarn("编码参数下发失败 [" + s.Device.LogTag + "]: " + ex.Message); }
                    }
                });
            }
        }

        public void SaveConfig()
        {
            ConfigManager.Save(_config);
        }

        /// <summary>
        /// A string-based notification rather than INotifyPropertyChanged. Some names, such as
        /// "DevicesChanged", are signals and not properties of this class.
        /// </summary>
        public event Action<string>? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(name);

        /// <summary>
        /// The wireless server goes first so no new sessions arrive during shutdown. Exporters are
        /// released before sessions, and the USB monitor last, after every device resource has been
        /// freed.
        /// </summary>
        public void Dispose()
        {
            try { _wirelessServer?.Dispose(); } catch { }
            try
            {
                _apiHost?.Dispose();
            }
            catch (Exception ex) { FileLogger.LogWarn("ApiHost 释放失败: " + ex.Message); }
            try
            {
                _perf?.Dispose();
            }
            catch (Exception ex) { FileLogger.LogWarn("性能监控释放失败: " + ex.Message); }
            try
            {
                _vcam.Dispose();
            }
            catch (Exception ex) { FileLogger.LogWarn("虚拟摄像头释放失败: " + ex.Message); }
            try
            {
                _d3dRenderer?.Dispose();
            }
            catch (Exception ex) { FileLogger.LogWarn("D3D 渲染器释放失败: " + ex.Message); }
            StopFrontBufferHeartbeat();
            StopCastProgressLoop();
            try { _notifyPlayer?.Close(); } catch { }
            try
            {
                foreach (var kv in _exporters)
                {
                    try { kv.Value?.Dispose(); }
                    catch (Exception ex) { FileLogger.LogWarn("导出器释放失败(Dispose): " + ex.Message); }
                }
                _exporters.Clear();
                var sessions = _sessions.Values.ToList();
                // Several sessions are disposed in parallel, with one shared 15-second wait, so a
                // hung device cannot block exit indefinitely.
                if (sessions.Count > 1)
                {
                    var tasks = sessions.Select(s => Task.Run(() =>
                    {
                        try { s?.Dispose(); }
                        catch (Exception ex) { FileLogger.LogWarn("会话释放失败(Dispose): " + ex.Message); }
                    })).ToArray();
                    try { Task.WaitAll(tasks, 15000); }
                    catch { }
                }
                else
                {
                    foreach (var s in sessions)
                    {
                        try { s?.Dispose(); }
                        catch (Exception ex) { FileLogger.LogWarn("会话释放失败(Dispose): " + ex.Message); }
                    }
                }
                _sessions.Clear();
                foreach (var d in _decoders.Values)
                {
                    try { d?.Dispose(); }
                    catch (Exception ex) { FileLogger.LogWarn("解码器释放失败(Dispose): " + ex.Message); }
                }
                _decoders.Clear();
                foreach (var ap in _audioPlayers)
                {
                    try { ap.Value.Dispose(); } catch { }
                }
                _audioPlayers.Clear();
                foreach (var ad in _aacDecoders)
                {
                    try { ad.Value.Dispose(); } catch { }
                }
                _aacDecoders.Clear();
                _thumbLastUpdate.Clear();
                _usbMonitor.Dispose();
            }
            catch (Exception ex) { FileLogger.LogWarn("MainViewModel.Dispose 异常: " + ex.Message); }
        }

        /// <summary>
        /// Used by OnAudioFrame when a padded AAC packet arrives without any config from the phone.
        /// </summary>
        private static readonly byte[] DefaultAacAsc = { 0x11, 0x90 }; // AAC-LC 48000Hz 2ch

        #region bitmap 播放器

        /// <summary>pending 帧（解码线程写，渲染线程读）</summary>
        private sealed class PendingRender
        {
            public byte[] Nv12 = Array.Empty<byte>();
            public int W, H;
        }

        /// <summary>_lastFrames 条目。Lock 保护并发读写</summary>
        private sealed class LastFrameCache
        {
            public byte[]? Nv12;
            public int W, H;
            public readonly object Lock = new();
        }

        #endregion
    }
}

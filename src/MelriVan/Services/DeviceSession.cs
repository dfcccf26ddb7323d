/*
 * Runs one phone's screen-cast session over the STRM framed protocol, either on a USB device it
 * opens itself or on a given transport. Start opens the link and launches a background reader
 * thread and a timer. The reader rebuilds frames from bulk reads, and Dispatch routes each one to
 * state updates, events or helper handlers. The timer sends heartbeats and runs the watchdogs.
 * Every outgoing frame passes through WriteFrame under one write lock, which the USB device and
 * the HID control transfers also take. Disconnect runs once, fails pending IME and file waits and
 * raises OnDisconnected; Dispose then closes the channel.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelriVan.Constants;
using MelriVan.Models;
using Usb;
using static MelriVan.Services.Protocol;

namespace MelriVan.Services;

/// <summary>
/// 一台手机的投屏会话：STRM 协议引擎。
/// 传输为 null 时走 USB（自己打开 UsbDevice 并注册 AOA HID），否则走给定通道（无线 TCP）。
/// 读线程按帧解析（坏数据按魔数重同步）并分发；定时器发心跳、看门狗判断首帧/心跳/断流；
/// 输入、文本、剪贴板、文件等由 Send* 下发。Dispose 可重复调用，OnDisconnected 只触发一次；通道在 Dispose 时关闭。
/// </summary>
public class DeviceSession : IDisposable
{
    public DeviceInfo Device { get; }

    DeviceBase? _transport;
    UsbDevice? _usb;
    /// <summary>
    /// Shared with UsbDevice and with the AoaHid control-transfer callback, so bulk writes and
    /// control transfers never interleave on the link.
    /// </summary>
    readonly object _writeLock = new();
    Thread? _reader;
    Timer? _timer;
    KeepAliveService? _keepAlive;
    volatile bool _started;
    volatile bool _closed;
    /// <summary>
    /// The first Disconnect sets this to 1 through Interlocked.Exchange; every later call returns
    /// at once.
    /// </summary>
    int _closing;
    /// <summary>
    /// Counts consecutive failed writes; Send resets it on success and disconnects when it reaches
    /// MaxConsecutiveErrors.
    /// </summary>
    int _writeFails;

    public DeviceSession(DeviceInfo device, DeviceBase? transport)
    {
        Device = device;
        _transport = transport;
        IsWireless = transport != null;
        // 无线投屏需手机授权后才出画面，不做首帧/断流看门狗
        FirstFrameTimeoutMs = IsWireless ? 0 : 15000;
        VideoStallMs = IsWireless ? 0 : 10000;
    }

    #region 状态与参数

    public bool IsWireless { get; }
    /// <summary>输入通道就绪：会话已启动未断开；无线时还需手机无障碍就绪。</summary>
    public bool InputReady => _started && !_closed && (!IsWireless || WlanA11yReady);
    public bool IsLandscape => _videoW > _videoH;
    /// <summary>
    /// Holds the size from the last RESIZE frame. For example, 1080×2400 gives IsLandscape false
    /// and 2400×1080 gives true. Both are 0 before the first RESIZE.
    /// </summary>
    volatile int _videoW, _videoH;

    public AoaHid? Hid { get; private set; }
    public RootState? Root { get; private set; }

    public MfVideoDecoder.VideoCodec Codec { get; private set; } = MfVideoDecoder.VideoCodec.H264;
    /// <summary>编码偏好：1 = avc，2 = hevc</summary>
    public int CodecPref { get; set; } = 1;
    public int EncodeWidth { get; set; }
    public int EncodeHeight { get; set; }
    public int EncodeFps { get; set; }
    public int EncodeBitrate { get; set; }
    public bool HumanizeInput { get; set; }
    public bool InputJitter { get; set; }
    public bool EnhancedHidDescriptor { get; set; }
    /// <summary>1 = 转发手机声音</summary>
    public int EnableMic { get; set; }
    /// <summary>
    /// Set from the second byte of WLAN_STATUS; for wireless sessions it gates InputReady.
    /// </summary>
    public volatile bool WlanA11yReady;
    public bool CastStartReported { get; set; }
    /// <summary>断开时手机 App 是否仍有心跳（视频断流而 App 活着）。</summary>
    public bool AppAliveAtDisconnect { get; private set; }
    /// <summary>
    /// Set when Start returns false, either because the session is closed or because the USB open
    /// failed.
    /// </summary>
    public string? LastStartFailReason { get; private set; }

    // 时序参数（毫秒；0 = 关闭该看门狗）
    public int HeartbeatIntervalMs { get; set; } = 1000;
    public int HeartbeatTimeoutMs { get; set; } = 8000;
    public int FirstFrameTimeoutMs { get; set; }
    public int VideoStallMs { get; set; }
    public int AudioStallMs { get; set; } = 5000;
    /// <summary>
    /// Each ReadBulk waits at most this long, and a zero-length read just loops, so the reader
    /// notices _closed within about this delay.
    /// </summary>
    public int ReadTimeoutMs { get; set; } = 200;
    public int MaxConsecutiveErrors { get; set; } = 5;
    /// <summary>
    /// Together with FileWindowChunks this sets how many unacked bytes SendFileAsync allows: 64 KiB
    /// × 4 = 256 KiB at most.
    /// </summary>
    public int FileChunkSize { get; set; } = 64 * 1024;
    public int FileWindowChunks { get; set; } = 4;
    public int FileAckTimeoutMs { get; set; } = 10000;

    #endregion

    #region 事件

    public event Action<string>? Log;
    public event Action<byte[], bool>? OnVideoNal;
    public event Action<byte[], bool>? OnAudioFrame;
    public event Action<int, int>? OnResize;
    public event Action<int>? OnBattery;
    public event Action<int?>? OnBrightnessChanged;
    public event Action<string>? OnA11yEvent;
    public event Action<DeviceInfo, int>? OnA11yKeyFail;
    public event Action<string, int>? OnAppVersion;
    public event Action<RootState>? OnRootState;
    public event Action<string>? OnInstallResult;
    public event Action<double, string>? OnFileProgress;
    public event Action<bool, string>? OnFileComplete;
    public event Action<MfVideoDecoder.VideoCodec>? OnCodecChanged;
    public event Action<string>? OnClipboardText;
    public event Action<int>? OnHeartbeatRtt;
    /// <summary>读线程遇坏数据按魔数重同步，参数为跳过的字节数。</summary>
    public event Action<int?>? OnStrmResync;
    public event Action<bool, bool>? OnWlanStatus;
    public event Action<int>? OnAudioStalled;
    public event Action<int>? OnHidDead;
    public event Action<DisconnectReason>? OnDisconnected;
    /// <summary>会话自身不处理的帧（无障碍查询应答、应用列表等）交给上层。</summary>
    public event Action<StrmFrame>? FrameReceived;

    #endregion

    #region 启动 / 断开

    /// <summary>打开通道（USB 时认领接口并注册 HID），起读线程与心跳，下发接收端配置。阻塞，在线程池上调用。</summary>
    public bool Start()
    {
        // A session that was disposed before Start cannot be reopened.
        if (_closed) { LastStartFailReason = "会话已关闭"; return false; }
        if (_transport == null)
        {
            // The write lock is handed to the device so its own transfers serialize with
            // WriteFrame.
            var usb = new UsbDevice(Device.Vid, Device.Pid, Device.Serial ?? "", _writeLock);
            _usb = usb;
            // The second delegate lets TryOpen give up once the session is closed.
            if (!usb.TryOpen(m => Log?.Invoke(m), () => _closed))
            {
                LastStartFailReason = usb.LastFailReason;
                usb.Dispose();
                return false;
            }
            // Dispose may have run while TryOpen was blocking; in that case the device is released
            // instead of kept.
            if (_closed) { usb.Dispose(); return false; }
            _transport = usb;
            var (bus, addr) = usb.Location;
            Device.Bus = bus;
            Device.Address = addr;
            // A failed HID registration is not fatal: SendPointerInput then falls back to in-band
            // TOUCH frames.
            if (!RebuildHid()) Log?.Invoke("AOA HID 注册失败，触摸改走带内通道");
        }
        long now = Environment.TickCount64;
        // Starting the heartbeat clock at now gives the phone a full HeartbeatTimeoutMs before the
        // first timeout; the first-frame watchdog also counts from here.
        _startedAt = _lastHeartbeat = now;
        // Must be set before SendSinkBundle, because Send refuses to write until _started is true.
        _started = true;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "strm-read " + Device.LogTag };
        _reader.Start();
        // Forced, so the phone always receives the encoder settings when a session begins.
        SendSinkBundle(true);
        // The timer period is a quarter of the heartbeat interval, kept within 10–250 ms: 1000 ms
        // gives 250, and 20 ms gives 10.
        int tick = Math.Clamp(HeartbeatIntervalMs / 4, 10, 250);
        // With due time 0 and _lastHbSent starting at 0, the first tick sends a heartbeat
        // immediately.
        _timer = new Timer(_ => Tick(), null, 0, tick);
        return true;
    }

    public void Dispose()
    {
        // Does nothing when the session has already disconnected; the channel is closed only after
        // Disconnect has waited for the reader thread.
        Disconnect(DisconnectReason.Cancelled);
        try { _transport?.Dispose(); } catch (Exception ex) { Log?.Invoke("关闭通道异常：" + ex.Message); }
        try { _usb?.Dispose(); } catch { }
    }

    void Disconnect(DisconnectReason reason)
    {
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;
        // A wireless peer gets a BYE unless it sent one itself. It goes through WriteFrame, which
        // does not check _closed.
        if (IsWireless && _started && reason != DisconnectReason.PeerBye)
            WriteFrame(new StrmFrame(SVC_DISPLAY, MSG_WLAN_BYE, Array.Empty<byte>()));
        _closed = true;
        try { _timer?.Dispose(); } catch { }
        try { _keepAlive?.Dispose(); } catch { }
        // Callers awaiting SendImePasteAckAsync get null instead of waiting out their timeout.
        FailPendingIme();
        var ft = _file;
        // Setting Error and signalling makes a waiting SendFileAsync throw IOException promptly;
        // an error the phone already reported is kept.
        if (ft != null) { ft.Error ??= "连接已断开"; ft.Signal(); }
        try { Hid?.Unregister(); } catch { }
        // 读线程在原生读调用里时先等它退出，再关句柄
        if (_reader != null && Thread.CurrentThread != _reader) _reader.Join(Math.Max(1000, ReadTimeoutMs * 3));
        Log?.Invoke("会话断开：" + reason);
        // Raised once per session, after the reader has stopped or the wait has run out.
        OnDisconnected?.Invoke(reason);
    }

    #endregion

    #region 读线程与分发

    void ReadLoop()
    {
        // Each bulk read lands in chunk; buf collects unparsed bytes across reads and grows when
        // needed.
        var chunk = new byte[64 * 1024];
        var buf = new byte[256 * 1024];
        int len = 0, errors = 0;
        while (!_closed)
        {
            int n;
            try { n = _transport!.ReadBulk(chunk, ReadTimeoutMs); }
            catch (Exception ex) when (!_closed) { Log?.Invoke("读异常：" + ex.Message); n = -1; }
            catch { break; }
            if (_closed) break;
            if (n < 0)
            {
                // On USB the code treats -4 as the device being gone and ends at once instead of
                // retrying.
                if (n == -4 && !IsWireless) { Disconnect(DisconnectReason.UsbRemoved); break; }
                // Other errors are retried after 20 ms. MaxConsecutiveErrors failures in a row (5
                // by default) end the session, and any successful read resets the count.
                if (++errors >= MaxConsecutiveErrors) { Disconnect(DisconnectReason.ConsecutiveErrors); break; }
                Thread.Sleep(20);
                continue;
            }
            errors = 0;
            // Zero bytes means the read timed out; the loop goes round to check _closed again.
            if (n == 0) continue;
            global::App.Models.StreamStats.AddReceivedBytes(n);
            // Grows to at least double the size. For example, a 256 KiB buffer holding 250 KiB
            // plus a 64 KiB read becomes 512 KiB.
            if (len + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, len + n));
            Buffer.BlockCopy(chunk, 0, buf, len, n);
            len += n;

            int off = 0;
            while (!_closed)
            {
                // TryParse returns the bytes consumed for a whole frame, 0 when more data is
                // needed, or a negative value for a bad header.
                int r = StrmFrame.TryParse(buf, off, len - off, out var frame);
                if (r == 0)
                {
                    // 声明的长度超过缓冲时先扩容，等收齐
                    if (len - off >= HeaderSize)
                    {
                        // The payload length is the big-endian int32 at header byte 8. Growing buf
                        // now lets later reads collect a frame larger than the current buffer.
                        int need = HeaderSize + BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(off + 8));
                        if (need > buf.Length) Array.Resize(ref buf, need);
                    }
                    break;
                }
                if (r < 0)
                {
                    // Searches for the next STRM magic, starting one byte past the bad header.
                    int next = FindMagic(buf, off + 1, len);
                    // With no magic found, the last 3 bytes are kept because a magic may be split
                    // across reads: off 0 and len 100 skip 97 bytes and keep 3.
                    int keep = next >= 0 ? next : Math.Max(off + 1, len - 3);
                    Log?.Invoke($"STRM 帧头损坏，跳过 {keep - off} 字节重同步");
                    OnStrmResync?.Invoke(keep - off);
                    off = keep;
                    // Nothing parsable is left in this data, so the loop waits for more bytes.
                    if (next < 0) break;
                    continue;
                }
                off += r;
                // An exception in a handler only drops that frame; the reader keeps running.
                try { Dispatch(frame); }
                catch (Exception ex) { Log?.Invoke($"处理消息 0x{frame.Message:X2} 异常：{ex.Message}"); }
            }
            // Moves the unconsumed tail to the front so the next read appends after it.
            if (off > 0)
            {
                Buffer.BlockCopy(buf, off, buf, 0, len - off);
                len -= off;
            }
        }
    }

    static int FindMagic(byte[] buf, int from, int end)
    {
        // The condition i + 3 < end keeps the 4-byte comparison inside the filled part of buf.
        for (int i = from; i + 3 < end; i++)
            if (buf[i] == (byte)'S' && buf[i + 1] == (byte)'T' && buf[i + 2] == (byte)'R' && buf[i + 3] == (byte)'M')
                return i;
        return -1;
    }

    /// <summary>
    /// TickCount64 times in ms, written by Start and the reader and read by Tick; _lastVideo and
    /// _lastAudio stay 0 until their first frame.
    /// </summary>
    long _startedAt, _lastHeartbeat, _lastVideo, _lastAudio, _lastHbSent;
    volatile bool _firstFrameSeen, _audioStallRaised;

    void Dispatch(StrmFrame f)
    {
        // A null payload is treated as empty so the length guards below still hold.
        var p = f.Payload ?? Array.Empty<byte>();
        long now = Environment.TickCount64;
        switch (f.Message)
        {
            // Only heartbeats from services other than the sink take this branch.
            case MSG_HEARTBEAT when f.Service != SVC_SINK:
                _lastHeartbeat = now;
                if (p.Length >= 8)
                {
                    // 手机回显我方发出的时间戳 → RTT
                    int rtt = (int)Math.Max(0, now - BinaryPrimitives.ReadInt64BigEndian(p));
                    Device.RttMs = rtt;
                    OnHeartbeatRtt?.Invoke(rtt);
                    var rp = new byte[4];
                    BinaryPrimitives.WriteInt32BigEndian(rp, rtt);
                    // The measured RTT is sent back to the phone as a 4-byte big-endian value.
                    Send(SVC_DISPLAY, MSG_PC_RTT, rp);
                }
                break;
            case MSG_SINK_HEART:
                _lastHeartbeat = now;
                break;
            case MSG_VIDEO_CSD:
            case MSG_VIDEO_FRAME:
                _lastVideo = now;
                // CSD refreshes the stall timer but does not count as the first frame, so the
                // first-frame watchdog waits for real picture data.
                if (f.Message == MSG_VIDEO_FRAME) _firstFrameSeen = true;
                OnVideoNal?.Invoke(p, f.Message == MSG_VIDEO_CSD);
                break;
            case MSG_AUDIO_CSD:
            case MSG_AUDIO_FRAME:
                _lastAudio = now;
                // Re-arms the audio stall warning so a later gap is reported again.
                _audioStallRaised = false;
                OnAudioFrame?.Invoke(p, f.Message == MSG_AUDIO_CSD);
                break;
            case MSG_RESIZE when p.Length >= 8:
                {
                    int w = BinaryPrimitives.ReadInt32BigEndian(p), h = BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4));
                    _videoW = w; _videoH = h;
                    Device.Width = w;
                    Device.Height = h;
                    OnResize?.Invoke(w, h);
                    break;
                }
            case MSG_DEVICE_INFO:
                HandleDeviceInfo(p);
                break;
            case MSG_BATTERY when p.Length >= 1:
                Device.Battery = p[0];
                OnBattery?.Invoke(p[0]);
                if (p.Length >= 2)
                {
                    // 0xFF marks brightness as unavailable: listeners get null and the device
                    // stores -1.
                    int? bright = p[1] == 0xFF ? null : p[1];
                    Device.BrightnessPct = bright ?? -1;
                    OnBrightnessChanged?.Invoke(bright);
                }
                break;
            case MSG_IME_PASTE_ACK:
                // An empty ack counts as ImeAck.Ok and completes the oldest waiting paste.
                CompleteIme(p.Length > 0 ? p[0] : ImeAck.Ok);
                break;
            case MSG_IME_TEXT:
                Log?.Invoke("手机输入框内容：" + Encoding.UTF8.GetString(p));
                break;
            case MSG_CLIPBOARD_TEXT:
                OnClipboardText?.Invoke(Encoding.UTF8.GetString(p));
                break;
            case MSG_FILE_ACK:
            case MSG_FILE_FINISH:
            case MSG_FILE_ERROR:
            case MSG_FILE_PAUSE:
            case MSG_FILE_RESUME:
                HandleFileReply(f.Message, p);
                break;
            case MSG_A11Y_EVENT:
                OnA11yEvent?.Invoke(Encoding.UTF8.GetString(p));
                break;
            case MSG_A11Y_KEY_FAIL when p.Length >= 1:
                // A payload of 4 or more bytes carries a big-endian int32 code; otherwise the
                // single byte is the code.
                OnA11yKeyFail?.Invoke(Device, p.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(p) : p[0]);
                break;
            case MSG_WLAN_STATUS when p.Length >= 2:
                // The second byte drives WlanA11yReady, and through it InputReady.
                WlanA11yReady = p[1] != 0;
                OnWlanStatus?.Invoke(p[0] != 0, p[1] != 0);
                break;
            case MSG_WLAN_BYE:
                // A disconnect caused by the peer's BYE does not send our own BYE back.
                Disconnect(DisconnectReason.PeerBye);
                break;
            case MSG_ROOT_STATE:
                HandleRootState(p);
                break;
            case MSG_INSTALL_RESULT:
                OnInstallResult?.Invoke(Encoding.UTF8.GetString(p));
                break;
            case MSG_CRASH_LOG:
                Log?.Invoke("手机端崩溃日志：" + Encoding.UTF8.GetString(p));
                break;
            default:
                FrameReceived?.Invoke(f);
                break;
        }
    }

    /// <summary>DEVICE_INFO：JSON {model, brand, appVer, appCode, codec("hevc"/"avc")}</summary>
    void HandleDeviceInfo(byte[] p)
    {
        // Malformed JSON throws here; the try around Dispatch in ReadLoop catches and logs it.
        using var doc = JsonDocument.Parse(p);
        var r = doc.RootElement;
        // Missing or non-string fields read as empty, which leaves the current model and brand
        // unchanged.
        string Str(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        if (Str("model") is { Length: > 0 } model) Device.Model = model;
        if (Str("brand") is { Length: > 0 } brand) Device.Brand = brand;
        var codec = Str("codec");
        // Any codec text other than "hevc" selects H264; SetCodec raises OnCodecChanged only when
        // the codec really changes.
        if (codec.Length > 0) SetCodec(codec == "hevc" ? MfVideoDecoder.VideoCodec.HEVC : MfVideoDecoder.VideoCodec.H264);
        // A missing or non-integer appCode is reported as 0.
        int code = r.TryGetProperty("appCode", out var c) && c.TryGetInt32(out var ci) ? ci : 0;
        OnAppVersion?.Invoke(Str("appVer"), code);
    }

    void HandleRootState(byte[] p)
    {
        using var doc = JsonDocument.Parse(p);
        var r = doc.RootElement;
        // Only a JSON true counts; false, a missing key, or "true" written as a string all give
        // false.
        bool B(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        // Non-string values keep their raw JSON text; for example, the number 440 becomes "440".
        string S(string k) => r.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
        var items = new Dictionary<string, string>();
        if (r.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Object)
            foreach (var kv in it.EnumerateObject()) items[kv.Name] = kv.Value.ToString();
        var rs = new RootState
        {
            HasSuperUser = B("hasSuperUser"),
            Enabled = B("enabled"),
            Items = items,
            Auth = S("auth"),
            ApkSilent = B("apkSilent"),
            Size = S("size"),
            Density = S("density"),
        };
        Root = rs;
        OnRootState?.Invoke(rs);
    }

    /// <summary>心跳发送与看门狗（心跳超时、首帧超时、视频断流、音频断流）。</summary>
    void Tick()
    {
        // This guard stops a tick that arrives after close from sending or disconnecting again.
        if (_closed) return;
        long now = Environment.TickCount64;
        // The heartbeat payload is the current TickCount64, which the phone echoes back for the
        // RTT in Dispatch.
        if (now - _lastHbSent >= HeartbeatIntervalMs)
        {
            _lastHbSent = now;
            var hb = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(hb, now);
            Send(SVC_DISPLAY, MSG_HEARTBEAT, hb);
        }
        // Heartbeat loss is checked first, so a dead app is reported as HeartbeatTimeout rather
        // than a video watchdog, with AppAliveAtDisconnect false.
        bool alive = now - _lastHeartbeat < HeartbeatTimeoutMs;
        if (!alive) { AppAliveAtDisconnect = false; Disconnect(DisconnectReason.HeartbeatTimeout); return; }
        // With the USB default, no video frame 15000 ms after Start ends the session; a value of
        // 0, as for wireless, turns this check off.
        if (!_firstFrameSeen && FirstFrameTimeoutMs > 0 && now - _startedAt > FirstFrameTimeoutMs)
        {
            AppAliveAtDisconnect = true;
            Disconnect(DisconnectReason.FirstFrameTimeout);
            return;
        }
        // After the first frame, a gap longer than VideoStallMs while heartbeats are still fresh
        // means the app is alive but video has stopped.
        if (_firstFrameSeen && VideoStallMs > 0 && now - _lastVideo > VideoStallMs)
        {
            AppAliveAtDisconnect = true;
            Disconnect(DisconnectReason.VideoStall);
            return;
        }
        // Fires only when sound forwarding is on and audio has arrived at least once, and only
        // once per gap. For example, last audio at 10000 and now at 15200 reports 5200 ms.
        if (EnableMic == 1 && _lastAudio > 0 && !_audioStallRaised && now - _lastAudio > AudioStallMs)
        {
            _audioStallRaised = true;
            OnAudioStalled?.Invoke((int)(now - _lastAudio));
        }
    }

    #endregion

    #region 发送

    /// <summary>下发一帧；连续写失败达上限时以 ConsecutiveErrors 断开。</summary>
    public bool SendFrame(byte service, int message, byte[] payload) => Send(service, message, payload);

    bool Send(byte service, int message, byte[]? payload)
    {
        // Before Start or after close, nothing is written and callers get false.
        if (_closed || !_started) return false;
        bool ok = WriteFrame(new StrmFrame(service, message, payload ?? Array.Empty<byte>()));
        if (ok) { _writeFails = 0; return true; }
        // Uses Interlocked because Send is called from the timer, the reader thread and the public
        // Send* callers at the same time.
        if (Interlocked.Increment(ref _writeFails) >= MaxConsecutiveErrors) Disconnect(DisconnectReason.ConsecutiveErrors);
        return false;
    }

    bool WriteFrame(StrmFrame frame)
    {
        // Encoding happens outside the lock, so only the transfer itself is serialized.
        var buf = frame.Encode();
        try
        {
            lock (_writeLock)
            {
                var t = _transport;
                // A short write counts as a failure, and each write waits at most 1000 ms. A null
                // transport gives false.
                return t != null && t.WriteBulk(buf, 1000) == buf.Length;
            }
        }
        catch (Exception ex) { Log?.Invoke("写异常：" + ex.Message); return false; }
    }

    /// <summary>接收端配置：编码宽高、帧率、码率、编码偏好、是否转发声音。force=false 时与上次相同则不发。</summary>
    public void SendSinkBundle(bool force)
    {
        // Width, height and fps are big-endian u16 at offsets 0, 2 and 4; bitrate is an int32 at
        // 6; codec preference is at 10; the sound flag is at 11; bytes 12–13 stay 0. Values are
        // truncated, so a width of 70000 becomes 4464.
        var p = new byte[14];
        BinaryPrimitives.WriteUInt16BigEndian(p, (ushort)EncodeWidth);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)EncodeHeight);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), (ushort)EncodeFps);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(6), EncodeBitrate);
        p[10] = (byte)CodecPref;
        p[11] = (byte)EnableMic;
        if (!force && _lastSink != null && _lastSink.AsSpan().SequenceEqual(p)) return;
        // The cache changes only when the send succeeds, so the next unforced call resends a
        // bundle that failed.
        if (Send(SVC_SINK, MSG_SINK_CONFIG, p)) _lastSink = p;
    }
    byte[]? _lastSink;

    public void SendRequestIdr() { global::App.Models.StreamStats.OnIdrRequested(); Send(SVC_DISPLAY, MSG_REQUEST_IDR, null); }
    /// <summary>断开后也发：通道留到 Dispose 才关，断开处理的冷启动指令借此送出。</summary>
    public void SendAppRestart() => WriteFrame(new StrmFrame(SVC_DISPLAY, MSG_APP_RESTART, Array.Empty<byte>()));
    public void SendFindDevice() => Send(SVC_DISPLAY, MSG_FIND_DEVICE, null);
    public bool SendSysKeyInput(int code) => Send(SVC_DISPLAY, MSG_SYS_KEY, new[] { (byte)code });
    public void SendImePaste(string text) => Send(SVC_DISPLAY, MSG_IME_PASTE, Encoding.UTF8.GetBytes(text));
    public void SendImeClear() => Send(SVC_DISPLAY, MSG_IME_CLEAR, null);
    public void SendClipboardSet(string text) => Send(SVC_DISPLAY, MSG_CLIPBOARD_SET, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Sets Codec without raising OnCodecChanged, so a later DEVICE_INFO naming the same codec
    /// raises no event.
    /// </summary>
    public void SeedCodecFromPref() => Codec = CodecPref == 2 ? MfVideoDecoder.VideoCodec.HEVC : MfVideoDecoder.VideoCodec.H264;

    public void SetCodec(MfVideoDecoder.VideoCodec codec)
    {
        if (codec == Codec) return;
        Codec = codec;
        OnCodecChanged?.Invoke(codec);
    }

    public void ApplyInputHumanize(bool humanize, bool jitter)
    {
        HumanizeInput = humanize;
        InputJitter = jitter;
    }

    /// <summary>HID 保活：定时下发空键盘报告。</summary>
    public void SetKeepAlive(bool enabled, int intervalSec)
    {
        // Created once. Its predicate lets it act only while the session is open and HID is
        // registered, and Disconnect disposes it.
        _keepAlive ??= new KeepAliveService(() => !_closed && Hid?.IsRegistered == true, () => Hid?.ReleaseAllKeys(), m => Log?.Invoke(m));
        _keepAlive.SetEnabled(enabled, intervalSec);
    }

    /// <summary>（重新）注册 AOA HID，仅 USB。</summary>
    public bool RebuildHid()
    {
        var usb = _usb;
        // Always false on wireless sessions, where _usb stays null.
        if (usb == null || _closed) return false;
        // The old registration is dropped before a new descriptor is registered.
        try { Hid?.Unregister(); } catch { }
        var hid = new AoaHid((req, value, index, data) =>
        {
            lock (_writeLock)
            {
                // A zero handle means the device is closed, so the control transfer is skipped and
                // reported as failed.
                if (usb.Handle == IntPtr.Zero) return false;
                return LibUsb.libusb_control_transfer(usb.Handle, 0x40, req, value, index, data, (ushort)data.Length, 1000) >= 0;
            }
        }, EnhancedHidDescriptor, SendSysKeyInput, fails => OnHidDead?.Invoke(fails));
        // Hid is set even if Register fails; the input paths check IsRegistered before using it.
        Hid = hid;
        bool ok = hid.Register();
        Log?.Invoke(ok ? "AOA HID 已注册" : "AOA HID 注册失败");
        return ok;
    }

    #endregion

    #region 指针 / 滑动

    static readonly Random _jitter = new();

    /// <summary>指针事件（1 按下 / 2 移动 / 3 抬起）：USB 走 AOA HID（未注册时带内 TOUCH），无线走无障碍手势帧。</summary>
    public void SendPointerInput(int pointerId, int action, double nx, double ny, bool landscape)
    {
        if (!InputReady) return;
        // Only presses are moved, by up to ±0.002 of the screen and clamped into 0–1; 0.999 can
        // become at most 1.0.
        if (InputJitter && action == 1)
        {
            nx = Math.Clamp(nx + (_jitter.NextDouble() - 0.5) * 0.004, 0, 1);
            ny = Math.Clamp(ny + (_jitter.NextDouble() - 0.5) * 0.004, 0, 1);
        }
        // USB with a registered HID bypasses STRM. Otherwise USB sends TOUCH and wireless sends
        // WLAN_POINTER_V2, both with the same 7-byte layout.
        if (!IsWireless && Hid?.IsRegistered == true) { Hid.SendPointer(pointerId, action, nx, ny, landscape); return; }
        Send(SVC_DISPLAY, IsWireless ? MSG_WLAN_POINTER_V2 : MSG_TOUCH, PointerPayload(pointerId, action, nx, ny, landscape));
    }

    /// <summary>不带指针号的形式：按 0 号手指处理；无线时走单指 WLAN_POINTER。</summary>
    public void SendPointerInput(int action, double nx, double ny, bool landscape)
    {
        if (!IsWireless) { SendPointerInput(0, action, nx, ny, landscape); return; }
        if (!InputReady) return;
        // Drops the pointer-id byte, leaving a 6-byte payload of [action][x][y][landscape].
        Send(SVC_DISPLAY, MSG_WLAN_POINTER, PointerPayload(0, action, nx, ny, landscape).AsSpan(1).ToArray());
    }

    /// <summary>[pointerId][action][x u16][y u16][landscape]，坐标 0..65535 归一化。</summary>
    static byte[] PointerPayload(int pointerId, int action, double nx, double ny, bool landscape)
    {
        var p = new byte[7];
        p[0] = (byte)pointerId;
        p[1] = (byte)action;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), ToU16(nx));
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), ToU16(ny));
        p[6] = (byte)(landscape ? 1 : 0);
        return p;
    }

    /// <summary>
    /// Inputs outside 0–1 are clamped. Math.Round rounds halves to even, so 0.5 maps to 32768.
    /// </summary>
    static ushort ToU16(double v) => (ushort)Math.Round(Math.Clamp(v, 0, 1) * 65535);

    /// <summary>一段滑动（阻塞到完成）。humanize 仅在 HumanizeInput 开启时生效。</summary>
    public void SendSwipeInput(double x1, double y1, double x2, double y2, bool landscape, int durationMs, bool humanize)
    {
        if (!InputReady) return;
        // The caller's humanize flag only survives when HumanizeInput is on.
        humanize &= HumanizeInput;
        if (IsWireless)
        {
            // [x1 y1 x2 y2 u16][landscape][duration u16][humanize]
            var p = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(p, ToU16(x1));
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), ToU16(y1));
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(4), ToU16(x2));
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(6), ToU16(y2));
            p[8] = (byte)(landscape ? 1 : 0);
            // The duration is clamped to fit the u16 field, so 70000 ms is sent as 65535.
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(9), (ushort)Math.Clamp(durationMs, 0, 65535));
            p[11] = (byte)(humanize ? 1 : 0);
            Send(SVC_DISPLAY, MSG_WLAN_SWIPE, p);
            return;
        }
        if (Hid?.IsRegistered == true) { Hid.SendSwipe(x1, y1, x2, y2, landscape, durationMs, humanize, 0); return; }
        // In-band fallback: about one move every 10 ms, with at least 2 moves; 300 ms gives 30
        // moves. It blocks the calling thread for roughly durationMs.
        int steps = Math.Max(2, durationMs / 10);
        SendPointerInput(0, 1, x1, y1, landscape);
        for (int i = 1; i <= steps; i++)
        {
            // Even a duration under 2 ms still sleeps 1 ms per step.
            Thread.Sleep(Math.Max(1, durationMs / steps));
            double t = (double)i / steps;
            SendPointerInput(0, 2, x1 + (x2 - x1) * t, y1 + (y2 - y1) * t, landscape);
        }
        SendPointerInput(0, 3, x2, y2, landscape);
    }

    #endregion

    #region 输入法应答

    readonly object _imeLock = new();
    /// <summary>
    /// Holds pending pastes in send order; acks from the phone are matched first-in, first-out.
    /// </summary>
    readonly LinkedList<TaskCompletionSource<byte?>> _imePending = new();

    /// <summary>下发文本并等手机应答（按序一一对应）；超时或断开返回 null。</summary>
    public async Task<byte?> SendImePasteAckAsync(string text, int timeoutMs)
    {
        // Asynchronous continuations keep the awaiting code off the reader thread, which completes
        // the task.
        var tcs = new TaskCompletionSource<byte?>(TaskCreationOptions.RunContinuationsAsynchronously);
        LinkedListNode<TaskCompletionSource<byte?>> node;
        // Queued before sending, so an ack that arrives at once finds its entry.
        lock (_imeLock) node = _imePending.AddLast(tcs);
        if (!Send(SVC_DISPLAY, MSG_IME_PASTE, Encoding.UTF8.GetBytes(text)))
        {
            // node.List becomes null once CompleteIme or FailPendingIme has taken the entry, so
            // only an entry still in the queue is removed.
            lock (_imeLock) if (node.List != null) _imePending.Remove(node);
            return null;
        }
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
        // This also returns null when the session disconnected during the wait.
        if (done == tcs.Task) return await tcs.Task.ConfigureAwait(false);
        // A timed-out entry is removed so it cannot take a later ack.
        lock (_imeLock) if (node.List != null) _imePending.Remove(node);
        Log?.Invoke($"文本输入 {timeoutMs}ms 内无应答");
        return null;
    }

    void CompleteIme(byte code)
    {
        TaskCompletionSource<byte?>? tcs = null;
        lock (_imeLock)
        {
            // An ack with nothing pending is ignored.
            if (_imePending.First != null) { tcs = _imePending.First.Value; _imePending.RemoveFirst(); }
        }
        tcs?.TrySetResult(code);
    }

    void FailPendingIme()
    {
        List<TaskCompletionSource<byte?>> all;
        // Takes a snapshot under the lock and completes the tasks outside it.
        lock (_imeLock) { all = _imePending.ToList(); _imePending.Clear(); }
        foreach (var t in all) t.TrySetResult(null);
    }

    #endregion

    #region 文件传输

    sealed class FileXfer
    {
        public string Name = "";
        public long Size;
        public long Acked;
        public volatile bool Paused, Finished;
        public volatile string? Error;
        readonly object _lock = new();
        /// <summary>
        /// A one-shot signal: Signal completes the current task and installs a new one, so a waiter
        /// has to fetch Changed before checking its condition.
        /// </summary>
        TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Changed { get { lock (_lock) return _changed.Task; } }
        public void Signal()
        {
            TaskCompletionSource old;
            lock (_lock) { old = _changed; _changed = new(TaskCreationOptions.RunContinuationsAsynchronously); }
            old.TrySetResult();
        }
    }

    /// <summary>
    /// The current transfer, used by HandleFileReply; it is null between transfers, and replies are
    /// ignored then.
    /// </summary>
    volatile FileXfer? _file;
    /// <summary>
    /// Serializes SendFileAsync, so only one file is sent at a time per session.
    /// </summary>
    readonly SemaphoreSlim _fileGate = new(1, 1);

    /// <summary>
    /// 发送文件：BEGIN(JSON name/size) → CHUNK([offset u64][data])… → END，按手机 ACK（已收字节 u64）滑窗，
    /// 手机可 PAUSE/RESUME；FINISH 成功、ERROR 失败。进度经 OnFileProgress，结果经 OnFileComplete。
    /// </summary>
    public async Task SendFileAsync(string path, int X, CancellationToken ct)
    {
        await _fileGate.WaitAsync(ct).ConfigureAwait(false);
        var fi = new FileInfo(path);
        var ft = new FileXfer { Name = fi.Name };
        try
        {
            ft.Size = fi.Length;
            _file = ft;
            var begin = JsonSerializer.SerializeToUtf8Bytes(new { name = ft.Name, size = ft.Size });
            // The BEGIN payload is JSON holding the name and size.
            if (!Send(SVC_DISPLAY, MSG_FILE_BEGIN, begin)) throw new IOException("发送失败：连接不可用");
            // Maximum unacked bytes: FileChunkSize × FileWindowChunks, at least one chunk; the
            // defaults give 262144.
            long window = (long)FileChunkSize * Math.Max(1, FileWindowChunks);
            long sent = 0;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buf = new byte[FileChunkSize];
                while (sent < ft.Size)
                {
                    // Waits while paused, or while sent minus the phone's acked bytes has reached
                    // the window. For example, 262144 sent and 0 acked waits for an ACK.
                    await WaitFile(ft, () => !ft.Paused && sent - Interlocked.Read(ref ft.Acked) < window, ct).ConfigureAwait(false);
                    int n = await fs.ReadAsync(buf, ct).ConfigureAwait(false);
                    // If the file shrinks during the read, the loop ends early and END is still
                    // sent.
                    if (n <= 0) break;
                    var chunk = new byte[8 + n];
                    // Each chunk starts with its absolute file offset as a big-endian int64.
                    BinaryPrimitives.WriteInt64BigEndian(chunk, sent);
                    Buffer.BlockCopy(buf, 0, chunk, 8, n);
                    if (!Send(SVC_DISPLAY, MSG_FILE_CHUNK, chunk)) throw new IOException("发送失败：连接不可用");
                    sent += n;
                }
            }
            // After END, the transfer succeeds only once the phone sends FINISH.
            Send(SVC_DISPLAY, MSG_FILE_END, null);
            await WaitFile(ft, () => ft.Finished, ct).ConfigureAwait(false);
            OnFileComplete?.Invoke(true, ft.Name);
        }
        catch (OperationCanceledException)
        {
            // Tells the phone the transfer was abandoned, then rethrows.
            Send(SVC_DISPLAY, MSG_FILE_ERROR, Encoding.UTF8.GetBytes("cancelled"));
            OnFileComplete?.Invoke(false, "已取消");
            throw;
        }
        catch (Exception ex)
        {
            OnFileComplete?.Invoke(false, ex.Message);
            throw;
        }
        finally
        {
            // _file is cleared before the gate is released, so late replies cannot touch the next
            // transfer.
            _file = null;
            _fileGate.Release();
        }
    }

    /// <summary>等条件成立；手机报错或断开抛 IOException，FileAckTimeoutMs 内毫无回应抛 TimeoutException。</summary>
    async Task WaitFile(FileXfer ft, Func<bool> cond, CancellationToken ct)
    {
        while (true)
        {
            // Fetched before the checks, so a Signal that lands between the check and the wait is
            // not lost.
            var changed = ft.Changed;
            // An error is checked before the condition, so a phone error or a disconnect ends any
            // wait.
            if (ft.Error != null) throw new IOException(ft.Error);
            if (cond()) return;
            // The timeout restarts on every signal, so it fires only after FileAckTimeoutMs with
            // no reply at all. Cancellation throws OperationCanceledException.
            try { await changed.WaitAsync(TimeSpan.FromMilliseconds(FileAckTimeoutMs), ct).ConfigureAwait(false); }
            catch (TimeoutException) { throw new TimeoutException($"文件传输 {FileAckTimeoutMs}ms 无应答"); }
        }
    }

    void HandleFileReply(int msg, byte[] p)
    {
        var ft = _file;
        if (ft == null) return;
        switch (msg)
        {
            case MSG_FILE_ACK when p.Length >= 8:
                long acked = BinaryPrimitives.ReadInt64BigEndian(p);
                // Acked is the phone's total count of received bytes; it replaces the old value
                // rather than adding to it.
                Interlocked.Exchange(ref ft.Acked, acked);
                // Capped at 100; for example, 32768 of 131072 bytes gives 25. An empty file
                // reports 100.
                double pct = ft.Size > 0 ? Math.Min(100.0, acked * 100.0 / ft.Size) : 100.0;
                OnFileProgress?.Invoke(pct, $"{ft.Name} {pct:F0}%");
                break;
            case MSG_FILE_FINISH:
                ft.Finished = true;
                break;
            case MSG_FILE_ERROR:
                ft.Error = p.Length > 0 ? Encoding.UTF8.GetString(p) : "手机端报错";
                break;
            case MSG_FILE_PAUSE:
                ft.Paused = true;
                // Tells the phone the pause has taken effect.
                Send(SVC_DISPLAY, MSG_FILE_PAUSE_ACK, null);
                break;
            case MSG_FILE_RESUME:
                ft.Paused = false;
                break;
        }
        // Every reply wakes the waiters in WaitFile to check their condition again, even an ACK
        // too short to change anything.
        ft.Signal();
    }

    #endregion
}

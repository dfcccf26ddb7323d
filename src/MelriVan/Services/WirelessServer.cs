/*
 * Accepts phone connections over TCP, reads one hello frame carrying the device identity, decides
 * whether to accept the device, and replies with a JSON acknowledgement. StartListening launches
 * an accept loop that starts one handshake task per socket. Each handshake checks USB occupancy,
 * then the trust store, then an optional user prompt limited to sixty seconds. Rejected or failed
 * sockets are disposed by the handshake, while accepted ones are handed to SessionAccepted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVan.Services;

/// <summary>未信任手机接入时确认框的答复</summary>
public enum WirelessTrustDecision { Deny, AllowOnce, AllowAndRemember }

/// <summary>手机 WLAN_HELLO 帧里的身份（JSON，字段名小驼峰）</summary>
public sealed class WlanHello
{
    public string Serial { get; set; } = "";
    public string AndroidId { get; set; } = "";
    public string Model { get; set; } = "";
    public string Brand { get; set; } = "";
    public string AppVer { get; set; } = "";
    public int AppCode { get; set; }
    /// <summary>手机端无障碍已开 = 1</summary>
    public int A11y { get; set; }
    /// <summary>手机端已授权投屏 = 1</summary>
    public int Projection { get; set; }

    /// <summary>显示名：品牌 + 型号；都缺时用序列号 / AndroidId</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            var name = $"{Brand} {Model}".Trim();
            // Brand "" and Model "X" gives "X". When both are empty the serial is used, and the
            // AndroidId is used only when the serial is also empty.
            return name.Length > 0 ? name : !string.IsNullOrEmpty(Serial) ? Serial : AndroidId;
        }
    }

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>无线会话的传输通道：已握手的 TCP 连接，读写语义同 UsbDevice 的 bulk 端点。</summary>
public sealed class WirelessSocket : DeviceBase, IDisposable
{
    private readonly Socket _sock;
    private volatile bool _disposed;

    public WirelessSocket(Socket sock)
    {
        _sock = sock;
        _sock.NoDelay = true;
    }

    /// <summary>读到多少返回多少；超时无数据返回 0（timeout 0 = 永久等待）；对端关闭或出错返回 -4（同 NO_DEV）。</summary>
    public int ReadBulk(byte[] buffer, int timeoutMs)
    {
        if (_disposed) return -4;
        try
        {
            // Poll takes microseconds, so milliseconds are multiplied by 1000, and -1 waits
            // indefinitely. A false result means nothing arrived before the timeout.
            if (!_sock.Poll(timeoutMs > 0 ? timeoutMs * 1000 : -1, SelectMode.SelectRead)) return 0;
            int n = _sock.Receive(buffer);
            // Receive returns 0 when the peer closes gracefully, which is reported as -4 just like
            // an error.
            return n > 0 ? n : -4;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return -4;
        }
    }

    /// <summary>写完整个 payload：成功返回其长度，失败返回 0。</summary>
    public int WriteBulk(byte[] payload, int timeoutMs)
    {
        if (_disposed || payload.Length == 0) return 0;
        try
        {
            _sock.SendTimeout = Math.Max(0, timeoutMs);
            int sent = 0;
            while (sent < payload.Length)
            {
                int n = _sock.Send(payload, sent, payload.Length - sent, SocketFlags.None);
                if (n <= 0) return 0;
                sent += n;
            }
            return payload.Length;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return 0;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so later reads and writes return -4 or 0 at once, and a second
        // Dispose does nothing.
        _disposed = true;
        try { _sock.Shutdown(SocketShutdown.Both); } catch { }
        _sock.Dispose();
    }
}

/// <summary>
/// 无线接入服务：在配置端口监听手机的 TCP 连接，读 WLAN_HELLO，按 USB 占用 / 信任库 / 确认框裁决，
/// 回 HELLO_ACK（JSON {ok, reason}），接受时以 SessionAccepted 交出通道。
/// </summary>
public sealed class WirelessServer : IDisposable
{
    private const int HelloTimeoutMs = 5000;
    private const int ConfirmTimeoutMs = 60000;

    private readonly int _port;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public WirelessServer(int port) => _port = port;

    /// <summary>已信任的设备免确认</summary>
    public bool AutoAcceptTrusted { get; set; }
    /// <summary>该序列号是否已经通过 USB 接入（USB 优先，无线拒绝）</summary>
    public Func<string?, bool>? IsSerialOnUsb { get; set; }
    /// <summary>(serial, androidId) 是否在信任库</summary>
    public Func<string?, string?, bool>? IsTrusted { get; set; }
    /// <summary>“允许并记住”时写入信任库</summary>
    public Action<WlanHello>? RememberDevice { get; set; }
    /// <summary>询问用户；令牌在手机断开或确认超时后取消。未设置时未信任设备一律拒绝。</summary>
    public Func<WlanHello, CancellationToken, Task<WirelessTrustDecision>>? ConfirmHandler { get; set; }

    public bool IsListening => _listener != null;

    public event Action<string>? Log;
    public event Action<WirelessSocket, WlanHello>? SessionAccepted;

    public void StartListening()
    {
        // A second call while already listening does nothing. If Start throws, for example because
        // the port is taken, _listener stays null and IsListening stays false.
        if (_listener != null) return;
        var listener = new TcpListener(IPAddress.Any, _port);
        listener.Start();
        _listener = listener;
        _cts = new CancellationTokenSource();
        _ = AcceptLoopAsync(listener, _cts.Token);
        Log?.Invoke($"[无线] 开始监听端口 {_port}");
    }

    public void StopListening()
    {
        var listener = _listener;
        if (listener == null) return;
        // Clearing _listener first makes IsListening false and lets a later StartListening create
        // a fresh listener and token.
        _listener = null;
        _cts?.Cancel();
        listener.Stop();
        Log?.Invoke("[无线] 已停止监听");
    }

    public void Dispose() => StopListening();

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket s;
            // Cancelling the token or stopping the listener makes the accept throw, which ends the
            // loop.
            try { s = await listener.AcceptSocketAsync(ct).ConfigureAwait(false); }
            catch { break; }
            // Each handshake runs on the thread pool, so a slow or silent phone does not hold up
            // further accepts.
            _ = Task.Run(() => HandshakeAsync(s, ct));
        }
    }

    private async Task HandshakeAsync(Socket s, CancellationToken ct)
    {
        var transport = new WirelessSocket(s);
        var remote = s.RemoteEndPoint?.ToString();
        bool accepted = false;
        try
        {
            // The hello must arrive within five seconds, and a timeout throws into the catch
            // below. The timeout is then reset to 0 (infinite) so the session's own reads are not
            // limited.
            s.ReceiveTimeout = HelloTimeoutMs;
            var hello = ReadHello(s, out byte service);
            s.ReceiveTimeout = 0;
            if (hello == null)
            {
                Log?.Invoke($"[无线] {remote} 未发送有效 HELLO，断开");
                return;
            }
            string? reason = await DecideAsync(hello, ct).ConfigureAwait(false);
            // The ack echoes the hello's service byte. Its payload has ok true and a null reason
            // on acceptance, or ok false with the reason on rejection.
            var ack = new StrmFrame(service, Protocol.MSG_WLAN_HELLO_ACK,
                JsonSerializer.SerializeToUtf8Bytes(new { ok = reason == null, reason }, WlanHello.Json));
            if (transport.WriteBulk(ack.Encode(), 3000) == 0) return;
            if (reason != null)
            {
                Log?.Invoke($"[无线] {hello.DisplayName}（{remote}）被拒绝：{reason}");
                return;
            }
            // Set before raising SessionAccepted so that finally leaves the transport open. If a
            // subscriber throws, the error is logged but the transport is still not disposed here.
            accepted = true;
            Log?.Invoke($"[无线] {hello.DisplayName}（{remote}）握手完成");
            SessionAccepted?.Invoke(transport, hello);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[无线] {remote} 握手失败：{ex.Message}");
        }
        finally
        {
            if (!accepted) transport.Dispose();
        }
    }

    /// <summary>裁决：null = 接受，否则为拒绝原因。</summary>
    private async Task<string?> DecideAsync(WlanHello hello, CancellationToken ct)
    {
        // A serial that is already connected over USB is rejected before any trust check.
        if (IsSerialOnUsb?.Invoke(hello.Serial) == true) return "usb";
        // Trusted devices skip the prompt only when AutoAcceptTrusted is on; otherwise they are
        // asked like any other device.
        if (AutoAcceptTrusted && IsTrusted?.Invoke(hello.Serial, hello.AndroidId) == true) return null;
        if (ConfirmHandler == null) return "untrusted";
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token cancels when listening stops or after sixty seconds, whichever comes
        // first.
        cts.CancelAfter(ConfirmTimeoutMs);
        WirelessTrustDecision decision;
        // WaitAsync stops waiting even if the handler ignores its token. Cancellation from either
        // source is reported as "timeout".
        try { decision = await ConfirmHandler(hello, cts.Token).WaitAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return "timeout"; }
        // Any decision other than the two allow values, including Deny, is rejected as "denied".
        switch (decision)
        {
            case WirelessTrustDecision.AllowAndRemember:
                RememberDevice?.Invoke(hello);
                return null;
            case WirelessTrustDecision.AllowOnce:
                return null;
            default:
                return "denied";
        }
    }

    /// <summary>按帧头读恰好一帧（不多读，后续字节留给会话）；不是 HELLO 或解析失败返回 null。</summary>
    private static WlanHello? ReadHello(Socket s, out byte service)
    {
        service = Protocol.SVC_DISPLAY;
        var head = new byte[Protocol.HeaderSize];
        if (!ReadExact(s, head, 0, head.Length)) return null;
        // The header alone is checked first; a negative parse result rejects it before any payload
        // buffer is allocated.
        if (StrmFrame.TryParse(head, 0, head.Length, out var f) < 0) return null;
        // The payload length is the big-endian 32-bit value in header bytes 8 to 11; bytes 00 00
        // 01 2C give 300.
        int plen = (head[8] << 24) | (head[9] << 16) | (head[10] << 8) | head[11];
        var buf = new byte[Protocol.HeaderSize + plen];
        head.CopyTo(buf, 0);
        if (!ReadExact(s, buf, head.Length, plen)) return null;
        // The complete frame must parse to a positive result and carry the hello message type.
        if (StrmFrame.TryParse(buf, 0, buf.Length, out f) <= 0 || f.Message != Protocol.MSG_WLAN_HELLO) return null;
        service = f.Service;
        try { return JsonSerializer.Deserialize<WlanHello>(f.Payload, WlanHello.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Loops because Receive may return fewer bytes than requested. A result of 0 means the peer
    /// closed before count bytes arrived, reported as false.
    /// </summary>
    private static bool ReadExact(Socket s, byte[] buf, int offset, int count)
    {
        while (count > 0)
        {
            int n = s.Receive(buf, offset, count, SocketFlags.None);
            if (n <= 0) return false;
            offset += n;
            count -= n;
        }
        return true;
    }
}

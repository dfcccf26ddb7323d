// Stand-in for the phone app (the Android side of the STRM link), used by the tests: it speaks
// Protocol.cs's STRM frames over an in-memory DeviceBase pair or as a TCP client of the program's
// WLAN server, sends hello, device info, resize, video/audio config and frames, battery, heartbeats
// and bye, answers heartbeats, IME pastes, file transfers and IDR requests, and records every frame
// the program sends.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using MelriVan.Services;
using static MelriVan.Services.Protocol;

namespace PhoneStub;

/// <summary>一对内存通道：A 端写入的字节由 B 端读出，反之亦然。任一端关闭后对端读完余量即报错。</summary>
public sealed class MemoryLink : DeviceBase
{
    readonly BlockingCollection<byte[]> _in = new();
    MemoryLink _peer = null!;
    byte[]? _pending;
    int _pendingOff;
    volatile bool _closed;

    public static (MemoryLink pc, MemoryLink phone) CreatePair()
    {
        var a = new MemoryLink();
        var b = new MemoryLink();
        a._peer = b;
        b._peer = a;
        return (a, b);
    }

    public int ReadBulk(byte[] buffer, int timeoutMs)
    {
        if (_closed) return -1;
        if (_pending == null)
        {
            if (!_in.TryTake(out var next, Math.Max(0, timeoutMs))) return _peer._closed ? -1 : 0;
            _pending = next;
            _pendingOff = 0;
        }
        int n = Math.Min(buffer.Length, _pending.Length - _pendingOff);
        Buffer.BlockCopy(_pending, _pendingOff, buffer, 0, n);
        _pendingOff += n;
        if (_pendingOff >= _pending.Length) _pending = null;
        return n;
    }

    public int WriteBulk(byte[] payload, int timeoutMs)
    {
        if (_closed || _peer._closed) return 0;
        _peer._in.Add((byte[])payload.Clone());
        return payload.Length;
    }

    public void Dispose() => _closed = true;
}

/// <summary>手机作为 TCP 客户端连到程序的无线服务端。</summary>
public sealed class TcpLink : DeviceBase
{
    readonly Socket _socket;

    public TcpLink(string host, int port)
    {
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        _socket.Connect(host, port);
    }

    public int ReadBulk(byte[] buffer, int timeoutMs)
    {
        try
        {
            if (!_socket.Poll(Math.Max(0, timeoutMs) * 1000, SelectMode.SelectRead)) return 0;
            int n = _socket.Receive(buffer);
            return n > 0 ? n : -1;
        }
        catch { return -1; }
    }

    public int WriteBulk(byte[] payload, int timeoutMs)
    {
        try { _socket.Send(payload); return payload.Length; }
        catch { return 0; }
    }

    public void Dispose() { try { _socket.Close(); } catch { } }
}

/// <summary>手机端：读帧、自动应答、记录收到的帧；Send* 主动上报。</summary>
public sealed partial class PhoneStandIn : IDisposable
{
    readonly DeviceBase _link;
    readonly Thread _reader;
    readonly object _lock = new();
    readonly List<StrmFrame> _received = new();
    volatile bool _stop;

    /// <summary>回显程序的心跳（关掉即模拟心跳中断）。</summary>
    public volatile bool AnswerHeartbeats = true;
    /// <summary>IME 粘贴的应答码；null 表示不应答。</summary>
    public byte? ImeAckCode = MelriVan.Constants.ImeAck.Ok;
    /// <summary>文件收完后回 ERROR（带此文本）而不是 FINISH。</summary>
    public string? FileError;
    /// <summary>收到 REQUEST_IDR 时回的关键帧。</summary>
    public byte[] KeyFrame = { 0, 0, 0, 1, 0x65, 0x88, 0x84 };

    /// <summary>已收到的文件（名字 → 内容）。</summary>
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    string? _fileName;
    MemoryStream? _fileData;

    public PhoneStandIn(DeviceBase link)
    {
        _link = link;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "phone-stand-in" };
        _reader.Start();
    }

    /// <summary>连到程序的无线端口，先发 HELLO（JSON，字段同 WlanHello）。</summary>
    public static PhoneStandIn ConnectTcp(string host, int port, string serial, string model = "Pixel", bool a11y = true)
    {
        var phone = new PhoneStandIn(new TcpLink(host, port));
        phone.SendHello(serial, model, a11y);
        return phone;
    }

    #region 收

    public IReadOnlyList<StrmFrame> Received { get { lock (_lock) return _received.ToList(); } }

    /// <summary>程序发来的某类消息（按到达顺序）。</summary>
    public List<StrmFrame> Of(int message) { lock (_lock) return _received.Where(f => f.Message == message).ToList(); }

    /// <summary>等到收到满足条件的帧（最多 timeoutMs），返回它或 null。</summary>
    public StrmFrame? WaitFor(Func<StrmFrame, bool> match, int timeoutMs = 2000)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        lock (_lock)
        {
            while (true)
            {
                foreach (var f in _received) if (match(f)) return f;
                long left = deadline - Environment.TickCount64;
                if (left <= 0) return null;
                Monitor.Wait(_lock, (int)left);
            }
        }
    }

    public StrmFrame? WaitFor(int message, int timeoutMs = 2000) => WaitFor(f => f.Message == message, timeoutMs);

    void ReadLoop()
    {
        var chunk = new byte[64 * 1024];
        var buf = new byte[0];
        while (!_stop)
        {
            int n = _link.ReadBulk(chunk, 50);
            if (n < 0) break;
            if (n == 0) continue;
            buf = buf.Concat(chunk.Take(n)).ToArray();
            int off = 0, r;
            while ((r = StrmFrame.TryParse(buf, off, buf.Length - off, out var f)) > 0)
            {
                off += r;
                Handle(f);
                lock (_lock) { _received.Add(f); Monitor.PulseAll(_lock); }
            }
            if (r < 0) off = buf.Length;
            buf = buf[off..];
        }
    }

    void Handle(StrmFrame f)
    {
        var p = f.Payload;
        switch (f.Message)
        {
            case MSG_HEARTBEAT when f.Service == SVC_DISPLAY:
                if (AnswerHeartbeats) Send(SVC_DISPLAY, MSG_HEARTBEAT, p);
                break;
            case MSG_IME_PASTE:
                if (ImeAckCode is byte code) Send(SVC_DISPLAY, MSG_IME_PASTE_ACK, new[] { code });
                break;
            case MSG_REQUEST_IDR:
                SendVideoFrame(KeyFrame);
                break;
            case MSG_FILE_BEGIN:
                using (var doc = JsonDocument.Parse(p)) _fileName = doc.RootElement.GetProperty("name").GetString();
                _fileData = new MemoryStream();
                break;
            case MSG_FILE_CHUNK when _fileData != null:
                _fileData.Write(p, 8, p.Length - 8);
                var ack = new byte[8];
                BinaryPrimitives.WriteInt64BigEndian(ack, _fileData.Length);
                Send(SVC_DISPLAY, MSG_FILE_ACK, ack);
                break;
            case MSG_A11Y_TREE_QUERY or MSG_A11Y_ACTION or MSG_A11Y_FIND_QUERY or MSG_A11Y_WINDOWS_QUERY or MSG_A11Y_FOCUS_QUERY or MSG_A11Y_CAPABILITY_QUERY:
                AnswerA11y(f);
                break;
            case MSG_FILE_END when _fileData != null:
                if (FileError != null) { Send(SVC_DISPLAY, MSG_FILE_ERROR, Encoding.UTF8.GetBytes(FileError)); break; }
                Files[_fileName ?? ""] = _fileData.ToArray();
                Send(SVC_DISPLAY, MSG_FILE_FINISH, Array.Empty<byte>());
                break;
        }
    }

    #endregion

    #region 发

    public bool Send(byte service, int message, byte[]? payload) =>
        _link.WriteBulk(new StrmFrame(service, message, payload ?? Array.Empty<byte>()).Encode(), 1000) > 0;

    /// <summary>直接写原始字节（测试坏帧用）。</summary>
    public bool SendRaw(byte[] bytes) => _link.WriteBulk(bytes, 1000) > 0;

    public void SendHello(string serial, string model, bool a11y, bool projection = true) =>
        Send(SVC_DISPLAY, MSG_WLAN_HELLO, JsonSerializer.SerializeToUtf8Bytes(new
        {
            Serial = serial, AndroidId = "aid-" + serial, Model = model, Brand = "Google",
            AppVer = "1.0", AppCode = 1, A11y = a11y ? 1 : 0, Projection = projection ? 1 : 0,
        }));

    public void SendDeviceInfo(string model, string appVer, int appCode, string codec = "avc") =>
        Send(SVC_DISPLAY, MSG_DEVICE_INFO, JsonSerializer.SerializeToUtf8Bytes(new { model, brand = "Google", appVer, appCode, codec }));

    public void SendResize(int w, int h)
    {
        var p = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(p, w);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), h);
        Send(SVC_DISPLAY, MSG_RESIZE, p);
    }

    public void SendVideoCsd(byte[] csd) => Send(SVC_DISPLAY, MSG_VIDEO_CSD, csd);
    public void SendVideoFrame(byte[] nal) => Send(SVC_DISPLAY, MSG_VIDEO_FRAME, nal);
    public void SendAudioCsd(byte[] asc) => Send(SVC_AUDIO, MSG_AUDIO_CSD, asc);
    public void SendAudioFrame(byte[] aac) => Send(SVC_AUDIO, MSG_AUDIO_FRAME, aac);

    /// <summary>电量百分比，可带亮度百分比（null = 不报亮度）。</summary>
    public void SendBattery(int pct, int? brightness = null) =>
        Send(SVC_DISPLAY, MSG_BATTERY, brightness is int b ? new[] { (byte)pct, (byte)b } : new[] { (byte)pct });

    /// <summary>手机主动心跳（无时间戳）。</summary>
    public void SendHeartbeat() => Send(SVC_DISPLAY, MSG_HEARTBEAT, null);
    public void SendWlanStatus(bool projection, bool a11y) => Send(SVC_DISPLAY, MSG_WLAN_STATUS, new[] { (byte)(projection ? 1 : 0), (byte)(a11y ? 1 : 0) });
    public void SendBye() => Send(SVC_DISPLAY, MSG_WLAN_BYE, null);

    #endregion

    public void Dispose()
    {
        _stop = true;
        _link.Dispose();
        _reader.Join(1000);
    }
}

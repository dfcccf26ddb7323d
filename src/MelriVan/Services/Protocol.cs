/*
 * Defines the wire format shared with the device: constants for services, message numbers, AOA
 * control requests and USB IDs, plus StrmFrame, which encodes and parses one framed message. A
 * frame is a 16-byte header followed by the payload. The header holds the magic, the version, the
 * service, a 16-bit message number and a 32-bit big-endian payload length. TryParse works on a
 * receive buffer and reports whether a whole frame is present, more bytes are needed or the stream
 * is broken. The four AOA identity strings come from the native library on first use and are
 * cached.
 */
using System;
using MelriVan;
using MelriVan.Services;
using static MelriVan.Services.Protocol;

namespace MelriVan.Services;

/// <summary>
/// 投屏协议常量:帧头、服务号、消息号与 AOA 参数
/// </summary>
public static class Protocol
{
    public const uint Magic = 0x5354524D; // "STRM"
    public const byte Version = 2;
    public const int HeaderSize = 16;
    /// <summary>
    /// Upper bound for the length field, 8 × 1024 × 1024 = 8,388,608 bytes; TryParse rejects larger
    /// frames.
    /// </summary>
    public const int MaxPayload = 8 * 1024 * 1024;

    // 服务号
    public const byte SVC_DISPLAY = 1;
    public const byte SVC_SINK = 2;
    public const byte SVC_AUDIO = 3;

    // 画面 / 设备
    public const int MSG_HEARTBEAT = 0x01;
    public const int MSG_VIDEO_FRAME = 0x02;
    public const int MSG_VIDEO_CSD = 0x03;
    public const int MSG_RESIZE = 0x12;
    public const int MSG_SINK_HEART = 0x11;
    public const int MSG_DEVICE_INFO = 0x13;
    public const int MSG_BATTERY = 0x14;
    public const int MSG_FIND_DEVICE = 0x15;
    public const int MSG_REQUEST_IDR = 0x16;

    // 音频
    public const int MSG_AUDIO_CSD = 0x04;
    public const int MSG_AUDIO_FRAME = 0x05;

    // 接收端配置
    public const int MSG_SINK_CONFIG = 0x01;

    // 输入
    public const int MSG_SYS_KEY = 0x21;
    public const int MSG_TOUCH = 0x22;

    // 输入法
    public const int MSG_IME_PASTE = 0x31;
    public const int MSG_IME_CLEAR = 0x32;
    public const int MSG_IME_READ = 0x33;
    public const int MSG_IME_TEXT = 0x34;
    public const int MSG_IME_PASTE_ACK = 0x35;

    // 文件传输
    public const int MSG_FILE_PAUSE = 0x41;
    public const int MSG_FILE_PAUSE_ACK = 0x42;
    public const int MSG_FILE_RESUME = 0x43;
    public const int MSG_FILE_BEGIN = 0x44;
    public const int MSG_FILE_CHUNK = 0x45;
    public const int MSG_FILE_END = 0x46;
    public const int MSG_FILE_ACK = 0x47;
    public const int MSG_FILE_FINISH = 0x48;
    public const int MSG_FILE_ERROR = 0x49;

    // 应用列表
    public const int MSG_APP_LIST_QUERY = 0x51;
    public const int MSG_APP_LIST = 0x52;
    public const int MSG_APP_LAUNCH = 0x53;

    // 无障碍
    public const int MSG_A11Y_TREE_QUERY = 0x61;
    public const int MSG_A11Y_TREE = 0x62;
    public const int MSG_A11Y_ACTION = 0x63;
    public const int MSG_A11Y_ACTION_ACK = 0x64;
    public const int MSG_A11Y_OPEN_SETTINGS = 0x65;
    public const int MSG_A11Y_EVENT = 0x66;
    public const int MSG_A11Y_FIND_QUERY = 0x67;
    public const int MSG_A11Y_FIND_RESULT = 0x68;
    public const int MSG_A11Y_WINDOWS_QUERY = 0x69;
    public const int MSG_A11Y_WINDOWS = 0x6A;
    public const int MSG_A11Y_FOCUS_QUERY = 0x6D;
    public const int MSG_A11Y_FOCUS_INFO = 0x6E;
    public const int MSG_A11Y_WAIT_QUERY = 0x6F;
    public const int MSG_A11Y_WAIT_RESULT = 0x70;
    public const int MSG_A11Y_BATCH = 0x71;
    public const int MSG_A11Y_BATCH_ACK = 0x72;
    public const int MSG_A11Y_CAPABILITY_QUERY = 0x73;
    public const int MSG_A11Y_CAPABILITY = 0x74;
    public const int MSG_VIP_STATUS = 0x75;

    // 剪贴板
    public const int MSG_CLIPBOARD_GET = 0x76;
    public const int MSG_CLIPBOARD_SET = 0x77;
    public const int MSG_CLIPBOARD_TEXT = 0x78;

    public const int MSG_A11Y_KEY_FAIL = 0x81;

    // 无线
    public const int MSG_WLAN_HELLO = 0x82;
    public const int MSG_WLAN_HELLO_ACK = 0x83;
    public const int MSG_WLAN_BYE = 0x84;
    public const int MSG_WLAN_POINTER = 0x85;
    public const int MSG_WLAN_SWIPE = 0x86;
    public const int MSG_WLAN_STATUS = 0x87;
    public const int MSG_WLAN_POINTER_V2 = 0x88;

    // 维护
    public const int MSG_APP_RESTART = 0x90;
    public const int MSG_ROOT_STATE = 0x92;
    public const int MSG_INSTALL_RESULT = 0x93;
    public const int MSG_CRASH_LOG = 0x94;
    public const int MSG_RGB_GRAB_REQ = 0x95;
    public const int MSG_RGB_GRAB_DATA = 0x96;
    public const int MSG_RGB_GRAB_ERR = 0x97;
    public const int MSG_PC_RTT = 0x98;

    // AOA HID 控制请求
    public const byte AOA_REGISTER_HID = 0x36;
    public const byte AOA_UNREGISTER_HID = 0x37;
    public const byte AOA_SET_HID_REPORT_DESC = 0x38;
    public const byte AOA_SEND_HID_EVENT = 0x39;
    public const int HID_ID_DEFAULT = 0;

    public const int AoaVid = 0x18D1;

    // AOA 标识串由保护库提供,首次读取后缓存
    private static string? _aoaManu;
    private static string? _aoaModel;
    private static string? _aoaDesc;
    private static string? _aoaVer;

    /// <summary>
    /// ??= stores the empty string when the native call yields null, so a failed read is not
    /// retried; the call goes through the resolver set by ProtectLoader.Initialize.
    /// </summary>
    public static string AoaManufacturer => _aoaManu ??= ProtectNative.GetAoaString(0) ?? string.Empty;
    public static string AoaModel => _aoaModel ??= ProtectNative.GetAoaString(1) ?? string.Empty;
    public static string AoaDescription => _aoaDesc ??= ProtectNative.GetAoaString(2) ?? string.Empty;
    public static string AoaVersion => _aoaVer ??= ProtectNative.GetAoaString(3) ?? string.Empty;

    public static readonly int[] AoaPids = { 0x2D00, 0x2D01, 0x2D02, 0x2D03, 0x2D04, 0x2D05 };

    public static readonly int[] AndroidVids =
    {
        0x18D1, 0x2717, 0x04E8, 0x22B8, 0x0BB4, 0x12D1, 0x0FCE, 0x19D2, 0x2A45, 0x1004,
        0x2A70, 0x22D9, 0x2D95, 0x327F, 0x339B, 0x1F3A, 0x1782, 0x0E8D, 0x2207
    };

    /// <summary>系统按键码(MSG_SYS_KEY 的参数)</summary>
    public static class SysKey
    {
        public const int HOME = 11;
        public const int RECENT = 12;
        public const int POWER = 13;
        public const int NOTIFY = 14;
        public const int VOL_DOWN = 15;
        public const int VOL_UP = 16;
        public const int BACK = 17;
        public const int BRIGHTNESS_UP = 18;
        public const int BRIGHTNESS_DOWN = 19;
        public const int MUTE = 20;
    }
}

/// <summary>
/// 投屏通道帧格式(16 字节头 + Payload)
/// </summary>
public readonly record struct StrmFrame(byte Service, int Message, byte[] Payload)
{
    /// <summary>把帧编码成一块可整体写入的缓冲(紧凑头 16B + Payload)</summary>
    public byte[] Encode()
    {
        // A null Payload encodes as an empty frame with length 0.
        int plen = Payload?.Length ?? 0;
        var buf = new byte[HeaderSize + plen];
        buf[0] = (byte)'S'; buf[1] = (byte)'T'; buf[2] = (byte)'R'; buf[3] = (byte)'M';
        buf[4] = Protocol.Version;
        buf[5] = Service;
        // Only the low 16 bits of Message are written, high byte first: 0x45 becomes 0x00, 0x45.
        buf[6] = (byte)(Message >> 8);
        buf[7] = (byte)(Message & 0xff);
        // The payload length is written in big-endian order: 300 (0x12C) becomes 00 00 01 2C.
        buf[8] = (byte)((plen >> 24) & 0xff);
        buf[9] = (byte)((plen >> 16) & 0xff);
        buf[10] = (byte)((plen >> 8) & 0xff);
        buf[11] = (byte)(plen & 0xff);
        // Bytes 12 to 15 are reserved as zero, and TryParse does not check them.
        buf[12] = buf[13] = buf[14] = buf[15] = 0;
        if (plen > 0 && Payload != null)
        {
            System.Buffer.BlockCopy(Payload, 0, buf, HeaderSize, plen);
        }
        return buf;
    }

    /// <summary>试解析一个帧。返回消耗字节数(=16+payload),不足返回 0,语法错返回 -1(应断连)。</summary>
    public static int TryParse(byte[] buf, int offset, int count, out StrmFrame frame)
    {
        frame = default;
        // Fewer than 16 bytes cannot hold a header, so 0 asks the caller to read more before
        // trying again.
        if (count < HeaderSize) return 0;
        if (buf[offset] != (byte)'S' || buf[offset + 1] != (byte)'T' || buf[offset + 2] != (byte)'R' || buf[offset + 3] != (byte)'M')
            return -1;
        if (buf[offset + 4] != Protocol.Version)
            return -1;
        // Service and message are not checked against the known constants; any value is passed on
        // to the caller.
        byte service = buf[offset + 5];
        int message = (buf[offset + 6] << 8) | buf[offset + 7];
        // A top length byte of 0x80 or more makes the int negative, which the next check rejects
        // along with lengths over MaxPayload.
        int plen = (buf[offset + 8] << 24) | (buf[offset + 9] << 16) | (buf[offset + 10] << 8) | buf[offset + 11];
        if (plen < 0 || plen > MaxPayload)
            return -1;
        int total = HeaderSize + plen;
        // The header is valid but the payload is incomplete: with plen 10 and count 20, total is
        // 26, so 0 is returned and nothing is consumed.
        if (count < total) return 0;
        // The payload is copied out so the caller may reuse or shift its receive buffer after
        // consuming total bytes.
        var pl = plen > 0 ? new byte[plen] : Array.Empty<byte>();
        if (plen > 0) System.Buffer.BlockCopy(buf, offset + HeaderSize, pl, 0, plen);
        frame = new StrmFrame(service, message, pl);
        return total;
    }
}

/// <summary>协议请求(动作 + 会话)</summary>
public sealed class ProtocolRequest
{
    /// <summary>
    /// Both properties default to empty strings and can be set only during initialization.
    /// </summary>
    public string Action { get; init; } = string.Empty;
    public string Session { get; init; } = string.Empty;
}

/*
 * Shared types for DeviceSession: why a session ended, how the phone is attached, and the root
 * status the phone reports as JSON.
 */
namespace MelriVan.Services;

/// <summary>会话断开原因（OnDisconnected 的参数）</summary>
public enum DisconnectReason
{
    Unknown,
    PeerBye,
    Cancelled,
    HeartbeatTimeout,
    UsbRemoved,
    ConsecutiveErrors,
    FirstFrameTimeout,
    SinkNoConsumer,
    VideoStall,
}

/// <summary>设备连接方式</summary>
public enum ConnectionKind
{
    Usb,
    Wifi,
}

/// <summary>手机上报的 root 状态（MSG_ROOT_STATE 的 JSON）</summary>
public sealed class RootState
{
    public bool HasSuperUser { get; init; }
    public bool Enabled { get; init; }
    /// <summary>
    /// Filled from the JSON items object; non-string values keep their raw JSON text.
    /// </summary>
    public IDictionary<string, string> Items { get; init; } = new Dictionary<string, string>();
    public string Auth { get; init; } = "";
    public bool ApkSilent { get; init; }
    public string Size { get; init; } = "";
    public string Density { get; init; } = "";
}

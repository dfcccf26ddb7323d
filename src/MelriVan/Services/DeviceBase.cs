using System;

namespace MelriVan.Services;

/// <summary>
/// 设备传输通道（USB AOA bulk / 无线 TCP）：按块读写 STRM 字节流。
/// 接口而非基类：UsbDevice 以普通方法实现 Dispose/ReadBulk/WriteBulk，经接口释放时也走它自己的清理。
/// </summary>
public interface DeviceBase : IDisposable
{
    /// <summary>读一块数据：返回读到的字节数（超时无数据为 0），负数为错误码（-4 = 设备已不在）。</summary>
    int ReadBulk(byte[] buffer, int timeoutMs);

    /// <summary>整块写出：成功返回 payload 长度，失败返回 0。</summary>
    int WriteBulk(byte[] payload, int timeoutMs);
}

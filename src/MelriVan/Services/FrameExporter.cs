/*
 * Publishes the latest NV12 frame of one device into a fixed-size shared memory block that other
 * processes open by name. The mapping is created lazily on the first valid frame and sized for the
 * largest allowed frame, so later frames of any smaller size reuse it. Each write brackets the
 * header and pixel updates between an odd and then an even sequence number, all under a lock. Any
 * failure marks the exporter dead for good, releases the mapping and raises OnShmDead once,
 * outside the lock.
 */
using System.IO;
using System.IO.MemoryMappedFiles;

namespace MelriVan.Services;

/// <summary>
/// 画面导出：每台设备最近一帧 NV12 写入命名共享内存，供脚本侧按名读取。
/// 名称：MelriVan_Frame_{VID}_{PID}_{bus}_{address}_{serial}。Windows 为命名映射；
/// 其他系统不支持命名映射，改为 /dev/shm（无则临时目录）下同名文件映射。
/// 布局（小端）：0 magic "NV12" | 4 width | 8 height | 12 数据长度 | 16 seq（写入中为奇数）| 24 Unix 毫秒 | 32 起 NV12。
/// 读方先读 seq，为偶数才拷贝，拷贝后 seq 未变即为完整帧。
/// 映射在首帧时创建；创建或写入失败即停用，并以映射名触发一次 OnShmDead。
/// </summary>
public sealed class FrameExporter : IDisposable
{
    private const int HeaderSize = 32;
    /// <summary>
    /// Largest accepted frame is 4096×4096 NV12, which is 25,165,824 bytes; the mapping is this
    /// plus the header.
    /// </summary>
    private const int MaxFrameBytes = 4096 * 4096 * 3 / 2;
    private const uint Magic = 0x3231564E; // "NV12"

    private readonly string _name;
    private readonly object _lock = new();
    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    private string? _filePath;
    private long _seq;
    private bool _dead, _disposed;

    public event Action<string>? OnShmDead;

    /// <summary>共享内存名（读方按名打开；非 Windows 为同名文件）</summary>
    public string Name => _name;

    public FrameExporter(int vid, int pid, int bus, int address, string? serial)
    {
        // Only letters and digits of the serial are kept, so a null serial yields an empty suffix.
        var sn = new string((serial ?? "").Where(char.IsLetterOrDigit).ToArray());
        // VID and PID are written as four hex digits; for example, vid 0x00AB gives "00AB".
        _name = $"MelriVan_Frame_{vid:X4}_{pid:X4}_{bus}_{address}_{sn}";
    }

    public void UpdateFrameNv12(byte[] nv12, int w, int h)
    {
        // Example: 1920×1080 gives 1920*1080*3/2 = 3,110,400 bytes.
        int len = w * h * 3 / 2;
        // Invalid or oversized frames are dropped silently and do not mark the exporter dead.
        if (nv12 == null || w <= 0 || h <= 0 || len > nv12.Length || len > MaxFrameBytes) return;
        string? deadName = null;
        lock (_lock)
        {
            if (_dead || _disposed) return;
            try
            {
                _view ??= Open();
                // _seq starts at 0, so the first frame writes 1 here and 2 at the end; readers
                // copy only on even values.
                _view.Write(16, ++_seq);          // 奇数：写入中
                _view.Write(4, w);
                _view.Write(8, h);
                _view.Write(12, len);
                _view.WriteArray(HeaderSize, nv12, 0, len);
                // The timestamp is written before the closing sequence number, so a reader that
                // sees an even value also sees the matching time.
                _view.Write(24, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _view.Write(16, ++_seq);          // 偶数：完整
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn($"[Export] 共享内存 {_name} 失效: {ex.Message}");
                _dead = true;
                Release();
                deadName = _name;
            }
        }
        // Invoked after the lock is released, so handlers do not run while other threads wait on
        // it.
        if (deadName != null) OnShmDead?.Invoke(deadName);
    }

    private MemoryMappedViewAccessor Open()
    {
        long cap = HeaderSize + MaxFrameBytes;
        if (OperatingSystem.IsWindows())
            _mmf = MemoryMappedFile.CreateOrOpen(_name, cap, MemoryMappedFileAccess.ReadWrite,
                MemoryMappedFileOptions.DelayAllocatePages, HandleInheritability.None); // 按实际写入提交页
        else
        {
            var dir = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
            _filePath = Path.Combine(dir, _name);
            // FileMode.Create replaces any leftover file of the same name and sizes it to cap.
            _mmf = MemoryMappedFile.CreateFromFile(_filePath, FileMode.Create, null, cap);
        }
        var view = _mmf.CreateViewAccessor();
        // The magic is written once at creation; later frames only write from offset 4 onward.
        view.Write(0, Magic);
        return view;
    }

    private void Release()
    {
        _view?.Dispose(); _view = null;
        _mmf?.Dispose(); _mmf = null;
        // On non-Windows systems the backing file is deleted, so the name disappears along with
        // the exporter.
        if (_filePath != null) { try { File.Delete(_filePath); } catch { } _filePath = null; }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            Release();
        }
    }
}

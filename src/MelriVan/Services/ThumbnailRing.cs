/*
 * Rotates through a fixed set of reusable byte buffers, so consecutive calls return different
 * arrays. A slot is reallocated only when a request is longer than it.
 */
namespace MelriVan.Services;

/// <summary>
/// 缩略图 BGRA 缓冲轮转：解码线程每次取下一块，UI 线程仍在拷贝的上一块不会被覆盖。
/// </summary>
public sealed class ThumbnailRing
{
    private readonly byte[][] _bufs;
    private int _next;

    public ThumbnailRing(int count, int size)
    {
        // Keeps at least one slot, so the modulo in GetBuf never divides by zero.
        _bufs = new byte[Math.Max(1, count)][];
        for (int i = 0; i < _bufs.Length; i++) _bufs[i] = new byte[size];
    }

    /// <summary>取下一块缓冲，不足 length 时重新分配。</summary>
    public byte[] GetBuf(int length)
    {
        int i = _next;
        _next = (i + 1) % _bufs.Length;
        if (_bufs[i].Length < length) _bufs[i] = new byte[length];
        return _bufs[i];
    }
}

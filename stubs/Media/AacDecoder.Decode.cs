// Stand-in for AacDecoder's decode (Media Foundation AAC decoder): no AAC engine here. It takes the
// AudioSpecificConfig and the AAC frames and yields no PCM. FindAdtsFrameEnd is real code in
// src/MelriVan/Services/AacDecoder.cs.
namespace MelriVan.Services;

public sealed partial class AacDecoder : IDisposable
{
    private readonly byte[] _asc;
    private bool _disposed;

    public AacDecoder(byte[] asc)
    {
        if (asc == null || asc.Length < 2) throw new ArgumentException("AudioSpecificConfig 至少 2 字节", nameof(asc));
        _asc = asc;
    }

    /// <summary>无 AAC 引擎：不出 PCM。</summary>
    public byte[]? Decode(byte[] aac)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AacDecoder));
        return null;
    }

    public void Dispose() => _disposed = true;
}

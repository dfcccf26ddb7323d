// Stand-in for the hardware video decoder (Media Foundation / DXVA, or the UseFfHw path): no codec
// engine here. It takes the Annex-B data the phone sends and keeps the last codec config, but yields
// no picture, so DecodeNv12 always returns null and the picture size stays 0.
namespace MelriVan.Services;

#pragma warning disable CS0067 // 无引擎：不发生硬解回退与解码模式切换

public sealed class VideoDecoder : IDisposable
{
    private readonly MfVideoDecoder.VideoCodec _codec;
    private byte[]? _config;
    private bool _disposed;

    public event Action<string>? Log;
    public event Action? HardwareFallbackOccurred;
    public event Action? DecodeModeChangedForUi;

    /// <summary>输出画面尺寸（无解码引擎：始终为 0）。</summary>
    public int _dstWidth, _dstHeight;
    public bool UseDxva, UseFfHw;

    public bool LastFrameCorrupted { get; private set; }
    public string DecoderPath => "无解码引擎";

    public VideoDecoder(MfVideoDecoder.VideoCodec codec, bool preferHardware)
    {
        _codec = codec;
    }

    public (byte[] nv12, int w, int h)? DecodeNv12(byte[] data, bool isConfig)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(VideoDecoder));
        if (isConfig && _config == null)
            Log?.Invoke($"{_codec} 配置 {data.Length}B 已收，本机无解码引擎，不出画面");
        if (isConfig) _config = data;
        return null;
    }

    public void Dispose() => _disposed = true;
}

namespace MelriVan.Services;

public partial class MfVideoDecoder
{
    /// <summary>视频编码（手机上报 / CSD 嗅探）</summary>
    public enum VideoCodec { H264, HEVC }
}

namespace MelriVan.Services;

/// <summary>
/// AAC 解码器：ADTS 帧边界探测（本文件）。解码本身见 stubs/Media。
/// </summary>
public sealed partial class AacDecoder
{
    /// <summary>
    /// 从包首逐帧按 ADTS frame_length 走完整帧，返回最后一个完整帧的结尾偏移。
    /// 包首不是完整 ADTS 帧（无同步字、frame_length 为 0 / 超出包长）时返回包长，即不认定有填充尾。
    /// </summary>
    public static int FindAdtsFrameEnd(byte[] data)
    {
        int pos = 0;
        while (pos + 7 <= data.Length)
        {
            if (data[pos] != 0xFF || (data[pos + 1] & 0xF0) != 0xF0) break;
            int len = ((data[pos + 3] & 0x03) << 11) | (data[pos + 4] << 3) | (data[pos + 5] >> 5);
            if (len < 7 || pos + len > data.Length) break;
            pos += len;
        }
        return pos == 0 ? data.Length : pos;
    }
}

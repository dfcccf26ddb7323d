/*
 * Converts NV12 frames to 32-bit BGRA in managed code. It works either at full size, into a
 * caller's buffer or a freshly allocated one, or nearest-neighbour downscaled for thumbnails. Both
 * paths share WritePixel, which applies the limited-to-full range BT.601 conversion with integer
 * arithmetic.
 */
using System;

namespace MelriVan.Services;

/// <summary>
/// 视频解码公共部分：编码类型与 NV12→BGRA 转换。
/// 转换按 BT.601 有限范围（Y 16..235, UV 16..240）展开到全范围，与 D3DVideoRenderer 的像素着色器一致。
/// NV12 布局：Y 平面 w×h，随后 UV 交错平面 (w/2)×(h/2)，行跨度 = w。
/// </summary>
public static class MfVideoDecoder
{
    public enum VideoCodec { H264, HEVC }

    /// <summary>分配新缓冲并转换整帧。</summary>
    public static byte[] Nv12ToBgra(byte[] nv12, int w, int h)
    {
        var dst = new byte[w * h * 4];
        Nv12ToBgra(nv12, w, h, dst);
        return dst;
    }

    /// <summary>转换整帧到 dst（至少 w×h×4 字节）。</summary>
    public static void Nv12ToBgra(byte[] nv12, int w, int h, byte[] dst)
    {
        int uvBase = w * h;
        for (int y = 0; y < h; y++)
        {
            int yRow = y * w;
            // Each UV row serves two Y rows and holds w/2 U,V pairs, which is w bytes.
            int uvRow = uvBase + (y >> 1) * w;
            int o = yRow * 4;
            for (int x = 0; x < w; x++, o += 4)
            {
                // Clearing the low bit selects the pair shared by two neighbouring pixels; for x =
                // 5, U is read at offset 4 and V at offset 5.
                int uv = uvRow + (x & ~1);
                WritePixel(dst, o, nv12[yRow + x], nv12[uv], nv12[uv + 1]);
            }
        }
    }

    /// <summary>最近邻缩放到 tw×th 并转换（缩略图用），dst 至少 tw×th×4 字节。</summary>
    public static void Nv12ToBgraDownscaled(byte[] nv12, int w, int h, int tw, int th, byte[] dst)
    {
        int uvBase = w * h;
        int o = 0;
        for (int ty = 0; ty < th; ty++)
        {
            // The long cast keeps ty*h from overflowing. Example: with h = 1080 and th = 270, ty =
            // 1 maps to source row 4.
            int sy = (int)((long)ty * h / th);
            int yRow = sy * w;
            int uvRow = uvBase + (sy >> 1) * w;
            for (int tx = 0; tx < tw; tx++, o += 4)
            {
                int sx = (int)((long)tx * w / tw);
                int uv = uvRow + (sx & ~1);
                WritePixel(dst, o, nv12[yRow + sx], nv12[uv], nv12[uv + 1]);
            }
        }
    }

    // 定点 BT.601：298/256≈1.164383, 409/256≈1.596027, 100/256≈0.391762, 208/256≈0.812968, 516/256≈2.017232
    private static void WritePixel(byte[] dst, int o, int y, int u, int v)
    {
        // Adding 128 rounds before the >>8. Y = 16 with neutral chroma gives 0, and Y = 235 gives
        // 65390>>8 = 255.
        int c = 298 * (y - 16) + 128;
        int d = u - 128, e = v - 128;
        // Output byte order is B, G, R, then opaque alpha.
        dst[o] = Clamp((c + 516 * d) >> 8);
        dst[o + 1] = Clamp((c - 100 * d - 208 * e) >> 8);
        dst[o + 2] = Clamp((c + 409 * e) >> 8);
        dst[o + 3] = 255;
    }

    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}

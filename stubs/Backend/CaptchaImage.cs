// Part of the backend stand-in: draws the text of an image captcha as a small grayscale PNG.
using System.IO.Compression;

namespace MelriVan.Stubs.Backend;

internal static class CaptchaImage
{
    // 3x5 点阵数字,每行 3 位
    private static readonly string[] Digits =
    {
        "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111",
    };
    private const int Scale = 6;

    public static byte[] Png(string digits)
    {
        int w = (digits.Length * 4 + 1) * Scale, h = 7 * Scale;
        var raw = new byte[(w + 1) * h];
        for (int y = 0; y < h; y++)
        {
            raw[y * (w + 1)] = 0;   // filter: none
            for (int x = 0; x < w; x++) raw[y * (w + 1) + 1 + x] = 255;
        }
        for (int i = 0; i < digits.Length; i++)
        {
            string glyph = Digits[digits[i] - '0'];
            for (int gy = 0; gy < 5; gy++)
                for (int gx = 0; gx < 3; gx++)
                    if (glyph[gy * 3 + gx] == '1')
                        for (int dy = 0; dy < Scale; dy++)
                            for (int dx = 0; dx < Scale; dx++)
                                raw[((gy + 1) * Scale + dy) * (w + 1) + 1 + (i * 4 + 1 + gx) * Scale + dx] = 30;
        }
        using var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BE(ihdr, 0, w); BE(ihdr, 4, h);
        ihdr[8] = 8; // bit depth; colour type 0 (gray), rest 0
        Chunk(ms, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
        }
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BE(head, 0, data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head);
        s.Write(data);
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.AsSpan(4).ToArray().Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        crc ^= 0xFFFFFFFF;
        var tail = new byte[4];
        BE(tail, 0, (int)crc);
        s.Write(tail);
    }
}

/*
 * Checks the pure byte routines of the media path. MfVideoDecoder turns NV12 into BGRA, both at
 * full size and downscaled by nearest source pixel. AacDecoder.FindAdtsFrameEnd finds where the
 * last whole ADTS frame ends. FrameExporter writes the latest frame, under a header, into named
 * shared memory and removes it on dispose.
 */
using MelriVan.Services;
using Xunit;

namespace MelriVan.Tests;

public class Nv12ConversionTests
{
    // 2×2 NV12 frame of one colour: 4 Y bytes, then one U,V pair.
    private static byte[] Solid(byte y, byte u, byte v) => new byte[] { y, y, y, y, u, v };

    [Theory]
    [InlineData(16, 128, 128, 0, 0, 0)]        // limited-range black
    [InlineData(235, 128, 128, 255, 255, 255)] // limited-range white
    [InlineData(81, 90, 240, 255, 0, 0)]       // BT.601 red
    [InlineData(41, 240, 110, 0, 0, 255)]      // BT.601 blue
    public void KnownYuvGivesBgra(byte y, byte u, byte v, int r, int g, int b)
    {
        // A 2×2 frame gives 16 BGRA bytes with alpha 255. The ±2 range absorbs integer rounding in
        // the colour conversion.
        var bgra = MfVideoDecoder.Nv12ToBgra(Solid(y, u, v), 2, 2);
        Assert.Equal(16, bgra.Length);
        for (int p = 0; p < 16; p += 4)
        {
            Assert.InRange(bgra[p], b - 2, b + 2);
            Assert.InRange(bgra[p + 1], g - 2, g + 2);
            Assert.InRange(bgra[p + 2], r - 2, r + 2);
            Assert.Equal(255, bgra[p + 3]);
        }
    }

    [Fact]
    public void EachPixelUsesItsOwnLumaAndItsBlockChroma()
    {
        // 4×2: left chroma pair grey, right pair red; luma differs per pixel.
        var nv12 = new byte[] { 16, 235, 16, 81, 16, 235, 16, 81, 128, 128, 90, 240 };
        var dst = new byte[4 * 2 * 4];
        // This overload writes into a buffer the caller supplies instead of allocating one.
        MfVideoDecoder.Nv12ToBgra(nv12, 4, 2, dst);
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, dst[0..4]);
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, dst[4..8]);
        Assert.InRange(dst[12 + 2], 253, 255);             // pixel 3: red
        Assert.InRange(dst[12 + 1], 0, 2);
        // In NV12, one chroma row serves two luma rows, so row two repeats row one byte for byte.
        Assert.Equal(dst[0..16], dst[16..32]);              // second row shares the chroma row
    }

    [Fact]
    public void DownscaledWritesTargetSizeFromNearestSource()
    {
        // 4×4 frame: luma = 16 everywhere except source pixel (2,2) = 235; grey chroma.
        var nv12 = new byte[4 * 4 + 4 * 2];
        Array.Fill(nv12, (byte)16, 0, 16);
        Array.Fill(nv12, (byte)128, 16, 8);
        // Luma is 16 bytes, 4 rows of 4, followed by 8 chroma bytes for the two chroma rows.
        // Offset 2·4+2 is luma pixel (2,2).
        nv12[2 * 4 + 2] = 235;
        // The extra last byte is a sentinel that must stay 0xAB if nothing is written past 2×2×4.
        var dst = new byte[2 * 2 * 4 + 1];
        dst[^1] = 0xAB;
        MfVideoDecoder.Nv12ToBgraDownscaled(nv12, 4, 4, 2, 2, dst);
        Assert.Equal(0xAB, dst[^1]);                        // nothing beyond tw×th×4
        // Halving 4×4 to 2×2 samples source (2x, 2y), so target (1,1) reads the bright source
        // pixel (2,2) and target (0,0) reads black.
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, dst[12..16]); // (1,1) ← (2,2)
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, dst[0..4]);
    }
}

public class AdtsFrameEndTests
{
    /// <summary>
    /// Builds a header for a len-byte ADTS frame. The 13-bit length is split into 2 bits in byte 3,
    /// 8 bits in byte 4 and 3 bits at the top of byte 5. For len 300, byte 3 is 0x80, byte 4 is 37
    /// and byte 5 is 0x9F.
    /// </summary>
    private static byte[] Adts(int len)
    {
        var f = new byte[len];
        f[0] = 0xFF; f[1] = 0xF1; f[2] = 0x50;
        f[3] = (byte)(0x80 | (len >> 11));
        f[4] = (byte)(len >> 3);
        f[5] = (byte)((len & 7) << 5 | 0x1F);
        f[6] = 0xFC;
        return f;
    }

    [Fact]
    public void WholeFramesEndWhereThePaddingStarts()
    {
        var data = new byte[2000];
        Adts(300).CopyTo(data, 0);
        Adts(200).CopyTo(data, 300);
        // Frames of 300 and 200 bytes end at 500, and the zero padding after them has no sync
        // word. A buffer holding one whole frame ends at that frame's length.
        Assert.Equal(500, AacDecoder.FindAdtsFrameEnd(data));
        Assert.Equal(300, AacDecoder.FindAdtsFrameEnd(Adts(300)));
    }

    [Fact]
    public void CutFrameStopsAtTheLastWholeFrame()
    {
        var data = new byte[400];
        Adts(300).CopyTo(data, 0);
        Adts(300)[..100].CopyTo(data, 300);                 // second frame cut short
        // The second header claims 300 bytes but only 100 follow, so the result is the end of the
        // first frame. A cut frame on its own gives the buffer length, 100.
        Assert.Equal(300, AacDecoder.FindAdtsFrameEnd(data));
        Assert.Equal(100, AacDecoder.FindAdtsFrameEnd(Adts(300)[..100]));
    }

    [Fact]
    public void GarbageHasNoFrameEndInside()
    {
        var pcm = new byte[4096];
        new Random(7).NextBytes(pcm);
        // Setting the first byte to 0x12 makes sure the random data does not start with a sync
        // byte, so the whole length comes back.
        pcm[0] = 0x12;
        Assert.Equal(pcm.Length, AacDecoder.FindAdtsFrameEnd(pcm));
        // Clearing all 13 length bits leaves a header that claims length 0. The call must still
        // return, giving the buffer length.
        var zeroLen = Adts(300); zeroLen[3] &= 0xFC; zeroLen[4] = 0; zeroLen[5] &= 0x1F;
        Assert.Equal(300, AacDecoder.FindAdtsFrameEnd(zeroLen));
    }
}

public class FrameExporterTests
{
    [Fact]
    public void LatestFrameLandsInNamedSharedMemory()
    {
        // The name is built from the numbers given to the constructor plus the serial with its
        // dash removed. The backing file is looked for under /dev/shm when that directory exists.
        var path = Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath(),
            "MelriVan_Frame_18D1_2D01_1_5_AB12");
        var dead = new List<string>();
        using (var ex = new FrameExporter(0x18D1, 0x2D01, 1, 5, "AB-12"))
        {
            ex.OnShmDead += dead.Add;
            ex.UpdateFrameNv12(new byte[] { 1, 2, 3, 4, 5, 6 }, 2, 2);
            // This frame has 7 bytes, but only width·height·3/2 = 6 are copied, so 99 never
            // appears.
            ex.UpdateFrameNv12(new byte[] { 9, 8, 7, 6, 5, 4, 99 }, 2, 2);
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The header is 32 bytes: the "NV12" magic, int32 width, height and data size at
            // offsets 4, 8 and 12, and an int64 sequence at 16. Pixel data starts at offset 32.
            var head = new byte[38];
            fs.ReadExactly(head);
            Assert.Equal("NV12"u8.ToArray(), head[0..4]);
            Assert.Equal(2, BitConverter.ToInt32(head, 4));
            Assert.Equal(2, BitConverter.ToInt32(head, 8));
            Assert.Equal(6, BitConverter.ToInt32(head, 12));
            Assert.Equal(4, BitConverter.ToInt64(head, 16));  // two frames, even: complete
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5, 4 }, head[32..38]);
        }
        Assert.Empty(dead);
        // Disposing raises no OnShmDead and removes the backing file.
        Assert.False(File.Exists(path));
    }
}

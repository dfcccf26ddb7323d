/*
 * Covers StrmFrame encoding and parsing, the A11yNode XML round trip, and the NoticeStore and
 * ConfigManager stores. The store tests point both stores' static directories at a fresh temporary
 * directory for each test and clear their caches. They also share a test collection, so nothing
 * else changes that static state while they run.
 */
using System.Xml.Linq;
using MelriVan.Models;
using MelriVan.Services;
using Xunit;

namespace MelriVan.Tests;

public class ProtocolFrameTests
{
    [Fact]
    public void FrameRoundTripsAndPartialInputAsksForMore()
    {
        var bytes = new StrmFrame(Protocol.SVC_DISPLAY, Protocol.MSG_RESIZE, new byte[] { 1, 2, 3 }).Encode();
        Assert.Equal(Protocol.HeaderSize + 3, bytes.Length);

        // TryParse returns 0 while more bytes are needed, the number of bytes consumed for a whole
        // frame, and -1 for bytes that can never form a valid frame.
        Assert.Equal(0, StrmFrame.TryParse(bytes, 0, Protocol.HeaderSize - 1, out _));
        Assert.Equal(0, StrmFrame.TryParse(bytes, 0, bytes.Length - 1, out _));
        Assert.Equal(bytes.Length, StrmFrame.TryParse(bytes, 0, bytes.Length, out var frame));
        Assert.Equal(Protocol.SVC_DISPLAY, frame.Service);
        Assert.Equal(Protocol.MSG_RESIZE, frame.Message);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload);
    }

    [Fact]
    public void BadMagicVersionOrLengthIsRejected()
    {
        var good = new StrmFrame(Protocol.SVC_SINK, Protocol.MSG_SINK_CONFIG, new byte[4]).Encode();
        var badMagic = (byte[])good.Clone(); badMagic[0] = (byte)'X';
        var badVersion = (byte[])good.Clone(); badVersion[4] = 9;
        // Byte 8 is the high byte of the length field. 0x7F gives a length that is rejected
        // outright rather than waited for, and 0x80 sets the sign bit so the length reads as
        // negative.
        var tooLong = (byte[])good.Clone(); tooLong[8] = 0x7F;
        var negative = (byte[])good.Clone(); negative[8] = 0x80;
        foreach (var b in new[] { badMagic, badVersion, tooLong, negative })
            Assert.Equal(-1, StrmFrame.TryParse(b, 0, b.Length, out _));
    }
}

public class A11yNodeXmlTests
{
    [Fact]
    public void XmlRoundTripKeepsFlagsAndChildren()
    {
        // The root has no enabled attribute, so it must read as enabled. Child 2 is explicitly
        // disabled, and child 3 has neither an enabled attribute nor bounds.
        var xml = XElement.Parse(
            "<node node-id=\"1\" class=\"android.widget.FrameLayout\" bounds=\"[0,0][1080,2400]\">" +
            "<node node-id=\"2\" text=\"OK\" clickable=\"true\" enabled=\"false\" bounds=\"[10,10][110,60]\" />" +
            "<node node-id=\"3\" text=\"Cancel\" clickable=\"true\" />" +
            "</node>");
        var root = A11yNode.FromXml(xml, null);
        var again = A11yNode.FromXml(root.ToXElement(), null);

        Assert.True(again.Enabled);
        Assert.Equal(2, again.Children.Count);
        Assert.Equal("OK", again.Children[0].Text);
        Assert.False(again.Children[0].Enabled);
        Assert.True(again.Children[0].Clickable);
        Assert.True(again.Children[1].Enabled);
        // FromXml sets each child's Parent to the node that contains it, and this survives the
        // round trip.
        Assert.Same(again, again.Children[1].Parent);
        Assert.True(again.Children[0].TryGetBounds(out int l, out int t, out int r, out int b));
        Assert.Equal((10, 10, 110, 60), (l, t, r, b));
    }
}

/// <summary>
/// The "files" collection keeps these tests from running in parallel with other tests that use the
/// same static store directories.
/// </summary>
[Collection("files")]
public class StoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("melrivan-test").FullName;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with empty stores and
    /// cleared caches in its own temporary directory.
    /// </summary>
    public StoreTests()
    {
        NoticeStore.DirOverride = _dir;
        NoticeStore.ResetCache();
        ConfigManager.Dir = _dir;
        ConfigManager.Reset();
    }

    public void Dispose()
    {
        NoticeStore.DirOverride = null;
        NoticeStore.ResetCache();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void NoticesAreKeptDedupedMarkedSeenAndCleared()
    {
        Assert.True(NoticeStore.Add(new NoticeStore.StoredNotice { ServerId = 1, Title = "a", Content = "x" }));
        // A notice with the same title and content is refused even though its ServerId differs.
        // Dedup goes by content, which leaves two unread notices.
        Assert.False(NoticeStore.Add(new NoticeStore.StoredNotice { ServerId = 2, Title = "a", Content = "x" }));
        Assert.True(NoticeStore.Add(new NoticeStore.StoredNotice { ServerId = 3, Title = "b", Content = "y" }));
        Assert.Equal(2, NoticeStore.UnreadCount());

        NoticeStore.MarkAllSeen();
        Assert.Equal(0, NoticeStore.UnreadCount());

        NoticeStore.ResetCache();
        // After the cache is dropped, notices reload from disk newest first, and the seen state is
        // kept.
        Assert.Equal(new[] { "b", "a" }, NoticeStore.All().Select(n => n.Title));
        Assert.Equal(0, NoticeStore.UnreadCount());

        NoticeStore.Clear();
        NoticeStore.ResetCache();
        Assert.Empty(NoticeStore.All());
    }

    [Fact]
    public void ConfigIsSharedSavedAndReloaded()
    {
        var cfg = ConfigManager.Load();
        // Load returns the same cached instance until Reset, so edits to it are shared.
        Assert.Same(cfg, ConfigManager.Load());
        cfg.EncodeCodec = "hevc";
        cfg.DeviceAliases["SER1"] = "left";
        cfg.WirelessTrusted.Add(new WirelessTrustedDevice { Serial = "SER2" });
        ConfigManager.Save(cfg);

        ConfigManager.Reset();
        var loaded = ConfigManager.Load();
        Assert.NotSame(cfg, loaded);
        Assert.Null(ConfigManager.LastLoadError);
        Assert.Equal("hevc", loaded.EncodeCodec);
        Assert.Equal("left", loaded.DeviceAliases["SER1"]);
        Assert.Equal("SER2", loaded.WirelessTrusted.Single().Serial);

        // An unreadable file makes Load fall back to default values, such as this WirelessPort,
        // and record the problem in LastLoadError.
        File.WriteAllText(ConfigManager.FilePath, "{ broken");
        ConfigManager.Reset();
        Assert.Equal(26888, ConfigManager.Load().WirelessPort);
        Assert.NotNull(ConfigManager.LastLoadError);
    }
}

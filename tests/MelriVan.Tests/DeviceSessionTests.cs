/*
 * Runs a real DeviceSession over a MemoryLink pair against PhoneStandIn. Each test checks the
 * frames the session writes and the events it raises for frames the phone end sends. PhoneRig
 * builds both ends, applies the per-test configuration before Start, and disposes the session
 * before the phone. Session events fire on the session's reader thread, so tests collect them in
 * BlockingCollection or use the phone's WaitFor instead of asserting straight away. The short read
 * timeout and heartbeat interval set here keep the heartbeat and timeout paths inside test time.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using MelriVan.Constants;
using MelriVan.Models;
using MelriVan.Services;
using PhoneStub;
using Xunit;
using static MelriVan.Services.Protocol;

namespace MelriVan.Tests;

/// <summary>A DeviceSession over an in-memory link with the phone stand-in at the other end.</summary>
sealed class PhoneRig : IDisposable
{
    public readonly DeviceInfo Device;
    public readonly DeviceSession Session;
    public readonly PhoneStandIn Phone;

    /// <summary>
    /// path[5..] drops the first five characters, so "wifi:S1" gives serial "S1"; a path shorter
    /// than five characters throws. wrap lets a test put a DeviceBase decorator, such as GatedLink
    /// or DropA11y, between the session and its link end. configure runs before Start, so handlers
    /// and settings are in place before the first frame arrives.
    /// </summary>
    public PhoneRig(Action<DeviceSession>? configure = null, string path = "wifi:S1", Func<DeviceBase, DeviceBase>? wrap = null)
    {
        Device = new DeviceInfo { DevicePath = path, Serial = path[5..], ConnectionKind = ConnectionKind.Wifi };
        var (pc, phone) = MemoryLink.CreatePair();
        // WlanA11yReady starts true, so pointer input goes out before any status frame. The 20 ms
        // read timeout and 40 ms heartbeat interval make heartbeat round trips happen many times
        // within one test.
        Session = new DeviceSession(Device, wrap?.Invoke(pc) ?? pc) { WlanA11yReady = true, ReadTimeoutMs = 20, HeartbeatIntervalMs = 40 };
        configure?.Invoke(Session);
        Phone = new PhoneStandIn(phone);
        Assert.True(Session.Start());
    }

    /// <summary>
    /// The session is disposed first so that its closing frame is written while the phone end is
    /// still reading.
    /// </summary>
    public void Dispose() { Session.Dispose(); Phone.Dispose(); }

    /// <summary>
    /// Fails the test with "timed out" if nothing arrives within ms milliseconds; otherwise it
    /// returns the first item taken.
    /// </summary>
    public static T Wait<T>(BlockingCollection<T> c, int ms = 2000)
    {
        Assert.True(c.TryTake(out var v, ms), "timed out");
        return v!;
    }

    /// <summary>
    /// Reads a big-endian ushort at the offset and scales it to 0..1. For example, 65535 gives 1.0
    /// and 16384 gives about 0.25. This reverses the session's coordinate encoding to within
    /// 1/65535.
    /// </summary>
    public static double U16(byte[] p, int at) => BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(at)) / 65535.0;
}

public class DeviceSessionTests
{
    [Fact]
    public void SinkConfigGoesOutAndVideoConfigFramesAndIdrRaiseOnVideoNal()
    {
        using var rig = new PhoneRig(s => { s.EncodeWidth = 720; s.EncodeHeight = 1280; s.EncodeFps = 30; s.EncodeBitrate = 4_000_000; s.CodecPref = 2; });
        // As checked here, the sink config holds width as u16 at offset 0, height as u16 at 2,
        // bitrate as big-endian i32 at 6, and the codec preference byte at 10.
        var sink = rig.Phone.WaitFor(MSG_SINK_CONFIG)!.Value.Payload;
        Assert.Equal(720, BinaryPrimitives.ReadUInt16BigEndian(sink));
        Assert.Equal(1280, BinaryPrimitives.ReadUInt16BigEndian(sink.AsSpan(2)));
        Assert.Equal(4_000_000, BinaryPrimitives.ReadInt32BigEndian(sink.AsSpan(6)));
        Assert.Equal(2, sink[10]);

        var nals = new BlockingCollection<(byte[] data, bool cfg)>();
        rig.Session.OnVideoNal += (d, c) => nals.Add((d, c));
        // csd holds two start-code units and goes out as codec config, so it must come back with
        // cfg true. nal is a plain frame, so it comes back with cfg false.
        byte[] csd = { 0, 0, 0, 1, 0x67, 1, 0, 0, 0, 1, 0x68, 2 }, nal = { 0, 0, 0, 1, 0x41, 9 };
        rig.Phone.SendVideoCsd(csd);
        rig.Phone.SendVideoFrame(nal);
        foreach (var (data, cfg) in new[] { (csd, true), (nal, false), (rig.Phone.KeyFrame, false) })
        {
            // On the third pass the session asks for an IDR, and the phone answers with its
            // KeyFrame. That frame must arrive after the two earlier units and must not be flagged
            // as config.
            if (data == rig.Phone.KeyFrame) rig.Session.SendRequestIdr();
            var got = PhoneRig.Wait(nals);
            Assert.Equal(data, got.data);
            Assert.Equal(cfg, got.cfg);
        }
    }

    [Fact]
    public void ResizeBatteryAndDeviceInfoReachDeviceInfo()
    {
        using var rig = new PhoneRig();
        var codecs = new BlockingCollection<MfVideoDecoder.VideoCodec>();
        var battery = new BlockingCollection<int>();
        rig.Session.OnCodecChanged += codecs.Add;
        rig.Session.OnBattery += battery.Add;
        rig.Phone.SendDeviceInfo("Pixel 8", "2.1", 21, "hevc");
        rig.Phone.SendResize(1920, 1080);
        rig.Phone.SendBattery(77, 40);

        // The "hevc" codec string in the device info becomes VideoCodec.HEVC through
        // OnCodecChanged.
        Assert.Equal(MfVideoDecoder.VideoCodec.HEVC, PhoneRig.Wait(codecs));
        Assert.Equal(77, PhoneRig.Wait(battery));
        // Resize, battery and device info all write into the shared DeviceInfo. The 1920x1080 size
        // is wider than tall, so IsLandscape is true.
        Assert.Equal((1920, 1080, 77, 40, "Pixel 8"), (rig.Device.Width, rig.Device.Height, rig.Device.Battery, rig.Device.BrightnessPct, rig.Device.Model));
        Assert.True(rig.Session.IsLandscape);
    }

    [Fact]
    public async Task ImePasteIsAnsweredByItsAckAndAMissingAckTimesOut()
    {
        using var rig = new PhoneRig();
        rig.Phone.ImeAckCode = ImeAck.ImeDenied;
        // The paste is answered with whatever ack code the phone sends. The text travels as a
        // UTF-8 payload, so the non-ASCII characters must come back unchanged.
        Assert.Equal(ImeAck.ImeDenied, await rig.Session.SendImePasteAckAsync("你好 world", 2000));
        Assert.Equal("你好 world", System.Text.Encoding.UTF8.GetString(rig.Phone.Of(MSG_IME_PASTE)[0].Payload));

        // With no ack code set, the phone stays silent. The call must return null after about its
        // 150 ms timeout: not before 140 ms, and not long after.
        rig.Phone.ImeAckCode = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(await rig.Session.SendImePasteAckAsync("x", 150));
        Assert.InRange(sw.ElapsedMilliseconds, 140, 1500);
    }

    [Fact]
    public async Task FileGoesInChunksWithProgressAndCompletionAndAPhoneErrorFailsIt()
    {
        // 4500 bytes in 1000-byte chunks gives four full chunks plus one of 500, so five chunk
        // frames. At most two chunks are in flight at once.
        using var rig = new PhoneRig(s => { s.FileChunkSize = 1000; s.FileWindowChunks = 2; });
        var path = Path.Combine(Path.GetTempPath(), "melri-" + Guid.NewGuid().ToString("N") + ".bin");
        var data = Enumerable.Range(0, 4500).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(path, data);
        try
        {
            var progress = new ConcurrentQueue<double>();
            var results = new ConcurrentQueue<(bool ok, string msg)>();
            rig.Session.OnFileProgress += (p, _) => progress.Enqueue(p);
            rig.Session.OnFileComplete += (ok, msg) => results.Enqueue((ok, msg));

            await rig.Session.SendFileAsync(path, 0, CancellationToken.None);
            Assert.Equal(data, rig.Phone.Files[Path.GetFileName(path)]);
            Assert.Equal(5, rig.Phone.Of(MSG_FILE_CHUNK).Count);
            // Progress is a percentage of bytes sent: 1000/4500·100 = 1000/45.0 ≈ 22.2, and so on.
            // The last chunk reports exactly 100.
            Assert.Equal(new[] { 1000 / 45.0, 2000 / 45.0, 3000 / 45.0, 4000 / 45.0, 100 }, progress.ToArray(), new ToleranceComparer());
            Assert.Equal((true, Path.GetFileName(path)), results.Single());

            // Once the phone answers with an error, SendFileAsync throws IOException carrying the
            // phone's text, and OnFileComplete gets (false, text).
            rig.Phone.FileError = "disk full";
            var ex = await Assert.ThrowsAsync<IOException>(() => rig.Session.SendFileAsync(path, 0, CancellationToken.None));
            Assert.Equal("disk full", ex.Message);
            Assert.Equal((false, "disk full"), results.Last());
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// GetHashCode returns 0 for every value, so all values land in one bucket and only the 1e-9
    /// Equals decides.
    /// </summary>
    sealed class ToleranceComparer : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double d) => 0;
    }

    [Fact]
    public void SysKeyAndPointerStrokeReachThePhoneAsFramesOnlyWhileA11yIsOn()
    {
        using var rig = new PhoneRig();
        Assert.True(rig.Session.SendSysKeyInput(SysKey.BACK));
        // For these three calls the first argument lands in payload byte 0 and the second in byte
        // 1. x and y follow as scaled u16 at offsets 2 and 4.
        rig.Session.SendPointerInput(1, 1, 0.25, 0.5, false);
        rig.Session.SendPointerInput(1, 2, 0.3, 0.6, false);
        rig.Session.SendPointerInput(1, 3, 0.3, 0.6, false);
        // The four-argument overload sends MSG_WLAN_POINTER instead. Its first argument is in byte
        // 0, x and y are at offsets 1 and 3, and the true flag becomes 1 in byte 5.
        rig.Session.SendPointerInput(2, 0.75, 0.125, true);

        Assert.Equal(new byte[] { SysKey.BACK }, rig.Phone.WaitFor(MSG_SYS_KEY)!.Value.Payload);
        Assert.NotNull(rig.Phone.WaitFor(MSG_WLAN_POINTER));
        var stroke = rig.Phone.Of(MSG_WLAN_POINTER_V2).Select(f => f.Payload).ToList();
        Assert.Equal(new byte[] { 1, 2, 3 }, stroke.Select(p => p[1]));
        Assert.All(stroke, p => Assert.Equal(1, p[0]));
        Assert.Equal((0.25, 0.5), (PhoneRig.U16(stroke[0], 2), PhoneRig.U16(stroke[0], 4)), new PairTolerance());
        var single = rig.Phone.Of(MSG_WLAN_POINTER)[0].Payload;
        Assert.Equal((2, 1), (single[0], single[5]));
        Assert.Equal((0.75, 0.125), (PhoneRig.U16(single, 1), PhoneRig.U16(single, 3)), new PairTolerance());

        var status = new BlockingCollection<bool>();
        rig.Session.OnWlanStatus += (_, a11y) => status.Add(a11y);
        // The second flag reports accessibility off. After that, InputReady is false, pointer
        // input is dropped, and the system key is still sent.
        rig.Phone.SendWlanStatus(true, false);
        Assert.False(PhoneRig.Wait(status));
        Assert.False(rig.Session.InputReady);
        rig.Session.SendPointerInput(1, 1, 0.5, 0.5, false);
        rig.Session.SendSysKeyInput(SysKey.HOME);
        // Waiting for HOME, which is sent after the pointer call, makes sure a pointer frame would
        // already have arrived if one had been sent. Only then is the count checked.
        Assert.NotNull(rig.Phone.WaitFor(f => f.Message == MSG_SYS_KEY && f.Payload[0] == SysKey.HOME));
        Assert.Equal(3, rig.Phone.Of(MSG_WLAN_POINTER_V2).Count);
    }

    /// <summary>
    /// A 1e-4 tolerance covers u16 quantisation, whose step is 1/65535 ≈ 1.5e-5. The constant hash
    /// leaves every decision to Equals.
    /// </summary>
    internal sealed class PairTolerance : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-4 && Math.Abs(a.Item2 - b.Item2) < 1e-4;
        public int GetHashCode((double, double) p) => 0;
    }

    [Fact]
    public void EchoedHeartbeatsGiveRttAndTheirSilenceEndsInHeartbeatTimeoutWhoseHandlerStillRestartsTheApp()
    {
        var reasons = new BlockingCollection<DisconnectReason>();
        var rtts = new BlockingCollection<int>();
        // As in MainViewModel, the handler sends the restart later, from another thread.
        using var rig = new PhoneRig(s => { s.HeartbeatTimeoutMs = 1500; s.OnDisconnected += reasons.Add; s.OnHeartbeatRtt += rtts.Add; s.OnDisconnected += _ => Task.Run(s.SendAppRestart); });
        // The phone echoes heartbeats, which gives an RTT event; the session then reports that RTT
        // to the phone as MSG_PC_RTT. With answered heartbeats, no disconnect may fire for 500 ms.
        Assert.InRange(PhoneRig.Wait(rtts), 0, 1000);
        Assert.NotNull(rig.Phone.WaitFor(MSG_PC_RTT));
        Assert.False(reasons.TryTake(out _, 500));

        // Once echoes stop, the 1500 ms heartbeat timeout ends the session with HeartbeatTimeout.
        // A restart sent afterwards from another thread must still reach the phone.
        rig.Phone.AnswerHeartbeats = false;
        Assert.Equal(DisconnectReason.HeartbeatTimeout, PhoneRig.Wait(reasons, 5000));
        Assert.NotNull(rig.Phone.WaitFor(MSG_APP_RESTART));
        Assert.False(rig.Session.AppAliveAtDisconnect);
        // Disposing after the timeout must not raise a second disconnect reason.
        rig.Session.Dispose();
        Assert.False(reasons.TryTake(out _, 100));
    }

    [Fact]
    public void ByeEndsInPeerByeAndDisposeInOneCancelled()
    {
        var reasons = new BlockingCollection<DisconnectReason>();
        using (var rig = new PhoneRig(s => s.OnDisconnected += reasons.Add))
        {
            // A bye from the phone ends the session with PeerBye and turns input off. The later
            // Dispose from using adds no second reason.
            rig.Phone.SendBye();
            Assert.Equal(DisconnectReason.PeerBye, PhoneRig.Wait(reasons));
            Assert.False(rig.Session.InputReady);
        }
        Assert.False(reasons.TryTake(out _, 100));

        using (var rig = new PhoneRig(s => s.OnDisconnected += reasons.Add))
        {
            // Dispose is called twice but raises Cancelled only once, and it sends MSG_WLAN_BYE to
            // the phone.
            rig.Session.Dispose();
            rig.Session.Dispose();
            Assert.Equal(DisconnectReason.Cancelled, PhoneRig.Wait(reasons));
            Assert.NotNull(rig.Phone.WaitFor(MSG_WLAN_BYE));
        }
        Assert.False(reasons.TryTake(out _, 100));

        // This session is never started, yet its Dispose still raises Cancelled once. The final
        // Count check shows that the second Dispose raised nothing.
        var never = new DeviceSession(new DeviceInfo { DevicePath = "wifi:x" }, MemoryLink.CreatePair().pc);
        never.OnDisconnected += reasons.Add;
        never.Dispose();
        never.Dispose();
        Assert.Equal(DisconnectReason.Cancelled, PhoneRig.Wait(reasons));
        Assert.Equal(0, reasons.Count);
    }

    [Fact]
    public void CorruptBytesAreSkippedByResyncOnTheMagic()
    {
        using var rig = new PhoneRig();
        var resync = new BlockingCollection<int?>();
        var sizes = new BlockingCollection<(int, int)>();
        rig.Session.OnStrmResync += resync.Add;
        rig.Session.OnResize += (w, h) => sizes.Add((w, h));

        var badVersion = new StrmFrame(SVC_DISPLAY, MSG_RESIZE, new byte[8]).Encode();
        // Offset 4 of an encoded frame is changed to an unsupported version. The good frame's
        // payload decodes as 0x0438 = 1080 by 0x0780 = 1920.
        badVersion[4] = 7;
        var good = new StrmFrame(SVC_DISPLAY, MSG_RESIZE, new byte[] { 0, 0, 4, 56, 0, 0, 7, 128 }).Encode();
        // Two junk bytes, a lone 'S' that begins no full magic, and the bad-version frame must all
        // be skipped by resyncing. Only the good resize may get through, and at least one resync
        // is reported.
        rig.Phone.SendRaw(new byte[] { 1, 2, (byte)'S', 3 }.Concat(badVersion).Concat(good).ToArray());

        Assert.Equal((1080, 1920), PhoneRig.Wait(sizes));
        Assert.True(resync.Count >= 1);
        Assert.Equal(0, sizes.Count);
    }
}

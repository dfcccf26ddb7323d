/*
 * Declares the one WPF Point type InputHandler needs so that it builds without WPF. The tests then
 * check three things. InputHandler must map letterboxed view coordinates onto 0..1 phone
 * coordinates, clamping presses outside the picture. CoopController must send one peer's input to
 * every other coop peer in call order, even when that peer's writes are held back. AoaSwitcher
 * must report failure for a device that cannot be switched.
 */
using MelriVan.Services;
using PhoneStub;
using Xunit;
using static MelriVan.Services.Protocol;

namespace System.Windows
{
    /// <summary>The one WPF type InputHandler uses.</summary>
    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace MelriVan.Tests
{
    using System.Windows;

    public class InputHandlerTests
    {
        [Fact]
        public void MouseStrokeAndWheelOnALetterboxedViewReachThePhoneWithMappedCoordinates()
        {
            using var rig = new PhoneRig();
            var input = new InputHandler(() => rig.Session);
            // A 1080x1920 picture in a 400x400 view: 225 px wide, black bars of 87.5 px left and right.
            input.UpdateSize(400, 400, 1080, 1920);
            // The picture starts at x 87.5, so 56.25 px into its 225 px width is 0.25. 100 of 400
            // in height is also 0.25.
            input.OnMouseDown(new Point(87.5 + 56.25, 100));
            // x 10 lies in the left bar and clamps to 0.0; y 200 of 400 gives 0.5.
            input.OnMouseMove(new Point(10, 200));
            // (400, 400) lies beyond the picture's right edge and clamps to (1.0, 1.0).
            input.OnMouseUp(new Point(400, 400));
            // A wheel delta of -120 at the centre becomes a swipe from (0.5, 0.5) to (0.5, 0.35).
            // The magnitude 120 is carried in payload bytes 9 and 10.
            input.OnMouseWheel(new Point(200, 200), -120);

            var swipe = rig.Phone.WaitFor(MSG_WLAN_SWIPE)!.Value.Payload;
            var stroke = rig.Phone.Of(MSG_WLAN_POINTER_V2).Select(f => f.Payload).ToList();
            Assert.Equal(new byte[] { 1, 2, 3 }, stroke.Select(p => p[1]));
            var tol = new DeviceSessionTests.PairTolerance();
            Assert.Equal((0.25, 0.25), (PhoneRig.U16(stroke[0], 2), PhoneRig.U16(stroke[0], 4)), tol);
            Assert.Equal((0.0, 0.5), (PhoneRig.U16(stroke[1], 2), PhoneRig.U16(stroke[1], 4)), tol);
            Assert.Equal((1.0, 1.0), (PhoneRig.U16(stroke[2], 2), PhoneRig.U16(stroke[2], 4)), tol);

            Assert.Equal((0.5, 0.5), (PhoneRig.U16(swipe, 0), PhoneRig.U16(swipe, 2)), tol);
            Assert.Equal((0.5, 0.35), (PhoneRig.U16(swipe, 4), PhoneRig.U16(swipe, 6)), tol);
            Assert.Equal(120, swipe[9] << 8 | swipe[10]);
        }
    }

    public class CoopControllerTests
    {
        /// <summary>Holds the writes of one peer so that broadcast events pile up in the queue.</summary>
        sealed class GatedLink(DeviceBase inner, ManualResetEventSlim gate) : DeviceBase
        {
            public int ReadBulk(byte[] buffer, int timeoutMs) => inner.ReadBulk(buffer, timeoutMs);
            public int WriteBulk(byte[] payload, int timeoutMs) { gate.Wait(); return inner.WriteBulk(payload, timeoutMs); }
            public void Dispose() { gate.Set(); inner.Dispose(); }
        }

        [Fact]
        public void StrokeAndTextReachEveryPeerInOrder()
        {
            var gate = new ManualResetEventSlim(true);
            using var active = new PhoneRig(path: "wifi:A");
            using var b = new PhoneRig(path: "wifi:B", wrap: l => new GatedLink(l, gate));
            using var c = new PhoneRig(path: "wifi:C");
            var coop = new CoopController(() => new[] { active.Session, b.Session, c.Session }, () => active.Session);
            coop.SetCoopPaths(new List<string> { "wifi:B", "wifi:C" });

            // Closing the gate blocks B's writes, so every broadcast after the first piles up
            // behind it. The 100 ms sleep lets the system key reach the blocked write before the
            // pointers are queued.
            gate.Reset();
            coop.BroadcastSysKey(SysKey.HOME);
            Thread.Sleep(100);
            coop.BroadcastPointer(1, 0.1, 0.1);
            coop.BroadcastPointer(2, 0.2, 0.2);
            coop.BroadcastPointer(3, 0.3, 0.3);
            coop.BroadcastPointer(1, 0.5, 0.5);
            coop.BroadcastPointer(2, 0.6, 0.6);
            coop.BroadcastPointer(3, 0.7, 0.7);
            coop.BroadcastText("go");
            gate.Set();

            foreach (var peer in new[] { b, c })
            {
                Assert.NotNull(peer.Phone.WaitFor(MSG_IME_PASTE));
                var seq = peer.Phone.Received.Where(f => f.Message is MSG_WLAN_POINTER_V2 or MSG_IME_PASTE or MSG_SYS_KEY)
                    .Select(f => f.Message == MSG_WLAN_POINTER_V2 ? $"{f.Payload[1]}@{PhoneRig.U16(f.Payload, 2):0.0}" : f.Message.ToString("X2"));
                // Non-pointer frames show as their message id in two hex digits. So "21" is the
                // system key and "31" is the paste, and both must keep their place around the six
                // pointer frames.
                Assert.Equal(new[] { "21", "1@0.1", "2@0.2", "3@0.3", "1@0.5", "2@0.6", "3@0.7", "31" }, seq);
            }
            // The active session is not among the coop paths, so it receives none of the broadcast
            // pointer frames.
            Assert.Empty(active.Phone.Of(MSG_WLAN_POINTER_V2));
        }
    }
}

namespace MelriVan.Tests
{
    public class AoaSwitcherTests
    {
        [Fact]
        public void SwitchingAnAbsentDeviceThroughLibUsbReportsFailure()
        {
            var log = new List<string>();
            AoaSwitcher.Log += log.Add;
            // TrySwitch must return false and write exactly one log line, and the handler is
            // removed even if the assert throws.
            try { Assert.False(AoaSwitcher.TrySwitch(0x1234, 0xFFFE, "http://127.0.0.1/app.apk")); }
            finally { AoaSwitcher.Log -= log.Add; }
            Assert.Single(log);
        }
    }
}

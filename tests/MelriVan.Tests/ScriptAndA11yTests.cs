/*
 * Two areas are tested. ScriptEngine records the pointer and key input sent through an
 * InputHandler into a JSON script, and replaying that script on another session sends the same
 * frames with the recorded pauses. AccessibilityApi sends each query through the session that its
 * path resolver picks and returns the phone's answer; it gives null or an error result when the
 * path resolves to nothing, accessibility is off, or no answer comes in time.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using MelriVan.Services;
using PhoneStub;
using Xunit;
using static MelriVan.Services.Protocol;

namespace MelriVan.Tests
{
    using System.Windows;

    public class ScriptEngineTests
    {
        /// <summary>Pointer frames as (action, x, y) and system keys, in arrival order.</summary>
        static List<string> Inputs(PhoneStandIn phone) => phone.Received
            .Where(f => f.Message is MSG_WLAN_POINTER_V2 or MSG_WLAN_POINTER or MSG_SYS_KEY)
            .Select(f => f.Message == MSG_SYS_KEY ? "key " + f.Payload[0]
                : string.Join(",", f.Payload.Skip(f.Message == MSG_WLAN_POINTER_V2 ? 1 : 0).Take(5)))
            .ToList();

        [Fact]
        public async Task RecordedStrokeAndSystemKeyReplayAsTheSameFramesWithTheirTiming()
        {
            ScriptEngine.Dir = Path.Combine(Path.GetTempPath(), "mv-scripts-" + Guid.NewGuid().ToString("N"));
            using var rig = new PhoneRig();
            var input = new InputHandler(() => rig.Session);
            // The view is the same size as the picture, so there is no letterbox and coordinates
            // pass through in proportion.
            input.UpdateSize(1080, 1920, 1080, 1920);
            var engine = new ScriptEngine(input);
            engine.StartRecording("swipe/home");
            input.OnMouseDown(new Point(108, 192));
            input.OnMouseMove(new Point(540, 960));
            // This 150 ms pause is recorded, and the replay must reproduce it (the 140 ms check).
            Thread.Sleep(150);
            input.OnMouseUp(new Point(972, 1728));
            await input.SendSysKeyAsync(SysKey.HOME);
            engine.StopRecording("swipe/home");
            var recorded = Inputs(rig.Phone);
            // Four inputs were sent: down, move, up and the HOME key.
            Assert.Equal(4, recorded.Count);

            using var other = new PhoneRig(path: "wifi:S2");
            var replayer = new ScriptEngine(new InputHandler(() => other.Session));
            // The script name's slash is saved as an underscore, so "swipe/home" becomes
            // swipe_home.json in ScriptEngine.Dir.
            var script = replayer.LoadScript(Path.Combine(ScriptEngine.Dir, "swipe_home.json"));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await replayer.RunScriptAsync(script!);
            Assert.True(sw.ElapsedMilliseconds >= 140, $"replayed in {sw.ElapsedMilliseconds} ms");
            // The key is the last recorded input, so waiting for it makes sure every replayed
            // frame has arrived before the comparison.
            other.Phone.WaitFor(MSG_SYS_KEY);
            Assert.Equal(recorded, Inputs(other.Phone));
            Directory.Delete(ScriptEngine.Dir, true);
        }
    }

    public class AccessibilityApiTests
    {
        [Fact]
        public async Task EachCallIsAnsweredByThePhone()
        {
            using var rig = new PhoneRig();
            rig.Phone.Screen = JsonNode.Parse("""
                {"nodeId":0,"class":"android.widget.FrameLayout","package":"com.demo","bounds":"[0,0][1080,2400]","children":[
                  {"nodeId":1,"class":"android.widget.Button","text":"Login","bounds":"[100,200][300,400]","clickable":true},
                  {"nodeId":2,"class":"android.widget.EditText","bounds":"[100,500][900,600]","focused":true,"password":true}]}
                """)!.AsObject();
            // The resolver returns the session for an empty path or the device's own path, and
            // null otherwise. So "wifi:nobody" gives a null tree and a failed action.
            var api = new AccessibilityApi(p => string.IsNullOrEmpty(p) || p == rig.Device.DevicePath ? rig.Session : null);

            var cap = await api.GetCapabilityAsync(rig.Device.DevicePath, 5000);
            Assert.True(cap!.Enabled);
            Assert.Equal(34, cap.ApiLevel);

            var tree = await api.GetTreeAsync();
            Assert.Equal((3, 1080, 2400), (tree!.AllNodes.Count, tree.DisplayW, tree.DisplayH));

            var found = await api.FindOnDeviceAsync("button", "Login");
            Assert.Equal(new[] { 1 }, found!.AllNodes.Where(n => n.IsTarget).Select(n => n.NodeId));

            var wins = await api.GetWindowsAsync();
            Assert.Equal("com.demo", Assert.Single(wins!.Windows).Package);

            var focus = await api.GetFocusInfoAsync();
            Assert.True(focus!.Focused && focus.IsPassword && !focus.HasError);
            Assert.Equal(("[100,500][900,600]", "android.widget.EditText"), (focus.Bounds, focus.ClassName));

            // SetText on node 2 changes what the next tree reports. Clicking that node is refused
            // with the phone's error text, because it is not clickable.
            Assert.True((await api.ActionAsync(2, A11yActionCatalog.SetText, "bob")).Ok);
            Assert.Equal("bob", (await api.GetTreeAsync())!.AllNodes[2].Text);
            var refused = await api.ActionAsync(2, A11yActionCatalog.Click, null);
            Assert.False(refused.Ok);
            Assert.Equal("not clickable", refused.Error);

            // With accessibility off, capability reports disabled, and tree and focus come back as
            // results with HasError instead of null.
            rig.Phone.A11yEnabled = false;
            Assert.False((await api.GetCapabilityAsync())!.Enabled);
            Assert.True((await api.GetTreeAsync())!.HasError);
            Assert.True((await api.GetFocusInfoAsync())!.HasError);
            Assert.Null(await api.GetTreeAsync("wifi:nobody"));
            Assert.False((await api.ActionAsync(1, A11yActionCatalog.Click, null, "wifi:nobody")).Ok);
        }

        [Fact]
        public async Task UnansweredQueryTimesOut()
        {
            using var rig = new PhoneRig(wrap: l => new DropA11y(l));
            var api = new AccessibilityApi(_ => rig.Session);
            // A lost capability query gives null, while a lost tree query gives a result whose
            // Error is "timeout".
            Assert.Null(await api.GetCapabilityAsync(timeoutMs: 200));
            var tree = await api.GetTreeAsync(timeoutMs: 200);
            Assert.Equal("timeout", tree!.Error);
        }

        /// <summary>Loses every accessibility query on the way to the phone.</summary>
        sealed class DropA11y(DeviceBase inner) : DeviceBase
        {
            public int ReadBulk(byte[] buffer, int timeoutMs) => inner.ReadBulk(buffer, timeoutMs);
            /// <summary>
            /// Offset 6 of an outgoing frame holds the big-endian message id. Frames whose id lies
            /// in the accessibility query range are reported as fully written but never reach the
            /// phone.
            /// </summary>
            public int WriteBulk(byte[] payload, int timeoutMs) =>
                BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(6)) is >= MSG_A11Y_TREE_QUERY and <= MSG_A11Y_CAPABILITY_QUERY
                    ? payload.Length : inner.WriteBulk(payload, timeoutMs);
            public void Dispose() => inner.Dispose();
        }
    }
}

/*
 * Starts ApiHost on a free local port with its dependencies wired to a PhoneRig and to local
 * lambdas. It then calls the HTTP API end to end: device listing, choosing the active device,
 * encode settings, macro runs, accessibility find and the server-sent event stream. The lambdas
 * capture what the host asks for, such as the active device and each encode call, so every request
 * can be checked against that captured state.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using MelriVan.Models;
using MelriVan.Services;
using Xunit;

namespace MelriVan.Tests;

public class ApiHostTests
{
    [Fact]
    public async Task ListsDevicesSetsTheActiveOneRunsMacrosMarksFoundNodesAndPushesNotifications()
    {
        using var rig = new PhoneRig();
        string? active = null;
        var encode = new List<(int, int, int, int, string?)>();
        // Session lookup accepts "S1" or the rig's device path. Setting the active device
        // succeeds, and stores the value, only for "S1". The encode getter reports 1280x720 at 30
        // fps and 4,000,000 bps, and the encode callback records every call it gets.
        var deps = new HttpServerDeps(
            () => new List<DeviceInfo> { rig.Device },
            p => p == "S1" || p == rig.Device.DevicePath ? rig.Session : null,
            () => active,
            p => Task.FromResult(p == "S1" && (active = p) != null),
            _ => null,
            new AccessibilityApi(_ => rig.Session),
            () => (1280, 720, 30, 4_000_000),
            (w, h, fps, br, codec) => encode.Add((w, h, fps, br, codec)),
            () => "avc");
        int port = WirelessServerTests.FreePort();
        using var host = new ApiHost(deps, _ => { }) { Port = port };
        host.Start();
        Assert.True(host.IsRunning);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        // Parses every reply body as JSON whatever its status, so each route, failures included,
        // must answer with JSON.
        async Task<(int, JsonElement)> Call(HttpMethod m, string path, string? body = null)
        {
            var r = await http.SendAsync(new HttpRequestMessage(m, path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8) });
            return ((int)r.StatusCode, JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement);
        }

        var (_, list) = await Call(HttpMethod.Get, "devices");
        Assert.Equal("S1", Assert.Single(list.EnumerateArray()).GetProperty("device").GetString());
        // An unknown device answers ok=false instead of failing the request.
        Assert.False((await Call(HttpMethod.Post, "active?device=nobody")).Item2.GetProperty("ok").GetBoolean());
        Assert.True((await Call(HttpMethod.Post, "active?device=S1")).Item2.GetProperty("ok").GetBoolean());
        Assert.Equal("S1", (await Call(HttpMethod.Get, "active")).Item2.GetProperty("device").GetString());
        Assert.True((await Call(HttpMethod.Get, "devices")).Item2[0].GetProperty("active").GetBoolean());

        // Only width, height and codec are posted; the recorded call keeps fps 30 and bitrate
        // 4,000,000 from the current settings, so fields left out are filled from them.
        await Call(HttpMethod.Post, "encode", """{"width":720,"height":1280,"codec":"hevc"}""");
        Assert.Equal((720, 1280, 30, 4_000_000, "hevc"), Assert.Single(encode));

        // Builds one macro step object, with the kind under the UiStrings.ftn() key plus any extra
        // fields.
        string Step(string kind, string extra = "") => $"{{\"{UiStrings.ftn()}\":\"{kind}\"{extra}}}";
        var wait = Step(UiStrings.fts(), $",\"{UiStrings.eub()}\":5");
        // A bare JSON array is accepted as the macro, and executed counts both wait steps.
        var (okStatus, ran) = await Call(HttpMethod.Post, "macro", $"[{wait},{wait}]");
        Assert.Equal(200, okStatus);
        Assert.Equal(2, ran.GetProperty("executed").GetInt32());
        // The object form with an actions array is accepted too; the bad second step fails with
        // 400, its zero-based index 1 and the unknown-kind message.
        var (badStatus, bad) = await Call(HttpMethod.Post, "macro?device=S1", $"{{\"actions\":[{wait},{Step("nope")}]}}");
        Assert.Equal(400, badStatus);
        Assert.Equal(1, bad.GetProperty("index").GetInt32());
        Assert.Equal(UiStrings.fuz() + "nope", bad.GetProperty("error").GetString());

        rig.Phone.Screen = JsonNode.Parse("""{"nodeId":0,"children":[{"nodeId":1,"text":"Login"}]}""")!.AsObject();
        // Find marks the matching node: only the child with the text Login gets target=true, and
        // the root stays false.
        var root = (await Call(HttpMethod.Get, "a11y/find?type=text&query=Login")).Item2.GetProperty("root");
        Assert.Equal((false, true), (root.GetProperty("target").GetBoolean(), root.GetProperty("children")[0].GetProperty("target").GetBoolean()));

        using var events = new StreamReader(await http.GetStreamAsync("events"));
        // The stream opens with the ": ok" comment line before any event.
        Assert.Equal(": ok", await events.ReadLineAsync());
        host.NotifyDeviceResize("S1", 1080, 2400);
        // One line between the greeting and the event name is skipped.
        await events.ReadLineAsync();
        Assert.Equal("event: resize", await events.ReadLineAsync());
        // The JSON follows the "data: " prefix, which is sliced off before parsing.
        var data = JsonDocument.Parse((await events.ReadLineAsync())!["data: ".Length..]).RootElement;
        Assert.Equal(("S1", 2400), (data.GetProperty("device").GetString(), data.GetProperty("height").GetInt32()));
    }
}

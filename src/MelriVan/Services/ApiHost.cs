/*
 * Serves a JSON HTTP API on localhost plus a server-sent-events stream, reading and changing app
 * state only through the HttpServerDeps delegates. Start binds the listener and runs an accept
 * loop that gives each request its own task. HandleAsync either keeps an /events response open in
 * the shared client list or routes the request and writes a reply. The Notify methods build
 * events, and Push writes them to every open client under the same lock used to add and drop
 * clients. Dispose aborts all clients and closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Models;
using MelriVan.Models;

namespace MelriVan.Services;

/// <summary>本地 API 所需的视图模型能力（按 MainViewModel 的传参顺序）</summary>
public sealed record HttpServerDeps(
    Func<List<DeviceInfo>> Devices,
    Func<string, DeviceSession?> SessionByPath,
    Func<string?> ActivePath,
    Func<string, Task<bool>> SetActive,
    Func<string, FrameExporter?> ExporterByPath,
    AccessibilityApi A11y,
    Func<(int w, int h, int fps, int br)> GetEncode,
    Action<int, int, int, int, string?> SetEncode,
    Func<string> GetCodec);

/// <summary>
/// 本机 HTTP 接口（仅 localhost）：设备列表、当前设备、编码参数、最新帧、无障碍查询、JSON 宏；
/// GET /events 为 SSE 长连接，推送上线 / 离线 / 切换 / 分辨率 / 无障碍事件。
/// </summary>
public sealed class ApiHost : IDisposable
{
    public const int DefaultPort = 26889;

    /// <summary>
    /// Web defaults give camelCase property names in every reply and event.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpServerDeps _deps;
    private readonly Action<string> _log;
    /// <summary>
    /// Open SSE responses; every access goes through lock(_clients).
    /// </summary>
    private readonly List<HttpListenerResponse> _clients = new();
    /// <summary>
    /// Null until Start succeeds and again after Dispose.
    /// </summary>
    private HttpListener? _http;

    public ApiHost(HttpServerDeps deps, Action<string> log)
    {
        _deps = deps;
        _log = log;
    }

    public int Port { get; set; } = DefaultPort;

    public bool IsRunning => _http?.IsListening == true;

    public void Start()
    {
        if (IsRunning) return;
        var http = new HttpListener();
        http.Prefixes.Add($"http://localhost:{Port}/");
        try { http.Start(); }
        catch (Exception ex)
        {
            _log($"[API] 启动失败（端口 {Port}）：{ex.Message}");
            // On failure _http stays unset, so IsRunning stays false and Start can be called
            // again.
            return;
        }
        _http = http;
        // The accept loop runs on the thread pool, so Start returns at once.
        _ = Task.Run(() => LoopAsync(http));
        _log($"[API] 已启动 http://localhost:{Port}/");
    }

    public void Dispose()
    {
        var http = _http;
        // Cleared first so IsRunning reports false while shutdown proceeds.
        _http = null;
        lock (_clients)
        {
            foreach (var c in _clients) try { c.Abort(); } catch { }
            _clients.Clear();
        }
        // Closing the listener makes the pending GetContextAsync throw, which ends LoopAsync.
        try { http?.Close(); } catch { }
    }

    public void NotifyDeviceOnline(string did) => Push("online", new { device = did });
    public void NotifyDeviceOffline(string did, string reason) => Push("offline", new { device = did, reason });
    public void NotifyDeviceActive(string did) => Push("active", new { device = did });
    public void NotifyDeviceResize(string did, int w, int h) => Push("resize", new { device = did, width = w, height = h });
    public void NotifyA11yEvent(string did, string json)
    {
        JsonElement ev;
        // Valid JSON is embedded as a nested object; anything else is sent as a JSON string.
        try { ev = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { ev = JsonSerializer.SerializeToElement(json); }
        Push("a11y", new { device = did, @event = ev });
    }

    /// <summary>推给每个 SSE 客户端；写失败的客户端移除。</summary>
    private void Push(string name, object data)
    {
        // One SSE frame: an event line, one data line of compact JSON, then a blank line that ends
        // the event.
        var bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {JsonSerializer.Serialize(data, Json)}\n\n");
        lock (_clients)
        {
            // Writes happen while holding the lock, so every client gets events in push order.
            _clients.RemoveAll(c =>
            {
                // A failed write aborts that client and removes it from the list.
                try { c.OutputStream.Write(bytes); c.OutputStream.Flush(); return false; }
                catch { try { c.Abort(); } catch { } return true; }
            });
        }
    }

    private async Task LoopAsync(HttpListener http)
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            // Any error, including the listener being closed, ends the loop.
            try { ctx = await http.GetContextAsync().ConfigureAwait(false); }
            catch { break; }
            // Not awaited, so a slow request or a held SSE connection never delays accepting the
            // next one.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            if (req.Url!.AbsolutePath == "/events" && req.HttpMethod == "GET")
            {
                res.ContentType = "text/event-stream";
                res.SendChunked = true;
                lock (_clients)
                {
                    // Greeting and registration share the lock, so no event can reach this client
                    // before its opening comment line.
                    res.OutputStream.Write(Encoding.UTF8.GetBytes(": ok\n\n"));
                    res.OutputStream.Flush();
                    _clients.Add(res);
                }
                // The response stays open; only an abort in Push or Dispose ends it.
                return;
            }
            var (status, body) = await RouteAsync(req).ConfigureAwait(false);
            // A byte[] result is written raw; any other value is serialized as JSON.
            if (body is byte[] raw)
            {
                res.ContentType = "application/octet-stream";
                res.StatusCode = status;
                await res.OutputStream.WriteAsync(raw).ConfigureAwait(false);
            }
            else
            {
                res.ContentType = "application/json; charset=utf-8";
                res.StatusCode = status;
                await res.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body, Json)).ConfigureAwait(false);
            }
            res.Close();
        }
        catch (Exception ex)
        {
            _log($"[API] {req.HttpMethod} {req.Url?.AbsolutePath} 失败：{ex.Message}");
            // Errors while reporting the failure are ignored.
            try { res.StatusCode = 500; res.Close(); } catch { }
        }
    }

    /// <summary>
    /// Error replies share the shape { ok: false, error }.
    /// </summary>
    private static (int, object) Fail(int status, string error) => (status, new { ok = false, error });

    private async Task<(int, object)> RouteAsync(HttpListenerRequest req)
    {
        var q = req.QueryString;
        // A missing or empty device query falls back to the active device, which may itself be
        // null.
        string? device = string.IsNullOrEmpty(q["device"]) ? _deps.ActivePath() : q["device"];
        bool post = req.HttpMethod == "POST";
        // Stays Undefined for GET or an empty POST, so Int and Str return their fallbacks.
        JsonElement body = default;
        if (post && req.HasEntityBody)
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync().ConfigureAwait(false);
            try { body = JsonDocument.Parse(text).RootElement; }
            catch (JsonException ex) { return Fail(400, "bad json: " + ex.Message); }
        }
        var a11y = _deps.A11y;
        // Guarded POST cases come before the plain case for the same path because cases are tried
        // in order; swapping them would send POSTs to the read handler.
        switch (req.Url!.AbsolutePath)
        {
            case "/devices":
                var active = _deps.ActivePath();
                return (200, _deps.Devices().Select(d => new
                {
                    device = string.IsNullOrEmpty(d.Serial) ? d.DevicePath : d.Serial,
                    path = d.DevicePath,
                    name = string.IsNullOrEmpty(d.Alias) ? d.ShortName : d.Alias,
                    model = d.Model,
                    brand = d.Brand,
                    connected = d.IsConnected,
                    wireless = d.IsWireless,
                    width = d.Width,
                    height = d.Height,
                    active = active != null && (active == d.Serial || active == d.DevicePath),
                }).ToList());
            case "/active" when post:
                // Uses the raw query value, not the active-device fallback, so POST /active needs
                // an explicit device.
                var target = q["device"];
                if (string.IsNullOrEmpty(target)) return Fail(400, "device required");
                return (200, new { ok = await _deps.SetActive(target).ConfigureAwait(false) });
            case "/active":
                return (200, new { device = _deps.ActivePath() });
            case "/encode" when post:
                var (curW, curH, curFps, curBitrate) = _deps.GetEncode();
                // Missing or non-integer fields keep their current value, so a body of {"fps":30}
                // changes only the frame rate.
                _deps.SetEncode(Int(body, "width", curW), Int(body, "height", curH), Int(body, "fps", curFps), Int(body, "bitrate", curBitrate),
                    body.ValueKind == JsonValueKind.Object && body.TryGetProperty("codec", out var c) ? c.GetString() : null);
                return (200, new { ok = true });
            case "/encode":
                var (w, h, fps, br) = _deps.GetEncode();
                return (200, new { width = w, height = h, fps, bitrate = br, codec = _deps.GetCodec() });
            case "/frame":
                var exporter = string.IsNullOrEmpty(device) ? null : _deps.ExporterByPath(device);
                // Replies with the exporter's Name under shm rather than with pixel data.
                return exporter == null ? Fail(404, "no frame") : (200, new { shm = exporter.Name });
            case "/macro" when post:
                return await RunMacroAsync(device, body).ConfigureAwait(false);
            case "/a11y/capability":
                // A null a11y result passes through Reply and becomes a 404.
                return Reply(await a11y.GetCapabilityAsync(device).ConfigureAwait(false));
            case "/a11y/tree":
                return Reply(TreeJson(await a11y.GetTreeAsync(device).ConfigureAwait(false)));
            case "/a11y/find":
                return Reply(TreeJson(await a11y.FindOnDeviceAsync(q["type"] ?? "", q["query"] ?? "", device).ConfigureAwait(false)));
            case "/a11y/windows":
                return Reply(await a11y.GetWindowsAsync(device).ConfigureAwait(false));
            case "/a11y/focus":
                return Reply(await a11y.GetFocusInfoAsync(device).ConfigureAwait(false));
            case "/a11y/action" when post:
                // A missing nodeId becomes -1 and a missing action an empty string.
                return Reply(await a11y.ActionAsync(Int(body, "nodeId", -1), Str(body, "action") ?? "", Str(body, "param"), device).ConfigureAwait(false));
            default:
                return Fail(404, "not found");
        }
    }

    private static (int, object) Reply(object? result) => result == null ? Fail(404, "no device") : (200, result);

    /// <summary>JSON 宏：body 为动作数组或 { actions, stopOnError }；先整段解析，出错即返回其下标与原因。</summary>
    private async Task<(int, object)> RunMacroAsync(string? device, JsonElement body)
    {
        var session = string.IsNullOrEmpty(device) ? null : _deps.SessionByPath(device);
        if (session == null) return Fail(404, "no device");
        bool stopOnError = true;
        var arr = body;
        if (body.ValueKind == JsonValueKind.Object)
        {
            // Only a literal false turns stop-on-error off; any other value keeps the default.
            if (body.TryGetProperty("stopOnError", out var s) && s.ValueKind == JsonValueKind.False) stopOnError = false;
            // Missing actions leaves arr Undefined, which the array check below rejects.
            body.TryGetProperty("actions", out arr);
        }
        if (arr.ValueKind != JsonValueKind.Array) return Fail(400, "actions required");
        // The count is checked before any step is parsed.
        if (arr.GetArrayLength() > ActionParser.MaxActions) return Fail(400, $"too many actions (>{ActionParser.MaxActions})");
        var steps = new List<ActionParser.ActionStep>();
        int i = 0;
        // Every step is parsed before any runs, so a bad step at index 3 returns index 3 and
        // nothing executes.
        foreach (var el in arr.EnumerateArray())
        {
            var step = new ActionParser.ActionStep();
            var err = ActionParser.ParseStep(el, step);
            if (err != null) return (400, new { ok = false, index = i, error = err });
            steps.Add(step);
            i++;
        }
        // Runs on the thread pool; the reply gives the result's Ok, the failing Index, Detail and
        // the number of steps Executed.
        var r = await Task.Run(() => ActionParser.Execute(session, steps, stopOnError)).ConfigureAwait(false);
        return (200, new { ok = r.Ok, index = r.Index, error = r.Detail, executed = r.Executed });
    }

    /// <summary>
    /// A null tree gives null so Reply turns it into a 404; ok is the inverse of HasError.
    /// </summary>
    private static object? TreeJson(A11yTree? t) => t == null ? null : new
    {
        ok = !t.HasError,
        error = t.Error,
        displayW = t.DisplayW,
        displayH = t.DisplayH,
        root = t.Root == null ? null : NodeJson(t.Root),
    };

    private static Dictionary<string, object> NodeJson(A11yNode n)
    {
        // Adds target and recursively built children to each node's dictionary, producing the
        // nested tree.
        var d = n.ToDict();
        d["target"] = n.IsTarget;
        d["children"] = n.Children.Select(NodeJson).ToList();
        return d;
    }

    private static int Int(JsonElement el, string name, int fallback) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : fallback;

    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/*
 * Queries the phone's accessibility service over a device session and turns the replies into
 * models. Every query goes through QueryAsync. It resolves the session, tags the JSON request with
 * a fresh sequence number, and waits for the expected reply message carrying the same seq. It
 * returns that object, a local {error} object on send failure or timeout, or null when there is no
 * session. The public methods map that result into a tree, a window list, focus info or an action
 * result, while OpenAccessibilitySettings sends without waiting.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelriVan.Models;

namespace MelriVan.Services;

/// <summary>手机无障碍服务的能力</summary>
public sealed class A11yCapability
{
    public bool Enabled { get; init; }
    public int ApiLevel { get; init; }
}

/// <summary>设备窗口列表</summary>
public sealed class A11yWindows
{
    public List<ExplorerWindow> Windows { get; init; } = new();
    public string? Error { get; init; }
    public bool HasError => !string.IsNullOrEmpty(Error);
}

/// <summary>当前输入焦点</summary>
public sealed class A11yFocusInfo
{
    public bool Focused { get; init; }
    public string Bounds { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string Text { get; init; } = "";
    public bool IsPassword { get; init; }
    public string? Error { get; init; }
    public bool HasError => !string.IsNullOrEmpty(Error);
}

/// <summary>节点动作结果</summary>
public sealed class A11yActionResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
}

/// <summary>节点动作名（A11Y_ACTION 的 action 字段）</summary>
public static class A11yActionCatalog
{
    /// <summary>
    /// These strings go out as the action field and must match the phone's action names exactly.
    /// </summary>
    public const string Click = "click";
    public const string LongClick = "longClick";
    public const string SetText = "setText";
    public const string Focus = "focus";
    public const string ScrollForward = "scrollForward";
    public const string ScrollBackward = "scrollBackward";
    public const string Copy = "copy";
    public const string Paste = "paste";
}

/// <summary>
/// 无障碍查询：经会话发 A11Y_*_QUERY / ACTION（JSON，带 seq），等手机回对应应答（同 seq）。
/// 设备路径为空时取当前设备；无设备返回 null，超时按错误应答处理。
/// </summary>
public sealed class AccessibilityApi
{
    public const int DefaultTimeoutMs = 5000;

    /// <summary>
    /// Maps a device path, or null for the current device, to its session; returns null when there
    /// is none.
    /// </summary>
    private readonly Func<string?, DeviceSession?> _resolve;
    /// <summary>
    /// Shared counter; Interlocked keeps each seq unique across concurrent queries so their replies
    /// are not mixed up.
    /// </summary>
    private int _seq;

    public AccessibilityApi(Func<string?, DeviceSession?> resolve) => _resolve = resolve;

    public async Task<A11yCapability?> GetCapabilityAsync(string? devicePath = null, int timeoutMs = DefaultTimeoutMs)
    {
        var r = await QueryAsync(devicePath, Protocol.MSG_A11Y_CAPABILITY_QUERY, Protocol.MSG_A11Y_CAPABILITY, new JsonObject(), timeoutMs).ConfigureAwait(false);
        // Any error, including a timeout, gives null, the same as having no device.
        if (r is not { } el || A11yTree.Str(el, "error") != null) return null;
        return new A11yCapability { Enabled = A11yTree.Bool(el, "enabled"), ApiLevel = A11yTree.Int(el, "apiLevel") };
    }

    public async Task<A11yTree?> GetTreeAsync(string? devicePath = null, int timeoutMs = DefaultTimeoutMs)
    {
        var r = await QueryAsync(devicePath, Protocol.MSG_A11Y_TREE_QUERY, Protocol.MSG_A11Y_TREE, new JsonObject(), timeoutMs).ConfigureAwait(false);
        // A failed or timed-out query still returns a tree, with HasError set and no nodes.
        return r is { } el ? A11yTree.FromWindowElement(el) : null;
    }

    /// <summary>按类型（button / text / id / desc …）在设备上查找；命中节点带 target 标记。</summary>
    public async Task<A11yTree?> FindOnDeviceAsync(string type, string query, string? devicePath = null, int timeoutMs = DefaultTimeoutMs)
    {
        var args = new JsonObject { ["type"] = type, ["query"] = query };
        var r = await QueryAsync(devicePath, Protocol.MSG_A11Y_FIND_QUERY, Protocol.MSG_A11Y_FIND_RESULT, args, timeoutMs).ConfigureAwait(false);
        return r is { } el ? A11yTree.FromWindowElement(el) : null;
    }

    public async Task<A11yWindows?> GetWindowsAsync(string? devicePath = null, int timeoutMs = DefaultTimeoutMs)
    {
        var r = await QueryAsync(devicePath, Protocol.MSG_A11Y_WINDOWS_QUERY, Protocol.MSG_A11Y_WINDOWS, new JsonObject(), timeoutMs).ConfigureAwait(false);
        if (r is not { } el) return null;
        var list = new List<ExplorerWindow>();
        if (el.TryGetProperty("windows", out var ws) && ws.ValueKind == JsonValueKind.Array)
            foreach (var w in ws.EnumerateArray())
                if (w.ValueKind == JsonValueKind.Object) list.Add(ExplorerWindow.FromElement(w, list.Count));
        // Windows are sorted ascending by ZOrder. A window without a zOrder falls back to the
        // number of windows parsed before it.
        list.Sort((a, b) => a.ZOrder.CompareTo(b.ZOrder));
        // The error field is kept alongside any windows that were parsed.
        return new A11yWindows { Windows = list, Error = A11yTree.Str(el, "error") };
    }

    public async Task<A11yFocusInfo?> GetFocusInfoAsync(string? devicePath = null, int timeoutMs = DefaultTimeoutMs)
    {
        var r = await QueryAsync(devicePath, Protocol.MSG_A11Y_FOCUS_QUERY, Protocol.MSG_A11Y_FOCUS_INFO, new JsonObject(), timeoutMs).ConfigureAwait(false);
        if (r is not { } el) return null;
        return new A11yFocusInfo
        {
            Focused = A11yTree.Bool(el, "focused"),
            Bounds = A11yTree.Str(el, "bounds") ?? "",
            ClassName = A11yTree.Str(el, "className") ?? "",
            Text = A11yTree.Str(el, "text") ?? "",
            IsPassword = A11yTree.Bool(el, "isPassword"),
            Error = A11yTree.Str(el, "error"),
        };
    }

    /// <summary>对节点执行动作（A11yActionCatalog），param 为 setText 的文本等。</summary>
    public async Task<A11yActionResult> ActionAsync(int nodeId, string action, string? param, string? devicePath = null, int timeoutMs = DefaultTimeoutMs)
    {
        // A null param is sent as JSON null.
        var args = new JsonObject { ["nodeId"] = nodeId, ["action"] = action, ["param"] = param };
        var r = await QueryAsync(devicePath, Protocol.MSG_A11Y_ACTION, Protocol.MSG_A11Y_ACTION_ACK, args, timeoutMs).ConfigureAwait(false);
        // Without a session the result is Ok false with the error "no device".
        if (r is not { } el) return new A11yActionResult { Error = "no device" };
        var error = A11yTree.Str(el, "error");
        // Ok needs both no error text and an explicit ok true.
        return new A11yActionResult { Ok = error == null && A11yTree.Bool(el, "ok"), Error = error };
    }

    /// <summary>让设备打开系统无障碍设置页（开启本应用的无障碍服务）；无会话或发送失败返回 false。</summary>
    public bool OpenAccessibilitySettings(string? devicePath = null)
    {
        var session = _resolve(devicePath);
        // Uses the same service channel as the queries, but no reply is awaited.
        return session != null && session.SendFrame(Protocol.SVC_DISPLAY, Protocol.MSG_A11Y_OPEN_SETTINGS, JsonSerializer.SerializeToUtf8Bytes(new JsonObject()));
    }

    /// <summary>发一条查询并等同 seq 的应答；无会话返回 null，发送失败 / 超时返回 {error}。</summary>
    private async Task<JsonElement?> QueryAsync(string? devicePath, int query, int reply, JsonObject args, int timeoutMs)
    {
        var session = _resolve(devicePath);
        if (session == null) return null;
        int seq = Interlocked.Increment(ref _seq);
        // Continuations run asynchronously, so the awaiting caller does not resume on the thread
        // that raises FrameReceived.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFrame(StrmFrame f)
        {
            // Frames with the reply type but another seq, a non-object body or unparsable JSON are
            // ignored, and the wait goes on.
            if (f.Message != reply) return;
            try
            {
                var el = JsonDocument.Parse(f.Payload).RootElement;
                if (el.ValueKind != JsonValueKind.Object || A11yTree.Int(el, "seq") != seq) return;
                // TrySetResult lets a repeated reply with the same seq pass harmlessly; only the
                // first one counts.
                tcs.TrySetResult(el);
            }
            catch (JsonException) { }
        }
        // The handler is subscribed before sending, so a reply that arrives quickly is not missed.
        session.FrameReceived += OnFrame;
        try
        {
            // seq is written into the args object the caller passed in, so that object is changed
            // by the call.
            args["seq"] = seq;
            if (!session.SendFrame(Protocol.SVC_DISPLAY, query, JsonSerializer.SerializeToUtf8Bytes(args)))
                return Error("send failed");
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            return done == tcs.Task ? tcs.Task.Result : Error("timeout");
        }
        finally
        {
            // Always unsubscribes, also after a timeout or send failure, so handlers do not pile
            // up on the session.
            session.FrameReceived -= OnFrame;
        }
    }

    /// <summary>
    /// Builds the same {error} shape the phone uses, so callers treat local and remote failures
    /// alike.
    /// </summary>
    private static JsonElement Error(string error) => JsonSerializer.SerializeToElement(new { error });
}

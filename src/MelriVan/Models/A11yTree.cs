/*
 * Turns the phone's accessibility JSON replies into in-memory models: a node tree with a pre-order
 * flat list, window entries, window-picker rows and capability-scan rows. Both public tree
 * factories go through Build, which parses the node hierarchy recursively and then calls Reindex,
 * so AllNodes and each node's display size always match Root. Pruning offscreen nodes edits child
 * lists and then reindexes again. The Str, Bool and Int helpers read a field only when it has the
 * expected JSON kind and give null, false or 0 otherwise; the other model types and the query
 * service reuse them.
 */
using System.Text.Json;

namespace MelriVan.Models;

/// <summary>
/// 无障碍节点树：根节点 + 扁平节点表 + 设备显示尺寸。由手机的 JSON 应答构建；
/// 节点字段与 A11yNode.ToDict 同名，子节点在 children 数组。
/// </summary>
public sealed class A11yTree
{
    /// <summary>
    /// Null when the reply had no object root, and AllNodes is then empty.
    /// </summary>
    public A11yNode? Root { get; private set; }
    /// <summary>
    /// Pre-order list of every node under Root, rebuilt by Reindex after parsing and after pruning,
    /// so the tree should be changed only through members that reindex.
    /// </summary>
    public List<A11yNode> AllNodes { get; } = new();
    public int DisplayW { get; private set; }
    public int DisplayH { get; private set; }
    /// <summary>
    /// Build turns an empty error text into null, so HasError is true only for a non-empty message.
    /// </summary>
    public string? Error { get; private set; }
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>从单个根节点元素构建；非对象元素（含 default）得到空树。</summary>
    public static A11yTree FromRootElement(JsonElement root) => Build(root, 0, 0, null);

    /// <summary>从窗口元素 { root, displayW, displayH } 构建；带 error 时 HasError。</summary>
    public static A11yTree FromWindowElement(JsonElement win)
    {
        // A non-object window element gives an empty tree with no error and a display size of
        // zero.
        if (win.ValueKind != JsonValueKind.Object) return Build(default, 0, 0, null);
        return Build(win.TryGetProperty("root", out var r) ? r : default,
            Int(win, "displayW"), Int(win, "displayH"), Str(win, "error"));
    }

    private static A11yTree Build(JsonElement root, int w, int h, string? error)
    {
        var t = new A11yTree { DisplayW = w, DisplayH = h, Error = string.IsNullOrEmpty(error) ? null : error };
        // A root that is not an object leaves Root null, but Reindex still runs so AllNodes is
        // cleared consistently.
        if (root.ValueKind == JsonValueKind.Object) t.Root = ParseNode(root, null, 0);
        t.Reindex();
        return t;
    }

    private static A11yNode ParseNode(JsonElement el, A11yNode? parent, int depth)
    {
        // Depth is 0 at the root, so nesting deeper than A11yNode.MaxParseDepth aborts the whole
        // parse with a JsonException instead of recursing without bound.
        if (depth > A11yNode.MaxParseDepth)
            throw new JsonException($"a11y tree too deep (>{A11yNode.MaxParseDepth})");
        // A missing or non-integer nodeId becomes -1, and missing strings become empty. Enabled
        // defaults to true and only an explicit JSON false turns it off, while every other flag
        // needs an explicit true.
        var n = new A11yNode
        {
            NodeId = el.TryGetProperty("nodeId", out var id) && id.TryGetInt32(out var i) ? i : -1,
            Text = Str(el, "text") ?? "",
            ResourceId = Str(el, "resourceId") ?? "",
            Class = Str(el, "class") ?? "",
            Package = Str(el, "package") ?? "",
            ContentDesc = Str(el, "contentDesc") ?? "",
            Bounds = Str(el, "bounds") ?? "",
            Depth = depth,
            Clickable = Bool(el, "clickable"),
            Scrollable = Bool(el, "scrollable"),
            Enabled = !el.TryGetProperty("enabled", out var en) || en.ValueKind != JsonValueKind.False,
            Checkable = Bool(el, "checkable"),
            Checked = Bool(el, "checked"),
            Focusable = Bool(el, "focusable"),
            Focused = Bool(el, "focused"),
            LongClickable = Bool(el, "longClickable"),
            Password = Bool(el, "password"),
            Selected = Bool(el, "selected"),
            IsTarget = Bool(el, "target"),
            Parent = parent
        };
        // Non-object entries in children are skipped and the rest keep their order; each child
        // gets its parent link and depth + 1.
        if (el.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
            foreach (var c in ch.EnumerateArray())
                if (c.ValueKind == JsonValueKind.Object) n.Children.Add(ParseNode(c, n, depth + 1));
        return n;
    }

    /// <summary>重建扁平节点表（先序），并把显示尺寸写进每个节点供 ToDict 归一化。</summary>
    private void Reindex()
    {
        AllNodes.Clear();
        if (Root == null) return;
        // Children are pushed last to first, so the first child pops next and the order is
        // left-to-right pre-order: a root with children A and B yields root, A, A's subtree, then
        // B.
        var stack = new Stack<A11yNode>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            // Each node keeps its own copy of the display size, which its ToDict uses for
            // normalizing.
            n.TreeDisplayW = DisplayW;
            n.TreeDisplayH = DisplayH;
            AllNodes.Add(n);
            for (int k = n.Children.Count - 1; k >= 0; k--) stack.Push(n.Children[k]);
        }
    }

    /// <summary>删除屏幕外节点（零面积，或整块落在显示区外）连同子树；根节点保留。</summary>
    public void RemoveOffscreenNodes()
    {
        // Only child lists are edited, so Root is never removed, and a pruned node takes its whole
        // subtree with it. AllNodes is not touched during this loop; the Reindex that follows
        // drops the pruned nodes.
        foreach (var n in AllNodes) n.Children.RemoveAll(IsOffscreen);
        Reindex();
    }

    private bool IsOffscreen(A11yNode n)
    {
        // A node whose bounds cannot be parsed is kept.
        if (!n.TryGetBounds(out var l, out var t, out var r, out var b)) return false;
        // Zero or negative width or height counts as offscreen whatever the display size.
        if (r <= l || b <= t) return true;
        // The outside-the-display test runs only when both sizes are known. On 1080×2400, a left
        // edge of 1080 or a bottom of 0 puts a node offscreen, while a node that partly overlaps
        // the display stays.
        return DisplayW > 0 && DisplayH > 0 && (r <= 0 || b <= 0 || l >= DisplayW || t >= DisplayH);
    }

    /// <summary>按签名（bounds + class + text）标记目标节点，其余取消标记；返回命中数。</summary>
    public int MarkCapabilityBySignature(string bounds, string cls, string text)
    {
        // The match is exact and case-sensitive on all three fields. Every other node is unmarked,
        // and nodes with identical signatures are all marked and counted.
        int hits = 0;
        foreach (var n in AllNodes)
        {
            n.IsTarget = n.Bounds == bounds && n.Class == cls && n.Text == text;
            if (n.IsTarget) hits++;
        }
        return hits;
    }

    /// <summary>应答错误摘要：error / message / code 字段，都没有时截取原文。</summary>
    public static string DebugErrorSummary(JsonElement resp)
    {
        // For a non-object reply the summary is only the JSON kind name, such as Array.
        if (resp.ValueKind != JsonValueKind.Object) return resp.ValueKind.ToString();
        var parts = new List<string>();
        // Fields present but null are skipped. Strings appear unquoted and other kinds as raw
        // JSON, so error "busy" with code 3 gives "error=busy code=3".
        foreach (var key in new[] { "error", "message", "code" })
            if (resp.TryGetProperty(key, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                parts.Add(key + "=" + (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()));
        if (parts.Count > 0) return string.Join(" ", parts);
        var raw = resp.GetRawText();
        // When none of the three fields is present, the raw JSON is cut to its first 200
        // characters followed by an ellipsis.
        return raw.Length > 200 ? raw[..200] + "…" : raw;
    }

    /// <summary>
    /// A non-string value, such as a number, counts as missing.
    /// </summary>
    internal static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    internal static bool Bool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values all give 0, which a caller cannot
    /// tell apart from a real 0.
    /// </summary>
    internal static int Int(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;
}

/// <summary>设备窗口（窗口列表的一项）</summary>
public sealed class ExplorerWindow
{
    public int ZOrder { get; set; }
    public string Name { get; set; } = "";
    public string Package { get; set; } = "";
    public string Class { get; set; } = "";
    public string Bounds { get; set; } = "";
    public string Type { get; set; } = "";
    public bool IsAppWindow { get; set; }
    public bool DextOkScan { get; set; }
    public bool Countable { get; set; }
    public bool TouchPenetrate { get; set; }

    /// <summary>解析窗口元素 { zOrder, package, className, bounds, type, ... }。</summary>
    public static ExplorerWindow FromElement(JsonElement w, int index)
    {
        var pkg = A11yTree.Str(w, "package") ?? "";
        var cls = A11yTree.Str(w, "className") ?? "";
        // Without a usable zOrder, the index passed by the caller is used instead.
        int z = w.TryGetProperty("zOrder", out var zEl) && zEl.TryGetInt32(out var zi) ? zi : index;
        // The name uses the last dot-separated segment of the class: class "a.b.Main" with package
        // "a.b" and z 3 gives "#3 Main (a.b)". An empty class shows only the package, and an empty
        // package only the simple name.
        var simple = cls.Contains('.') ? cls[(cls.LastIndexOf('.') + 1)..] : cls;
        var name = simple.Length == 0 ? pkg : pkg.Length == 0 ? simple : $"{simple} ({pkg})";
        return new ExplorerWindow
        {
            ZOrder = z,
            Name = $"#{z} {name}",
            Package = pkg,
            Class = cls,
            Bounds = A11yTree.Str(w, "bounds") ?? "",
            Type = A11yTree.Str(w, "type") ?? "",
            IsAppWindow = pkg.Length > 0 && !pkg.Equals("android") && !pkg.Contains("systemui")
                          && !pkg.Contains("inputmethod") && !pkg.Contains("launcher", StringComparison.OrdinalIgnoreCase),
            DextOkScan = A11yTree.Bool(w, "dextOkScan"),
            Countable = A11yTree.Bool(w, "countable"),
            TouchPenetrate = A11yTree.Bool(w, "touchPenetrate"),
        };
    }
}

/// <summary>节点页窗口列表的一行</summary>
public sealed class NodeWindowItem
{
    public ExplorerWindow Window { get; set; } = new();
    public string DisplayName { get; set; } = "";

    public NodeWindowItem() { }

    public NodeWindowItem(ExplorerWindow w)
    {
        Window = w;
        // DisplayName is copied once, so a later change to the window's Name does not reach it.
        DisplayName = w.Name;
    }
}

/// <summary>交互力扫描应答的一行：节点 id 与它支持的动作。</summary>
public sealed class NodeCapabilityRow
{
    public int NodeId { get; init; }
    public List<string> Actions { get; init; } = new();

    /// <summary>解析 rows 数组（在应答本身或其 payload 下）；有动作的节点 id 写入 ids。</summary>
    public static List<NodeCapabilityRow> FromResponse(JsonElement resp, HashSet<int> ids)
    {
        var list = new List<NodeCapabilityRow>();
        if (resp.ValueKind != JsonValueKind.Object) return list;
        // The top-level rows are used first, and payload is used only when the top level has no
        // rows property at all; a top-level rows of the wrong kind is not replaced.
        if (!resp.TryGetProperty("rows", out var rows) && resp.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object)
            p.TryGetProperty("rows", out rows);
        // When neither place has rows, rows keeps its default Undefined kind and an empty list is
        // returned.
        if (rows.ValueKind != JsonValueKind.Array) return list;
        foreach (var r in rows.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) continue;
            // A missing nodeId becomes 0 here, not -1 as in the tree parser.
            var row = new NodeCapabilityRow { NodeId = A11yTree.Int(r, "nodeId") };
            if (r.TryGetProperty("actions", out var acts) && acts.ValueKind == JsonValueKind.Array)
                foreach (var a in acts.EnumerateArray())
                    if (a.ValueKind == JsonValueKind.String) row.Actions.Add(a.GetString()!);
            list.Add(row);
            // Rows without actions are still returned, but their ids are not added; ids belongs to
            // the caller and is added to, never cleared.
            if (row.Actions.Count > 0) ids.Add(row.NodeId);
        }
        return list;
    }
}

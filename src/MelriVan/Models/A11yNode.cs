/*
 * Holds one node of an Android accessibility tree and converts it between formats. FromXml builds
 * the tree recursively from node elements and links each child to its parent. ToXElement writes
 * the tree back and leaves out default values, so parsing the output again restores them. For each
 * node, the same fields feed a tree-panel label, selector fragments, a JSON locator chosen by key
 * names, and a flat dictionary that gets center coordinates from the Bounds string. Every consumer
 * reads Bounds through TryParseBounds, so they all share its format rules.
 */
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace MelriVan.Models;

/// <summary>A11y 节点树模型。</summary>
public class A11yNode
{
    /// <summary>
    /// Read from node-id and set to -1 when that attribute is absent; ToXElement then leaves it
    /// out.
    /// </summary>
    public int NodeId { get; set; }
    public string Text { get; set; } = "";
    public string ResourceId { get; set; } = "";
    public string Class { get; set; } = "";
    public string Package { get; set; } = "";
    public string ContentDesc { get; set; } = "";
    public string Bounds { get; set; } = "";
    public int Depth { get; set; }
    public bool Clickable { get; set; }
    public bool Scrollable { get; set; }
    public bool Enabled { get; set; }
    public bool Checkable { get; set; }
    public bool Checked { get; set; }
    public bool Focusable { get; set; }
    public bool Focused { get; set; }
    public bool LongClickable { get; set; }
    public bool Password { get; set; }
    public bool Selected { get; set; }

    /// <summary>父节点（强引用）。</summary>
    public A11yNode? Parent { get; set; }

    /// <summary>树面板展示宽高；ToDict 用它计算归一化中心坐标。</summary>
    internal int TreeDisplayW;
    /// <summary>
    /// Both fields stay 0 unless they are set elsewhere, and AppendCenter then leaves out the
    /// normalized keys.
    /// </summary>
    internal int TreeDisplayH;

    /// <summary>
    /// Tree-panel state only: IsExpanded and IsMatch are not written by ToDict or ToXElement, so
    /// they are lost on a round-trip.
    /// </summary>
    public bool IsExpanded { get; set; } = true;
    public bool IsMatch { get; set; }
    /// <summary>设备端查找 / 签名标记命中的目标节点。</summary>
    public bool IsTarget { get; set; }

    public List<A11yNode> Children { get; set; } = new();
    /// <summary>最大递归深度（防超深树 StackOverflow）</summary>
    public const int MaxParseDepth = 200;

    /// <summary>A11y 节点选择器键名集合。</summary>
    public static readonly string[] LocatorKeys = new[] { "id", "text", "desc", "clz", "pkg", "bounds", "depth", "clickable", "scrollable" };

    /// <summary>树面板显示名：[NodeId] 短类名 + text/desc/id 摘要。</summary>
    public string DisplayText
    {
        get
        {
            // Keeps the text after the last dot; with no dot, LastIndexOf returns -1 and the whole
            // class name is used.
            var shortClass = Class.Length > 0
                ? Class.Substring(Class.LastIndexOf('.') + 1)
                : "?";
            // The label falls back from text to content-desc to the part of resource-id after the
            // last slash. Example: NodeId 5, Class "android.widget.Button", empty text and desc,
            // id "com.app:id/ok" gives [5] Button "ok".
            var label = !string.IsNullOrEmpty(Text) ? Text
                      : !string.IsNullOrEmpty(ContentDesc) ? ContentDesc
                      : !string.IsNullOrEmpty(ResourceId)
                      ? ResourceId.Substring(ResourceId.LastIndexOf('/') + 1)
                      : "";
            return $"[{NodeId}] {shortClass}" +
                   (label.Length > 0 ? $" \"{Truncate(label, 30)}\"" : "");
        }
    }

    private static string Truncate(string s, int max)
    {
        // A string longer than max keeps its first max characters plus an ellipsis, so a
        // 40-character label shows 30 characters and "…".
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    /// <summary>从 XML 节点递归构建 A11y 树（返回根节点）。</summary>
    public static A11yNode FromXml(XElement el, A11yNode? parent, int depth = 0)
    {
        // The root is depth 0, so up to 201 nested levels parse; one more level throws instead of
        // recursing further.
        if (depth > MaxParseDepth)
            throw new System.Xml.XmlException($"a11y tree too deep (>{MaxParseDepth})");

        // Missing attributes fall back to defaults: strings to empty, node-id to -1, depth to 0,
        // and flags to false, except enabled, which is true when absent. ParseBool accepts only
        // the exact lowercase "true".
        var node = new A11yNode
        {
            NodeId = (int?)el.Attribute("node-id") ?? -1,
            Text = (string?)el.Attribute("text") ?? "",
            ResourceId = (string?)el.Attribute("resource-id") ?? "",
            Class = (string?)el.Attribute("class") ?? "",
            Package = (string?)el.Attribute("package") ?? "",
            ContentDesc = (string?)el.Attribute("content-desc") ?? "",
            Bounds = (string?)el.Attribute("bounds") ?? "",
            Depth = (int?)el.Attribute("depth") ?? 0,
            Clickable = ParseBool(el.Attribute("clickable")),
            Scrollable = ParseBool(el.Attribute("scrollable")),
            Enabled = el.Attribute("enabled") == null || ParseBool(el.Attribute("enabled")),
            Checkable = ParseBool(el.Attribute("checkable")),
            Checked = ParseBool(el.Attribute("checked")),
            Focusable = ParseBool(el.Attribute("focusable")),
            Focused = ParseBool(el.Attribute("focused")),
            LongClickable = ParseBool(el.Attribute("long-clickable")),
            Password = ParseBool(el.Attribute("password")),
            Selected = ParseBool(el.Attribute("selected")),
            Parent = parent
        };

        // Recursion follows only direct child elements named node; any other element is ignored.
        foreach (var child in el.Elements("node"))
        {
            node.Children.Add(FromXml(child, node, depth + 1));
        }
        return node;
    }

    private static bool ParseBool(XAttribute? attr) => attr?.Value == "true";

    /// <summary>
    /// Matches four unsigned integers with no spaces, so negatives such as [-1,0][5,5] fail. The
    /// pattern is not anchored and can match inside a longer string.
    /// </summary>
    private static readonly Regex BoundsRe = new(@"\[(\d+),(\d+)\]\[(\d+),(\d+)\]", RegexOptions.Compiled);

    /// <summary>校验并解析 Android bounds 字符串 [left,top][right,bottom]。
    /// 非法格式或非数字返回 false。</summary>
    public static bool TryParseBounds(string bounds, out int left, out int top, out int right, out int bottom)
    {
        // The outputs are zeroed first, so callers get zeros on every false return.
        left = top = right = bottom = 0;
        if (string.IsNullOrEmpty(bounds)) return false;
        var m = BoundsRe.Match(bounds);
        if (!m.Success) return false;
        left = int.Parse(m.Groups[1].Value);
        top = int.Parse(m.Groups[2].Value);
        right = int.Parse(m.Groups[3].Value);
        bottom = int.Parse(m.Groups[4].Value);
        return true;
    }

    public bool TryGetBounds(out int left, out int top, out int right, out int bottom)
        => TryParseBounds(Bounds, out left, out top, out right, out bottom);

    /// <summary>生成选择器片段列表（id/text/desc/clz/pkg/bounds）。
    /// 非空的属性生成对应的选择器片段。</summary>
    public List<string> ToEasyClickSelectors()
    {
        var parts = new List<string>();
        // Fragment order is fixed: id, text, desc, clz, pkg, bounds. Backslash and double quote
        // are escaped, so each value stays one string literal.
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        if (!string.IsNullOrEmpty(ResourceId)) parts.Add($"id(\"{Escape(ResourceId)}\")");
        if (!string.IsNullOrEmpty(Text)) parts.Add($"text(\"{Escape(Text)}\")");
        if (!string.IsNullOrEmpty(ContentDesc)) parts.Add($"desc(\"{Escape(ContentDesc)}\")");
        if (!string.IsNullOrEmpty(Class)) parts.Add($"clz(\"{Escape(Class)}\")");
        if (!string.IsNullOrEmpty(Package)) parts.Add($"pkg(\"{Escape(Package)}\")");
        if (TryGetBounds(out int l, out int t, out int r, out int b))
            parts.Add($"bounds({l},{t},{r},{b})");
        return parts;
    }

    /// <summary>从复选的键名集合生成节点选择器 JSON。</summary>
    public string BuildLocatorJson(IEnumerable<string> checkedKeys)
    {
        // Unknown key names are ignored. String keys are skipped when their value is empty, and
        // depth when it is 0. Clickable and scrollable are written whenever they are checked, even
        // when false.
        var set = new HashSet<string>(checkedKeys);
        var sel = new Dictionary<string, object>();
        if (set.Contains("id") && ResourceId.Length > 0) sel["id"] = ResourceId;
        if (set.Contains("text") && Text.Length > 0) sel["text"] = Text;
        if (set.Contains("desc") && ContentDesc.Length > 0) sel["desc"] = ContentDesc;
        if (set.Contains("clz") && Class.Length > 0) sel["clz"] = Class;
        if (set.Contains("pkg") && Package.Length > 0) sel["pkg"] = Package;
        if (set.Contains("bounds") && Bounds.Length > 0) sel["bounds"] = Bounds;
        if (set.Contains("depth") && Depth > 0) sel["depth"] = Depth;
        if (set.Contains("clickable")) sel["clickable"] = Clickable;
        if (set.Contains("scrollable")) sel["scrollable"] = Scrollable;
        return JsonSerializer.Serialize(new Dictionary<string, object> { ["selector"] = sel },
            new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>由 bounds 计算中心坐标；给出展示宽高时另附归一化中心坐标。</summary>
    internal static void AppendCenter(Dictionary<string, object> d, string bounds, int displayW, int displayH)
    {
        // Absent, malformed or all-zero bounds add no keys.
        if (!TryParseBounds(bounds, out int l, out int t, out int r, out int b) || (l == 0 && t == 0 && r == 0 && b == 0)) return;
        var fx = (l + r) / 2.0;
        var fy = (t + b) / 2.0;
        // Math.Round rounds .5 to even, so a center of 50.5 becomes 50 and 51.5 becomes 52.
        // Example: [0,100][200,300] gives 100,200; with a 1080x2400 display the normalized center
        // is 0.09259, 0.08333.
        d["center_x"] = (int)Math.Round(fx);
        d["center_y"] = (int)Math.Round(fy);
        if (displayW > 0 && displayH > 0) { d["center_nx"] = Math.Round(fx / displayW, 5); d["center_ny"] = Math.Round(fy / displayH, 5); }
    }

    public Dictionary<string, object> ToDict()
    {
        var dict = new Dictionary<string, object>
        {
            ["nodeId"] = NodeId,
            ["text"] = Text,
            ["resourceId"] = ResourceId,
            ["class"] = Class,
            ["package"] = Package,
            ["contentDesc"] = ContentDesc,
            ["bounds"] = Bounds,
            ["clickable"] = Clickable,
            ["scrollable"] = Scrollable,
            ["enabled"] = Enabled,
            ["checkable"] = Checkable,
            ["checked"] = Checked,
            ["focusable"] = Focusable,
            ["focused"] = Focused,
            ["longClickable"] = LongClickable,
            ["password"] = Password,
            ["selected"] = Selected,
        };
        AppendCenter(dict, Bounds, TreeDisplayW, TreeDisplayH);
        return dict;
    }

    /// <summary>
    /// Inverse of FromXml: values equal to FromXml's defaults are omitted, so parsing the output
    /// restores them. Parent, the display size and the tree-panel flags are not written.
    /// </summary>
    public XElement ToXElement()
    {
        var el = new XElement("node");
        if (NodeId >= 0) el.SetAttributeValue("node-id", NodeId);
        if (!string.IsNullOrEmpty(Text)) el.SetAttributeValue("text", Text);
        if (!string.IsNullOrEmpty(ResourceId)) el.SetAttributeValue("resource-id", ResourceId);
        if (!string.IsNullOrEmpty(Class)) el.SetAttributeValue("class", Class);
        if (!string.IsNullOrEmpty(Package)) el.SetAttributeValue("package", Package);
        if (!string.IsNullOrEmpty(ContentDesc)) el.SetAttributeValue("content-desc", ContentDesc);
        if (!string.IsNullOrEmpty(Bounds)) el.SetAttributeValue("bounds", Bounds);
        if (Depth > 0) el.SetAttributeValue("depth", Depth);
        if (Clickable) el.SetAttributeValue("clickable", "true");
        if (Scrollable) el.SetAttributeValue("scrollable", "true");
        if (!Enabled) el.SetAttributeValue("enabled", "false");
        if (Checkable) el.SetAttributeValue("checkable", "true");
        if (Checked) el.SetAttributeValue("checked", "true");
        if (Focusable) el.SetAttributeValue("focusable", "true");
        if (Focused) el.SetAttributeValue("focused", "true");
        if (LongClickable) el.SetAttributeValue("long-clickable", "true");
        if (Password) el.SetAttributeValue("password", "true");
        if (Selected) el.SetAttributeValue("selected", "true");
        foreach (var child in Children) el.Add(child.ToXElement());
        return el;
    }
}

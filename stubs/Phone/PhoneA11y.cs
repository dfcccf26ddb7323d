// Stand-in for the phone app's accessibility service (part of the phone stand-in): it holds one
// screen as a node tree and answers the program's A11Y_* queries from it (capability, tree, find,
// windows, focus, node actions), each reply carrying the query's seq.
using System.Text.Json;
using System.Text.Json.Nodes;
using MelriVan.Services;
using static MelriVan.Services.Protocol;

namespace PhoneStub;

public sealed partial class PhoneStandIn
{
    public volatile bool A11yEnabled = true;
    public int ApiLevel = 34;
    public int DisplayW = 1080, DisplayH = 2400;
    /// <summary>当前界面：根节点（字段同 A11yNode.ToDict，子节点在 children）。</summary>
    public JsonObject Screen = new();

    static IEnumerable<JsonObject> Walk(JsonObject n) =>
        new[] { n }.Concat((n["children"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().SelectMany(Walk));

    static string S(JsonObject n, string key) => n[key]?.GetValue<string>() ?? "";
    static bool B(JsonObject n, string key) => n[key]?.GetValue<bool>() == true;

    void AnswerA11y(StrmFrame f)
    {
        var q = JsonNode.Parse(f.Payload)!.AsObject();
        var r = new JsonObject { ["seq"] = q["seq"]!.GetValue<int>() };
        JsonObject screen;
        lock (_lock) screen = (JsonObject)Screen.DeepClone();
        if (!A11yEnabled && f.Message != MSG_A11Y_CAPABILITY_QUERY) r["error"] = "accessibility service off";
        else switch (f.Message)
        {
            case MSG_A11Y_CAPABILITY_QUERY:
                r["enabled"] = A11yEnabled;
                r["apiLevel"] = ApiLevel;
                break;
            case MSG_A11Y_TREE_QUERY:
            case MSG_A11Y_FIND_QUERY:
                if (f.Message == MSG_A11Y_FIND_QUERY)
                {
                    string type = S(q, "type"), text = S(q, "query");
                    foreach (var n in Walk(screen))
                        n["target"] = (type != "button" || S(n, "class").Contains("Button"))
                            && (S(n, "text").Contains(text) || S(n, "contentDesc").Contains(text) || S(n, "resourceId").Contains(text));
                }
                r["displayW"] = DisplayW;
                r["displayH"] = DisplayH;
                r["root"] = screen;
                break;
            case MSG_A11Y_WINDOWS_QUERY:
                r["windows"] = new JsonArray(new JsonObject
                {
                    ["zOrder"] = 0, ["package"] = S(screen, "package"), ["className"] = S(screen, "class"),
                    ["bounds"] = S(screen, "bounds"), ["type"] = "application",
                });
                break;
            case MSG_A11Y_FOCUS_QUERY:
                var fo = Walk(screen).FirstOrDefault(n => B(n, "focused"));
                r["focused"] = fo != null;
                if (fo != null)
                {
                    r["bounds"] = S(fo, "bounds");
                    r["className"] = S(fo, "class");
                    r["text"] = S(fo, "text");
                    r["isPassword"] = B(fo, "password");
                }
                break;
            case MSG_A11Y_ACTION:
                lock (_lock)
                {
                    var node = Walk(Screen).FirstOrDefault(n => n["nodeId"]?.GetValue<int>() == q["nodeId"]?.GetValue<int>());
                    string act = S(q, "action");
                    if (node == null) r["error"] = "no such node";
                    else if (act == "setText") { node["text"] = S(q, "param"); r["ok"] = true; }
                    else if (act == "click" && !B(node, "clickable")) r["error"] = "not clickable";
                    else r["ok"] = true;
                }
                break;
        }
        Send(SVC_DISPLAY, f.Message + 1, JsonSerializer.SerializeToUtf8Bytes(r));
    }
}

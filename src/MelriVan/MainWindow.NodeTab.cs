using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.ViewModels;

namespace MelriVan;

public partial class MainWindow
{
    // ══════════ UI 节点树收集 ══════════
    /// <summary>读取过滤面板的勾选状态，返回对应谓词列表。</summary>
    private List<Func<A11yNode, bool>> CollectFilterPredicates()
    {
        // Returns an empty list when no type box is checked.
        var list = new List<Func<A11yNode, bool>>();
        if (NodeFilterClickable.IsChecked == true) list.Add(n => n.Clickable);
        if (NodeFilterScrollable.IsChecked == true) list.Add(n => n.Scrollable);
        if (NodeFilterCheckable.IsChecked == true) list.Add(n => n.Checkable);
        if (NodeFilterLongClick.IsChecked == true) list.Add(n => n.LongClickable);
        if (NodeFilterFocusable.IsChecked == true) list.Add(n => n.Focusable);
        if (NodeFilterEditText.IsChecked == true) list.Add(n => n.Class.Contains("EditText", StringComparison.OrdinalIgnoreCase));
        if (NodeFilterHasText.IsChecked == true) list.Add(n => !string.IsNullOrEmpty(n.Text));
        if (NodeFilterHasId.IsChecked == true) list.Add(n => !string.IsNullOrEmpty(n.ResourceId));
        return list;
    }
    /// <summary>单节点关键字匹配（text/rid/cd/cls/pkg 任一含）。</summary>
    private static bool NodeMatchKeyword(A11yNode n, string kw) =>
        (n.Text?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
        || (n.ResourceId?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
        || (n.ContentDesc?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
        || (n.Class?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
        || (n.Package?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>清除所有过滤 UI（类型筛选 + 搜索框）。复位时屏蔽回调避免递归。</summary>
    private void ClearFilterToggles()
    {
        // Setting IsChecked fires each box's Checked/Unchecked handler, so callers wanting one
        // refilter should wrap this in _suspendFilter as ResetFilterUI does.
        NodeFilterClickable.IsChecked = false;
        NodeFilterScrollable.IsChecked = false;
        NodeFilterCheckable.IsChecked = false;
        NodeFilterLongClick.IsChecked = false;
        NodeFilterFocusable.IsChecked = false;
        NodeFilterEditText.IsChecked = false;
        NodeFilterHasText.IsChecked = false;
        NodeFilterHasId.IsChecked = false;
    }
    private void ResetFilterUI()
    {
        // The flag is raised before the eight toggles and the search text change, so their
        // handlers see it set; finally lowers it even if a handler throws.
        _suspendFilter = true;
        try { ClearFilterToggles(); NodeSearchBox.Text = ""; }
        finally { _suspendFilter = false; }
    }

    /// <summary>隐藏筛选：删除零面积节点后刷新 UI。</summary>
    private void NodeInvisibleFilter_Click(object sender, RoutedEventArgs e) => ApplyInvisibleFilter();

    /// <summary>应用隐藏筛选（自动重过滤需要带重树再删，故不做增量优化）。</summary>
    private void ApplyInvisibleFilter()
    {
        // Does nothing unless the hide box is checked and a tree exists, so unchecking the box
        // restores nothing here.
        if (NodeFilterInvisible.IsChecked != true || _nodeTree == null) return;
        // Mutates _nodeTree in place; every later step works on the reduced tree.
        _nodeTree.RemoveOffscreenNodes();
        // TreeView needs an enumerable, so the single root is wrapped in an array; a null root
        // empties the view.
        NodeTree.ItemsSource = _nodeTree.Root != null ? new[] { _nodeTree.Root } : null;
        // 重建树后复位筛选 & 清空批量菜单目标
        ResetFilterUI();
        // Batch targets and overlay rectangles may point at removed nodes, so both are dropped
        // with the rebuild.
        _nodeBatchTargets.Clear();
        NodeBatchBtn.IsEnabled = false;
        NodeOverlay.Children.Clear();
        // 以 Background 优先级展开，等容器生成后再展开全部
        Dispatcher.BeginInvoke(new Action(() => ExpandAllTree(NodeTree)), DispatcherPriority.Background);
        UpdateNodeCountLabel();
    }

    // ════════════════════════ A11yNode 定位符选项 ════════════════════════
    /// <summary>每个定位符条件的 CheckBox 勾选状态变更。</summary>
    private void LocatorCheck_Changed(object sender, RoutedEventArgs e)
    {
        // The key comes from the Tag set in AddInfoRow; a box without a string Tag is ignored.
        if (sender is not CheckBox cb) return;
        var key = cb.Tag as string;
        if (key == null) return;
        if (cb.IsChecked == true)
            _locatorChecked.Add(key);
        else
            _locatorChecked.Remove(key);
    }

    /// <summary>「复制定位器」按钮 —— 按勾选的定位符条件生成 Auto.js 定位表达式并复制到剪贴板。</summary>
    private void NodeLocatorCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode == null) return;
        // With no locator key ticked, only a status message is shown and the clipboard is
        // untouched.
        if (_locatorChecked.Count == 0)
        {
            StatusBarText.Text = "请至少勾选一个定位参数";
            return;
        }
        try
        {
            var expr = _selectedNode.BuildLocatorJson(_locatorChecked);
            // Recorded on the view model before the clipboard write, so the value is already
            // stored when the clipboard changes.
            _vm.LastSyncedClip = expr;
            // Clipboard.SetText throws when another process holds the clipboard; the catch only
            // logs, and the status text is not updated.
            Clipboard.SetText(expr);
            StatusBarText.Text = "定位器已复制，可直接粘贴到 Auto.js 脚本";
        }
        catch (Exception ex) { FileLogger.LogWarn("[LOCATOR] 生成失败: " + ex.Message); }
    }

    /// <summary>「复制信息」按钮 —— 生成全部节点属性摘要并复制到剪贴板。</summary>
    private void NodeInfoCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode == null) return;
        try
        {
            var text = BuildNodeInfoText(_selectedNode);
            _vm.LastSyncedClip = text;
            Clipboard.SetText(text);
        }
        catch (Exception ex) { FileLogger.LogWarn("[INFO] 生成失败: " + ex.Message); }
    }

    /// <summary>
    /// Mirrors ShowNodeInfo's rows, but empty values are still written here, while AddInfoRow drops
    /// them.
    /// </summary>
    private static string BuildNodeInfoText(A11yNode node)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"NodeID: {node.NodeId}");
        sb.AppendLine($"Class: {node.Class}");
        sb.AppendLine($"Text: {node.Text}");
        sb.AppendLine($"ResourceId: {node.ResourceId}");
        sb.AppendLine($"ContentDesc: {node.ContentDesc}");
        sb.AppendLine($"Package: {node.Package}");
        sb.AppendLine($"Bounds: {node.Bounds}");
        sb.AppendLine($"Depth: {node.Depth}");
        // The root node has no parent and prints "(无)"; otherwise it prints the parent id and
        // short class, e.g. "#12 FrameLayout".
        sb.AppendLine($"Parent: {(node.Parent == null ? "(无)" : $"#{node.Parent.NodeId} {ShortClass(node.Parent.Class)}")}");
        sb.AppendLine($"Children: {node.Children.Count}");
        sb.AppendLine($"Clickable: {(node.Clickable ? "✔" : "—")}");
        sb.AppendLine($"Enabled: {(node.Enabled ? "✔" : "—")}");
        sb.AppendLine($"Focusable: {(node.Focusable ? "✔" : "—")}");
        sb.AppendLine($"Focused: {(node.Focused ? "✔" : "—")}");
        sb.AppendLine($"Scrollable: {(node.Scrollable ? "✔" : "—")}");
        sb.AppendLine($"LongClickable: {(node.LongClickable ? "✔" : "—")}");
        sb.AppendLine($"Checkable: {(node.Checkable ? "✔" : "—")}");
        sb.AppendLine($"Checked: {(node.Checked ? "✔" : "—")}");
        sb.AppendLine($"Selected: {(node.Selected ? "✔" : "—")}");
        sb.AppendLine($"Password: {(node.Password ? "✔" : "—")}");
        // The EasyClick line is added only when the node yields at least one selector.
        var selectors = node.ToEasyClickSelectors();
        if (selectors.Count > 0)
            sb.AppendLine($"EasyClick: {string.Join(", ", selectors)}");
        return sb.ToString();
    }
    /// <summary>窗口列表：请求设备窗口列表并显示在弹出框中。</summary>
    private async void NodeWindows_Click(object sender, RoutedEventArgs e)
    {
        // A second click on the button only closes the popup and does not refetch.
        if (NodeWindowsPopup.IsOpen) { NodeWindowsPopup.IsOpen = false; return; }
        // Without a connection the popup never opens.
        if (_ws is not { } ws) return;
        NodeWindowsPopup.IsOpen = true;
        NodeWindowsDropBtn.IsChecked = true;
        NodeCountText.Text = "扫描窗口...";
        // 清旧列表
        NodeWindowsList.ItemsSource = null;
        // Bridges the socket callback to this awaiting handler; every path below completes it,
        // with an empty list on any failure.
        var tcs = new TaskCompletionSource<List<NodeWindowItem>>();
        ws.SendCommand("win.windows", new { }, res =>
        {
            try
            {
                // "ok" must be the JSON literal true; a missing field or any other value counts as
                // failure.
                if (!res.RawElement.TryGetProperty("ok", out var okEl)
                    || !okEl.ValueKind.Equals(System.Text.Json.JsonValueKind.True))
                {
                    tcs.TrySetResult(new List<NodeWindowItem>());
                    return;
                }
                if (!res.Payload.TryGetProperty("windows", out var wins))
                {
                    tcs.TrySetResult(new List<NodeWindowItem>());
                    return;
                }
                var list = new List<NodeWindowItem>();
                foreach (var w in wins.EnumerateArray())
                {
                    var pkg = GetStr(w, "package");
                    var cls = GetStr(w, "className");
                    var bnd = GetStr(w, "bounds");
                    var wtype = GetStr(w, "type");
                    // A missing zOrder falls back to the count of windows kept so far, e.g. two
                    // kept before it gives 2. A non-integer value throws, and the catch then
                    // returns an empty list.
                    int zOrder = w.TryGetProperty("zOrder", out var zEl) ? zEl.GetInt32() : list.Count;
                    string displayName;
                    if (!string.IsNullOrEmpty(cls))
                    {
                        // Keeps the part after the last dot, e.g. "a.b.MainActivity" becomes
                        // "MainActivity".
                        var simpleName = cls.Contains('.') ? cls[(cls.LastIndexOf('.') + 1)..] : cls;
                        // With a class but no package, only the class is shown. Launcher and the
                        // three listed system packages are dropped, and windows with neither class
                        // nor package are dropped below.
                        if (string.IsNullOrEmpty(pkg)) displayName = simpleName;
                        else if (pkg.Contains("launcher", StringComparison.OrdinalIgnoreCase)) continue; // 跳过 launcher
                        else if (pkg is "android" or "com.android.systemui" or "com.android.inputmethod") continue; // 跳过系统窗口
                        else displayName = $"{simpleName} ({pkg})";
                    }
                    else if (string.IsNullOrEmpty(pkg)) continue;
                    else displayName = pkg;
                    // Prefixes the z-order, e.g. "#3 MainActivity (com.x)".
                    displayName = $"#{zOrder} {displayName}";
                    // Windows without parseable bounds are skipped because the overlay box is
                    // drawn from Bounds.
                    if (string.IsNullOrEmpty(bnd)) continue;
                    // bounds 无法解析的窗口跳过
                    if (!A11yNode.TryParseBounds(bnd, out var x, out var y, out var x2, out var y2)) continue;
                    // IsAppWindow uses substring tests, which are broader than the exact-name skip
                    // rules above.
                    list.Add(new NodeWindowItem
                    {
                        Window = new ExplorerWindow
                        {
                            ZOrder = zOrder,
                            Name = displayName,
                            Package = pkg,
                            Class = cls,
                            Bounds = bnd,
                            Type = wtype,
                            IsAppWindow = !pkg.Equals("android")
                                        && !pkg.Contains("systemui")
                                        && !pkg.Contains("inputmethod")
                                        && !pkg.Contains("launcher", StringComparison.OrdinalIgnoreCase),
                            DextOkScan = w.TryGetProperty("dextOkScan", out var dk) ? dk.GetBoolean() : false,
                            Countable = w.TryGetProperty("countable", out var ct) ? ct.GetBoolean() : false,
                            TouchPenetrate = w.TryGetProperty("touchPenetrate", out var tp) ? tp.GetBoolean() : false,
                        },
                        DisplayName = displayName,
                    });
                }
                // 按 Z 序排序
                list.Sort((a, b) => a.Window.ZOrder.CompareTo(b.Window.ZOrder));
                tcs.TrySetResult(list);
            }
            catch (Exception ex) { FileLogger.LogDebug($"[windows] 解析应用列表异常: {ex.Message}"); tcs.TrySetResult(new List<NodeWindowItem>()); }
        });
        // Awaiting in this UI event handler resumes on the dispatcher thread, so the list controls
        // can be set directly.
        var windows = await tcs.Task;
        NodeCountText.Text = $"共 {windows.Count} 个窗口";
        NodeWindowsList.ItemsSource = windows;
    }

    private void NodeWindowItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not NodeWindowItem item) return;
        // The popup closes even when no screenshot is loaded and nothing gets drawn.
        NodeWindowsPopup.IsOpen = false;
        // 仅需截图即可画窗口框，不依赖节点树
        if (!_nodeHasImage) return;
        NodeOverlay.Children.Clear();
        // Violet box with a 2.5 px stroke and fill alpha 35 of 255, about 14% opacity.
        DrawDeviceBounds(item.Window.Bounds, Color.FromRgb(139, 92, 246), 2.5, 35);
        // 节点树就绪时切到对应窗口根节点
        if (_nodeTree != null && !string.IsNullOrEmpty(item.Window.Package))
        {
            // Takes the first node in AllNodes order with the same package, which need not be that
            // window's root.
            var pkgNode = _nodeTree.AllNodes.FirstOrDefault(n => n.Package == item.Window.Package);
            if (pkgNode != null) SelectNode(pkgNode, selectInTree: true);
        }
    }

    /// <summary>切换焦点：先 win.focus，再重拉节点并展开到焦点窗口根。</summary>
    private async void NodeFocus_Click(object sender, RoutedEventArgs e)
    {
        if (_ws is not { } ws || _selectedNode == null) return;
        // The package to focus is read from the selected node, so only a depth-0 window root is
        // accepted.
        if (_selectedNode.Depth != 0) { NodeCountText.Text = "请先切换到窗口根节点"; return; }
        var pkg = _selectedNode.Package ?? "";
        NodeCountText.Text = $"切换: {pkg}...";
        var tcs = new TaskCompletionSource<A11yTree?>();
        // Captured before the await because _selectedNode can change meanwhile; the new tree is
        // matched against this node.
        var sel = _selectedNode;
        ws.SendCommand("win.focus", new { package = pkg, ended = 1 }, async res =>
        {
            // 给系统一点时间完成窗口切换，再重新拉取节点树
            try { await Task.Delay(250); } catch (Exception innerEx) { FileLogger.LogDebug($"[focus] delay中断(切换期正常现象): {innerEx.Message}"); }
            // The task completes only from this inner callback, so the await below depends on both
            // replies arriving.
            ws.SendCommand("explorer.uiNodes", new { }, treeRes =>
            {
                try
                {
                    if (!treeRes.RawElement.TryGetProperty("ok", out var okEl)
                        || !okEl.ValueKind.Equals(System.Text.Json.JsonValueKind.True))
                    {
                        FileLogger.LogInfo($"[focus] 拉树失败: {A11yTree.DebugErrorSummary(treeRes)}");
                        tcs.TrySetResult(null); return;
                    }
                    // 直接取 window 成员
                    var win = treeRes.RawElement.TryGetProperty("window", out var winEl) ? winEl : default;
                    tcs.TrySetResult(A11yTree.FromWindowElement(win));
                }
                catch (Exception ex) { FileLogger.LogInfo($"[focus] 解析树异常: {ex.Message}"); tcs.TrySetResult(null); }
            });
        });
        var newTree = await tcs.Task;
        // On failure the previous tree and selection stay in place.
        if (newTree == null)
        {
            NodeCountText.Text = "拉取节点树失败"; return;
        }
        try
        {
            _nodeTree = newTree;
            // TreeView 只显示新窗口根
            NodeTree.ItemsSource = _nodeTree.Root != null ? new[] { _nodeTree.Root } : null;
            UpdateNodeCountLabel();
            // 重画节点图
            NodeOverlay.Children.Clear();
            if (_nodeSnapshot != null)
            {
                NodeImage.Source = _nodeSnapshot;
                // A NodeId in _nodeColorMap that the new tree lacks is skipped.
                foreach (var kv in _nodeColorMap)
                    if (_nodeTree.AllNodes.FirstOrDefault(n => n.NodeId == kv.Key) is { } colored)
                        DrawNodeRect(colored, kv.Value);
            }
            // 在新树里定位选中节点（匹配优先级：NodeId 指纹 → Bounds+Class → Bounds）
            var bestMatch = FindBestNodeMatch(_nodeTree.AllNodes, sel);
            if (bestMatch != null)
            {
                SelectNode(bestMatch, selectInTree: false);
                // After a match, the tree rows are shown and the column button glyph is set to
                // match.
                ShowNodeTreeRows(); TreeColBtnText.Text = "⧉";
            }
            else
            {
                NodeSelectedIdLabel.Content = "焦点未找到对应节点";
                // With no match the selection is cleared, so later actions cannot target a node
                // from the old tree.
                _selectedNode = null; UpdateNodeSelectedLabel();
                FileLogger.LogInfo($"[focus] 未在新树中匹配: pkg={sel.Package} class={sel.Class} bounds={sel.Bounds} id={sel.NodeId}");
            }
        }
        catch (Exception ex) { FileLogger.LogInfo($"[focus] 刷新树异常: {ex.Message}"); }
    }

    /// <summary>切换查找方式：服务端 / 本地过滤。切回本地时自动过滤。</summary>
    private void NodeFindMode_Click(object sender, RoutedEventArgs e)
    {
        _nodeFindServerMode = NodeFindModeToggle.IsChecked == true;
        NodeFindModeToggle.Content = _nodeFindServerMode ? "服务端" : "本地";
        // Only server mode lets the find type be chosen.
        NodeFindType.IsEnabled = _nodeFindServerMode;  // 服务端才能选
        // 切换模式时清除节点 overlay（服务端模式会重新查询，本地模式会重新过滤）
        if (_nodeFindServerMode)
        {
            NodeOverlay.Children.Clear(); NodeBatchBtn.IsEnabled = false;
            _selectedNode = null; UpdateNodeSelectedLabel();
        }
        else
        {
            // 切回本地模式时按当前筛选条件重新过滤
            ApplyBoxFilter();
        }
    }

    /// <summary>搜索框回车触发搜索。</summary>
    private void NodeSearch_KeyDown(object sender, KeyEventArgs e) { if (sender is not TextBox tb) return;
        // Enter runs the same path as the find button, with the TextBox as sender.
        if (e.Key == Key.Enter) NodeFindBtn_Click(tb, e);
        else
        {
            // 本地模式：实时搜索过滤（无需回车）
            if (!_nodeFindServerMode) { ApplyBoxFilter(); }
            else { ApplyTreeFilter(); } // 服务端模式：仅过滤树（不查服务端）
        }
    }

    // ══════════════════ 批量操作菜单 ══════════════════
    /// <summary>「批量」按钮：弹出 Popup 菜单。</summary>
    private void NodeBatch_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode == null) { ToastService.Show("请先选中一个节点", ToastType.Info); return; }
        // Placement is set on every open so the menu always drops below the batch button.
        NodeBatchMenu.PlacementTarget = NodeBatchBtn;
        NodeBatchMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        NodeBatchMenu.IsOpen = true;
    }

    /// <summary>批量菜单项点击：按 Tag 执行对应 ws 命令。</summary>
    private async void NodeBatchAction_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag names the action; an unknown tag falls through the switch and only the
        // menu closes.
        if (sender is not Button { Tag: string tag }) return;
        if (_selectedNode == null || _ws is not { IsConnected: true } ws) return;
        // Captured so the callbacks below act on this node even if the selection changes before
        // they run.
        var node = _selectedNode;
        node.TryGetBounds(out var left, out var top, out var right, out var bottom);
        // Integer center of the device bounds, e.g. left 100 and right 301 give 200.
        var imgX = (left + right) / 2;
        var imgY = (top + bottom) / 2;
        NodeBatchMenu.IsOpen = false;
        switch (tag)
        {
            case "click":
                ClickNode(node, imgX, imgY);
                break;
            case "longclick":
                ws.SendCommand("node.longClickByPoint", new { x = imgX, y = imgY }, null);
                break;
            case "input":
                // 先 focus 再输入（让目标 EditText 获得焦点，否则 inputText 无 target）
                ws.SendCommand("node.clickByPoint", new { x = imgX, y = imgY,
                }, focusRes =>
                {
                    // The target is described by bounds, class, text and id; append is sent as the
                    // string "true".
                    ws.SendCommand("node.inputText", new {
                        node = new { bounds = node.Bounds, className = node.Class,
                                     text = node.Text, resourceId = node.ResourceId },
                        append = "true"
                    }, null);
                });
                break;
            case "copy":
                // Dots in the class become slashes, e.g. "android.widget.Button" becomes
                // "android/widget/Button".
                Clipboard.SetText($"[{node.Bounds}] {node.Class.Replace('.', '/')} \"{node.Text}\"");
                ToastService.Show("已复制节点信息", ToastType.Info);
                break;
            case "log":
                FileLogger.Log($"[节点] {node.Class} bounds={node.Bounds} text='{node.Text}' " +
                    $"id={node.ResourceId ?? "(null)"} cd={node.ContentDesc ?? "(null)"} " +
                    $"class={node.Class}");
                ToastService.Show("坐标已记录到日志", ToastType.Info);
                break;
            case "screenshot":
                // Without a grab id this action does nothing and shows no toast.
                if (_nodeGrabId != null)
                    ws.SendCommand("node.path", new { id = _nodeGrabId, node = new { nodeId = node.NodeId } }, res =>
                    {
                        if (res.RawElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind.Equals(System.Text.Json.JsonValueKind.True)
                            && res.Payload.TryGetProperty("image", out var imgEl))
                        {
                            // _pathImgName is written under _nodeBoxLock because this callback may
                            // run off the UI thread.
                            lock (_nodeBoxLock)
                            {
                                _pathImgName = imgEl.GetString() ?? "";
                            }
                            // Toasts from the reply go through the Dispatcher so they run on the
                            // UI thread.
                            Dispatcher.BeginInvoke(() => ToastService.Show($"已截取 → {_pathImgName}", ToastType.Info));
                        }
                        else
                        {
                            Dispatcher.BeginInvoke(() => ToastService.Show($"截图失败：{A11yTree.DebugErrorSummary(res)}", ToastType.Warn));
                        }
                    });
                break;
            case "paste":
                try
                {
                    // GetText can throw while another process holds the clipboard; the catch shows
                    // an error toast.
                    var raw = Clipboard.GetText();
                    if (string.IsNullOrWhiteSpace(raw)) { ToastService.Show("剪贴板为空", ToastType.Info); break; }
                    // Sent with no node field, unlike the input action, so only the text and
                    // append flag reach the device.
                    ws.SendCommand("node.inputText", new { text = raw, append = "true" }, res =>
                    {
                        Dispatcher.BeginInvoke(() =>
                            ToastService.Show(res.Ok ? $"已发送 {raw.Length} 字符"
                                                     : $"输入失败：{A11yTree.DebugErrorSummary(res)}",
                                              res.Ok ? ToastType.Info : ToastType.Warn));
                    });
                }
                catch (Exception ex) { ToastService.Show("读取剪贴板失败: " + ex.Message, ToastType.Error); }
                break;
        }
    }
    // ══════════════════ 交互力刷新 ══════════════════
    /// <summary>请求服务端重扫当前窗口的交互能力，并刷新节点树显示。</summary>
    private async Task RefreshNodeCapabilityAsync()
    {
        if (_ws is not { IsConnected: true } ws || _selectedNode == null) return;
        // The rescan is keyed by package, so only a window root is accepted.
        if (_selectedNode.Depth != 0) { NodeCountText.Text = "请先切换到窗口根节点"; return; }
        // Captured: the selection may be cleared while the rescan reply is awaited.
        var node = _selectedNode;
        var pkg = node.Package ?? "";
        NodeCountText.Text = $"刷新交互力: {pkg}...";
        var tcs = new TaskCompletionSource<(HashSet<int>? set, string label)>();
        ws.SendCommand("node.rescan", new { package = pkg }, res =>
        {
            try
            {
                if (!res.RawElement.TryGetProperty("ok", out var okEl) || !okEl.ValueKind.Equals(System.Text.Json.JsonValueKind.True))
                { tcs.TrySetResult((null, $"失败 {A11yTree.DebugErrorSummary(res)}")); return; }
                var set = new HashSet<int>();
                // Fills the set from the reply; only its count reaches the status text.
                NodeCapabilityRow.FromResponse(res.RawElement, set);
                tcs.TrySetResult((set, $"OK 交互力={set.Count}"));
            }
            catch (Exception ex) { tcs.TrySetResult((null, $"异常 {ex.Message}")); }
        });
        var (capSet, msg) = await tcs.Task;
        if (capSet == null) { NodeCountText.Text = msg; return; }
        string bnd = node.Bounds, cls = node.Class, txt = node.Text;
        // With no tree loaded, an empty tree is built from a default element so the marking below
        // has a target.
        if (_nodeTree == null) _nodeTree = A11yTree.FromRootElement(default);
        _nodeTree.MarkCapabilityBySignature(bnd, cls, txt);
        // Cleared first so the old containers are detached before the root is bound again.
        NodeTree.ItemsSource = null; NodeTree.ItemsSource = _nodeTree.Root != null ? new[] { _nodeTree.Root } : null;
        NodeOverlay.Children.Clear();
        UpdateClickToggleButton();
        ShowNodeTreeRows(); TreeColBtnText.Text = "⧉";
    }

    // ══════════════════ 节点图绘制与信息面板 ══════════════════
    /// <summary>按设备坐标 bounds 在节点图上画矩形框（描边 + 半透明填充）。</summary>
    private void DrawDeviceBounds(string bounds, Color stroke, double thickness, byte fillAlpha)
    {
        if (!A11yNode.TryParseBounds(bounds, out var left, out var top, out var right, out var bottom)) return;
        // Guards the divisions below; the width values must be positive.
        if (_nodeBitmapW <= 0 || _nodeDisplayW <= 0) return;
        // Device pixels are scaled to bitmap pixels, e.g. display width 1080 with bitmap width 540
        // maps left 200 to 100.
        double bx1 = (double)(left * _nodeBitmapW) / _nodeDisplayW;
        double by1 = (double)(top * _nodeBitmapH) / _nodeDisplayH;
        double bx2 = (double)(right * _nodeBitmapW) / _nodeDisplayW;
        double by2 = (double)(bottom * _nodeBitmapH) / _nodeDisplayH;
        // Bitmap pixels are then scaled to the displayed image size.
        var p1 = BitmapToControl(new Point(bx1, by1));
        var p2 = BitmapToControl(new Point(bx2, by2));
        var rect = new System.Windows.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = thickness,
            Fill = new SolidColorBrush(Color.FromArgb(fillAlpha, stroke.R, stroke.G, stroke.B)),
        };
        Canvas.SetLeft(rect, p1.X);
        Canvas.SetTop(rect, p1.Y);
        // At least 1 px, so zero-width or zero-height nodes remain visible.
        rect.Width = Math.Max(1, p2.X - p1.X);
        rect.Height = Math.Max(1, p2.Y - p1.Y);
        NodeOverlay.Children.Add(rect);
    }

    /// <summary>在信息面板中列出节点属性，可作为定位条件的行带勾选框。</summary>
    private void ShowNodeInfo(A11yNode node)
    {
        NodeInfoPanel.Children.Clear();
        // The third argument is the locator key; rows without one get a hidden checkbox so their
        // labels still line up.
        AddInfoRow("NodeID", node.NodeId.ToString());
        // These keys are stored in _locatorChecked and are what BuildLocatorJson receives.
        AddInfoRow("Class", node.Class, "className");
        AddInfoRow("Text", node.Text, "text");
        AddInfoRow("ResourceId", node.ResourceId, "id");
        AddInfoRow("ContentDesc", node.ContentDesc, "desc");
        AddInfoRow("Package", node.Package, "packageName");
        AddInfoRow("Bounds", node.Bounds, "bounds");
        AddInfoRow("Depth", node.Depth.ToString(), "depth");
        AddInfoRow("Parent", node.Parent == null ? "(无)" : $"#{node.Parent.NodeId} {ShortClass(node.Parent.Class)}");
        AddInfoRow("Children", node.Children.Count.ToString());
        AddInfoRow("Clickable", node.Clickable ? "✔" : "—", "clickable");
        AddInfoRow("Enabled", node.Enabled ? "✔" : "—");
        AddInfoRow("Focusable", node.Focusable ? "✔" : "—");
        AddInfoRow("Focused", node.Focused ? "✔" : "—");
        AddInfoRow("Scrollable", node.Scrollable ? "✔" : "—", "scrollable");
        AddInfoRow("LongClickable", node.LongClickable ? "✔" : "—");
        AddInfoRow("Checkable", node.Checkable ? "✔" : "—");
        AddInfoRow("Checked", node.Checked ? "✔" : "—");
        AddInfoRow("Selected", node.Selected ? "✔" : "—");
        AddInfoRow("Password", node.Password ? "✔" : "—");
        var selectors = node.ToEasyClickSelectors();
        if (selectors.Count > 0)
            AddInfoRow("EasyClick", string.Join(", ", selectors));
    }

    /// <summary>取类名最后一段（去掉包名）。</summary>
    private static string ShortClass(string cls)
    {
        // An empty name is returned as is. With no dot, LastIndexOf gives -1 and the whole name is
        // kept; "android.widget.TextView" gives "TextView".
        if (cls.Length <= 0) return cls;
        return cls[(cls.LastIndexOf('.') + 1)..];
    }

    /// <summary>添加一行属性：定位勾选框 + 标签 + 只读可选中文本。空值不显示。</summary>
    private void AddInfoRow(string label, string value, string? locatorKey = null)
    {
        // A blank field gets no row and no checkbox, but a key ticked earlier stays in
        // _locatorChecked.
        if (string.IsNullOrWhiteSpace(value)) return;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 1, 8, 1) };
        var cb = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            IsTabStop = false,
        };
        if (locatorKey != null)
        {
            cb.Tag = locatorKey;
            // The state is restored before the handlers are attached, so the initial value does
            // not fire LocatorCheck_Changed.
            cb.IsChecked = _locatorChecked.Contains(locatorKey);
            cb.ToolTip = "勾选以将 " + locatorKey + " 作为定位条件";
            cb.Checked += LocatorCheck_Changed;
            cb.Unchecked += LocatorCheck_Changed;
        }
        else
        {
            // Hidden rather than Collapsed keeps the box's space so all rows align.
            cb.Visibility = Visibility.Hidden;
        }
        row.Children.Add(cb);
        row.Children.Add(new TextBlock
        {
            Text = label + ": ",
            FontSize = 11,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            FontWeight = FontWeights.Normal,
        });
        // A read-only TextBox is used so the value can be selected and copied.
        row.Children.Add(new TextBox
        {
            Text = value,
            FontSize = 11,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            Background = (Brush)FindResource("InputBackgroundBrush"),
            BorderThickness = new Thickness(0),
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            IsTabStop = false,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320,
            MinWidth = 0,
            Padding = new Thickness(0),
            Cursor = Cursors.IBeam,
            FocusVisualStyle = null,
        });
        NodeInfoPanel.Children.Add(row);
    }

    private void NodeImageBorder_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateNodeImageWidth();

    /// <summary>按截图宽高比调整图片容器宽度。</summary>
    private void UpdateNodeImageWidth()
    {
        if (_nodeBitmapW <= 0 || _nodeBitmapH <= 0) return;
        double h = NodeImageBorder.ActualHeight;
        if (h <= 0) return;
        // Width follows height times the bitmap aspect ratio, e.g. a 1080x2400 bitmap at height
        // 600 gives 270.
        double w = h * _nodeBitmapW / _nodeBitmapH;
        // Setting Width raises SizeChanged again; the 0.5 tolerance keeps that from looping on
        // rounding noise.
        if (Math.Abs(NodeImageBorder.Width - w) > 0.5)
            NodeImageBorder.Width = w;
    }

    /// <summary>控件坐标 → 截图像素坐标；超出图片范围返回 null。</summary>
    private Point? ControlToBitmap(Point p)
    {
        double aw = NodeImage.ActualWidth;
        double ah = NodeImage.ActualHeight;
        if (aw <= 0 || ah <= 0 || _nodeBitmapW <= 0 || _nodeBitmapH <= 0) return null;
        // Scales by the rendered image size, e.g. control x 135 on a 270-wide image of a 1080
        // bitmap gives 540.
        double bx = p.X * _nodeBitmapW / aw;
        double by = p.Y * _nodeBitmapH / ah;
        // The right and bottom edges are exclusive.
        if (bx < 0 || by < 0 || bx >= _nodeBitmapW || by >= _nodeBitmapH) return null;
        return new Point(bx, by);
    }

    /// <summary>截图像素坐标 → 控件坐标。</summary>
    private Point BitmapToControl(Point bp)
    {
        double aw = NodeImage.ActualWidth;
        double ah = NodeImage.ActualHeight;
        // No zero check here; callers must make sure the bitmap width and height are positive.
        return new Point(bp.X * aw / _nodeBitmapW, bp.Y * ah / _nodeBitmapH);
    }

    /// <summary>查找包含该点且面积最小的节点。</summary>
    private static A11yNode? FindDeepestNodeAt(A11yTree tree, int x, int y)
    {
        A11yNode? best = null;
        // Strict less-than keeps the first node in AllNodes order when two areas tie.
        long bestArea = long.MaxValue;
        foreach (var node in tree.AllNodes)
        {
            // Bounds are half-open; nodes whose bounds fail to parse are skipped.
            if (node.TryGetBounds(out var l, out var t, out var r, out var b)
                && x >= l && x < r && y >= t && y < b)
            {
                // Computed as long so a large width times height cannot overflow int.
                long area = (long)(r - l) * (b - t);
                if (area < bestArea)
                {
                    bestArea = area;
                    best = node;
                }
            }
        }
        return best;
    }

    /// <summary>递归展开所有已生成的 TreeViewItem。</summary>
    private static void ExpandAllTree(ItemsControl ic)
    {
        if (ic == null) return;
        for (int i = 0; i < ic.Items.Count; i++)
        {
            // Items with no generated container are skipped together with their subtrees.
            if (ic.ItemContainerGenerator.ContainerFromIndex(i) is TreeViewItem tvi)
            {
                tvi.IsExpanded = true;
                ExpandAllTree(tvi);
            }
        }
    }

    /// <summary>在树中选中目标节点并滚动到可见。</summary>
    private void SelectTreeViewItem(TreeView tv, A11yNode target)
    {
        // The flag stays true while IsSelected changes here and is reset in finally, even on an
        // exception.
        _selectingNode = true;
        try
        {
            var item = FindAndSelect(tv, target);
            if (item != null)
            {
                item.BringIntoView();
                item.Focus();
            }
        }
        finally { _selectingNode = false; }
    }

    private static TreeViewItem? FindAndSelect(ItemsControl parent, A11yNode target)
    {
        for (int i = 0; i < parent.Items.Count; i++)
        {
            if (parent.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem tvi) continue;
            // Matches by reference, so the target must be the same instance that is bound to the
            // tree.
            if (ReferenceEquals(parent.Items[i], target))
            {
                tvi.IsSelected = true;
                return tvi;
            }
            // Every branch searched is left expanded, even when the target is not found in it.
            tvi.IsExpanded = true;
            // Forces child container generation so the recursion can see them.
            tvi.UpdateLayout();
            var found = FindAndSelect(tvi, target);
            if (found != null) return found;
        }
        return null;
    }
}

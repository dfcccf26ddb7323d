using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;
using MelriVan.I18n;
using static MelriVan.I18n.Translator;

namespace MelriVan;

public partial class MainWindow : Window
{
    // 点积分内的彩票图标 → 打开彩票窗遮罩
    private async Task OnLotteryClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var auth = Auth;
        if (auth == null || !auth.IsLoggedIn)
        {
            MsgBox.Show(this, t("lottery.notLoggedIn"),
                          Translator.t("msg_tip"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            await auth.EnsureGatewayAsync();
        }
        catch (Exception ex)
        {
            // When the gateway cannot be reached, the failure is logged and a toast is shown, and
            // no lottery window opens.
            FileLogger.LogWarn("[lottery] gateway unavailable: " + ex.Message);
            ToastService.Show(t("lottery.gatewayMissing"), ToastType.Warn);
            return;
        }
        var win = new LotteryWindow(auth)
        {
            Owner = this,
        };
        win.ShowDialog();
        // Discarding this task does not hide failures, because RefreshLotteryCardAsync swallows
        // its own exceptions. It runs only after the modal dialog returns.
        _ = RefreshLotteryCardAsync();
    }

    private async void OnNodeReadFocusedClick(object sender, RoutedEventArgs e)
    {
        if (_vm.Accessibility == null)
        {
            ToastService.Show(t("toast.noA11ySupport"), ToastType.Warn);
            return;
        }
        // 只有设备画面先渲染过,坐标换算才有基准
        if (!_nodeHasImage) return;

        // Disabling the button prevents overlapping focus reads while the call is pending. The
        // finally block restores it on every path.
        NodeFocusBtn.IsEnabled = false;
        try
        {
            var info = await _vm.Accessibility.GetFocusInfoAsync();
            // A null reply returns before the overlay is cleared, so the previous drawing stays
            // visible.
            if (info == null) return;

            NodeOverlay.Children.Clear();
            NodeInfoPanel.Children.Clear();

            // An error reply with Focused still true is treated as having no focus, and the error
            // text is also shown.
            if (!info.Focused || info.HasError)
            {
                AddInfoRow(t("node.focusStatus"), t("node.focusNone"));
                if (info.HasError)
                    AddInfoRow(t("node.focusError"), info.Error);
                return;
            }

            DrawDeviceBounds(info.Bounds, Color.FromRgb(0xF5, 0x9E, 0x0B), 2.5, 35);
            AddInfoRow(t("node.focusClass"), info.ClassName);
            AddInfoRow(t("node.focusText"), info.Text);
            AddInfoRow(t("node.focusPassword"),
                       info.IsPassword ? t("node.focusPasswordYes") : t("node.focusPasswordNo"));
            AddInfoRow(t("node.focusBounds"), info.Bounds);
        }
        catch (Exception ex)
        {
            ToastService.Show($"{t("node.readFocusFailed")}{ex.Message}", ToastType.Error);
        }
        finally
        {
            NodeFocusBtn.IsEnabled = true;
        }
    }

    // 按类型在设备上查找无障碍节点,命中结果接到单击选中 + 批量操作链路。
    private async void OnNodeSearchKeyDown(object sender, KeyEventArgs e)
    {
        // A search fires only on Enter and only in server find mode.
        if (!_nodeFindServerMode || e.Key != Key.Enter) return;

        if (_vm.Accessibility == null)
        {
            ToastService.Show(t("toast.noA11ySupport"), ToastType.Warn);
            return;
        }

        var query = (NodeSearchBox.Text ?? "").Trim();
        // A blank or whitespace-only query is ignored without touching the overlay.
        if (query.Length == 0) return;

        // With no type selected, the search falls back to "button".
        var type = (NodeFindType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "button";

        NodeSearchBox.IsEnabled = false;
        try
        {
            var result = await _vm.Accessibility.FindOnDeviceAsync(type, query);
            if (result == null || result.HasError)
            {
                // 清掉旧蒙版
                NodeOverlay.Children.Clear();
                return;
            }

            // 用搜索结果回填缓存树,顺便把设备显示尺寸同步下来
            _nodeTree = result;
            // A zero display size in the search result keeps the previously known size rather than
            // overwriting it.
            _nodeDisplayW = result.DisplayW > 0 ? result.DisplayW : _nodeDisplayW;
            _nodeDisplayH = result.DisplayH > 0 ? result.DisplayH : _nodeDisplayH;
            NodeTree.ItemsSource = result.Root != null
                ? new[] { result.Root }
                : null;
            // 自动展开树
            Dispatcher.BeginInvoke(new Action(() => ExpandAllTree(NodeTree)),
                System.Windows.Threading.DispatcherPriority.Background);

            var matches = result.AllNodes.Where(n => n.IsTarget).ToList();

            _nodeBatchTargets.Clear();
            _nodeBatchTargets.AddRange(matches);
            // The selection is dropped because the old node may not belong to the new tree. The
            // batch button stays off until a node is picked again, since the action works only on
            // _selectedNode.
            _selectedNode = null;             // 新一轮搜索,清掉旧的单击选中

            DrawNodeBoxes(matches);
            NodeBatchBtn.IsEnabled = false;

            UpdateNodeCountLabel();
            UpdateNodeSelectedLabel();
        }
        catch (Exception ex)
        {
            ToastService.Show($"{t("node.searchFailed")}{ex.Message}", ToastType.Error);
        }
        finally
        {
            NodeSearchBox.IsEnabled = true;
        }
    }

    // 列出设备上的窗口
    private async void OnNodeWindowsClick(object sender, RoutedEventArgs e)
    {
        if (_vm.Accessibility == null)
        {
            ToastService.Show(t("toast.noA11ySupport"), ToastType.Warn);
            return;
        }

        NodeWindowsBtn.IsEnabled = false;
        try
        {
            var result = await _vm.Accessibility.GetWindowsAsync();
            if (result == null || result.HasError) return;

            _nodeWindowItems.Clear();
            foreach (var w in result.Windows)
                _nodeWindowItems.Add(new NodeWindowItem(w));

            NodeWindowsList.ItemsSource = _nodeWindowItems;
            // The popup opens only when at least one window came back.
            NodeWindowsPopup.IsOpen = _nodeWindowItems.Count > 0;
        }
        catch (Exception ex)
        {
            ToastService.Show($"{t("node.windowsFailed")}{ex.Message}", ToastType.Error);
        }
        finally
        {
            NodeWindowsBtn.IsEnabled = true;
        }
    }

    private async void OnNodeBatchActionClick(object sender, RoutedEventArgs e)
    {
        var node = _selectedNode;
        if (node == null) return;
        // Without a MenuItem sender that carries a string Tag, the action defaults to a click.
        var act = (sender as MenuItem)?.Tag as string ?? A11yActionCatalog.Click;

        // setText 需要参数:弹个输入框收一下
        string? param = null;
        if (act == A11yActionCatalog.SetText)
        {
            var dlg = new InputDialog(t("node.actionInputTitle"),
                $"{t("node.actionInputBatchPrefix")}{node.NodeId}{t("node.actionInputBatchSuffix")}",
                "")
            { Owner = this };
            // Cancelling the input aborts the action. For every other action, param stays null.
            if (dlg.ShowDialog() != true) return;
            param = dlg.Value;
        }

        NodeBatchBtn.IsEnabled = false;
        try
        {
            var result = await _vm.Accessibility!.ActionAsync(node.NodeId, act, param);
            if (result.Ok)
            {
                ToastService.Show($"{t("node.actionOk")}#{node.NodeId} {act}{t("node.actionOkSuffix")}",
                                  ToastType.Success);
                // 刷新一下面板(尤其是 setText 之后文字变了)
                ShowNodeInfo(node);
            }
            else
            {
                // On failure, the info panel is replaced by the error row alone.
                NodeInfoPanel.Children.Clear();
                AddInfoRow(t("node.actionFailed"), result.Error ?? t("connection.unknownError"));
                ToastService.Show($"{t("node.actionFailed")}#{node.NodeId} {act}{t("node.actionFailedStatus")}{result.Error}",
                                  ToastType.Warn);
            }
        }
        catch (Exception ex)
        {
            ToastService.Show($"{t("node.actionFailed")} {ex.Message}", ToastType.Error);
        }
        finally
        {
            NodeBatchBtn.IsEnabled = true;
        }
    }

    // 截一帧当前画面,拉取无障碍节点树并画到图片上 —— 只有在开启无障碍
    // 的设备上才会拉到树。
    private async void NodeCapture_Click(object sender, RoutedEventArgs e)
    {
        var bmp = _vm.VideoBitmap;
        if (bmp == null || bmp.PixelWidth == 0)
        {
            ToastService.Show(t("toast.noFrame"), ToastType.Warn);
            return;
        }

        // 顺便读一下无障碍能力。读不到就放行 —— 可能只是设备瞬间忙,
        // 真要拉树时再报错更准确。
        var a11yEnabled = false;
        if (_vm.Accessibility != null)
        {
            try
            {
                var cap = await _vm.Accessibility.GetCapabilityAsync();
                a11yEnabled = cap?.Enabled == true;
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn($"[a11y] GetCapability failed: {ex.Message}");
            }
        }

        // Disabling the button blocks a second capture while this one awaits. The finally block
        // re-enables it on every exit, including the early returns.
        NodeCaptureBtn.IsEnabled = false;
        try
        {
            // 拿到当前的 BitmapSource(WriteableBitmap)像素,固化成一帧快照;
            // 拉树只能读结构 + 文本(没有图),所以必须先冻住这一帧。
            var pixelW = bmp.PixelWidth;
            var pixelH = bmp.PixelHeight;
            // The stride assumes four bytes per pixel to match the Bgra32 snapshot. A 1080×2400
            // frame gives a stride of 4320 and a buffer of 10,368,000 bytes.
            var stride = pixelW * 4;
            var pixels = new byte[stride * pixelH];
            bmp.CopyPixels(pixels, stride, 0);

            var snapshot = new WriteableBitmap(pixelW, pixelH, 96, 96,
                                               PixelFormats.Bgra32, null);
            snapshot.WritePixels(new Int32Rect(0, 0, pixelW, pixelH),
                                   pixels, stride, 0);
            // Freezing makes the snapshot immutable, so later writes to the live video bitmap
            // never change the frame the overlay is drawn against.
            snapshot.Freeze();

            _nodeSnapshot = snapshot;
            _nodeHasImage = true;
            _nodeBitmapW = pixelW;
            _nodeBitmapH = pixelH;

            // 刷新图片框(用冻结后的快照)
            NodeImage.Source = snapshot;
            NodeEmptyHint.Visibility = Visibility.Collapsed;
            UpdateNodeImageWidth();

            // 旧快照的蒙版/map 清掉,免得错位渲染
            ResetDevToolsOverlay();

            // 无障碍没开就不浪费一次 round-trip
            if (!a11yEnabled)
            {
                _nodeTree = null;
                NodeTree.ItemsSource = null;
                NodeOverlay.Children.Clear();
                NodeCountChipText.Text = t("node.chipNa");
                NodeCountChipBorder.Visibility = Visibility.Visible;
                return;
            }

            // 拉节点树
            var tree = await _vm.Accessibility.GetTreeAsync();
            _nodeTree = tree;
            // When the tree reports no display size, device coordinates are scaled against the
            // captured frame's pixel size instead.
            _nodeDisplayW = tree?.DisplayW is { } dw && dw > 0 ? dw : pixelW;
            _nodeDisplayH = tree?.DisplayH is { } dh && dh > 0 ? dh : pixelH;

            // The invisible filter runs on any non-null tree, even one that reports an error.
            if (tree != null)
                ApplyInvisibleFilter();

            // 清空旧蒙版
            NodeOverlay.Children.Clear();

            if (tree == null || tree.HasError)
            {
                NodeTree.ItemsSource = null;
                NodeCountChipText.Text = t("node.chipError");
                NodeCountChipBorder.Visibility = Visibility.Visible;
                ToastService.Show(t("toast.treeFailed"), ToastType.Warn);
                return;
            }

            NodeTree.ItemsSource = tree.Root != null
                ? new[] { tree.Root }
                : null;
            ResetFilterUI();

            // 等布局完成再展开全部树节点
            Dispatcher.BeginInvoke(new Action(() => ExpandAllTree(NodeTree)),
                System.Windows.Threading.DispatcherPriority.Background);

            UpdateNodeCountLabel();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"[a11y] Capture failed: {ex.Message}");
            ToastService.Show($"{t("node.captureFailed")}{ex.Message}", ToastType.Error);
        }
        finally
        {
            NodeCaptureBtn.IsEnabled = true;
        }
    }

}

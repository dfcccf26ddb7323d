using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

public partial class MainWindow : Window
{
    /// <summary>Create a gradient placeholder image with text.</summary>
    private static BitmapSource GenerateCarouselPlaceholder(string text)
    {
        const int w = 600, h = 160;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var grad = new LinearGradientBrush(
                Color.FromRgb(15, 118, 110),  // #0f766e
                Color.FromRgb(11, 94, 88),    // #0b5e58
                new Point(0, 0), new Point(1, 1));
            dc.DrawRectangle(grad, null, new Rect(0, 0, w, h));
            var ft = new FormattedText(
                string.IsNullOrEmpty(text) ? "广告轮播" : text,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Microsoft YaHei"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                28, Brushes.White, 1.0);
            dc.DrawText(ft, new Point((w - ft.Width) / 2, (h - ft.Height) / 2));
        }
        // The image is rendered at 96 DPI so the 600×160 pixels map one-to-one to
        // device-independent units. Freeze makes the bitmap immutable.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Preload a carousel image into cache.</summary>
    private void PreloadCarouselImage(string imageUrl)
    {
        var url = ResolveImageUrl(imageUrl);
        if (string.IsNullOrEmpty(url)) return;
        // The cache and loading-set checks make repeated calls for the same URL start at most one
        // download at a time.
        if (_carouselImageCache.ContainsKey(url) || _carouselImageLoading.Contains(url)) return;
        _carouselImageLoading.Add(url);
        // 下载、失败占位与当前页更新都在 LoadCarouselImageAsync 里
        _ = LoadCarouselImageAsync(url);
    }

    /// <summary>Advance to next carousel slide.</summary>
    private void SwitchCarouselNext()
    {
        if (_carouselItems.Count == 0) return;
        // Wraps to the first slide, e.g. with 3 items index 2 becomes 0.
        _carouselIndex = (_carouselIndex + 1) % _carouselItems.Count;
        ShowCarousel(_carouselIndex);
    }

    /// <summary>Show carousel image at given index.</summary>
    private void ShowCarousel(int index)
    {
        if (index < 0 || index >= _carouselItems.Count) return;
        var item = _carouselItems[index];
        var imgUrl = ResolveImageUrl(item.ImageUrl);
        if (string.IsNullOrEmpty(imgUrl))
        {
            CarouselImageBrush.ImageSource = GenerateCarouselPlaceholder(item.Title);
            return;
        }
        if (_carouselImageCache.TryGetValue(imgUrl, out var cached))
        {
            CarouselImageBrush.ImageSource = cached;
            return;
        }

        // Show placeholder with title immediately, then preload
        CarouselImageBrush.ImageSource = GenerateCarouselPlaceholder(item.Title);
        // The raw URL is passed on and resolved again inside PreloadCarouselImage. Both
        // resolutions give the same string, so the cache key matches the lookup above.
        PreloadCarouselImage(item.ImageUrl);
    }

    /// <summary>Resolve a possibly-relative image URL against the backend.</summary>
    private string ResolveImageUrl(string? url)
    {
        // An empty result means "no image"; callers then draw the placeholder.
        if (string.IsNullOrEmpty(url)) return "";
        if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
        return _backendBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }

    /// <summary>Click on carousel image to open link in browser.</summary>
    private void Carousel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_carouselItems.Count == 0) return;
        // Falls back to slide 0 if the list shrank below the current index.
        var idx = _carouselIndex < _carouselItems.Count ? _carouselIndex : 0;
        var url = _carouselItems[idx].Url;
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute = true is needed for a URL to open in the default browser. With false,
        // Process.Start would try to run the URL as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { FileLogger.LogWarn($"Carousel: failed to open URL: {ex.Message}"); }
    }

    /// <summary>Show the APK download QR code (URL from config).</summary>
    private void BtnAppDownload_Click(object sender, RoutedEventArgs e)
    {
        var url = Auth?.AppConfig?.ApkDownloadUrl;
        if (string.IsNullOrEmpty(url)) { ToastService.Show("下载地址暂未提供", ToastType.Warn); return; }
        ShowQrCode(url, "扫码下载 App");
    }

    /// <summary>Toggle card orientation between landscape and portrait.</summary>
    private void CardOrientationBtn_Click(object sender, MouseButtonEventArgs e)
    {
        // The flag is flipped before SetCardSize because SetCardSize reads CardLandscape to pick
        // the width doubling and the height ratio.
        _vm.Config.CardLandscape = !_vm.Config.CardLandscape;
        _vm.SaveConfig();
        // Recalculate size with new orientation
        SetCardSize(_vm.Config.CardSize);
        CardOrientationBtnText.Text = _vm.Config.CardLandscape ? "横" : "竖";
        CardOrientationBtn.ToolTip = _vm.Config.CardLandscape ? "横向模式（点击切换竖向）" : "竖向模式（点击切换横向）";
    }

    /// <summary>QQ group QR button clicked — show QR code.</summary>
    private async void BtnQqGroup_Click(object sender, RoutedEventArgs e)
    {
        var url = Auth?.AppConfig?.QqGroup;
        if (string.IsNullOrEmpty(url))
        {
            MessageBox.Show("QQ群暂未提供", "提示");
            return;
        }
        ShowQrCode(url, "QQ群二维码");
    }

    /// <summary>WeChat group QR button clicked.</summary>
    private void BtnWechatGroup_Click(object sender, RoutedEventArgs e)
    {
        var url = Auth?.AppConfig?.WechatGroup;
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        ShowQrCode(url, "微信群二维码");
    }

    /// <summary>Generate QR bitmap from content, using cache.</summary>
    private BitmapSource GenerateQrSource(string content)
    {
        // The cache is keyed by the exact content string, so identical text reuses one frozen
        // bitmap.
        if (_qrCache.TryGetValue(content, out var cached)) return cached;

        using var qrGen = new QRCoder.QRCodeGenerator();
        // ECC level M recovers about 15% of damaged modules. The PNG uses 8 px per module and
        // includes the quiet zone.
        var data = qrGen.CreateQrCode(content, QRCoder.QRCodeGenerator.ECCLevel.M);
        var pngCode = new QRCoder.PngByteQRCode(data);
        var pngBytes = pngCode.GetGraphic(8, true);
        using var ms = new System.IO.MemoryStream(pngBytes);
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad lets the using-disposed stream go once EndInit has decoded the image.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        _qrCache[content] = bmp;
        return bmp;
    }

    /// <summary>Show a QR code window from raw content string.</summary>
    private void ShowQrCode(string content, string title)
    {
        try
        {
            // Generation or window errors are logged only; no dialog appears.
            var bitmap = GenerateQrSource(content);
            var win = new QrImageWindow(title, bitmap) { Owner = this };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"ShowQrCode: '{content}' → {ex.Message}");
        }
    }

    /// <summary>Contact QR button clicked — show QQ and/or WeChat contact QR codes.</summary>
    private void BtnContact_Click(object sender, RoutedEventArgs e)
    {
        var cfg = App.Auth?.AppConfig;
        if (cfg == null) return;
        var qq = cfg.ContactQq ?? "";
        var wx = cfg.ContactWx ?? "";

        if (string.IsNullOrEmpty(qq) && string.IsNullOrEmpty(wx))
        {
            MsgBox.Show(this, "联系方式暂未提供", "联系主播", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Only non-empty contacts become QR codes; ContactWindow gets null for a missing one.
            var qqBmp = string.IsNullOrEmpty(qq) ? null : GenerateQrSource(qq);
            var wxBmp = string.IsNullOrEmpty(wx) ? null : GenerateQrSource(wx);
            var win = new ContactWindow(qqBmp, wxBmp, "联系主播", null) { Owner = this };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"BtnContact: failed to show: {ex.Message}");
        }
    }

    /// <summary>Open an external URL.</summary>
    private static void OpenExternalUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { FileLogger.LogWarn($"Failed to open URL {url}: {ex.Message}"); }
    }

    // ------------------------------------------------------------------------------
    // File transfer handlers
    // ------------------------------------------------------------------------------

    private void OnFileProgress(double pct, string? msg)
    {
        FileTransferProgress.Value = Math.Min(pct, 100);
        FileTransferPercent.Text = $"{pct:F0}%";
        if (!string.IsNullOrEmpty(msg))
            FileTransferText.Text = msg;
    }

    private void OnActiveDeviceChanged()
    {
        // Turn off per-device toggles
        if (BtnClipboardSync.IsChecked == true)
        {
            BtnClipboardSync.IsChecked = false;
            _clipboardSyncOn = false;
        }
        if (BtnVirtualCam.IsChecked == true)
        {
            BtnVirtualCam.IsChecked = false;
            // Called only when the button was checked, to go with unchecking it, so a device
            // switch does not leave the camera running for the new device.
            _vm.ToggleVirtualCamera();
        }
        UpdateAudioForwardUi();

        // Reset brightness slider to new device's value
        var pct = _vm.ActiveDevice?.BrightnessPct ?? -1;
        if (BrightnessSlider != null)
            BrightnessSlider.Value = pct >= 0 ? pct : 50;
        UpdatePageDeviceLabels();
    }

    /// <summary>Sync the floating node-panel badges to <c>_vm.ActiveDevice</c>.</summary>
    private void UpdatePageDeviceLabels()
    {
        var dev = _vm.ActiveDevice;
        var idx = dev != null ? $"#{dev.DisplayIndex}" : "无";
        // ?? falls back to ShortName only when Alias is null; an empty alias is shown as empty.
        var name = dev != null ? dev.Alias ?? dev.ShortName : "未选择";
        NodeDeviceIndex.Text = idx;
        NodeDeviceName.Text = name;
    }

    /// <summary>Device switcher popup's "switch" action — activates <paramref name="dev"/>,
    /// resets cooperation state, and immediately kicks off a snapshot refresh.</summary>
    private void SwitchPageDevice(DeviceInfo dev)
    {
        NodeDevicePopup.IsOpen = false;
        // Choosing the current device only closes the popup and keeps the existing snapshot.
        if (dev == _vm.ActiveDevice) return;
        if (!ActivateAndResetCoop(dev)) return;
        UpdatePageDeviceLabels();
        // The previous device's snapshot, tree and overlay are cleared before the refresh, so
        // stale content is never drawn over the new device.
        _nodeSnapshot = null;
        _nodeTree = null;
        _nodeHasImage = false;
        _nodeDisplayW = _nodeDisplayH = 0;
        NodeImage.Source = null;
        NodeEmptyHint.Visibility = Visibility.Visible;
        NodeTree.ItemsSource = null;
        NodeOverlay.Children.Clear();
        ResetDevToolsOverlay();
        _ = AutoRefreshNodeCaptureAsync();
    }

    /// <summary>
    /// Deliver one dropped/chosen file to the active device via the file-transfer path.
    /// Shared by drag-and-drop and the file button.
    /// </summary>
    private async Task TransferDroppedFile(string filePath)
    {
        // 500 MiB = 524,288,000 bytes.
        const ulong maxFileSize = 500UL * 1024 * 1024;
        try
        {
            // FileInfo.Length throws if the file is missing. The outer catch then logs the
            // exception and sets the panel text.
            var fileSize = (ulong)new FileInfo(filePath).Length;
            if (fileSize > maxFileSize)
            {
                // The size is shown in MiB with one decimal, e.g. 629,145,600 bytes shows "600.0
                // MB".
                ToastService.Show($"File too large: {fileSize / (1024.0 * 1024):F1} MB (max 500 MB)", ToastType.Error);
                return;
            }

            await SendFileAsync(filePath);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"TransferDroppedFile failed: {ex.Message}");
            FileTransferText.Text = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// "文件" quick button in the top bar — same behaviour as dragging one file onto
    /// the video area, but via a file picker.
    /// </summary>
    private async void BtnTransferFile_Click(object sender, RoutedEventArgs e)
    {
        // This is the same 500 MiB cap as in TransferDroppedFile; keep the two values equal.
        const ulong maxFileSize = 500UL * 1024 * 1024;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择要发送到设备的文件",
            Multiselect = false,
            Filter = "APK / MP3 / PDF / All files|*.apk;*.mp3;*.pdf|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The cap is cast to long so it compares with FileInfo.Length, which is signed.
            if (new FileInfo(dlg.FileName).Length > (long)maxFileSize)
            {
                ToastService.Show("File too large (max 500 MB)", ToastType.Error);
                return;
            }

            await SendFileAsync(dlg.FileName);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"BtnTransferFile_Click: {ex.Message}");
            FileTransferText.Text = $"Error: {ex.Message}";
        }
    }

    private void FileTransferCancel_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled first so repeated clicks do not issue repeated cancels.
        // "Cancelled" is not one of the auto-hide words, so the panel stays open.
        FileTransferCancelBtn.IsEnabled = false;
        FileTransferText.Text = "Cancelled";
        _vm.CancelFileTransfer();
    }

    /// <summary>
    /// Drag-and-drop a file onto the video area — pushes it to the active device via
    /// the file-transfer path (<see cref="TransferDroppedFile"/>).
    /// </summary>
    private async void VideoImage_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files.Length == 0) return;

            if (files.Length > 1)
                ToastService.Show($"多文件拖放仅发送第一个: {System.IO.Path.GetFileName(files[0])}", ToastType.Warn);

            // Handled keeps the drop from bubbling to Window_DragDrop and sending the file twice.
            e.Handled = true;
            DragHintOverlay.Visibility = Visibility.Collapsed;
            // Only the first file is sent; the others were reported in the toast above.
            await TransferDroppedFile(files[0]);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"VideoImage_Drop: {ex.Message}");
        }
    }

    /// <summary>
    /// Window-level drag feedback (see Window_DragEnter/Leave/Drop). The drop itself is
    /// hit-tested against <c>VideoImage</c>'s actual bounds.
    /// </summary>
    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            DragHintOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        // Marking the event handled with a Copy effect shows the copy cursor over the whole
        // window. The drop itself is filtered by position.
        e.Handled = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e)
    {
        DragHintOverlay.Visibility = Visibility.Collapsed;
    }

    private void Window_DragDrop(object sender, DragEventArgs e)
    {
        DragHintOverlay.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;

        // Only the video area is a valid drop target — ignore releases anywhere
        // else in the window (sidebar, top bar, file panel).
        var p = e.GetPosition(VideoImage);
        // The drop point is taken in VideoImage's own coordinates, and points exactly on the edges
        // count as inside.
        if (p.X < 0 || p.Y < 0 || p.X > VideoImage.ActualWidth || p.Y > VideoImage.ActualHeight)
            return;

        var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
        if (files.Length == 0) return;

        if (files.Length > 1)
            ToastService.Show($"多文件拖放仅发送第一个: {Path.GetFileName(files[0])}", ToastType.Warn);

        // Not awaited. TransferDroppedFile catches its own exceptions.
        _ = TransferDroppedFile(files[0]);
    }

    // ------------------------------------------------------------------------------
    // Device card clicks
    // ------------------------------------------------------------------------------

    /// <summary>Single-click: switch to this device (resets coop selection to just this device).</summary>
    private void DeviceCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.DataContext is DeviceInfo dev)) return;
        // Handling the event stops the click from bubbling on to parent mouse handlers.
        e.Handled = true;
        // Ctrl and Shift both toggle a single card; neither selects a range.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
        {
            ToggleCardCoopSelection(dev);
            return;
        }
        ActivateAndResetCoop(dev);
    }

    /// <summary>Ctrl/Shift+Click — toggles a card's coop-group membership without changing
    /// the active device (unlike a plain left-click, which always switches the active device).
    /// <see cref="DeviceCard_Click"/> defers to this when a modifier is held.</summary>
    private void ToggleCardCoopSelection(DeviceInfo dev)
    {
        // Disconnected cards, the active device and devices not listed in CoopDeviceList are
        // ignored. The active device therefore cannot be removed from the group this way.
        if (!dev.IsConnected) return;
        if (dev == _vm.ActiveDevice) return;
        if (!CoopDeviceList.Items.Contains(dev)) return;

        if (CoopDeviceList.SelectedItems.Contains(dev))
            CoopDeviceList.SelectedItems.Remove(dev);
        else
            CoopDeviceList.SelectedItems.Add(dev);
    }

    /// <summary>Right-click context menu "切换此设备" handler.</summary>
    private void CtxSwitchDevice_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.DataContext is DeviceInfo dev)) return;
        ActivateAndResetCoop(dev);
    }

    // ------------------------------------------------------------------------------
    // Coop region selection — Windows Explorer-style drag-to-select
    // ------------------------------------------------------------------------------

    private void DevicePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDeviceSelecting = true;
        _deviceSelStart = e.GetPosition(DeviceSelectHost);
        _deviceSelEnd = _deviceSelStart;
        // Without Ctrl/Shift, a drag replaces the selection; with either key it adds to it.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
            CoopDeviceList.SelectedItems.Clear(); // plain drag → start fresh; Ctrl/Shift extends
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving while the pointer is
        // outside the host. Without capture, the drag would never end there.
        DeviceSelectHost.CaptureMouse();
        UpdateDeviceSelectionRect();
        e.Handled = true;
    }

    private void DevicePanel_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDeviceSelecting) return;
        _deviceSelEnd = e.GetPosition(DeviceSelectHost);
        UpdateDeviceSelectionRect();
        UpdateDeviceSelectionFromRect();
    }

    private void DevicePanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDeviceSelecting) return;
        _isDeviceSelecting = false;
        DeviceSelectHost.ReleaseMouseCapture();
        DeviceSelectionRect.Visibility = Visibility.Collapsed;
        UpdateDeviceSelectionFromRect();
    }

    private void UpdateDeviceSelectionRect()
    {
        var x = Math.Min(_deviceSelStart.X, _deviceSelEnd.X);
        var y = Math.Min(_deviceSelStart.Y, _deviceSelEnd.Y);
        var w = Math.Abs(_deviceSelEnd.X - _deviceSelStart.X);
        var h = Math.Abs(_deviceSelEnd.Y - _deviceSelStart.Y);
        // The rectangle appears only after more than 2 px of travel on either axis, so a plain
        // click shows no box.
        DeviceSelectionRect.Visibility = (w > 2 || h > 2) ? Visibility.Visible : Visibility.Collapsed;
        DeviceSelectionRect.Width = w;
        DeviceSelectionRect.Height = h;
        DeviceSelectionRect.Margin = new Thickness(x, y, 0, 0);
    }

    private void UpdateDeviceSelectionFromRect()
    {
        var rect = new Rect(
            Math.Min(_deviceSelStart.X, _deviceSelEnd.X),
            Math.Min(_deviceSelStart.Y, _deviceSelEnd.Y),
            Math.Abs(_deviceSelEnd.X - _deviceSelStart.X),
            Math.Abs(_deviceSelEnd.Y - _deviceSelStart.Y));
        // Both sides must be under 3 px to skip. A drag 1 px wide and 50 px tall still hit-tests,
        // because only one side has to reach the threshold.
        if (rect.Width < 3 && rect.Height < 3) return; // too small — a plain click on one card

        var intersectingDevices = new List<DeviceInfo>();
        foreach (var dev in _vm.Devices.Where(d => d.IsConnected))
        {
            // ContainerFromItem gives null for cards that have no generated container. Those cards
            // cannot be drag-selected.
            if (DeviceGrid.ItemContainerGenerator.ContainerFromItem(dev) is FrameworkElement fe)
            {
                // The card's bounds are translated into DeviceSelectHost coordinates so they can
                // be compared with the selection rectangle, which uses the same space.
                var itemRect = new Rect(
                    fe.TranslatePoint(new Point(0, 0), DeviceSelectHost),
                    new Size(fe.ActualWidth, fe.ActualHeight));
                if (itemRect.IntersectsWith(rect))
                    intersectingDevices.Add(dev);
            }
        }

        var currentSelection = CoopDeviceList.SelectedItems.Cast<DeviceInfo>().ToList();
        // Union means a drag only ever adds cards. Shrinking the rectangle back does not deselect
        // anything, and Ctrl/Shift-held selections from before the drag are kept.
        var newSelection = currentSelection.Union(intersectingDevices).ToList();
        // The selection is rewritten only when the set actually changed, so mouse moves over the
        // same cards do not clear and re-add items each time.
        if (newSelection.Count != currentSelection.Count || !newSelection.All(currentSelection.Contains))
        {
            CoopDeviceList.SelectedItems.Clear();
            foreach (var dev in newSelection)
                CoopDeviceList.SelectedItems.Add(dev);
        }
    }

    /// <summary>Edit button on a device card — opens InputDialog with current alias.</summary>
    private void BtnEditAlias_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.DataContext is DeviceInfo dev)) return;
        e.Handled = true;
        var dlg = new InputDialog("编辑名称", "为设备设置一个易于区分的名称:", dev.Alias) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _vm.SetDeviceAlias(dev, dlg.Value);
            UpdateActiveDeviceName();
        }
    }

    /// <summary>Card context-menu "修改排序" — sets <see cref="DeviceInfo.DisplayIndex"/>,
    /// the #1/#2.../#N carousel numbering (blank = revert to auto-assignment).</summary>
    private void CtxEditIndex_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.DataContext is DeviceInfo dev)) return;
        e.Handled = true;
        var dlg = new InputDialog("修改排序", "设备轮播序号（#N，设为空值恢复自动排序）:", dev.DisplayIndex.ToString()) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _vm.SetDeviceIndexOverride(dev, dlg.Value);
            UpdateActiveDeviceName();
        }
    }

    /// <summary>
    /// Card accessibility button — opens the accessibility settings on the card's own
    /// device (serial, or device path when there is no serial).
    /// </summary>
    private void BtnCardA11y_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.DataContext is DeviceInfo dev)) return;
        var acc = _vm.Accessibility;
        if (acc == null) return;
        // An empty serial falls back to the device path as the identifier.
        var devId = !string.IsNullOrEmpty(dev.Serial) ? dev.Serial : dev.DevicePath;
        try { acc.OpenAccessibilitySettings(devId); }
        catch (Exception ex) { FileLogger.LogWarn($"BtnCardA11y_Click failed: {ex.Message}"); }
    }

    /// <summary>Update the active device display in the node panel header.</summary>
    private void UpdateActiveDeviceName()
    {
        if (_vm.ActiveDevice != null)
        {
            ActiveDeviceIndex.Text = $"#{_vm.ActiveDevice.DisplayIndex}";
            ActiveDeviceIndexBadge.Visibility = Visibility.Visible;
            // Unlike UpdatePageDeviceLabels, a null alias shows as empty text here rather than
            // falling back to ShortName.
            ActiveDeviceName.Text = _vm.ActiveDevice.Alias ?? "";
        }
        else
        {
            ActiveDeviceIndexBadge.Visibility = Visibility.Collapsed;
            ActiveDeviceName.Text = "未选择";
        }
    }

    /// <summary>Switch active device and let the coop selection follow its group.</summary>
    private bool ActivateAndResetCoop(DeviceInfo dev)
    {
        // When the device is already active, the coop selection is left as it is and not re-synced
        // to the group.
        if (_vm.ActiveDevice == dev) return true; // already active — no-op

        _vm.ActivateDevice(dev);
        UpdateActiveDeviceName();
        FollowActiveDeviceGroup();
        return true;
    }

    /// <summary>Keeps <c>CoopDeviceList</c>'s selection following <c>ActiveDevice</c> — the
    /// active device plus every other listed device of the same group.</summary>
    private void FollowActiveDeviceGroup()
    {
        // Clearing first drops the members of the previous device's group.
        CoopDeviceList.SelectedItems.Clear();
        var dev = _vm.ActiveDevice;
        if (dev == null) return;
        // The active device may not be among the listed items.
        if (CoopDeviceList.Items.Contains(dev))
            CoopDeviceList.SelectedItems.Add(dev);
        // With no group, only the active device stays selected. Group matching uses exact,
        // case-sensitive string equality.
        if (string.IsNullOrEmpty(dev.Group)) return;
        foreach (var other in CoopDeviceList.Items.Cast<DeviceInfo>().Where(d => d != dev && d.Group == dev.Group).ToList())
            CoopDeviceList.SelectedItems.Add(other);
    }

    /// <summary>Switch to the previous (-1) or next (+1) connected device in the carousel.</summary>
    private void CycleActiveDevice(int delta)
    {
        var connected = _vm.Devices.Where(d => d.IsConnected).ToList();
        // With zero or one connected device there is nothing to cycle to.
        if (connected.Count <= 1) return;
        var currentIdx = _vm.ActiveDevice != null ? connected.IndexOf(_vm.ActiveDevice) : -1;
        // Wraps both ways, e.g. 4 devices, index 0 and delta -1 gives (0 - 1 + 4) % 4 = 3. If the
        // active device is not in the connected list, this starts at index 0. The formula holds
        // for |delta| up to the device count.
        var nextIdx = currentIdx < 0 ? 0 : (currentIdx + delta + connected.Count) % connected.Count;
        ActivateAndResetCoop(connected[nextIdx]);
    }

    /// <summary>Picks the first connected device in the carousel as the active device.</summary>
    private void SwitchToFirstDevice()
    {
        var first = _vm.Devices.FirstOrDefault(d => d.IsConnected);
        if (first != null) ActivateAndResetCoop(first);
    }

    /// <summary>
    /// Set card size. Height is auto-calculated per orientation; width comes from ItemWidth.
    /// </summary>
    public void SetCardSize(int width)
    {
        // If horizontal, width represents the longer dimension, so double it for ItemWidth
        if (_vm.Config.CardLandscape)
        {
            // For example, CardSize 200 becomes a base width of 400 in landscape.
            width = width * 2;
        }
        _baseCardWidth = width;
        // The WrapPanel exists only once DeviceGrid's template is in the visual tree. Until then
        // only _baseCardWidth is stored and ItemHeight is left unset.
        var wrapPanel = FindVisualChild<WrapPanel>(DeviceGrid);
        if (wrapPanel != null)
        {
            // portrait: height = width / 0.5625 (9:16 ratio), horiz: height = width * 9/16
            wrapPanel.ItemHeight = _vm.Config.CardLandscape
                ? (int)(width * 9.0 / 16.0) + 18
                : (int)(width / 0.5625) + 18;
        }
        AdjustDeviceGridItemWidth();
    }

    /// <summary>
    /// Recompute ItemWidth so that exactly as many columns as fit get packed across,
    /// each sized to divide the row evenly.
    /// </summary>
    private void DeviceGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        SetCardSize(_vm.Config.CardSize); // reapply ItemWidth/Height too (orientation may have changed)
        AdjustDeviceGridItemWidth();
    }

    private void AdjustDeviceGridItemWidth()
    {
        var wrapPanel = FindVisualChild<WrapPanel>(DeviceGrid);
        if (wrapPanel == null) return;
        double actualWidth = DeviceGrid.ActualWidth;
        if (actualWidth <= 0 || _baseCardWidth <= 0) return;
        // Columns are the whole number of base widths that fit, and there is at least one. Each
        // column is then stretched to share the row evenly, e.g. width 1050 with base 200 gives 5
        // columns of 210. ItemHeight is not rescaled.
        int cols = Math.Max(1, (int)(actualWidth / _baseCardWidth));
        wrapPanel.ItemWidth = actualWidth / cols;
    }

    /// <summary>
    /// The search is depth-first and returns the first match in pre-order, so an outer WrapPanel
    /// wins over nested ones.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var result = FindVisualChild<T>(child);
            if (result != null) return result;
        }
        return null;
    }

    private void UpdateBrokenCount()
    {
        var count = _vm.BrokenCount;
        BrokenCountText.Text = $"⚠️ 断开 {count} 个设备";
        // The warning is hidden when the count is zero.
        BrokenCountText.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

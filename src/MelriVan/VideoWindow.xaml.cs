/*
 * Large view of the active phone's video. It shows the GPU or CPU frame source, forwards left
 * mouse, touch and wheel input scaled to the displayed image, and sends a dropped file to the
 * phone. A toolbar switches InkLayer between click, highlight and text annotation, and a floating
 * text box is committed on Enter, on focus loss or on a tool change. A separate cursor highlight
 * circle follows the pointer. On close the window unsubscribes, releases held pointers and
 * restores the main window's input size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelriVan.Services;
using MelriVan.ViewModels;

namespace MelriVan;

/// <summary>
/// 投屏大窗：把当前手机的画面放大显示，鼠标/触摸/滚轮照主窗口视频区的方式转发给手机；
/// 顶部工具切到标注模式后，点击、框选、文字落在 InkLayer 上而不转发；鼠标高亮跟随光标便于演示。
/// </summary>
public partial class VideoWindow : Window
{
    private readonly MainViewModel _vm;
    private Point _textPos;

    /// <summary>鼠标高亮是否开启。</summary>
    public bool HighlightOn { get; private set; }

    public VideoWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        _vm.VideoFrameReady += OnVideoFrameReady;
        _vm.ActiveDeviceChanged += OnVideoFrameReady;
        Loaded += (_, _) => RefreshSource();
        Closed += (_, _) =>
        {
            _vm.VideoFrameReady -= OnVideoFrameReady;
            _vm.ActiveDeviceChanged -= OnVideoFrameReady;
            // Pointers still pressed in this window are released before the input mapping reverts
            // to the main window's video area.
            _vm.Input?.ReleaseAllPointers();
            // 交还给主窗口视频区的尺寸映射
            _vm.UpdateInputSize((int)_vm.VideoBorderW, (int)_vm.VideoBorderH);
        };
    }

    /// <summary>
    /// Runs RefreshSource through the dispatcher, so the controls are touched only on the window's
    /// thread, whichever thread raised the event.
    /// </summary>
    private void OnVideoFrameReady() => Dispatcher.BeginInvoke(new Action(RefreshSource));

    /// <summary>GPU 模式用 D3DImage，CPU 模式用位图；都没有时显示空态。</summary>
    private void RefreshSource()
    {
        // The D3DImage wins when both exist; the cast to ImageSource lets ?? fall through to the
        // bitmap.
        ImageSource? src = (ImageSource?)_vm.D3dImage ?? _vm.VideoBitmap;
        FsImage.Source = src;
        FsImage.Visibility = src != null ? Visibility.Visible : Visibility.Collapsed;
        FsEmptyPanel.Visibility = src != null ? Visibility.Collapsed : Visibility.Visible;
        InkLayer.VideoW = _vm.VideoWidth;
        InkLayer.VideoH = _vm.VideoHeight;
    }

    // ---- 输入转发（与主窗口视频区一致：左键/触摸为手指，滚轮为滑动） ----

    private void SyncInputSize() => _vm.UpdateInputSize((int)FsImage.ActualWidth, (int)FsImage.ActualHeight);

    private void FsImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a finger. Mouse events promoted from stylus or touch input
        // are ignored because the touch handlers already forward that input.
        if (e.ChangedButton != MouseButton.Left || e.StylusDevice != null) return;
        SyncInputSize();
        // Capturing keeps move and up events arriving while the cursor is dragged outside the
        // image.
        FsImage.CaptureMouse();
        _vm.Input?.OnMouseDown(e.GetPosition(FsImage));
        e.Handled = true;
    }

    private void FsImage_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves are forwarded only during a capture begun by a left press, so hovering sends
        // nothing.
        if (!FsImage.IsMouseCaptured || e.StylusDevice != null) return;
        _vm.Input?.OnMouseMove(e.GetPosition(FsImage));
    }

    private void FsImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || !FsImage.IsMouseCaptured) return;
        _vm.Input?.OnMouseUp(e.GetPosition(FsImage));
        FsImage.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void FsImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        SyncInputSize();
        _vm.Input?.OnMouseWheel(e.GetPosition(FsImage), e.Delta);
        e.Handled = true;
    }

    private void FsImage_TouchDown(object sender, TouchEventArgs e)
    {
        SyncInputSize();
        FsImage.CaptureTouch(e.TouchDevice);
        _vm.Input?.OnTouchDown(e.TouchDevice.Id, e.GetTouchPoint(FsImage).Position);
        e.Handled = true;
    }

    private void FsImage_TouchMove(object sender, TouchEventArgs e)
    {
        _vm.Input?.OnTouchMove(e.TouchDevice.Id, e.GetTouchPoint(FsImage).Position);
        e.Handled = true;
    }

    private void FsImage_TouchUp(object sender, TouchEventArgs e)
    {
        _vm.Input?.OnTouchUp(e.TouchDevice.Id, e.GetTouchPoint(FsImage).Position);
        FsImage.ReleaseTouchCapture(e.TouchDevice);
        e.Handled = true;
    }

    /// <summary>拖文件到画面上：与主窗口视频区一样发送到当前手机（多个只发第一个）。</summary>
    private async void FsImage_Drop(object sender, DragEventArgs e)
    {
        // Anything other than a non-empty file list is ignored and left unhandled.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
        e.Handled = true;
        if (files.Length > 1)
            ToastService.Show("多文件拖放仅发送第一个: " + System.IO.Path.GetFileName(files[0]), ToastType.Warn);
        // This is an async void handler that nothing awaits, so failures are caught and logged
        // here.
        try { await _vm.SendFileAsync(files[0]); }
        catch (Exception ex) { FileLogger.LogWarn("VideoWindow 拖放发送失败: " + ex.Message); }
    }

    // ---- 标注 ----

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is string tag && Enum.TryParse(tag, out VideoEditMode mode))
        {
            // Any text still being edited is committed before the mode changes. A Tag that does
            // not name a VideoEditMode does nothing.
            CommitText();
            InkLayer.EditMode = mode;
        }
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        InkTextEdit.Visibility = Visibility.Collapsed;
        InkLayer.Clear();
    }

    private void InkLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(RootGrid);
        switch (InkLayer.EditMode)
        {
            case VideoEditMode.Click:
                InkLayer.Click(p);
                break;
            case VideoEditMode.Highlight:
                InkLayer.StartHighlight(p);
                // Capturing ties the later move and up events to this drag; MouseMove and
                // MouseLeftButtonUp act only while the capture holds.
                InkLayer.CaptureMouse();
                break;
            case VideoEditMode.Text:
                CommitText();
                _textPos = p;
                Canvas.SetLeft(InkTextEdit, p.X);
                Canvas.SetTop(InkTextEdit, p.Y);
                InkTextEdit.Text = "";
                InkTextEdit.Visibility = Visibility.Visible;
                // 等本次点击处理完再给焦点，否则焦点会被点击本身抢走
                Dispatcher.BeginInvoke(new Action(() => InkTextEdit.Focus()));
                break;
        }
        e.Handled = true;
    }

    private void InkLayer_MouseMove(object sender, MouseEventArgs e)
    {
        if (InkLayer.IsMouseCaptured) InkLayer.UpdateHighlight(e.GetPosition(RootGrid));
    }

    private void InkLayer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!InkLayer.IsMouseCaptured) return;
        InkLayer.FinishHighlight(e.GetPosition(RootGrid));
        InkLayer.ReleaseMouseCapture();
    }

    private void InkTextEdit_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape collapses the box first, so the focus loss that follows finds it hidden and
        // commits nothing.
        if (e.Key == Key.Enter) { CommitText(); e.Handled = true; }
        else if (e.Key == Key.Escape) { InkTextEdit.Visibility = Visibility.Collapsed; e.Handled = true; }
    }

    private void InkTextEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitText();

    /// <summary>把正在编辑的文字落到标注层。</summary>
    private void CommitText()
    {
        // The visibility check makes repeated calls harmless: Enter followed by the resulting
        // focus loss commits only once.
        if (InkTextEdit.Visibility != Visibility.Visible) return;
        InkTextEdit.Visibility = Visibility.Collapsed;
        InkLayer.AddText(_textPos, InkTextEdit.Text.Trim());
    }

    // ---- 鼠标高亮 ----

    private void BtnHighlight_Click(object sender, RoutedEventArgs e) => SetMouseHighlight(!HighlightOn);

    /// <summary>开关鼠标高亮光圈。</summary>
    public void SetMouseHighlight(bool on)
    {
        HighlightOn = on;
        // The circle appears immediately only when the pointer is already over the window;
        // otherwise the next move inside it shows the circle.
        MouseHighlight.Visibility = on && RootGrid.IsMouseOver ? Visibility.Visible : Visibility.Collapsed;
        if (on) MoveHighlight(Mouse.GetPosition(RootGrid));
    }

    private void RootGrid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // PreviewMouseMove tunnels, so the circle tracks the pointer even over children that
        // handle the move themselves.
        if (!HighlightOn) return;
        MouseHighlight.Visibility = Visibility.Visible;
        MoveHighlight(e.GetPosition(RootGrid));
    }

    private void RootGrid_MouseLeave(object sender, MouseEventArgs e) => MouseHighlight.Visibility = Visibility.Collapsed;

    private void MoveHighlight(Point p)
    {
        // Offsets by half the size so the circle is centred on the pointer; a 40-wide circle at x
        // 100 is placed at 80.
        Canvas.SetLeft(MouseHighlight, p.X - MouseHighlight.Width / 2);
        Canvas.SetTop(MouseHighlight, p.Y - MouseHighlight.Height / 2);
    }
}

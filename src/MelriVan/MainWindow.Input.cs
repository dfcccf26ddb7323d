/*
 * Handles the main window's input: a step-by-step guide overlay that dims everything except one
 * highlighted control, configurable keyboard and mouse hotkeys, device control buttons, a
 * brightness slider, forwarding of keyboard keys to the device as USB HID usage codes, a text send
 * box, and API log display. Each key press passes through up to three stages in
 * Window_PreviewKeyDown: diagnostic toggles when enabled, then hotkey matching, then HID
 * forwarding, and the first stage that claims the key sets Handled. The guide keeps its state in
 * _guideIndex and _guideReturnTabIndex. The brightness slider keeps its state in
 * _brightnessDragStart, where -1 means no drag is in progress, and in _brightnessSendCts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelriVan.Models;
using MelriVan.Services;
using SysButton = System.Windows.Controls.Button;

namespace MelriVan;

public partial class MainWindow
{
    // ========================================================================
    // 新手引导
    // ========================================================================

    private void ShowGuideStep()
    {
        // Does nothing while the overlay is hidden, so a stray Next or Prev click after EndGuide
        // cannot reopen or redraw it.
        if (GuideOverlay.Visibility != Visibility.Visible) return;
        // An index outside GuideSteps closes the guide instead of throwing, so stepping past the
        // last entry behaves like pressing Finish.
        if (_guideIndex < 0 || _guideIndex >= GuideSteps.Length)
        {
            EndGuide();
            return;
        }

        var step = GuideSteps[_guideIndex];
        GuideTitle.Text = step.Title;
        GuideBody.Text = step.Body;
        GuideStepIndicator.Text = $"{_guideIndex + 1} / {GuideSteps.Length}";
        // The Prev button is disabled on the first step, and the Next button reads Finish on the
        // last one, where GuideNext_Click ends the guide.
        GuidePrevBtn.IsEnabled = _guideIndex > 0;
        GuideNextBtn.Content = _guideIndex == GuideSteps.Length - 1
            ? "完成" : "下一步 ▸";

        // A negative TabIndex leaves the current tab as it is, for steps whose target does not
        // depend on a tab.
        if (MainTabControl != null && step.TabIndex >= 0)
            MainTabControl.SelectedIndex = step.TabIndex;

        // Positioning is queued at Loaded priority so that it runs after the tab switch above has
        // been laid out. Otherwise the target would still report zero size or be invisible, and
        // the bubble would fall back to the centred layout.
        Dispatcher.BeginInvoke(new Action(PositionGuideBubble), DispatcherPriority.Loaded);
    }

    private void PositionGuideBubble()
    {
        double ovW = GuideOverlay.ActualWidth, ovH = GuideOverlay.ActualHeight;
        // Before the first layout pass the overlay has no size, and no mask can be built from it.
        if (ovW <= 0 || ovH <= 0) return;

        var step = GuideSteps[_guideIndex];
        var target = FindName(step.ElementName) as FrameworkElement;

        Rect hole;
        // The target gets no hole when it is not found by name, has zero size, or is not visible.
        // In each of those cases the whole window is dimmed and the bubble is centred.
        if (target != null && target.ActualWidth > 0 && target.ActualHeight > 0 && target.IsVisible)
        {
            Rect bounds;
            try
            {
                // TransformToVisual throws when the target and the overlay share no visual
                // ancestor, so that failure is treated as having no target.
                bounds = target.TransformToVisual(GuideOverlay)
                               .TransformBounds(new Rect(0, 0, target.ActualWidth, target.ActualHeight));
            }
            catch { bounds = Rect.Empty; }
            // The hole is inflated by 6 on each side. A 100×30 target at (50,40) gives a hole of
            // 112×42 at (44,34).
            hole = bounds.IsEmpty ? Rect.Empty
                : new Rect(bounds.X - 6, bounds.Y - 6, bounds.Width + 12, bounds.Height + 12);
        }
        else
        {
            hole = Rect.Empty;
        }

        if (hole.IsEmpty)
        {
            GuideMask.Data = new RectangleGeometry(new Rect(0, 0, ovW, ovH));
            GuideHighlight.Visibility = Visibility.Collapsed;
            GuideBubble.HorizontalAlignment = HorizontalAlignment.Center;
            GuideBubble.VerticalAlignment = VerticalAlignment.Center;
            GuideBubble.Margin = new Thickness(0);
            return;
        }

        // Exclude subtracts a rectangle with radius-6 rounded corners from a full-overlay
        // rectangle. The mask paints everywhere except the target, leaving the target clearly
        // visible and clickable through the gap.
        GuideMask.Data = new CombinedGeometry
        {
            GeometryCombineMode = GeometryCombineMode.Exclude,
            Geometry1 = new RectangleGeometry(new Rect(0, 0, ovW, ovH)),
            Geometry2 = new RectangleGeometry(hole, 6, 6),
        };

        GuideHighlight.Visibility = Visibility.Visible;
        GuideHighlight.Width = hole.Width;
        GuideHighlight.Height = hole.Height;
        GuideHighlight.Margin = new Thickness(hole.X, hole.Y, 0, 0);

        // The bubble size is assumed fixed here, since its ActualSize is not measured. It goes
        // below the hole by default, flips above the hole when it would overflow the bottom, and
        // is then clamped into the overlay with a 12px margin.
        const double bubbleW = 320, bubbleH = 130, margin = 12;
        double bx = hole.X;
        double by = hole.Bottom + margin;
        // Example on a 1000×600 overlay with a hole at (700,500) of size 200×40. by = 552
        // overflows, so by = 500−12−130 = 358. bx = 700 puts the right edge past 988, so bx =
        // 1000−320−12 = 668.
        if (by + bubbleH > ovH) by = hole.Top - margin - bubbleH;
        if (by < margin) by = margin;
        if (bx + bubbleW > ovW - margin) bx = ovW - bubbleW - margin;
        if (bx < margin) bx = margin;

        // Positioning switches to Left/Top plus Margin. The centred branch above switches it back,
        // so each call fully sets the layout mode.
        GuideBubble.HorizontalAlignment = HorizontalAlignment.Left;
        GuideBubble.VerticalAlignment = VerticalAlignment.Top;
        GuideBubble.Margin = new Thickness(bx, by, 0, 0);
    }

    private void EndGuide()
    {
        GuideOverlay.Visibility = Visibility.Collapsed;
        // Clearing the mask geometry leaves no stale hole drawn from the last step if the overlay
        // is shown again before PositionGuideBubble runs.
        GuideMask.Data = null;
        GuideHighlight.Visibility = Visibility.Collapsed;
        // 还原用户原本的页签（新开关时记录了 _guideReturnTabIndex）
        if (_guideReturnTabIndex >= 0 && MainTabControl != null &&
            _guideReturnTabIndex < MainTabControl.Items.Count &&
            MainTabControl.SelectedIndex != _guideReturnTabIndex)
        {
            MainTabControl.SelectedIndex = _guideReturnTabIndex;
        }
        // Setting the field to -1 marks that no tab is waiting to be restored, so a second
        // EndGuide call leaves the selected tab alone.
        _guideReturnTabIndex = -1;
        // 强制把已落定的叠层布局刷出来——避免再打开时残留上一步的描边/气泡位置直闪
        GuideOverlay.UpdateLayout();
    }

    private void GuideNext_Click(object sender, RoutedEventArgs e)
    {
        // On the last step Next finishes the guide instead of moving the index past the end.
        if (_guideIndex >= GuideSteps.Length - 1) { EndGuide(); return; }
        _guideIndex++;
        ShowGuideStep();
    }

    private void GuidePrev_Click(object sender, RoutedEventArgs e)
    {
        // On the first step Prev is ignored, which matches the button being disabled there.
        if (_guideIndex <= 0) return;
        _guideIndex--;
        ShowGuideStep();
    }

    private void GuideSkip_Click(object sender, RoutedEventArgs e) => EndGuide();

    private void GuideOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // When the window is resized the hole and bubble are recomputed, because both use absolute
        // overlay coordinates.
        if (GuideOverlay.Visibility == Visibility.Visible)
            PositionGuideBubble();
    }

    // ========================================================================
    // 全局热键（设置里可自定义 · HotkeyManager）
    // ========================================================================

    /// <summary>
    /// WM_KEYDOWN 分流（窗口/设备/媒体/输入）。命中 → 派发 InvokeHotkeyAction 并返回 true；
    /// 焦点在文本框内一律放行（WPF）。
    /// </summary>
    private bool HandleHotkeyKeyDown(KeyEventArgs e)
    {
        // A key that matches a hotkey is claimed here. Window_PreviewKeyDown then returns before
        // forwarding, so the device never sees that key.
        if (!TryMatchHotkey(e, out var hk)) return false;
        // 连发只吞不派发
        if (!e.IsRepeat) InvokeHotkeyAction(hk.Id);
        // Auto-repeat events of a matched hotkey still return true. Holding the key fires the
        // action once while the repeats are swallowed, instead of leaking to the device.
        return true;
    }

    /// <summary>
    /// WM_KEYUP 分流 —— 命中热键时吞掉松键，不派发动作。
    /// </summary>
    private bool HandleHotkeyKeyUp(KeyEventArgs e)
    {
        // The key-up of a hotkey is swallowed as well, so the device never receives an unpaired
        // release for a key it was never told was pressed.
        return TryMatchHotkey(e, out _);
    }

    /// <summary>
    /// 鼠标中键/侧键热键分流（只走按下路）。仅中键/侧键可作为热键（见
    /// <see cref="HotkeyManager.TryParseGesture"/>），其它键一律放行；焦点在文本框内也照常派发
    /// （与键盘热键不同——鼠标键不产生文本输入）。
    /// </summary>
    private bool HandleHotkeyMouseDown(MouseButtonEventArgs e)
    {
        var mb = e.ChangedButton;
        // Only middle, XButton1 and XButton2 are considered. Left and right clicks always pass
        // through untouched.
        if (mb != MouseButton.XButton1 && mb != MouseButton.XButton2 && mb != MouseButton.Middle)
            return false;
        var mods = Keyboard.Modifiers;
        // Actions scoped to Mirror only count while tab 0 is selected. On other tabs their
        // gestures are skipped and the search continues with later actions.
        bool onMirror = MainTabControl?.SelectedIndex == 0;
        foreach (var act in HotkeyManager.Actions)
        {
            if (act.Scope == HotkeyScope.Mirror && !onMirror) continue;
            string? gesture = HotkeyManager.ResolveGesture(_vm.Config, act.Id);
            if (gesture == null) continue;
            if (!HotkeyManager.TryParseGesture(gesture, out var hk)) continue;
            if (!hk.Matches(mods, mb)) continue;
            // The first action in HotkeyManager.Actions whose gesture matches wins. If two actions
            // share a gesture, the later one is never reached.
            InvokeHotkeyAction(act.Id);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 按当前按键 + 修饰键在热键表里找命中的动作；焦点在文本框内一律不命中。
    /// </summary>
    private bool TryMatchHotkey(KeyEventArgs e, out HotkeyAction? matched)
    {
        matched = null;
        // Typing inside a TextBox or PasswordBox never triggers a keyboard hotkey, so gestures
        // made of plain keys stay usable as text.
        if (IsTextInputFocused()) return false;
        // When Alt is involved WPF reports Key.System and places the real key in SystemKey.
        // Without unwrapping it, Alt-based gestures could never match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.None) return false;
        var mods = Keyboard.Modifiers;
        // Scope filtering and first-match order are the same as in HandleHotkeyMouseDown. Only the
        // matched input differs: a Key here, a MouseButton there.
        bool onMirror = MainTabControl?.SelectedIndex == 0;
        foreach (var act in HotkeyManager.Actions)
        {
            if (act.Scope == HotkeyScope.Mirror && !onMirror) continue;
            string? gesture = HotkeyManager.ResolveGesture(_vm.Config, act.Id);
            if (gesture == null) continue;
            if (!HotkeyManager.TryParseGesture(gesture, out var hk)) continue;
            if (!hk.Matches(mods, key)) continue;
            matched = act;
            return true;
        }
        return false;
    }

    private void InvokeHotkeyAction(string id)
    {
        switch (id)
        {
            // —— 窗口 ——
            case HotkeyActions.NextDevice: CycleActiveDevice(+1); break;
            // Most cases call the same click handlers as the toolbar buttons, so a hotkey behaves
            // exactly like clicking the button.
            case HotkeyActions.PrevDevice: CycleActiveDevice(-1); break;
            case HotkeyActions.FirstDevice: SwitchToFirstDevice(); break;

            // —— 媒体/输入 ——
            case HotkeyActions.SendBack: _vm.SendSysKey(Protocol.SysKey.BACK); break;
            case HotkeyActions.SendHome: _vm.SendSysKey(Protocol.SysKey.HOME); break;
            case HotkeyActions.SendRecent: _vm.SendSysKey(Protocol.SysKey.RECENT); break;
            case HotkeyActions.SendVolUp: _vm.SendSysKey(Protocol.SysKey.VOL_UP); break;
            case HotkeyActions.SendVolDown: _vm.SendSysKey(Protocol.SysKey.VOL_DOWN); break;

            // —— 窗口快捷键 ——
            case HotkeyActions.FullScreen: VideoMaxBtn_Click(this, new RoutedEventArgs()); break;

            // —— 音频/虚拟摄像头 ——
            case HotkeyActions.AudioForward: BtnAudioForward_Click(this, new RoutedEventArgs()); break;
            // BtnVirtualCam is passed as sender because BtnVirtualCam_Click returns early unless
            // its sender is a ToggleButton, and it writes the resulting state back into that
            // button.
            case HotkeyActions.VirtualCamera: BtnVirtualCam_Click(BtnVirtualCam, new RoutedEventArgs()); break;

            // —— 剪贴板 / 设置 / 剧本箱 ——
            case HotkeyActions.ClipboardSync:
                // A real click on a ToggleButton flips IsChecked before Click fires. Calling the
                // handler directly does not, so the flip is done by hand first to give the handler
                // the same state a click would.
                BtnClipboardSync.IsChecked = !(BtnClipboardSync.IsChecked ?? false);
                BtnClipboardSync_Click(BtnClipboardSync, new RoutedEventArgs());
                break;
            case HotkeyActions.OpenSettings: BtnSettings_Click(this, new RoutedEventArgs()); break;
            case HotkeyActions.OpenScript: BtnOpenScriptWindow_Click(this, new RoutedEventArgs()); break;
            // 快捷话术页独立弹窗
            case HotkeyActions.OpenPhrase: OpenPhraseWindow(); break;
            case HotkeyActions.OpenWireless: OpenWirelessWindow(); break;
            default:
                // An id with no case is only logged, so a configured action without a handler is
                // ignored at runtime.
                FileLogger.LogWarn(FileLogger.Category.System, "未知热键动作：" + id);
                break;
        }
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e) => _vm.SendSysKey(Protocol.SysKey.BACK);
    private void BtnHome_Click(object sender, RoutedEventArgs e) => _vm.SendSysKey(Protocol.SysKey.HOME);
    private void BtnRecent_Click(object sender, RoutedEventArgs e) => _vm.SendSysKey(Protocol.SysKey.RECENT);
    private void BtnVolDown_Click(object sender, RoutedEventArgs e) => _vm.SendSysKey(Protocol.SysKey.VOL_DOWN);
    private void BtnVolUp_Click(object sender, RoutedEventArgs e) => _vm.SendSysKey(Protocol.SysKey.VOL_UP);

    // 亮度滑块：松手时把滑块位移换算成若干次亮度键，在后台逐次发送。
    private void BrightnessSlider_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (BrightnessSlider == null) return;
        // The value at drag start is kept for the unknown-brightness branch. Any value of zero or
        // more also signals to OnDeviceBrightnessChanged that a drag is in progress.
        _brightnessDragStart = BrightnessSlider.Value;   // 按下瞬间当前状态
    }

    private void BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (sender is not Slider slider || _brightnessDragStart < 0) return;   // 程序化 Value 改动触发时跳过
        double sliderStart = _brightnessDragStart;   // 按下时的滑块值
        double sliderEnd = slider.Value;
        // The marker is reset before any early return below, so device brightness updates can move
        // the slider again.
        _brightnessDragStart = -1;

        var activeDevice = _vm.ActiveDevice;
        int curPct = activeDevice?.BrightnessPct ?? -1;    // 当前亮度百分比（-1=未知）
        int key;                                   // 亮度键：18=往大，19=往小
        int pressCount;
        // The two ends of the slider send a fixed 30 presses regardless of the current level, so
        // the device reliably reaches its minimum or maximum even when the estimate is off.
        if (sliderEnd >= 99.5)                     // 拖到顶 → 连发 30 次往大
        {
            pressCount = 30;
            key = Protocol.SysKey.BRIGHTNESS_UP;
        }
        else if (sliderEnd <= 0.5)                 // 拖到底 → 连发 30 次往小
        {
            pressCount = 30;
            key = Protocol.SysKey.BRIGHTNESS_DOWN;
        }
        else if (curPct >= 0)                      // 已知当前亮度 → 与目标之差每 6.7% 一次
        {
            // Example: a current level of 40 and a release at 70 give |30|/6.7 ≈ 4.48, which
            // rounds up to 5 presses. Any nonzero gap yields at least one press.
            pressCount = (int)Math.Ceiling(Math.Abs(sliderEnd - curPct) / 6.7);
            key = sliderEnd > curPct ? Protocol.SysKey.BRIGHTNESS_UP : Protocol.SysKey.BRIGHTNESS_DOWN;
        }
        else                                       // 未知当前亮度 → 按滑块位移每 5% 一次
        {
            // Math.Round uses banker's rounding by default. A drag from 20 to 32.5 gives 12.5/5 =
            // 2.5, which rounds to 2 presses, and a drag shorter than 2.5 gives 0 presses and
            // returns below.
            pressCount = (int)Math.Round(Math.Abs(sliderEnd - sliderStart) / 5.0);
            key = sliderEnd > sliderStart ? Protocol.SysKey.BRIGHTNESS_UP : Protocol.SysKey.BRIGHTNESS_DOWN;
        }

        if (pressCount <= 0) return;
        // Only one press sequence runs at a time. The previous token is cancelled before it is
        // disposed, and the field then holds the new token, which the next drag will cancel in
        // turn.
        _brightnessSendCts?.Cancel();                // 打断上一次还没发完的连续脉冲
        _brightnessSendCts?.Dispose();
        var cts = new CancellationTokenSource();
        _brightnessSendCts = cts;
        // The count is capped at 30, the same number used by the end-of-track branches.
        int repeatCount = Math.Min(pressCount, 30);
        // The loop runs on a thread-pool thread so the pauses between presses do not block the UI
        // thread. It receives the key, the count and its own token, so a later drag can cut it
        // short.
        Task.Run(new BrightnessSendContext { window = this, key = key, repeatCount = repeatCount, cts = cts }.SendKeysLoop);
    }

    /// <summary>
    /// 收到设备亮度后刷新亮度滑块以反映当前状态；拖动中或亮度未知时不刷新。
    /// </summary>
    private void OnDeviceBrightnessChanged(DeviceInfo dev)
    {
        // Only the active device drives the single brightness slider. Reports from other devices
        // are ignored.
        if (!dev.IsActive || BrightnessSlider == null) return;
        if (_brightnessDragStart >= 0) return;        // 拖动中跳过，避免把滑块拉回
        if (dev.BrightnessPct < 0) return;            // 未知亮度位置不刷新滑块
        // Setting Value from code does not start a drag, so _brightnessDragStart stays -1 and
        // DragCompleted's guard stays armed.
        BrightnessSlider.Value = dev.BrightnessPct;
    }

    private void BtnAudioForwardToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // The click is marked handled so it stops bubbling to the enclosing elements. The target
        // device comes from the button's DataContext, not from the active device.
        e.Handled = true;
        if (fe.DataContext is not DeviceInfo dev) return;
        _vm.SetAudioForward(dev, !dev.IsAudioForward);
        // The icon reflects only the active device. Toggling another device's forwarding leaves it
        // unchanged, but refreshing it here does no harm.
        UpdateAudioForwardUi();
    }

    private void BtnAudioForward_Click(object sender, RoutedEventArgs e)
    {
        // A null result means nothing was toggled, and the icon is left as it was.
        if (_vm.ToggleActiveAudioForward() == null) return;
        UpdateAudioForwardUi();
    }

    private void UpdateAudioForwardUi()
    {
        bool on = _vm.ActiveDevice?.IsAudioForward ?? false;
        if (BtnAudioForwardIcon != null)
            BtnAudioForwardIcon.Data = (Geometry)FindResource(
                on ? "IconAudioForwardOn" : "IconAudioForwardOff");
        if (BtnAudioForward != null)
            BtnAudioForward.ToolTip = on ? "关闭音频转播" : "开启音频转播";
    }

    private void BtnVirtualCam_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tb) return;
        // The button state is set from the view model's returned state instead of the click's own
        // toggle, so it shows the real outcome.
        tb.IsChecked = _vm.ToggleVirtualCamera();
    }

    private void BtnPlayNotify_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        e.Handled = true;
        // The device id comes from the button's Tag. An empty or missing id makes the click a
        // no-op, though it is still marked handled.
        if (fe.Tag is string id && !string.IsNullOrEmpty(id))
            _vm.PlayDeviceBeep(id);
    }

    private void BtnReconnect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        e.Handled = true;
        if (fe.Tag is string id && !string.IsNullOrEmpty(id))
            _vm.ReconnectDevice(id);
    }

    // ========================================================================
    // 键盘转发：WPF Key → USB‑HID 键码（依用户设置开关）
    // ========================================================================

    public void SetKeyboardForwarding(bool on) => _keyboardForwarding = on;

    /// <summary>
    /// Keys are mapped to USB HID keyboard usage IDs. Keys missing from this table, such as numpad
    /// keys, are not forwarded. The loops rely on Key.A–Z, D0–D9 and F1–F12 being contiguous in the
    /// WPF Key enum.
    /// </summary>
    private static Dictionary<Key, byte> BuildKeyToHidUsage()
    {
        var d = new Dictionary<Key, byte>();
        for (int i = 0; i < 26; i++) d[Key.A + i] = (byte)(0x04 + i);          // A-Z
        // Digit 1 maps to usage 0x1E and digit 9 to 0x26. 0 comes after 9 in the HID order, so D0
        // gets 0x27 separately.
        for (int i = 0; i < 9; i++) d[Key.D1 + i] = (byte)(0x1E + i);          // 1-9
        d[Key.D0] = 0x27;
        for (int i = 0; i < 12; i++) d[Key.F1 + i] = (byte)(0x3A + i);          // F1-F12
        // Left and right modifiers get distinct usages 0xE0–0xE7, so the device can tell left
        // Shift from right Shift.
        d[Key.LeftCtrl] = 0xE0; d[Key.LeftShift] = 0xE1; d[Key.LeftAlt] = 0xE2;
        d[Key.LWin] = 0xE3; d[Key.RightCtrl] = 0xE4; d[Key.RightShift] = 0xE5;
        d[Key.RightAlt] = 0xE6; d[Key.RWin] = 0xE7;
        d[Key.Back] = 0x2A; d[Key.Tab] = 0x2B; d[Key.Return] = 0x28;
        d[Key.Space] = 0x2C; d[Key.Escape] = 0x29;
        d[Key.OemMinus] = 0x2D; d[Key.OemPlus] = 0x2E;
        d[Key.OemOpenBrackets] = 0x2F; d[Key.OemCloseBrackets] = 0x30;
        d[Key.OemPipe] = 0x31; d[Key.OemSemicolon] = 0x33; d[Key.OemQuotes] = 0x34;
        d[Key.OemTilde] = 0x35; d[Key.OemComma] = 0x36; d[Key.OemPeriod] = 0x37;
        d[Key.OemQuestion] = 0x38;
        d[Key.Insert] = 0x49; d[Key.Home] = 0x4A; d[Key.PageUp] = 0x4B;
        d[Key.Delete] = 0x4C; d[Key.End] = 0x4D; d[Key.PageDown] = 0x4E;
        d[Key.Right] = 0x4F; d[Key.Left] = 0x50; d[Key.Down] = 0x51; d[Key.Up] = 0x52;
        d[Key.NumLock] = 0x53; d[Key.Scroll] = 0x47; d[Key.CapsLock] = 0x39;
        d[Key.PrintScreen] = 0x46; d[Key.Pause] = 0x48;
        return d;
    }

    /// <summary>
    /// 焦点在输入框（WPF TextBox/PasswordBox）时返回 true —— 热键与键盘转发都把输入让给输入框。
    /// </summary>
    private static bool IsTextInputFocused()
    {
        var focused = Keyboard.FocusedElement;
        // Only these two control types count as text input. Other editable controls do not block
        // hotkeys or forwarding.
        return focused is TextBox or PasswordBox;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // —— 诊断用：逐项切换排查（F4=边框 F5=拖放 F6=钩子 F7=裸窗口 F8=扫描 F9=内容 F10=轮播）。
        //           按一下=切换该项，再按恢复。
        if (StandardChromeExperiment && DebugBisectHotkeys &&
            (e.Key >= Key.F4 && e.Key <= Key.F6 ||
             e.Key >= Key.F7 && e.Key <= Key.F10))
        {
            ExperimentToggle(e.Key);
            e.Handled = true;
            return;
        }

        // WPF PreviewKeyDown 先管窗口快捷键（设备切换 / 控制键 / 场景快捷键），未命中再转发给设备。
        if (HandleHotkeyKeyDown(e)) { e.Handled = true; return; }
        if (!_keyboardForwarding) return;
        // Auto-repeats are not forwarded. The device gets one key-down per physical press and the
        // matching key-up from Window_PreviewKeyUp.
        if (e.IsRepeat) return;
        if (IsTextInputFocused()) return;   // 输入框里打字时不再注入合成能力
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.None) return;
        if (!KeyToHidUsage.TryGetValue(key, out byte code)) return;

        // The key is marked handled only after it was actually sent. When there is no input
        // channel it stays available to normal WPF handling.
        if (!_vm.SendHidKey(code, down: true)) return;   // 无 Input 通道 → 放行给窗口
        e.Handled = true;
    }

    /// <summary>
    /// 窗口鼠标按下拦截 —— 中键/侧键热键，命中则吞掉该次按下。
    /// </summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Handling only the press means the matching release still reaches the window.
        if (HandleHotkeyMouseDown(e)) e.Handled = true;
    }

    /// <summary>
    /// 诊断切换。F4=边框 F5=拖放 F6=钩子 F7=裸窗口 F8=扫描 F9=内容 F10=轮播；
    /// 切换后把各项状态写进窗口标题。
    /// </summary>
    private void ExperimentToggle(Key key)
    {
        try
        {
            // —— F7=裸窗口：另开一个不带任何内容的普通窗口作对照
            if (key == Key.F7)
            {
                // F7 toggles a separate plain window. The field both holds the window and records
                // whether it is open, so it is set to null after Close.
                if (_expPlainWindow == null)
                {
                    _expPlainWindow = new Window
                    {
                        Title = "Experiment: PLAIN",
                        Width = 1400, Height = 820,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = 1560, Top = 120,
                        WindowStyle = WindowStyle.SingleBorderWindow,
                        Background = System.Windows.Media.Brushes.DarkSlateGray,
                        Owner = null,
                    };
                    _expPlainWindow.Show();
                }
                else
                {
                    _expPlainWindow.Close();
                    _expPlainWindow = null;
                }
            }
            // —— F6=窗口消息钩子与剪贴板监听
            if (key == Key.F6 && _hwnd != IntPtr.Zero)
            {
                var src = System.Windows.Interop.HwndSource.FromHwnd(_hwnd);
                if (_expHookOn)
                {
                    src?.RemoveHook(WndProc);
                    // Failures of the clipboard listener calls are swallowed, so the hook state
                    // still flips even if the listener call fails.
                    try { RemoveClipboardFormatListener(_hwnd); } catch { }
                }
                else
                {
                    src?.AddHook(WndProc);
                    try { AddClipboardFormatListener(_hwnd); } catch { }
                }
                _expHookOn = !_expHookOn;
            }
            if (key == Key.F5)
            {
                // —— F5=根元素 AllowDrop
                if (Content is FrameworkElement rootEl)
                {
                    rootEl.SetValue(UIElement.AllowDropProperty, !_expDropOn);
                    _expDropOn = !_expDropOn;
                }
            }
            if (key == Key.F4)
            {
                // —— F4=边框（ResizeMode：CanResize ↔ CanResizeWithGrip）
                ResizeMode = _expGripOn ? ResizeMode.CanResize : ResizeMode.CanResizeWithGrip;
                _expGripOn = !_expGripOn;
            }
            if (key == Key.F8)
            {
                // —— F8=扫描开关
                _expScanOn = !_expScanOn;
                _vm.SetScanEnabled(_expScanOn);
            }
            if (key == Key.F9)
            {
                // —— F9=窗口内容显示/隐藏
                _expContentOn = !_expContentOn;
                if (Content is FrameworkElement cf) cf.Visibility = _expContentOn ? Visibility.Visible : Visibility.Hidden;
            }
            if (key == Key.F10)
            {
                // —— F10=轮播计时器 ——
                _expCarouselOn = !_expCarouselOn;
                // Without a carousel timer the flag is forced to on, so pressing F10 has no effect
                // on the state shown in the title.
                if (_carouselTimer == null) { _expCarouselOn = true; }
                else if (_expCarouselOn) _carouselTimer.Start();
                else _carouselTimer.Stop();
            }
            // Every toggle rewrites the whole title with all flags, so the title always shows the
            // combined state rather than just the last change.
            Title = $"Exp hook={( _expHookOn?"ON":"-")} drop-AllowDrop={(_expDropOn?"on":"off")} resizeMode={(_expGripOn?"on":"off")} scan={(_expScanOn?"on":"off")} content={(_expContentOn?"on":"off")} carousel={(_expCarouselOn?"on":"off")}";
        }
        catch (Exception ex) { Title = "Exp ERR: " + ex.Message; }
    }

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // WPF KeyUp 先交给热键分流，未命中再把松键转发给设备。
        if (HandleHotkeyKeyUp(e)) { e.Handled = true; return; }
        // Key-up uses the same filters as key-down except the repeat check, which does not apply
        // to releases.
        if (!_keyboardForwarding || IsTextInputFocused()) return;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.None) return;
        if (!KeyToHidUsage.TryGetValue(key, out byte code)) return;
        if (_vm.SendHidKey(code, down: false)) e.Handled = true;
    }

    /// <summary>窗口失焦时松开所有按键/触点，避免残留按下状态。</summary>
    private void Window_Deactivated(object sender, EventArgs e)
    {
        // Keys or touches held when focus leaves would otherwise stay pressed on the device,
        // because their release events go to another window.
        _vm.ReleaseHidKeys();
        _vm.Input?.ReleaseAllPointers();
    }

    private void BtnSendText_Click(object sender, RoutedEventArgs e)
    {
        // Empty text is neither sent nor cleared. The box is cleared only after a send.
        string text = ImeInputBox.Text;
        if (!string.IsNullOrEmpty(text))
        {
            _vm.SendText(text);
            ImeInputBox.Clear();
        }
    }

    private void BtnClearText_Click(object sender, RoutedEventArgs e)
    {
        // Clearing acts on both sides: the device's text and the local box.
        _vm.ClearText();
        ImeInputBox.Clear();
    }

    private void ImeInputBox_KeyDown(object sender, KeyEventArgs e)
    {
        bool enterToSend = _vm.Config.EnterToSend;
        if (e.Key == Key.Enter)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // With EnterToSend on, Enter and Ctrl+Enter send, while Shift+Enter falls through to
            // normal box handling. With it off, only Ctrl+Enter sends. Ctrl+Shift+Enter sends in
            // both modes.
            bool send = (enterToSend && !shift) || ctrl;
            if (send)
            {
                BtnSendText_Click(sender, e);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// 日志回调：只把 Api 分类的日志行投递到界面线程，追加进 API 日志视图。
    /// </summary>
    private void OnLineLogged(string line, FileLogger.Level level,
                              FileLogger.Category category)
    {
        // Only Api-category lines reach the view. The check runs before dispatching, so other
        // categories never queue UI work.
        if (category != FileLogger.Category.Api) return;
        // The line, level and category are packed into a LogAppender, and its AppendLogEntry runs
        // later on the dispatcher thread.
        Dispatcher.BeginInvoke(new Action(new LogAppender { window = this, line = line, level = level, category = category }.AppendLogEntry));
    }

    private void UpdateLogCount()
    {
        // The text shows the number of entries currently held in _logs.
        LogCountText.Text = $"{_logs.Count} 条";
    }
}

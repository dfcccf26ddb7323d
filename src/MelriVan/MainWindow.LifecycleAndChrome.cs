using System;
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;
using QrCoder = QRCoder;
using MelriVan.ViewModels;
using System.Net.NetworkInformation;
using Localization;
using App.Models;

namespace MelriVan;

public partial class MainWindow : Window
{
    /// <summary>阴影层外扩边距（DIP）</summary>
    private const double ShadowLayerPad = 24.0;

    public MainWindow()
    {
        var stopwatch = Stopwatch.StartNew();
        InitializeComponent();
        FileLogger.LogInfo(UiStrings.eua() + stopwatch.ElapsedMilliseconds + UiStrings.eub());

        if (StandardChromeExperiment)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ChromeTitleBar.Visibility = Visibility.Collapsed;
            WindowRootGrid.RowDefinitions[0].Height = new GridLength(0);
        }
        // Keeps the window 20 DIP smaller than the work area on small screens.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 20);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 20);
        DataContext = _vm;
        UpdateThemeButton();
        ThemeManager.ThemeChanged += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateThemeButton));

        var cfg = ConfigManager.Load();
        _backendBaseUrl = SiteApiClient.BaseUrl;
        _keyboardForwarding = cfg.KeyboardForwarding;
        _carouselHttp = new HttpClient();
        InitAuthEvents();
        FileLogger.LogInfo(UiStrings.euc() + stopwatch.ElapsedMilliseconds + UiStrings.eub());

        _vm.VipLimitPrompt += OnVipLimitPrompt;
        ToastHost.ItemsSource = ToastService.Items;
        ToastService.Items.CollectionChanged += (_, _) =>
        {
            ToastHost.Visibility = ToastService.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        ElevatedHelper.UacDeclined += OnUacDeclined;
        _vm.DeviceLimitExceeded += OnDeviceLimitExceeded;
        _vm.FileProgress += OnFileProgress;
        _vm.ActiveDeviceChanged += OnActiveDeviceChanged;
        _vm.DeviceBrightnessChanged += OnDeviceBrightnessChanged;
        Loaded += (_, _) =>
        {
            if (_vm.Config.CenterCollapsed)
                SetCenterCollapsed(true);
            StartMarquee();
            UpdateApkDownloadEntries();
            if (App.WindowSmoke)
                Dispatcher.BeginInvoke(new Action(RunWindowSmoke), DispatcherPriority.ApplicationIdle);
            if (!_vm.Config.GuideShown)
            {
                // GuideShown is saved only after StartGuide returns. If it throws, the guide runs
                // again on the next launch.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        StartGuide();
                        _vm.Config.GuideShown = true;
                        _vm.SaveConfig();
                    }
                    catch { }
                }), DispatcherPriority.ApplicationIdle);
            }
        };
        DeviceGrid.Loaded += ApplyCardSize;
        DeviceGrid.ItemsSource = _vm.Devices;
        // BeginInvoke moves view-model notifications onto the dispatcher before they touch UI
        // elements.
        _vm.PropertyChanged += name => Dispatcher.BeginInvoke(new Action(() => ApplyStatusUpdate(name)));
        _vm.VideoFrameReady += RenderMainFrame;
        FileLogger.LogInfo(UiStrings.eud() + stopwatch.ElapsedMilliseconds + UiStrings.eub());

        _vm.VideoResizeRequested += sizeInfo =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Auth?.IsLoggedIn != true) return;
                AdjustVideoColumnWidth();
            }));
        };
        StateChanged += (_, _) =>
        {
            bool maximized = WindowState == WindowState.Maximized;
            if (maximized && !_isMaximized)
            {
                // Restore bounds are captured only on the change into the maximized state.
                // Zero-size bounds are ignored, so the last valid values are kept.
                var bounds = RestoreBounds;
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    _restoreLeft = bounds.Left;
                    _restoreTop = bounds.Top;
                    _restoreWidth = bounds.Width;
                    _restoreHeight = bounds.Height;
                }
                _isMaximized = true;
            }
            else if (!maximized && WindowState == WindowState.Normal)
            {
                _isMaximized = false;
            }
            string fmt = UiStrings.eit();
            FileLogger.Log(UiStrings.evt() + WindowState
                + UiStrings.evu() + _isMaximized
                + UiStrings.evv() + ActualWidth.ToString(fmt)
                + UiStrings.ekl() + ActualHeight.ToString(fmt)
                + UiStrings.etj() + LeftColumn.ActualWidth.ToString(fmt)
                + UiStrings.evs() + CenterColumn.ActualWidth.ToString(fmt)
                + UiStrings.etk() + RightColumn.ActualWidth.ToString(fmt));
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Content is FrameworkElement root)
                {
                    root.InvalidateMeasure();
                    // Layout is brought up to date first, so AdjustVideoColumnWidth reads the
                    // column widths of the new state.
                    UpdateLayout();
                }
                AdjustVideoColumnWidth();
            }), DispatcherPriority.Loaded);
        };

        LogList.ItemsSource = _logs;
        // Only recent lines in the Api category are loaded into the log list.
        foreach (var (line, level, category) in FileLogger.GetRecent())
        {
            if (category == FileLogger.Category.Api)
                _logs.Add(new LogEntry(line, level, category));
        }
        UpdateLogCount();
        FileLogger.LineLogged += OnLineLogged;
    }

    private void EnsureShadowLayer()
    {
        if (_shadowLayer != null) return;
        _shadowLayer = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            IsHitTestVisible = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // The 24 DIP margin leaves room around the black border for the 22 px blur, which keeps
        // the shadow from being clipped at the layer's edge.
        var shadowBorder = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.Black,
            Margin = new Thickness(ShadowLayerPad),
            CornerRadius = new CornerRadius(4.0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.35,
                Color = System.Windows.Media.Colors.Black
            }
        };
        _shadowLayer.Content = shadowBorder;
        _shadowLayer.Show();
        // The handle only exists after Show, so the extended style is set after it.
        // WS_EX_TRANSPARENT lets mouse input pass through the shadow, and WS_EX_NOACTIVATE keeps
        // it from taking focus.
        var shadowHwnd = new WindowInteropHelper(_shadowLayer).Handle;
        if (shadowHwnd != IntPtr.Zero)
        {
            int exStyle = GetWindowLong(shadowHwnd, GWL_EXSTYLE);
            SetWindowLong(shadowHwnd, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);
        }
        SyncShadowLayer();
    }

    private void SyncShadowLayer()
    {
        // No shadow is shown while maximized, minimized or being dragged. A window with zero size
        // is skipped, so the layer is never given a negative extent.
        if (_shadowLayer == null || !_shadowLayer.IsLoaded || _shadowSuspended) return;
        if (WindowState != WindowState.Normal)
        {
            _shadowLayer.Hide();
            return;
        }
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        _shadowLayer.Show();
        _shadowLayer.Left = Left - ShadowLayerPad;
        _shadowLayer.Top = Top - ShadowLayerPad;
        _shadowLayer.Width = w + ShadowLayerPad * 2;
        _shadowLayer.Height = h + ShadowLayerPad * 2;
        // Passing the main window as hwndInsertAfter puts the shadow directly below it in z-order.
        // The flags keep SetWindowPos from moving, sizing or activating the shadow.
        var mainHwnd = new WindowInteropHelper(this).Handle;
        var shadowHwnd = new WindowInteropHelper(_shadowLayer).Handle;
        if (mainHwnd != IntPtr.Zero && shadowHwnd != IntPtr.Zero)
        {
            // SWP_NOSIZE|SWP_NOMOVE|SWP_NOACTIVATE
            SetWindowPos(shadowHwnd, mainHwnd, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }
    }

    /// <summary>设置标题栏暗色模式（保留标准标题栏设置为暗色）</summary>
    private void ApplyTitleBarDarkMode()
    {
        if (_hwnd == IntPtr.Zero) return;
        try
        {
            int isDark = ThemeManager.Current == UiStrings.eny() ? 1 : 0;
            // Windows 10 1903+: DWMWA_USE_IMMERSIVE_DARK_MODE = 20
            int hr = DwmSetWindowAttribute(_hwnd, 20, ref isDark, sizeof(int));
            // A non-zero HRESULT means attribute 20 was rejected, so the older attribute 19 is
            // tried instead.
            if (hr != 0)
            {
                // Windows 10 1809/1903: DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19
                DwmSetWindowAttribute(_hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref isDark, sizeof(int));
            }
            // 强制刷新活动/非活动标题栏渲染
            nint active = IsActive ? 1 : 0;
            // Sending the opposite activation state and then the real one forces the caption to
            // redraw in the new colors and leaves it in the correct state.
            nint inactive = IsActive ? 0 : 1;
            SendMessage(_hwnd, WM_NCACTIVATE, inactive, IntPtr.Zero);
            SendMessage(_hwnd, WM_NCACTIVATE, active, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("ApplyTitleBarDarkMode 失败: " + ex.Message);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var helper = new WindowInteropHelper(this);
        var handle = helper.Handle;
        var hwndSource = HwndSource.FromHwnd(handle);
        hwndSource?.AddHook(WndProc);
        _hwnd = handle;
        try
        {
            AddClipboardFormatListener(handle);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("AddClipboardFormatListener 失败: " + ex.Message);
        }

        if (StandardChromeExperiment)
        {
            ApplyTitleBarDarkMode();
            ThemeManager.ThemeChanged += (_, _) => ApplyTitleBarDarkMode();
            return;
        }

        try
        {
            int disable = 1;
            // DWMWA_TRANSITIONS_FORCEDISABLED = 3
            DwmSetWindowAttribute(handle, 3, ref disable, sizeof(int));
        }
        catch { }

        // 阴影层：由主窗口窗口驱动
        EnsureShadowLayer();
        LocationChanged += (_, _) => SyncShadowLayer();
        SizeChanged += (_, _) => SyncShadowLayer();
        StateChanged += (_, _) => SyncShadowLayer();
        Activated += (_, _) => SyncShadowLayer();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) _shadowLayer?.Hide();
            else SyncShadowLayer();
        };
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            handled = true;
            try
            {
                if (_clipboardSyncOn && Clipboard.ContainsText())
                {
                    string curText = Clipboard.GetText();
                    // Skipped text does not update LastSyncedClip. Text equal to the last one sent
                    // is not sent again.
                    if (curText != _vm.LastSyncedClip && !IsSensitiveClipboardText(curText))
                    {
                        // The value is recorded before sending, so it counts as synced even when
                        // there is no active session.
                        _vm.LastSyncedClip = curText;
                        _vm.GetActiveSession()?.SendClipboardSet(curText);
                    }
                }
            }
            catch { }
            return IntPtr.Zero;
        }

        // While a drag is in progress, a new rectangle is let through at most once every 40 ms.
        // Any proposal that arrives sooner is stored, and the last applied rectangle is written
        // back into lParam, so the window keeps its size. WM_EXITSIZEMOVE then applies the stored
        // proposal, so the final size is never lost.
        if (msg == WM_SIZING && !StandardChromeExperiment)
        {
            var now = Environment.TickCount64;
            if (_sizingThrottleRect.HasValue && now - _lastSizingApply < 40)
            {
                _sizingLastProposal = Marshal.PtrToStructure<NativeRect>(lParam);
                Marshal.StructureToPtr(_sizingThrottleRect.Value, lParam, false);
            }
            else
            {
                _lastSizingApply = now;
                _sizingThrottleRect = Marshal.PtrToStructure<NativeRect>(lParam);
                _sizingLastProposal = null;
            }
            handled = true;
            return IntPtr.Zero;
        }

        if (msg == WM_ENTERSIZEMOVE)
        {
            // The shadow is hidden for the whole move or resize, and SyncShadowLayer does nothing
            // until WM_EXITSIZEMOVE clears the flag.
            _shadowSuspended = true;
            _sizingThrottleRect = null;
            try
            {
                _shadowLayer?.Hide();
            }
            catch { }
        }

        if (msg == WM_EXITSIZEMOVE)
        {
            if (_sizingLastProposal.HasValue)
            {
                var p = _sizingLastProposal.Value;
                // Applies the last proposal that was held back by the throttle. 0x0004|0x0010 is
                // SWP_NOZORDER|SWP_NOACTIVATE, so only the position and size change.
                SetWindowPos(hwnd, IntPtr.Zero, p.Left, p.Top, p.Right - p.Left, p.Bottom - p.Top, 0x0004 | 0x0010);
                _sizingLastProposal = null;
            }
            _shadowSuspended = false;
            _sizingThrottleRect = null;
            SyncShadowLayer();
        }

        // Returning 0 for a non-zero wParam makes the client area cover the whole window
        // rectangle. This removes the system frame, and the XAML title bar and border take its
        // place.
        if (msg == WM_NCCALCSIZE && wParam != IntPtr.Zero && !StandardChromeExperiment)
        {
            handled = true;
            return IntPtr.Zero;
        }

        // WM_NCPAINT(0x85): 窗口会自行绘制边框，拒绝任何非客户区绘制
        if (msg == WM_NCPAINT && !StandardChromeExperiment)
        {
            handled = true;
            return IntPtr.Zero;
        }

        // WM_NCACTIVATE(0x86): 告诉系统非客户窗口已激活
        if (msg == WM_NCACTIVATE && !StandardChromeExperiment)
        {
            handled = true;
            return 1;
        }

        // The maximize position is relative to the monitor's origin, so a maximized borderless
        // window fills only the work area and leaves the taskbar visible. The minimum track size
        // is in physical pixels: MinWidth 800 at 150% scaling gives 1200.
        if (msg == WM_GETMINMAXINFO && !StandardChromeExperiment)
        {
            var hMon = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
            if (hMon != IntPtr.Zero)
            {
                var mi = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
                if (GetMonitorInfo(hMon, ref mi))
                {
                    var mmi = Marshal.PtrToStructure<NativeMinMaxInfo>(lParam);
                    mmi.ptMaxPosition.x = mi.rcWork.Left - mi.rcMonitor.Left;
                    mmi.ptMaxPosition.y = mi.rcWork.Top - mi.rcMonitor.Top;
                    mmi.ptMaxSize.x = mi.rcWork.Right - mi.rcWork.Left;
                    mmi.ptMaxSize.y = mi.rcWork.Bottom - mi.rcWork.Top;
                    var ps = PresentationSource.FromVisual(this);
                    double sx = ps?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                    double sy = ps?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                    mmi.ptMinTrackSize.x = (int)Math.Ceiling(MinWidth * sx);
                    mmi.ptMinTrackSize.y = (int)Math.Ceiling(MinHeight * sy);
                    Marshal.StructureToPtr(mmi, lParam, true);
                    handled = true;
                }
            }
        }

        return IntPtr.Zero;
    }

    private static bool IsSensitiveClipboardText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        string trimmed = text.Trim();
        // Text is trimmed first. With an "ssh-" prefix it counts only at 42 characters or more,
        // and "123456" counts as a code. Any unspaced text of 20 or more characters with both
        // letters and digits also counts, for example "abc123def456ghi789jk".
        if (trimmed.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("ghp_", StringComparison.OrdinalIgnoreCase)
            || (trimmed.StartsWith("ssh-", StringComparison.OrdinalIgnoreCase) && trimmed.Length >= 42))
            return true;
        // 纯数字 6-8 位：短信/邮箱 验证项
        int len = trimmed.Length;
        if (len >= 6 && len <= 8 && trimmed.All(char.IsDigit))
            return true;
        // 无空格长字母+数字：用于不常见格式的密钥域名 / Token
        if (trimmed.Length >= 20 && !trimmed.Contains(' ') && trimmed.Any(char.IsLetter) && trimmed.Any(char.IsDigit))
            return true;
        return false;
    }

    private void BtnClipboardSync_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle) return;
        _clipboardSyncOn = toggle.IsChecked == true;
        if (_clipboardSyncOn && _vm.GetActiveSession() == null)
            ToastService.Show("正常来说 图传 连接 ，为成功需可以不会开启剪贴同步", ToastType.Info);
        else
            ToastService.Show(_clipboardSyncOn ? "剪贴图同步 / 全部名称列表已开启" : "剪贴图同步 正常式已关闭", _clipboardSyncOn ? ToastType.Success : ToastType.Info);
        FileLogger.LogInfo("剪贴图同步 /自管代数词序文件提供剪贴图同时进入自管备份落盘点下-- " + (_clipboardSyncOn ? "已点击" : "已关闭"));
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(AdjustVideoColumnWidth), DispatcherPriority.Loaded);
    }

    private void UpdateVideoEmptyOverlay()
    {
        if (VideoImage.Visibility == Visibility.Visible) return;
        bool awaiting = _vm.IsAwaitingVideo;
        ConnectingPanel.Visibility = awaiting ? Visibility.Visible : Visibility.Collapsed;
        WaitingPanel.Visibility = awaiting ? Visibility.Collapsed : Visibility.Visible;
        if (awaiting)
        {
            if (_connectingSince == 0)
                _connectingSince = Environment.TickCount64;
            StartConnectingWaitTicker();
            return;
        }
        _connectingSince = 0;
        ConnectingWaitText.Text = UiStrings.eue();
    }

    private void StartConnectingWaitTicker()
    {
        if (_connectingWaitTicker != null) return;
        _connectingWaitTicker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _connectingWaitTicker.Tick += (_, _) =>
        {
            // The ticker stops itself and clears the field, so a later StartConnectingWaitTicker
            // creates a new one. A value of 0 for _connectingSince means no wait is being timed.
            if (ConnectingPanel.Visibility != Visibility.Visible || _connectingSince == 0)
            {
                _connectingWaitTicker.Stop();
                _connectingWaitTicker = null;
                return;
            }
            long seconds = (Environment.TickCount64 - _connectingSince) / 1000;
            ConnectingWaitText.Text = UiStrings.evw() + seconds + UiStrings.evx();
        };
        _connectingWaitTicker.Start();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // During a session-end shutdown there is no prompt. Otherwise, any answer other than OK
        // cancels the close.
        if (!ShuttingDownForSessionEnd && _vm.ConnectedCount > 0)
        {
            string message = UiStrings.euf() + _vm.ConnectedCount + UiStrings.eug();
            if (MsgBox.Show(this, message, UiStrings.euh(), MessageBoxButton.OKCancel, MessageBoxImage.Question, null, null, false) != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_hwnd != IntPtr.Zero)
        {
            try
            {
                RemoveClipboardFormatListener(_hwnd);
            }
            catch { }
            _hwnd = IntPtr.Zero;
        }
        // The shadow layer is a separate top-level window with no owner set here, so it has to be
        // closed explicitly.
        _shadowLayer?.Close();
        _shadowLayer = null;
        _vm.Dispose();
        base.OnClosed(e);
    }
}

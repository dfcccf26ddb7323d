/*
 * Wires up a group of MainWindow actions: clearing and pausing the log list, starting subsystems
 * off the UI thread, a performance overlay refreshed from the active device every 500 ms, and
 * reusable floating windows for scripts, wireless, and settings. It also handles the theme and
 * docs buttons, plus an automated run that opens several windows, saves PNG and layout dumps to
 * the temp folder, and logs a one-line summary. The node-selection part maps accessibility-node
 * bounds from device display coordinates into overlay coordinates and draws rectangles on
 * NodeOverlay. Single selection, filtering, and clearing all share _selectedNode,
 * _nodeBatchTargets, and NodeBatchBtn, and the drawing helpers clear the overlay before drawing,
 * so only the latest box set shows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.ViewModels;

namespace MelriVan;

/// <summary>
/// MainWindow 部分类：日志操作 / 子系统启动 / 性能小窗 / 浮动窗 / 主题 / 导航 / 会话工具栏文字刷新 / 控件树节点框选。
/// </summary>
public partial class MainWindow
{
    // ===== 日志事件处理 =====
    private void LogClear_Click(object sender, RoutedEventArgs e)
    {
        // An empty list returns at once, so no confirmation dialog is shown when there is nothing
        // to clear.
        if (_logs.Count == 0) return;
        // The prompt includes the current entry count, and any answer other than OK leaves the
        // entries untouched.
        if (MsgBox.Show(this, Localization.UiStrings.ely() + _logs.Count + Localization.UiStrings.elz(), Localization.UiStrings.ema(),
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Both the bound collection and FileLogger's buffer are cleared, then the count label is
        // recomputed from the now-empty list.
        _logs.Clear();
        MelriVan.Services.FileLogger.ClearBuffer();
        UpdateLogCount();
    }

    private void LogPause_Click(object sender, RoutedEventArgs e)
    {
        // The button text is swapped on each toggle, so it always reflects the new paused state.
        _logPaused = !_logPaused;
        LogPauseBtn.Content = _logPaused ? Localization.UiStrings.emc() : Localization.UiStrings.emb();
        // On resume, the list scrolls to the last entry so the view follows the tail again. The
        // count check keeps the index from becoming -1 on an empty list.
        if (!_logPaused && _logs.Count > 0)
        {
            LogList.ScrollIntoView(_logs[_logs.Count - 1]);
        }
    }

    // ===== 子系统启动 =====
    // 子系统在后台线程启动，避免阻塞 Dispatcher。
    internal void StartSubsystemsInBackground()
    {
        // The refresh timer is started on the calling thread before the background task is queued.
        // Only StartSubsystems runs on the thread pool.
        StartUserRefreshTimer();
        // The task is not awaited. Any exception from StartSubsystems is written as a warning and
        // goes no further, so the window keeps running.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { _vm.StartSubsystems(); }
            catch (Exception ex)
            {
                MelriVan.Services.FileLogger.LogWarn(Localization.UiStrings.evl() + ex.Message);
            }
        });
    }

    // ===== FPS 标签小窗切换 =====
    private void FpsText_Click(object sender, RoutedEventArgs e)
    {
        // Hiding the overlay also stops the timer, so no refresh work is done while it is
        // collapsed.
        if (PerfOverlay.Visibility == Visibility.Visible)
        {
            PerfOverlay.Visibility = Visibility.Collapsed;
            _perfTimer?.Stop();
        }
        else
        {
            PerfOverlay.Visibility = Visibility.Visible;
            // The timer is created once and then reused. The Tick handler is attached only at
            // creation, so reopening the overlay never stacks handlers.
            if (_perfTimer == null)
            {
                _perfTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _perfTimer.Tick += (_, _) => RefreshPerfOverlay();
            }
            _perfTimer.Start();
            // One immediate refresh fills the fields without waiting for the first 500 ms tick.
            RefreshPerfOverlay();
        }
    }

    private void RefreshPerfOverlay()
    {
        var dev = _vm.ActiveDevice;
        // With no active device, every field shows its placeholder text and nothing
        // device-specific is read.
        if (dev == null)
        {
            PerfTitle.Text = Localization.UiStrings.emd();
            PerfResolution.Text = Localization.UiStrings.eme();
            PerfFps.Text = Localization.UiStrings.emf();
            PerfLatency.Text = Localization.UiStrings.emg();
            PerfUsbBw.Text = Localization.UiStrings.emh();
            PerfBitrate.Text = Localization.UiStrings.emi();
            PerfDropRate.Text = Localization.UiStrings.emj();
            return;
        }
        // Alias is used when it is non-empty; otherwise Product is shown.
        var alias = !string.IsNullOrEmpty(dev.Alias) ? dev.Alias : dev.Product;
        PerfTitle.Text = Localization.UiStrings.eiw() + dev.DisplayIndex + Localization.UiStrings.ecs() + alias;
        // Each metric falls back to its placeholder when the value is zero or negative, so an
        // unmeasured field never shows "0".
        PerfResolution.Text = dev.Width > 0 ? dev.Width + Localization.UiStrings.emk() + dev.Height : Localization.UiStrings.eme();
        PerfFps.Text = dev.PerfFps > 0 ? dev.PerfFps + Localization.UiStrings.eml() : Localization.UiStrings.emf();
        PerfLatency.Text = dev.PerfDecodeLatencyMs > 0 ? dev.PerfDecodeLatencyMs.ToString(Localization.UiStrings.emm()) + Localization.UiStrings.emn() : Localization.UiStrings.emg();
        PerfUsbBw.Text = dev.PerfUsbBwMbps > 0 ? dev.PerfUsbBwMbps.ToString(Localization.UiStrings.emo()) + Localization.UiStrings.emp() : Localization.UiStrings.emh();
        PerfBitrate.Text = dev.PerfBitrateMbps > 0 ? dev.PerfBitrateMbps.ToString(Localization.UiStrings.emo()) + Localization.UiStrings.emq() : Localization.UiStrings.emi();
        // The drop rate is held as a fraction and scaled to a percentage before formatting. For
        // example, 0.034 becomes 3.4.
        PerfDropRate.Text = dev.PerfDropRate > 0 ? (dev.PerfDropRate * 100).ToString(Localization.UiStrings.emm()) + Localization.UiStrings.ems() : Localization.UiStrings.emr();
        // 掉帧率超过 5% 时染色为浅暗红
        PerfDropRate.Foreground = dev.PerfDropRate > 0.05
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x88, 0x88))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE9, 0xEE));
    }

    // ===== 打开脚本快捷菜单窗口 =====
    private void BtnOpenScriptWindow_Click(object sender, RoutedEventArgs e)
    {
        // A closed WPF window cannot be shown again, and IsLoaded becomes false after closing. In
        // that case a new instance is built; otherwise the existing one is brought forward.
        if (_scriptWindow == null || !_scriptWindow.IsLoaded)
        {
            _scriptWindow = new ScriptWindow(_vm) { Owner = this };
        }
        _scriptWindow.Show();
        _scriptWindow.Activate();
    }

    #region 无线投屏浮动窗

    private void WirelessBar_Click(object sender, MouseButtonEventArgs e)
    {
        OpenWirelessWindow();
    }

    /// <summary>打开/聚焦无线投屏浮动窗（Bar/菜单共用）。</summary>
    private void OpenWirelessWindow()
    {
        var cfg = _vm.Config;
        // Without a config the call does nothing. When wireless is disabled, an information box is
        // shown instead of the window.
        if (cfg == null) return;
        if (!cfg.WirelessEnabled)
        {
            MsgBox.Show(this, Localization.UiStrings.emt(), Localization.UiStrings.emu(),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_wirelessWindow == null || !_wirelessWindow.IsLoaded)
        {
            // Port, listening state, and config are passed only at construction. A window that is
            // still open is just activated, so it keeps the values it was created with.
            _wirelessWindow = new WirelessWindow(cfg.WirelessPort, _vm.WirelessListening, cfg)
            {
                Owner = this
            };
        }
        _wirelessWindow.Show();
        _wirelessWindow.Activate();
    }
    #endregion

    #region smoke 模式：自动开浮动窗 + 5s 关闭

    /// <summary>
    /// This method runs on the UI thread. Errors from the tab pass are appended to result and do
    /// not stop the window pass that follows.
    /// </summary>
    private async void RunWindowSmoke()
    {
        // result starts at a baseline string. The close timer later compares it with the same
        // value to tell whether any error text was appended.
        var result = Localization.UiStrings.emv();
        // smoke：每页切换截图 + Resource 页 lazy load 验证
        try
        {
            // Tabs 1, 2 and 4 are visited in that order, each captured after its content has
            // loaded and the layout has been updated, and then tab 0 is restored.
            if (MainTabControl != null)
            {
                // Tab 1 资源 → lazy load 触发 → 截图
                MainTabControl.SelectedIndex = 1;
                // The load is awaited, so the dispatcher runs it before UpdateLayout and the
                // screenshot.
                await EnsureResourceLoadedAsync();  // 等 ApplyResources
                // UpdateLayout forces measure and arrange, so the render that follows captures the
                // newly selected tab rather than the previous one.
                MainTabControl.UpdateLayout();
                DumpWindowPng(this, Localization.UiStrings.emw());

                // Tab 2 商城 → EnsureShopLoadedAsync
                MainTabControl.SelectedIndex = 2;
                await EnsureShopLoadedAsync();  // 等商城加载
                MainTabControl.UpdateLayout();
                DumpWindowPng(this, Localization.UiStrings.emx());

                // Tab 4 个人中心 → 截图
                MainTabControl.SelectedIndex = 4;
                MainTabControl.UpdateLayout();
                DumpWindowPng(this, Localization.UiStrings.emy());

                // 切回 Tab 0 设备
                MainTabControl.SelectedIndex = 0;
                MainTabControl.UpdateLayout();
            }
        }
        catch (Exception ex) { result += Localization.UiStrings.emz() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        // Each window is created in its own try block. A failure leaves that variable null and
        // adds a note to result, and the remaining windows still open.
        WirelessWindow? wwin = null; SettingsWindow? swin = null; VideoWindow? vwin = null;
        // 26888 is the fallback port used when Config is null.
        try { wwin = new WirelessWindow(_vm.Config?.WirelessPort ?? 26888, _vm.WirelessListening, _vm.Config) { Owner = this }; wwin.Show(); }
        catch (Exception ex) { result += Localization.UiStrings.ena() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        try { vwin = new VideoWindow(_vm) { Owner = this }; vwin.Show(); }
        catch (Exception ex) { result += Localization.UiStrings.enb() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        try { swin = new SettingsWindow(_vm, this) { Owner = this }; swin.Show(); }
        catch (Exception ex) { result += Localization.UiStrings.ene() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        // smoke 自动打开通知/记录/设备窗口，让首启引导能被截图到
        NoticeWindow? nwin = null;
        RecordsWindow? rwin = null;
        DevicesWindow? dwin = null;
        try
        {
            // The notice window is the only one here created without an Owner.
            nwin = new NoticeWindow(Localization.UiStrings.enf(), Localization.UiStrings.eng());
            nwin.Show();
        }
        catch (Exception ex) { result += Localization.UiStrings.enh() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        try { rwin = new RecordsWindow(App.Auth) { Owner = this }; rwin.Show(); }
        catch (Exception ex) { result += Localization.UiStrings.eni() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        try { dwin = new DevicesWindow(App.Auth) { Owner = this }; dwin.Show(); }
        catch (Exception ex) { result += Localization.UiStrings.enj() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        // 5s 自动关闭 + 截 PNG
        var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The handler captures the window variables and result, and runs once on the UI thread
        // about 5 s after Start.
        closeTimer.Tick += (_, _) =>
        {
            closeTimer.Stop();   // 只跑一次
            try
            {
                // A dump failure for one window is logged as a warning, and that window is still
                // closed afterwards.
                if (wwin != null) { try { DumpWindowLayout(wwin, "obnevel-" + "smoke-wl.txt"); DumpWindowPng(wwin, "obnevel-smoke-wireless.png"); } catch (Exception ex) { FileLogger.LogWarn("" + ex.Message); } wwin.Close(); }
                // The video window is not closed here. It is handed to ScheduleVideoOverlayAudit,
                // which closes it after its own timed steps.
                if (vwin != null) { try { DumpWindowLayout(vwin, "obnevel-" + "smoke-vl.txt"); DumpWindowPng(vwin, "obnevel-smoke-video.png"); } catch (Exception ex) { FileLogger.LogWarn("i" + ex.Message); } ScheduleVideoOverlayAudit(vwin, result); }
                if (swin != null) { try { DumpWindowLayout(swin, "obnevel-" + "smoke-sl.txt"); DumpWindowPng(swin, "obnevel-smoke-settings.png"); } catch (Exception ex) { FileLogger.LogWarn("i:" + ex.Message); } swin.Close(); }
                if (nwin != null) { try { DumpWindowPng(nwin, "obnevel-smoke-notice.png"); } catch (Exception ex) { FileLogger.LogWarn("i" + ex.Message); } nwin.Close(); }
                if (rwin != null) { try { DumpWindowPng(rwin, "obnevel-smoke-records.png"); } catch (Exception ex) { FileLogger.LogWarn("i." + ex.Message); } rwin.Close(); }
                if (dwin != null) { try { DumpWindowPng(dwin, "obnevel-smoke-devices.png"); } catch (Exception ex) { FileLogger.LogWarn("ie." + ex.Message); } dwin.Close(); }
                DumpWindowLayout(this, "obnevel-" + "smoke-ml.txt");
                // result is replaced by the ok text only when nothing was appended since the
                // start.
                if (result == Localization.UiStrings.emv()) result = "smoke result: ok";
            }
            catch (Exception ex) { result += ". ERR:" + ex.GetType().Name + ": " + ex.Message; }
            finally
            {
                // ":" marks a visible window and "O" one that is hidden or missing. Visibility is
                // read after the closes above, while the video window is still open. N only
                // reflects whether creation succeeded.
                FileLogger.LogInfo("Smoke W=" + (wwin?.IsVisible == true ? ":" : "O") + " V=" + (vwin?.IsVisible == true ? ":" : "O") + " S=" + (swin?.IsVisible == true ? ":" : "O") + " N=" + (nwin != null ? ":" : "O") + " R=" + (rwin?.IsVisible == true ? ":" : "O") + " D=" + (dwin?.IsVisible == true ? ":" : "O") + " Main=" + IsVisible + " : " + result);
            }
        };
        closeTimer.Start();
    }

    /// <summary>
    /// Loads the video window with a blank 1080x2400 bitmap, logs the geometry of its layers, then
    /// on a 450 ms timer performs a click, a highlight drag, and finally logs the counts and closes
    /// the window.
    /// </summary>
    private static void ScheduleVideoOverlayAudit(VideoWindow vwin, string result)
    {
        var log = new System.Text.StringBuilder();
        var finalResult = result;
        try
        {
            // The bitmap size and InkLayer VideoW/VideoH are set to the same 1080x2400, so the
            // layer's source size matches the image it covers.
            var wb = new System.Windows.Media.Imaging.WriteableBitmap(1080, 2400, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null);
            vwin.FsImage.Source = wb;
            vwin.FsImage.Visibility = Visibility.Visible;
            vwin.FsEmptyPanel.Visibility = Visibility.Collapsed;
            vwin.InkLayer.VideoW = 1080;
            vwin.InkLayer.VideoH = 2400;
            // Layout is forced so the ActualWidth, ActualHeight and offsets logged below reflect
            // the new image, not the empty state.
            vwin.UpdateLayout();
            log.AppendLine(Localization.UiStrings.enk() + vwin.ActualWidth.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ekl() + vwin.ActualHeight.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enm() + vwin.Left.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enn() + vwin.Top.ToString(Localization.UiStrings.enl()));
            log.AppendLine(Localization.UiStrings.eno() + vwin.FsImage.HorizontalAlignment + Localization.UiStrings.eei() + vwin.FsImage.VerticalAlignment);
            log.AppendLine(Localization.UiStrings.enp() + vwin.RootGrid.ActualWidth.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ekl() + vwin.RootGrid.ActualHeight.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enq() + GetElementRootOffset(vwin.RootGrid).X.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.eer() + GetElementRootOffset(vwin.RootGrid).Y.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ejx());
            log.AppendLine(Localization.UiStrings.enr() + vwin.FsImage.ActualWidth.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ekl() + vwin.FsImage.ActualHeight.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enq() + GetElementRootOffset(vwin.FsImage).X.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.eer() + GetElementRootOffset(vwin.FsImage).Y.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ejx());
            log.AppendLine(Localization.UiStrings.ens() + vwin.InkLayer.ActualWidth.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ekl() + vwin.InkLayer.ActualHeight.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enq() + GetElementRootOffset(vwin.InkLayer).X.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.eer() + GetElementRootOffset(vwin.InkLayer).Y.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ejx());
            // The content rectangle is computed from the image's laid-out size and the 1080x2400
            // source size, then logged as position and size.
            var cr = MelriVan.Services.AnnotationLayer.ContentRect(vwin.FsImage.ActualWidth, vwin.FsImage.ActualHeight, 1080, 2400);
            log.AppendLine(Localization.UiStrings.ent() + cr.X.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.eer() + cr.Y.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enu() + cr.Width.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ekl() + cr.Height.ToString(Localization.UiStrings.enl()));
        }
        catch (Exception ex) { finalResult += Localization.UiStrings.env() + ex.GetType().Name + Localization.UiStrings.ecs() + ex.Message; }
        int step = 0;
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // Both targets are points in root coordinates. The highlight starts at hlTargetRoot, moves
        // by (+120, +120), and finishes at (+350, +150).
        var clickTargetRoot = new Point(1280, 720);
        var hlTargetRoot = new Point(1118, 1080);
        clock.Tick += (_, _) =>
        {
            // step advances once per tick, so the click, the highlight, and the close happen on
            // three ticks about 450 ms apart.
            if (step == 0)
            {
                vwin.InkLayer.EditMode = VideoEditMode.Click;
                vwin.InkLayer.Click(clickTargetRoot);
                log.AppendLine("clicked:" + clickTargetRoot);
                step = 1;
            }
            else if (step == 1)
            {
                vwin.InkLayer.EditMode = VideoEditMode.Highlight;
                vwin.InkLayer.StartHighlight(hlTargetRoot);
                vwin.InkLayer.UpdateHighlight(new Point(hlTargetRoot.X + 120, hlTargetRoot.Y + 120));
                vwin.InkLayer.FinishHighlight(new Point(hlTargetRoot.X + 350, hlTargetRoot.Y + 150));
                log.AppendLine("highlighted:" + hlTargetRoot);
                step = 2;
            }
            else if (step == 2)
            {
                vwin.InkLayer.EditMode = VideoEditMode.None;
                // ClickCount and HighlightCount are recorded after both edits. The timer is
                // stopped on this tick, so the sequence never repeats.
                finalResult += " annotation:" + vwin.InkLayer.ClickCount + ":" + vwin.InkLayer.HighlightCount;
                MelriVan.Services.FileLogger.LogInfo("VideoAudit:" + finalResult + "\r\n" + log.ToString());
                vwin.Close();
                clock.Stop();
            }
        };
        clock.Start();
    }

    /// <summary>
    /// Writes a header line for the window and then the visual tree starting at depth 1 into one
    /// StringBuilder carried by DumpContext. The text file goes to the temp folder and replaces any
    /// earlier file with the same name.
    /// </summary>
    private static void DumpWindowLayout(Window w, string fileName)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Localization.UiStrings.enw() + w.Title + Localization.UiStrings.enx() + w.ActualWidth.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.ekl() + w.ActualHeight.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enm() + w.Left.ToString(Localization.UiStrings.enl()) + Localization.UiStrings.enn() + w.Top.ToString(Localization.UiStrings.enl()));
        var dc = new DumpContext { Host = w, Text = sb };
        // Content must be a Visual; otherwise the cast throws, and the caller's catch records the
        // error.
        DumpVisualTree((System.Windows.Media.Visual)w.Content,1, ref dc);
        System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName), sb.ToString());
    }

    private static void DumpWindowPng(Window w, string fileName)
    {
        // The window is rendered at 192 DPI at twice its size, so a 400x300 window gives an
        // 800x600 image. Math.Max keeps at least a 1x1 bitmap for a window that has not been laid
        // out yet.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Max(1, w.ActualWidth * 2), (int)Math.Max(1, w.ActualHeight * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(w);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        // File.Create overwrites an existing file of the same name in the temp folder.
        using var fs = System.IO.File.Create(System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName));
        enc.Save(fs);
    }

    #endregion

    #region 设置浮动窗

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same pattern as the other floating windows: a new instance only when none
        // exists or the last one was closed.
        if (_settingsWindow == null || !_settingsWindow.IsLoaded)
        {
            _settingsWindow = new SettingsWindow(_vm, this) { Owner = this };
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    #endregion

    #region 主题切换

    private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggling and saving into the config happen in one call; the icon is updated separately
        // by UpdateThemeButton.
        ThemeManager.ToggleAndSave(_vm.Config);
    }

    /// <summary>按当前主题切换按钮图标。</summary>
    private void UpdateThemeButton()
    {
        // Returns if the icon element does not exist yet. Otherwise the geometry resource is
        // picked by comparing the current theme name, and FindResource throws if the key is
        // missing.
        if (IconTheme == null) return;
        IconTheme.Data = (System.Windows.Media.Geometry)FindResource(
            ThemeManager.Current == Localization.UiStrings.eny() ? Localization.UiStrings.eoa() : Localization.UiStrings.enz());
    }
    #endregion

    #region 页面切换与导航

    private void ApiDocsTile_Click(object sender, RoutedEventArgs e)
    {
        // 资源页小图标：浏览器打开公开接口文档页，作为接口说明入口
        OpenApiDocs();
    }

    private void OpenApiDocs()
    {
        // UseShellExecute is needed for a URL to open in the system's default handler. A failure
        // is logged and shown as an error toast instead of being thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Localization.UiStrings.eob()) { UseShellExecute = true }); }
        catch (Exception ex) { FileLogger.LogWarn(Localization.UiStrings.eoc() + ex.Message); ToastService.Show(Localization.UiStrings.eod(), ToastType.Error); }
    }

    #endregion

    #region 会话工具栏文字刷新与设备切换

    /// <summary>更新会话工具栏「节点总数」标签。</summary>
    private void UpdateNodeCountLabel()
    {
        // With no tree loaded, the total is 0 and the chip is hidden.
        int total = _nodeTree?.AllNodes.Count ?? 0;
        if (total > 0)
        {
            // The label shows the node count together with the display size (_nodeDisplayW x
            // _nodeDisplayH) that the node bounds are expressed in.
            NodeCountChipText.Text = Localization.UiStrings.eoe() + total + Localization.UiStrings.eof() + _nodeDisplayW + Localization.UiStrings.ekl() + _nodeDisplayH + Localization.UiStrings.eej();
            NodeCountChipBorder.Visibility = Visibility.Visible;
        }
        else NodeCountChipBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>更新会话工具栏「选中节点」标签。</summary>
    private void UpdateNodeSelectedLabel()
    {
        if (_selectedNode != null)
        {
            // The node id is shown with a shortened class name produced by ShortClass.
            NodeSelectedChipText.Text = Localization.UiStrings.eog() + _selectedNode.NodeId + Localization.UiStrings.eco() + ShortClass(_selectedNode.Class);
            NodeSelectedChipBorder.Visibility = Visibility.Visible;
        }
        else NodeSelectedChipBorder.Visibility = Visibility.Collapsed;
    }

    private void NodeDevice_Click(object sender, RoutedEventArgs e)
    {
        // 设备按钮改为 Popup：不再切「设备联动」tab，弹出浮动切换面板
        NodeDeviceList.ItemsSource = _vm.Devices.ToList();
        NodeDevicePopup.IsOpen = true;
    }

    private void NodeDevicePick_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only clicks on an element whose DataContext is a DeviceInfo switch the device; other
        // clicks are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is DeviceInfo dev) SwitchPageDevice(dev);
    }
    #endregion

    #region 控件树节点选中与框选过滤

    private void NodeTree_SelectedChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // While _selectingNode is set, tree selection changes are ignored, so a selection made
        // from code does not re-enter SelectNode.
        if (_selectingNode) return;
        // selectInTree is false because the tree already shows this item as selected.
        if (e.NewValue is A11yNode n) SelectNode(n, selectInTree: false);
    }

    private void SelectNode(A11yNode node, bool selectInTree = true)
    {
        // A single selection replaces any filter result. The filter UI is reset, the batch targets
        // are emptied, and the batch button is enabled for this node.
        _selectedNode = node;
        ResetFilterUI();
        _nodeBatchTargets.Clear();
        NodeBatchBtn.IsEnabled = true;
        if (selectInTree) SelectTreeViewItem(NodeTree, node);
        DrawNodeBox(node);
        ShowNodeInfo(node);
        UpdateNodeSelectedLabel();
    }

    /// <summary>在视频框上方画单节点框（红）。</summary>
    private void DrawNodeBox(A11yNode node)
    {
        // Clearing first means only one red box is ever shown for a single selection.
        NodeOverlay.Children.Clear();
        // The red stroke is 2.5 wide with a fill alpha of 51 out of 255, about 20% opacity.
        DrawRectFor(node, Color.FromRgb(220, 38, 38), 2.5, 51);
    }

    /// <summary>画多个框（过滤/批量时）。</summary>
    private void DrawNodeBoxes(System.Collections.Generic.IEnumerable<A11yNode> nodes)
    {
        NodeOverlay.Children.Clear();
        // Each match gets a thinner cyan outline with a fill alpha of 20, so many overlapping
        // boxes stay readable.
        foreach (var n in nodes) DrawRectFor(n, (Color)System.Windows.Media.ColorConverter.ConvertFromString("#06b6d4"), 1.2, 20);
    }

    private void DrawRectFor(A11yNode node, Color stroke, double thickness, byte fillAlpha)
    {
        // A node without usable bounds draws nothing.
        if (!node.TryGetBounds(out var x1, out var y1, out var x2, out var y2))
            return;
        // 控件树 bounds 基于 displayWidth/displayHeight（旋转后逻辑尺寸）
        // 先缩放回实际截图像素，再映射到控件像素
        var bx1 = (double)(x1 * _nodeBitmapW) / _nodeDisplayW;
        var by1 = (double)(y1 * _nodeBitmapH) / _nodeDisplayH;
        var bx2 = (double)(x2 * _nodeBitmapW) / _nodeDisplayW;
        var by2 = (double)(y2 * _nodeBitmapH) / _nodeDisplayH;
        // BitmapToControl then maps the bitmap-pixel corners into overlay coordinates.
        var p1 = BitmapToControl(new Point(bx1, by1));
        var p2 = BitmapToControl(new Point(bx2, by2));
        var rect = new System.Windows.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = thickness,
            Fill = new SolidColorBrush(Color.FromArgb(fillAlpha, stroke.R, stroke.G, stroke.B)),
        };
        Canvas.SetLeft(rect, p1.X); Canvas.SetTop(rect, p1.Y);
        // The width and height are kept at least 1, so zero-size or inverted bounds still draw a
        // visible 1-pixel rectangle.
        rect.Width = Math.Max(1, p2.X - p1.X);
        rect.Height = Math.Max(1, p2.Y - p1.Y);
        NodeOverlay.Children.Add(rect);
    }

    // ===== 框选 / 框选点击 / 全部框选 / 过滤 =====

    private void NodeBoxAll_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no tree is loaded or it has no nodes.
        if (_nodeTree == null || _nodeTree.AllNodes.Count == 0) return;
        ResetFilterUI();
        DrawNodeBoxes(_nodeTree.AllNodes);
    }

    private void NodeFilter_Click(object sender, RoutedEventArgs e) => ApplyBoxFilter();
    private void NodeSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // _suspendFilter lets code change the search text without re-running the filter.
        if (_suspendFilter) return;
        ApplyBoxFilter();
    }

    private void NodeClear_Click(object sender, RoutedEventArgs e)
    {
        // Leaving server mode restores the toggle's label and unchecked state and disables the
        // find-type selector.
        if (_nodeFindServerMode) // 退出服务器发现并恢复操作
        {
            _nodeFindServerMode = false;
            NodeFindModeToggle.IsChecked = false;
            NodeFindModeToggle.Content = Localization.UiStrings.eoh();
            NodeFindType.IsEnabled = false;
        }
        // Clear wipes the batch targets, the filter, the overlay, the info panel, and the
        // selection, then recomputes both chip labels.
        _nodeBatchTargets.Clear();
        NodeBatchBtn.IsEnabled = false;
        ResetFilterUI();
        NodeOverlay.Children.Clear();
        NodeInfoPanel.Children.Clear();
        _selectedNode = null;
        UpdateNodeCountLabel();
        UpdateNodeSelectedLabel();
    }

    private void ApplyBoxFilter()
    {
        // In server mode no local filtering runs. Only the selection and the batch button are
        // cleared.
        if (_nodeFindServerMode) { NodeBatchBtn.IsEnabled = false; _selectedNode = null; UpdateNodeSelectedLabel(); return; }
        if (_nodeTree == null || _nodeTree.AllNodes.Count == 0) return;
        var preds = CollectFilterPredicates();
        // Null text falls back to a localized default before trimming, so a whitespace-only search
        // counts as no keyword.
        var keyword = (NodeSearchBox.Text ?? Localization.UiStrings.ecf()).Trim();
        bool hasKw = keyword.Length > 0;
        // With no predicates and no keyword, the filter is treated as off: matches, overlay, and
        // batch state are cleared.
        if (preds.Count == 0 && !hasKw) { _nodeBatchTargets.Clear(); NodeBatchBtn.IsEnabled = false; NodeOverlay.Children.Clear(); UpdateNodeCountLabel(); return; }

        var matched = new System.Collections.Generic.List<A11yNode>();
        foreach (var n in _nodeTree.AllNodes)
        {
            // Nodes without bounds are skipped because they could not be drawn.
            if (!n.TryGetBounds(out _, out _, out _, out _)) continue;
            bool ok = true;
            // Every predicate must pass; the loop stops at the first failure. The keyword, when
            // present, is an extra required match.
            foreach (var p in preds) if (!p(n)) { ok = false; break; }
            if (ok && hasKw && !NodeMatchKeyword(n, keyword)) ok = false;
            if (ok) matched.Add(n);
        }
        // The match list fully replaces the batch targets, and any single selection is dropped in
        // favour of the multi-box view.
        _nodeBatchTargets.Clear();
        _nodeBatchTargets.AddRange(matched);
        _selectedNode = null;
        UpdateNodeSelectedLabel();
        DrawNodeBoxes(matched);
        NodeBatchBtn.IsEnabled = false;
    }
    #endregion
}

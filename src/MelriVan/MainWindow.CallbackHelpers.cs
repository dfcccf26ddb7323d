/*
 * Nested helper classes for MainWindow, each holding the state one callback needs and exposing
 * that callback as a timer tick, event handler, predicate or task body. The caller fills the
 * public fields first, and only then can the callback run; several helpers read or write
 * MainWindow members directly, such as the log list, the device-limit flag and the prompt queue.
 * Background work is started with Task.Run and never awaited, and failures are logged or swallowed
 * inside each method. The screenshot and automation helpers drive windows step by step, write
 * their results to the temp folder and end the app with exit code 0 or 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Localization;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

public partial class MainWindow
{
    // 用户信息定时刷新（每 6 次 tick 拉一次服务端）
    private sealed class UserRefreshHandler
    {
        /// <summary>
        /// Only FetchNoticesAsync uses this reference; the user-info refresh goes through
        /// Owner.Auth instead.
        /// </summary>
        public AuthManager auth;
        public MainWindow Owner;
        /// <summary>
        /// Counts ticks only while logged in, because OnRefreshTick returns before incrementing
        /// when there is no session.
        /// </summary>
        public int tick;

        /// <summary>
        /// Swallows every exception, so a failed notice fetch started with Task.Run ends quietly
        /// and is never reported as an unobserved task fault.
        /// </summary>
        internal async Task FetchNoticesAsync()
        {
            try
            {
                await auth.FetchUnreadNoticesSafeAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ticks 1 to 5 only redraw the user UI from cached data; tick 6, then 12, 18 and so on,
        /// also start the server refresh and the notice fetch.
        /// </summary>
        internal void OnRefreshTick(object sender, EventArgs e)
        {
            if (Owner.Auth?.IsLoggedIn != true) return;
            tick++;
            if (tick % 6 == 0)
            {
                // Both tasks are fire-and-forget and run at the same time, so each one catches its
                // own exceptions.
                Task.Run(() => RefreshUserInfoAsync());
                // Notices published while the user was offline come in with the same refresh.
                Task.Run(() => FetchNoticesAsync());
            }
            // Runs right away without waiting for the tasks above, so on a sixth tick it still
            // shows the values from before the refresh.
            Owner.RefreshUserUi();
        }

        internal async Task RefreshUserInfoAsync()
        {
            try
            {
                await Owner.Auth.RefreshUserInfoAsync();
            }
            catch (Exception ex)
            {
                // Only the message is logged, so the timer keeps running and the next sixth tick
                // tries again.
                FileLogger.LogWarn(UiStrings.inb() + ex.Message);
            }
        }
    }

    // 协作设备：按分组一键选中
    private sealed class CoopGroupSelector
    {
        public string groupName;
        public MainWindow window;

        /// <summary>
        /// Uses the same test as MatchesGroup: only AOA devices whose Group equals groupName
        /// exactly, compared by case-sensitive string equality.
        /// </summary>
        internal bool IsInSelectedGroup(DeviceInfo device)
        {
            return device.IsAoa && device.Group == groupName;
        }

        internal void OnSelectGroup(object sender, RoutedEventArgs e)
        {
            // The matches are copied into a list before the selection changes, so the count logged
            // below is the number actually selected.
            var matches = window.CoopDeviceList.Items.Cast<DeviceInfo>().Where(MatchesGroup).ToList();
            // Clearing first replaces any earlier selection instead of adding to it; if no device
            // matches, the list ends with nothing selected.
            window.CoopDeviceList.SelectedItems.Clear();
            foreach (DeviceInfo device in matches)
                window.CoopDeviceList.SelectedItems.Add(device);
            FileLogger.LogInfo(FileLogger.Category.Device,
                $"{UiStrings.hks()}{groupName}{UiStrings.hkt()}{matches.Count}{UiStrings.hku()}");
        }

        internal bool MatchesGroup(DeviceInfo device)
        {
            return device.IsAoa && device.Group == groupName;
        }
    }

    private sealed class FreeDevicePromptHandler
    {
        public MainWindow window;
        public string productName;

        internal void ShowVipPrompt()
        {
            // Reads the static App.Auth rather than the window's own, and shows 0 when it is null.
            int free = App.Auth?.FreeDeviceCount ?? 0;
            window.QueueVipPromptPopup(
                UiStrings.hkv(),
                $"{UiStrings.hkw()}{free}{UiStrings.hkx()}{productName}");
        }
    }

    private sealed class DeviceLimitPromptHandler
    {
        public MainWindow window;
        public int limit;
        public int overCount;

        internal void ShowDeviceLimitPrompt()
        {
            // The flag is set before the popup is queued, so once it is true every later call
            // returns without queuing a second prompt.
            if (window._deviceLimitPromptShown) return;
            window._deviceLimitPromptShown = true;
            window.QueueVipPromptPopup(
                UiStrings.hkv(),
                $"{UiStrings.hkw()}{limit}{UiStrings.hky()}{overCount}{UiStrings.hkz()}");
        }
    }

    private sealed class BrightnessSendContext
    {
        public MainWindow window;
        public int key;
        public int repeatCount;
        public CancellationTokenSource cts;

        internal void SendKeysLoop()
        {
            // Cancellation is checked before each send, so a cancel during the sleep stops further
            // keys but not the sleep already running; a repeatCount of zero or less sends nothing.
            for (int i = 0; i < repeatCount && !cts.IsCancellationRequested; i++)
            {
                try
                {
                    window._vm.SendSysKey(key);
                }
                catch (Exception ex)
                {
                    FileLogger.LogWarn(FileLogger.Category.System, UiStrings.hla() + ex.Message);
                    // The first failed send ends the loop, so no more keys are sent after an
                    // error.
                    break;
                }
                // The loop blocks its thread for about 15 ms per key; ten repeats take roughly 150
                // ms, so calling it on the UI thread would freeze the UI for that time.
                Thread.Sleep(15);
            }
        }
    }

    // 日志列表追加（最新 LogListLimit 条）
    private sealed class LogAppender
    {
        public MainWindow window;
        public string line;
        public FileLogger.Level level;
        public FileLogger.Category category;

        /// <summary>
        /// Appends the entry and then drops the oldest entries from the front; with a limit of 500
        /// and 501 entries, index 0 is removed once. The loop also trims several entries if the
        /// list was already over the limit.
        /// </summary>
        internal void AppendLogEntry()
        {
            window._logs.Add(new LogEntry(line, level, category));
            while (window._logs.Count > LogListLimit)
                window._logs.RemoveAt(0);
            window.UpdateLogCount();
            // Auto-scroll to the newest entry happens only when logging is not paused; the count
            // check keeps the index lookup valid if the limit left the list empty.
            if (!window._logPaused && window._logs.Count > 0)
                window.LogList.ScrollIntoView(window._logs[window._logs.Count - 1]);
        }
    }

    private sealed class ScreenshotDumper
    {
        public DispatcherTimer dumpTimer;
        public WirelessWindow wwin;
        public VideoWindow vwin;
        public SettingsWindow swin;
        public NoticeWindow nwin;
        public RecordsWindow rwin;
        public DevicesWindow dwin;
        public string result;

        /// <summary>
        /// Stops its own timer first, so the dump runs once. Errors are added to result as text,
        /// and that text later decides the exit code.
        /// </summary>
        internal void OnDumpTimerTick(object sender, EventArgs e)
        {
            dumpTimer.Stop();
            try
            {
                if (wwin != null)
                    DumpWindowPng(wwin, UiStrings.hlb());
                if (vwin != null)
                    DumpWindowPng(vwin, UiStrings.hlc());
                if (swin?.NavList != null)
                {
                    // Takes one PNG for each of at most the first five settings pages, selecting
                    // each page and forcing layout so the capture shows it.
                    for (int i = 0; i < swin.NavList.Items.Count && i < 5; i++)
                    {
                        swin.NavList.SelectedIndex = i;
                        swin.UpdateLayout();
                        DumpWindowPng(swin, $"{UiStrings.hld()}{i}{UiStrings.fbj()}");
                    }
                }
                if (wwin != null)
                    DumpWindowLayout(wwin, UiStrings.hle());
                if (swin != null)
                {
                    // Page 1 is selected again before the layout dump, because the loop above left
                    // the last page selected.
                    swin.NavList.SelectedIndex = 1;
                    swin.UpdateLayout();
                    DumpWindowLayout(swin, UiStrings.hlf());
                }
                // The notice, records and devices windows are captured only when a video window
                // exists, and each is closed right after its capture. A failure there adds its own
                // error text and skips the windows after it, but not the outer steps.
                if (vwin != null)
                {
                    try
                    {
                        if (nwin != null)
                        {
                            DumpWindowPng(nwin, UiStrings.hlg());
                            nwin.Close();
                        }
                        if (rwin != null)
                        {
                            DumpWindowPng(rwin, UiStrings.hlh());
                            rwin.Close();
                        }
                        if (dwin != null)
                        {
                            DumpWindowPng(dwin, UiStrings.hli());
                            dwin.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        result = result + UiStrings.hlj() + ex.GetType().Name + UiStrings.ecs() + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                result = result + UiStrings.hlk() + ex.GetType().Name + UiStrings.ecs() + ex.Message;
            }

            // With a video window, the result goes on to the overlay audit and this method returns
            // without writing the result file or shutting down.
            if (vwin != null)
            {
                ScheduleVideoOverlayAudit(vwin, result);
                return;
            }
            try
            {
                // A failed write is ignored, so shutdown still happens.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), UiStrings.hll()), result);
            }
            catch
            {
            }
            // Exit code 0 only when no error text changed result from the value UiStrings.emv()
            // returns; any appended error gives 1.
            Application.Current.Shutdown(result == UiStrings.emv() ? 0 : 1);
        }
    }

    // 投屏窗口标注 / 鼠标高亮的自动校验脚本
    private sealed class AutomationScript
    {
        public VideoWindow vwin;
        public int step;
        public Point clickTargetRoot;
        public StringBuilder log;
        public Point hlTargetRoot;
        public DispatcherTimer clock;
        public string finalResult;

        /// <summary>
        /// Returns the element's top-left corner in the video window's coordinates, not RootGrid's.
        /// </summary>
        internal Point TranslateToRoot(FrameworkElement element)
        {
            return element.TranslatePoint(new Point(0d, 0d), vwin);
        }

        /// <summary>
        /// Each clock tick runs the next step: step 1 clicks the text tool, step 2 checks the text
        /// box and the mouse highlight, and step 3 or any later tick records the final state and
        /// exits.
        /// </summary>
        internal void OnStepTick(object sender, EventArgs e)
        {
            step++;
            try
            {
                string fmt = UiStrings.enl();
                if (step == 1)
                {
                    vwin.Activate();
                    vwin.BtnToolText.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Gets the content rectangle inside FsImage with the fixed 1080 and 2400
                    // arguments, so the targets below are placed relative to the content and not
                    // to the whole image control.
                    Rect content = AnnotationLayer.ContentRect(vwin.FsImage.ActualWidth, vwin.FsImage.ActualHeight, 1080, 2400);
                    // Centre of the content; for a rect at X 100, Y 0, width 400, height 888 this
                    // gives (300, 444).
                    Point center = new Point(content.X + content.Width / 2d, content.Y + content.Height / 2d);
                    clickTargetRoot = vwin.FsImage.TranslatePoint(center, vwin.RootGrid);
                    Point screen = vwin.FsImage.PointToScreen(center);
                    log.AppendLine(
                        $"{UiStrings.hlm()}{clickTargetRoot.X.ToString(fmt)}{UiStrings.eer()}{clickTargetRoot.Y.ToString(fmt)}" +
                        $"{UiStrings.hln()}{screen.X}{UiStrings.eer()}{screen.Y}{UiStrings.ejx()}");
                    // Moves the real system cursor and clicks, so the text tool receives a real
                    // input click rather than a raised routed event.
                    CursorTracker.MoveCursor(screen);
                    CursorTracker.LeftClick();
                }
                else if (step == 2)
                {
                    vwin.UpdateLayout();
                    // The offset logged next compares the text box's top-left with the click point
                    // from step 1.
                    Point textPos = vwin.InkTextEdit.TranslatePoint(new Point(0d, 0d), vwin.RootGrid);
                    log.AppendLine(
                        $"{UiStrings.hlo()}{textPos.X.ToString(fmt)}{UiStrings.eer()}{textPos.Y.ToString(fmt)}" +
                        $"{UiStrings.hlp()}{(textPos.X - clickTargetRoot.X).ToString(fmt)}{UiStrings.eer()}{(textPos.Y - clickTargetRoot.Y).ToString(fmt)}" +
                        $"{UiStrings.hlq()}{vwin.InkTextEdit.Visibility}");
                    vwin.SetMouseHighlight(true);
                    Rect content = AnnotationLayer.ContentRect(vwin.FsImage.ActualWidth, vwin.FsImage.ActualHeight, 1080, 2400);
                    // A quarter across and three quarters down the content; with the rect above
                    // this gives (200, 666).
                    Point target = new Point(content.X + content.Width * 0.25, content.Y + content.Height * 0.75);
                    hlTargetRoot = vwin.FsImage.TranslatePoint(target, vwin.RootGrid);
                    CursorTracker.MoveCursor(vwin.FsImage.PointToScreen(target));
                    // An empty Invoke at ApplicationIdle waits until the dispatcher has run the
                    // pending higher-priority work, so the highlight has moved before its centre
                    // is measured.
                    vwin.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                    Point highlight = vwin.MouseHighlight.TranslatePoint(
                        new Point(vwin.MouseHighlight.Width / 2d, vwin.MouseHighlight.Height / 2d), vwin.RootGrid);
                    Point cursor = vwin.RootGrid.PointFromScreen(CursorTracker.GetCursorPosition());
                    log.AppendLine(
                        $"{UiStrings.hlr()}{highlight.X.ToString(fmt)}{UiStrings.eer()}{highlight.Y.ToString(fmt)}" +
                        $"{UiStrings.hls()}{hlTargetRoot.X.ToString(fmt)}{UiStrings.eer()}{hlTargetRoot.Y.ToString(fmt)}" +
                        $"{UiStrings.hlt()}{cursor.X.ToString(fmt)}{UiStrings.eer()}{cursor.Y.ToString(fmt)}" +
                        $"{UiStrings.hlu()}{(highlight.X - cursor.X).ToString(fmt)}{UiStrings.eer()}{(highlight.Y - cursor.Y).ToString(fmt)}" +
                        $"{UiStrings.hlv()}{vwin.HighlightOn}");
                }
                else
                {
                    // The clock stops before the files are written, so a later tick cannot run
                    // this branch again.
                    clock.Stop();
                    Point highlight = vwin.MouseHighlight.TranslatePoint(
                        new Point(vwin.MouseHighlight.Width / 2d, vwin.MouseHighlight.Height / 2d), vwin.RootGrid);
                    Point cursor = vwin.RootGrid.PointFromScreen(CursorTracker.GetCursorPosition());
                    log.AppendLine(
                        $"{UiStrings.hlw()}{highlight.X.ToString(fmt)}{UiStrings.eer()}{highlight.Y.ToString(fmt)}" +
                        $"{UiStrings.hlt()}{cursor.X.ToString(fmt)}{UiStrings.eer()}{cursor.Y.ToString(fmt)}" +
                        $"{UiStrings.hlu()}{(highlight.X - cursor.X).ToString(fmt)}{UiStrings.eer()}{(highlight.Y - cursor.Y).ToString(fmt)}" +
                        $"{UiStrings.ejx()}");
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), UiStrings.hlx()), log.ToString());
                    try
                    {
                        // A failure writing the result file is ignored, so the shutdown below
                        // still runs.
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), UiStrings.hll()), finalResult + UiStrings.hly());
                    }
                    catch
                    {
                    }
                    // The exit code depends only on finalResult, not on the offsets logged; 0 when
                    // it equals UiStrings.emv(), otherwise 1.
                    Application.Current.Shutdown(finalResult == UiStrings.emv() ? 0 : 1);
                }
            }
            catch (Exception ex)
            {
                // Any exception in any step stops the sequence, writes the log so far plus the
                // exception text, and exits with code 1.
                clock.Stop();
                try
                {
                    File.WriteAllText(
                        Path.Combine(Path.GetTempPath(), UiStrings.hlx()),
                        log.ToString() + UiStrings.hlz() + ex?.ToString());
                }
                catch
                {
                }
                Application.Current.Shutdown(1);
            }
        }
    }

    private sealed class NodeWindowFilter
    {
        public NodeWindowItem item;

        internal bool MatchesPackageAndDepth(A11yNode node)
        {
            // Keeps nodes from the item's window package down to depth 2; a node at depth 3 is
            // dropped.
            return node.Package == item.Window.Package && !(node.Depth > 2);
        }
    }

    private sealed class NoticeDisplayState
    {
        public CastNotice notice;
        public MainWindow window;

        internal void ShowNotice()
        {
            // The notice is stored and the badge refreshed before it is shown, so popup and toast
            // notices both show up in the stored list.
            NoticeStore.Add(new NoticeStore.StoredNotice
            {
                Title = notice.Title,
                Content = notice.Content,
                Popup = notice.Popup,
                ReceivedAt = notice.ReceivedAt
            });
            window.RefreshNoticeBadge();
            // A popup notice opens its own window and returns, so it never also raises a toast.
            if (notice.Popup)
            {
                var noticeWindow = window.OwnedIfShown(new NoticeWindow(notice.Title, notice.Content));
                noticeWindow.Show();
                noticeWindow.Activate();
                return;
            }
            // The toast shows only the title when the content is null or empty.
            ToastService.Show(
                string.IsNullOrEmpty(notice.Content) ? notice.Title : notice.Title + UiStrings.eqs() + notice.Content,
                ToastType.Info);
        }
    }

    private sealed class LotteryCardUpdater
    {
        public bool canDraw;
        public bool enabled;
        public MainWindow window;

        internal void UpdateLotteryCard()
        {
            // Only the badge is checked for null; the sub-text and the card refresh are used as
            // soon as the badge exists.
            if (window.LotteryCardBadge == null) return;
            window.LotteryCardBadge.Visibility = canDraw ? Visibility.Visible : Visibility.Collapsed;
            // Disabled wins: with enabled false the disabled text shows whatever canDraw is,
            // though the badge above can still be visible.
            window.LotteryCardSubText.Text = !enabled ? UiStrings.hmc() : canDraw ? UiStrings.hmb() : UiStrings.hma();
            window.RefreshLotteryCardUi();
        }
    }

    // 积分变动提示（toast + 飘字）
    private sealed class PointsNoticeState
    {
        public CastPointsNotice pointsNotice;
        public MainWindow window;

        internal void ShowPointsToast()
        {
            var p = pointsNotice;
            string sign = p.Points >= 0d ? UiStrings.efu() : UiStrings.ecf();
            string text;
            // The pending-delta text is used when Points is effectively zero (under 0.005) and the
            // pending delta is not; for example Points 0 with PendingDelta 2.5. A null
            // PendingDelta counts as 0 and falls through.
            if (Math.Abs(p.Points) < 0.005 && Math.Abs(p.PendingDelta.GetValueOrDefault()) > 0.005)
            {
                text = p.Remark + UiStrings.eqs() + CastJson.QtyText(p.PendingDelta.Value) + UiStrings.hmf();
            }
            else if (!string.IsNullOrEmpty(p.Remark))
            {
                text = $"{p.Remark}{UiStrings.ecs()}{sign}{CastJson.QtyText(p.Points)}{UiStrings.gyn()}";
            }
            else
            {
                text = $"{UiStrings.hmd()}{sign}{CastJson.QtyText(p.Points)}{UiStrings.hme()}{CastJson.QtyText(p.Balance)}{UiStrings.eej()}";
            }
            // A change of exactly zero counts as a gain, so it takes the positive sign and an Info
            // toast; only negative points give a Warn toast.
            ToastService.Show(text, p.Points >= 0d ? ToastType.Info : ToastType.Warn);

            var userInfo = window.Auth?.UserInfo;
            if (userInfo != null)
            {
                // Only today's values that arrive with the notice replace the cached ones; missing
                // values leave the cache as it is.
                if (p.TodayPoints.HasValue)
                    userInfo.TodayPoints = p.TodayPoints;
                if (p.TodayMaxPoints.HasValue)
                    userInfo.TodayMaxPoints = p.TodayMaxPoints;
                window.Auth.ApplyPoints(p.Balance);
            }
            // Updates the balance locally first for quick feedback, then refreshes the full user
            // info from the server in the background.
            Task.Run(() => RunRefreshUserInfoAsync());

            // Floating text is shown only for a gain, on both the profile host and the shop host.
            if (p.Points > 0d)
            {
                PointsFloatText.Show(
                    window.ProfilePointsFloatHost,
                    UiStrings.efu() + CastJson.QtyText(p.Points),
                    new SolidColorBrush(Color.FromRgb(255, 224, 138)));
                // Falls back to a fixed brush when the resource is missing or is not a Brush.
                Brush shopBrush = window.TryFindResource(UiStrings.ewk()) as Brush
                                  ?? new SolidColorBrush(Color.FromRgb(180, 83, 9));
                PointsFloatText.Show(
                    window.ShopPointsFloatHost,
                    UiStrings.efu() + CastJson.QtyText(p.Points),
                    shopBrush);
            }
        }

        internal async Task RunRefreshUserInfoAsync()
        {
            try
            {
                await window.Auth.RefreshUserInfoAsync();
            }
            catch (Exception ex)
            {
                // Only the message is logged; the balance already applied locally stays until a
                // later refresh succeeds.
                FileLogger.LogWarn(UiStrings.inc() + ex.Message);
            }
        }
    }

    private sealed partial class AvatarLoader
    {
        public MainWindow window;
        public string captured;
    }
}

/*
 * Code-behind for the main window's profile area: the top-bar avatar and its menu, the
 * personal-centre page, the lottery card and its once-a-day nudge, and buttons that open the
 * feedback, notice, record, lottery and device windows. Most refresh methods read the shared Auth
 * object and its UserInfo and write straight into named controls, so they must run on the UI
 * thread; avatar images are downloaded on the thread pool and handed back through
 * Dispatcher.InvokeAsync. Child windows are kept in fields and reused while loaded, so repeated
 * clicks bring one window forward instead of stacking copies. The two nudge methods share
 * Config.LotteryNudgeDate, so whichever records today first uses up the day's single reminder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;
using UiStrings = Localization.UiStrings;
using WpfColor = System.Windows.Media.Color;
using WpfClipboard = System.Windows.Clipboard;
using WpfApplication = System.Windows.Application;
using WpfCursors = System.Windows.Input.Cursors;
using WpfLabel = System.Windows.Controls.Label;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPoint = System.Windows.Point;
using WpfColors = System.Windows.Media.Colors;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid = System.Windows.Controls.Grid;
using WpfPanel = System.Windows.Controls.Panel;
using WpfToolTip = System.Windows.Controls.ToolTip;

namespace MelriVan
{
    public partial class MainWindow : Window
    {
        private void OpenPhraseWindow()
        {
            // A closed WPF window reports IsLoaded false, so a closed window is rebuilt here and a
            // live one is shown and activated again; no login check applies to this window.
            if (_phraseWindow == null || !_phraseWindow.IsLoaded)
            {
                _phraseWindow = new PhraseWindow(_vm)
                {
                    Owner = this
                };
            }
            _phraseWindow.Show();
            _phraseWindow.Activate();
        }

        private void InitProfile()
        {
        }

        // 可抽奖判定：启用 + 有中奖扇区 + (剩余额度>0 或 (额度=0 且 自己积分>=价格))
        private static bool IsLotteryDrawable(CastLotteryInfo info, double points)
        {
            // Worked case: Enabled with 3 sectors, DailyLimit 0, CostPoints 50 and points 40 is
            // not drawable, while points 50 is; with DailyLimit 5 and TodayCount 5 it is not
            // drawable whatever the points, because the cost test is only reached when DailyLimit
            // is 0.
            return info.Enabled && info.Sectors.Count > 0 &&
                   (info.DailyLimit > 0 && info.TodayCount < info.DailyLimit ||
                   info.DailyLimit == 0 && (info.CostPoints == 0 || points >= info.CostPoints));
        }

        private async Task RefreshLotteryCardAsync()
        {
            // Returns early while the card's text element is absent, so calls made before the
            // window's controls exist do nothing.
            if (LotteryCardCastText == null) return;
            var user = Auth?.UserInfo;
            // Logged out, or logged in but still required to bind a phone, resets all three lines
            // to placeholders and skips the block-reason request.
            if (Auth == null || !Auth.IsLoggedIn || user is { NeedBindPhone: true })
            {
                LotteryCardCastText.Text = UiStrings.DashValue;
                LotteryCardTodayText.Text = UiStrings.DashValue;
                LotteryCardSubText.Text = UiStrings.LotteryCardSubDefault;
                return;
            }
            // The user's own limit is used when positive, otherwise the account's free device
            // count; CastCount 2, CastLimit 0 and FreeDeviceCount 3 give "2", SlashDelim, "3",
            // then the suffix.
            LotteryCardCastText.Text = $"{user.CastCount}{UiStrings.SlashDelim}{(user.CastLimit > 0 ? user.CastLimit : Auth.FreeDeviceCount)}{UiStrings.CastTimesSuffix}";
            // Three cases: no today points shows a dash, points without a maximum shows the prefix
            // and points, and both show points, separator and maximum.
            LotteryCardTodayText.Text = user.TodayPoints == null
                ? UiStrings.DashValue
                : user.TodayMaxPoints == null
                    ? $"{UiStrings.TodayPointsPrefix}{CastJson.QtyText(user.TodayPoints.Value)}"
                    : $"{UiStrings.TodayPointsPrefix}{CastJson.QtyText(user.TodayPoints.Value)}{UiStrings.LotteryTodayMaxSep}{CastJson.QtyText(user.TodayMaxPoints.Value)}";
            // A null block reason is read as "can draw"; any non-null reason shows the blocked
            // line, and the text itself is not displayed here.
            var reason = await Plugins.SharedServices.LotteryRpc.PushBlockReasonAsync();
            LotteryCardSubText.Text = reason == null ? UiStrings.LotteryCardSubDrawable : UiStrings.LotteryCardSubBlocked;
        }

        /// <summary>
        /// Writes the same cast and today-points lines as RefreshLotteryCardAsync without the
        /// await, and leaves the sub-text line as it was.
        /// </summary>
        private void RefreshLotteryCardUi()
        {
            if (LotteryCardCastText == null) return;
            var user = Auth?.UserInfo;
            var auth = Auth;
            if (auth == null || !auth.IsLoggedIn || user is { NeedBindPhone: true })
            {
                LotteryCardCastText.Text = UiStrings.DashValue;
                LotteryCardTodayText.Text = UiStrings.DashValue;
                LotteryCardSubText.Text = UiStrings.LotteryCardSubDefault;
                return;
            }
            int castLimit = user.CastLimit > 0 ? user.CastLimit : Auth.FreeDeviceCount;
            LotteryCardCastText.Text = $"{user.CastCount}{UiStrings.SlashDelim}{castLimit}{UiStrings.CastTimesSuffix}";
            if (user.TodayPoints == null)
                LotteryCardTodayText.Text = UiStrings.DashValue;
            else if (user.TodayMaxPoints == null)
                LotteryCardTodayText.Text = UiStrings.TodayPointsPrefix + CastJson.QtyText(user.TodayPoints.Value);
            else
                LotteryCardTodayText.Text = UiStrings.TodayPointsPrefix + CastJson.QtyText(user.TodayPoints.Value)
                    + UiStrings.LotteryTodayMaxSep + CastJson.QtyText(user.TodayMaxPoints.Value);
        }

        // 每天只提醒一次
        private void MaybeLotteryNudge()
        {
            // Uses the same LotteryNudgeDate as MaybeChainLotteryNudgeAsync, so a toast from
            // either method blocks both for the rest of the local day.
            var cfg = _vm.Config;
            var today = DateTime.Now.ToString(@"yyyy-MM-dd");
            if (cfg.LotteryNudgeDate == today) return;        // 今天已提醒过
            cfg.LotteryNudgeDate = today;
            // The date is saved before the toast, so a restart later the same day does not show it
            // again.
            _vm.SaveConfig();
            ToastService.Show(UiStrings.LotteryNudge, ToastType.Info);
        }

        // ==================== 顶栏头像 ====================
        private static async Task<System.Windows.Media.Imaging.BitmapSource?> LoadAvatarAsync(string url)
        {
            // Exceptions from the download propagate to the caller; there is no catch in this
            // method.
            var bytes = await _avatarClient.GetByteArrayAsync(url);
            using var ms = new System.IO.MemoryStream(bytes);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = ms;
            // OnLoad makes EndInit read the whole stream at once, so the MemoryStream can be
            // disposed on return without breaking the image.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing lets a bitmap built on a worker thread be used by the UI thread.
            bmp.Freeze();
            return bmp;
        }

        private void TopAvatarBtn_Click(object sender, RoutedEventArgs e)
        {
            var auth = Auth;
            // With no Auth object the click is ignored; logged-out users get a modal login window
            // instead of the menu.
            if (auth == null) return;
            if (!auth.IsLoggedIn)
            {
                new LoginWindow(auth, _vm.Config) { Owner = this }.ShowDialog();
                return;
            }
            TopAvatarMenu.PlacementTarget = TopAvatarBtn;
            TopAvatarMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            TopAvatarMenu.IsOpen = true;
        }

        private void TopAvatarProfile_Click(object sender, RoutedEventArgs e) => NavigateToProfileTab();

        /// <summary>
        /// async void so the handler can await logout; after a No answer nothing changes.
        /// </summary>
        private async void TopAvatarLogout_Click(object sender, RoutedEventArgs e)
        {
            var auth = Auth;
            if (auth == null) return;
            var confirm = MsgBox.Show(this, UiStrings.LogoutConfirm,
                UiStrings.LogoutTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            await auth.LogoutAsync();
            // Runs only after LogoutAsync completes, so the status and lazy tabs are rebuilt from
            // the logged-out state.
            RefreshUserStatus();
            ReloadLazyTabsForLogin();
        }

        private void NavigateToProfileTab()
        {
            // Returns early when the tab is missing or already selected; otherwise selecting the
            // tab is the only step taken here.
            if (NavTabProfile == null) return;
            if (NavTabProfile.IsChecked == true) return;
            NavTabProfile.IsChecked = true;
        }

        private void RefreshTopAvatar()
        {
            var auth = Auth;
            // Visibility follows ShowLoggedUi, while the name and URL are read from Auth even when
            // that flag is false.
            bool loggedIn = ShowLoggedUi;
            string uname = auth?.UserInfo?.Username ?? UiStrings.Empty;
            string? url = auth?.UserInfo?.AvatarUrl;

            // Image path: the letter glyph is hidden and a gradient is set at once, so the circle
            // has a fill while the download runs or if it fails.
            if (loggedIn && !string.IsNullOrWhiteSpace(url))
            {
                TopAvatarGlyph.Visibility = Visibility.Collapsed;
                var back = new LinearGradientBrush(WpfColor.FromRgb(24, 194, 144), WpfColor.FromRgb(11, 122, 94),
                    new WpfPoint(0, 0), new WpfPoint(1, 1));
                back.Freeze();
                TopAvatarCircle.Fill = back;
                TopAvatarBtn.ToolTip = uname + UiStrings.TopAvatarPersonalTip;
                // Copied into a local so the background lambda captures a non-null string.
                string captured = url!;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var bmp = await LoadAvatarBitmapAsync(captured);
                        if (bmp == null) return;
                        // The frozen bitmap crosses threads; the brush is built and assigned on
                        // the UI thread, which owns the circle.
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            var brush = new ImageBrush(bmp)
                            {
                                Stretch = Stretch.UniformToFill,
                                AlignmentX = AlignmentX.Center,
                                AlignmentY = AlignmentY.Center
                            };
                            brush.Freeze();
                            TopAvatarCircle.Fill = brush;
                        });
                    }
                    catch { /* 图加载失败静默，默认品牌底色已设好 */ }
                });
                return;
            }

            // 回退：默认字母头像样式
            TopAvatarGlyph.Visibility = Visibility.Visible;
            // No-image path: a logged-in user with a name gets a white glyph on the gradient;
            // anyone else gets the idle resource brushes and the login tooltip.
            if (loggedIn && !string.IsNullOrWhiteSpace(uname))
            {
                TopAvatarGlyph.Stroke = WpfBrushes.White;
                var highlight = new LinearGradientBrush(WpfColor.FromRgb(24, 194, 144), WpfColor.FromRgb(11, 122, 94),
                    new WpfPoint(0, 0), new WpfPoint(1, 1));
                highlight.Freeze();
                TopAvatarCircle.Fill = highlight;
                TopAvatarBtn.ToolTip = uname + UiStrings.TopAvatarPersonalTip;
            }
            else
            {
                // Brushes are looked up by the resource keys held in UiStrings; FindResource
                // throws if a key is not found.
                TopAvatarGlyph.Stroke = (WpfBrush)FindResource(UiStrings.GhostBtnBrush);
                TopAvatarCircle.Fill = (WpfBrush)FindResource(UiStrings.AvatarIdleBg);
                TopAvatarBtn.ToolTip = UiStrings.TopAvatarLoginTip;
            }
        }

        // ==================== 个人中心页 ====================
        private void RefreshProfilePage()
        {
            var auth = Auth;
            bool loggedIn = ShowLoggedUi;
            // Both panels are switched before the early return, so logging out hides the logged-in
            // panel.
            ProfileLoggedOutPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            ProfileLoggedInPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            if (!loggedIn) return;

            // Relies on ShowLoggedUi being true only with a non-null Auth and UserInfo; the
            // null-forgiving operators add no check.
            var u = auth!.UserInfo;
            ProfileUserNameText.Text = auth.Username;
            // Shows the first character of the trimmed name in upper case, or "?" when the name is
            // empty or only whitespace; " amy" gives "A".
            ProfileAvatarText.Text = string.IsNullOrWhiteSpace(auth.Username) ? "?" : auth.Username.Trim().Substring(0, 1).ToUpper();
            // The image can only be applied when the initial's parent is a Border; otherwise the
            // download still runs but nothing is drawn.
            var heroBorder = ProfileAvatarText.Parent as Border;

            // 头像有图片 URL 就加载，覆盖首字母占位
            string? url = u!.AvatarUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                ProfileAvatarText.Visibility = Visibility.Collapsed;
                string capturedUrl = url!;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var bmp = await LoadAvatarBitmapAsync(capturedUrl);
                        if (bmp == null) return;
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            if (heroBorder != null)
                            {
                                var brush = new ImageBrush(bmp)
                                {
                                    Stretch = Stretch.UniformToFill,
                                    AlignmentX = AlignmentX.Center,
                                    AlignmentY = AlignmentY.Center
                                };
                                brush.Freeze();
                                heroBorder.Background = brush;
                            }
                        });
                    }
                    catch { /* 头像图加载失败静默，回退默认灰底 */ }
                });
            }
            else
            {
                // Resetting the background matters when a previous user had an image; the new
                // brush is a translucent white and is not frozen.
                if (heroBorder != null)
                    heroBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255));
                ProfileAvatarText.Visibility = Visibility.Visible;
            }

            SetProfileBadge(auth.IsVipActive);
            // VIP with an empty expiry date shows the permanent label; VIP with a date shows
            // prefix plus date; non-VIP shows the non-member label.
            ProfileExpireText.Text = auth.IsVipActive
                ? (string.IsNullOrEmpty(auth.VipExpDate) ? UiStrings.MemberPermanent : UiStrings.ExpirePrefix + auth.VipExpDate)
                : UiStrings.MemberNonMember;

            if (u != null)
            {
                // 签到磁贴副标题（服务端给，含状态文案）+ 禁用态
                CheckinTileSubText.Text = u.CheckinTileText;
                // Once checked in today, the button is disabled and dimmed to 0.55 opacity;
                // otherwise it is enabled at full opacity.
                BtnCheckin.IsEnabled = !u.TodayCheckedIn;
                BtnCheckin.Opacity = u.TodayCheckedIn ? 0.55 : 1.0;
            }
            // 非会员显示「立即开通」
            ProfileRechargeBtn.Visibility = auth.IsVipActive ? Visibility.Collapsed : Visibility.Visible;

            ProfileRegisterTimeText.Text = string.IsNullOrEmpty(u?.RegisterTime) ? UiStrings.Dash : u!.RegisterTime;
            ProfileLastLoginText.Text = string.IsNullOrEmpty(u?.LastLoginTime) ? UiStrings.Dash : u!.LastLoginTime;

            ProfilePointsText.Value = u!.Points;
            // Pending points are appended only above 0.004, so 0.003 adds nothing while 0.5 adds
            // the open-paren prefix and the amount.
            ProfileTotalPointsText.Text = UiStrings.LifetimeEarnPrefix + CastJson.QtyText(u!.TotalPoints)
                + (u.PendingPoints > 0.004
                    ? UiStrings.PendingBonusOpenParen + CastJson.QtyText(u!.PendingPoints)
                    : UiStrings.Empty);
            // Same cast-limit fallback as the lottery card: the user's positive limit, otherwise
            // the free device count.
            ProfileCastText.Text = $"{u.CastCount}{UiStrings.SlashDelim}{(u.CastLimit > 0 ? u.CastLimit : auth.FreeDeviceCount)}{UiStrings.CastTimesSuffix}";
            // The "0.#" format keeps at most one decimal and drops a trailing zero: 2.0 shows "2",
            // 1.46 shows "1.5".
            ProfileOnlineText.Text = $"{u.TodayOnlineHours:0.#}{UiStrings.OnlineTodayHoursSuffix}";

            ProfileInviteText.Text = string.IsNullOrEmpty(u!.InviteCode) ? UiStrings.Dash : u.InviteCode;
        }

        private void SetProfileBadge(bool isVip)
        {
            // New brushes are created on every call; the VIP background uses a higher alpha (0x40)
            // than the free one (0x26).
            if (isVip)
            {
                ProfileMemberBadgeText.Text = UiStrings.MemberVipBadge;
                ProfileMemberBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
                ProfileMemberBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xE0, 0x8A));
            }
            else
            {
                ProfileMemberBadgeText.Text = UiStrings.MemberFreeBadge;
                ProfileMemberBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF));
                ProfileMemberBadgeText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));
            }
        }

        private void BtnFeedback_Click(object sender, RoutedEventArgs e)
        {
            // Logged-out users get an information box and no window; logged-in users get the
            // single reused feedback window.
            if (Auth == null || !Auth.IsLoggedIn)
            {
                MsgBox.Show(this, UiStrings.FeedbackNeedLogin, UiStrings.NoticeModalTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_feedbackWindow == null || !_feedbackWindow.IsLoaded)
                _feedbackWindow = new FeedbackWindow(Auth) { Owner = this };
            _feedbackWindow.Show();
            _feedbackWindow.Activate();
        }

        // ==================== 公告 ====================
        private void RefreshNoticeBadge()
        {
            // Posted through the dispatcher so it can be called from any thread; the unread count
            // is read when the queued call runs.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (NoticeBadgeDot != null)
                    NoticeBadgeDot.Visibility = NoticeStore.UnreadCount() > 0 ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void BtnNotices_Click(object sender, RoutedEventArgs e)
        {
            if (_noticeListWindow == null || !_noticeListWindow.IsLoaded)
                _noticeListWindow = new NoticeListWindow { Owner = this };
            _noticeListWindow.Show();
            _noticeListWindow.Activate();
            // Called after showing the list, so the dot reflects the unread count as it stands
            // once this queued refresh runs.
            RefreshNoticeBadge();
        }

        // ==================== 邀请码 ====================
        private void BtnInviteCopy_Click(object sender, RoutedEventArgs e)
        {
            var code = Auth?.UserInfo?.InviteCode;
            // Null and empty codes both give the warning toast and leave the clipboard untouched.
            if (string.IsNullOrEmpty(code))
            {
                ToastService.Show(UiStrings.InviteEmptyToast, ToastType.Warn);
                return;
            }
            // Any exception from the clipboard call is swallowed, and the success toast is then
            // skipped.
            try { WpfClipboard.SetText(code); ToastService.Show(UiStrings.InviteCopiedToast, ToastType.Success); } catch { }
        }

        // ==================== 详细记录 ====================
        private void BtnRecords_Click(object sender, RoutedEventArgs e)
        {
            if (Auth == null || !Auth.IsLoggedIn)
            {
                MsgBox.Show(this, UiStrings.RecordsNeedLogin, UiStrings.NoticeModalTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_recordsWindow == null || !_recordsWindow.IsLoaded)
                _recordsWindow = new RecordsWindow(Auth) { Owner = this };
            _recordsWindow.Show();
            _recordsWindow.Activate();
        }

        private async Task OpenLotteryWindowAsync()
        {
            var auth = Auth;
            // Callers are expected to have checked login; here a logged-out state just returns
            // silently.
            if (auth == null || !auth.IsLoggedIn) return;
            if (_lotteryWindow == null || !_lotteryWindow.IsLoaded)
            {
                // The block reason is fetched only when a new window is built; a reused window
                // keeps the reason it was created with.
                var blockReason = await Plugins.SharedServices.LotteryRpc.PushBlockReasonAsync();
                _lotteryWindow = new LotteryWindow(auth, blockReason) { Owner = this };
            }
            _lotteryWindow.Show();
            _lotteryWindow.Activate();
        }

        // 抽奖磁贴：直接打开抽奖界面
        private async void BtnLottery_Click(object sender, RoutedEventArgs e)
        {
            if (Auth == null || !Auth.IsLoggedIn)
            {
                MsgBox.Show(this, UiStrings.LotteryNeedLogin, UiStrings.NoticeModalTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // With a blocking update pending, the click does nothing and shows no message.
            if (HasBlockingUpdate) return;
            await OpenLotteryWindowAsync();
        }

        private void BtnLotteryRecords_Click(object sender, RoutedEventArgs e)
        {
            if (Auth == null || !Auth.IsLoggedIn)
            {
                MsgBox.Show(this, UiStrings.LotteryRecordsNeedLogin, UiStrings.NoticeModalTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Same login guard and single-window reuse as the records and device buttons.
            if (_lotteryRecordsWindow == null || !_lotteryRecordsWindow.IsLoaded)
                _lotteryRecordsWindow = new LotteryRecordsWindow(Auth) { Owner = this };
            _lotteryRecordsWindow.Show();
            _lotteryRecordsWindow.Activate();
        }

        // ==================== 抽奖提醒 ====================
        private async Task MaybeChainLotteryNudgeAsync()
        {
            var auth = Auth;
            var cfg = _vm.Config;
            var today = DateTime.Now.ToString(@"yyyy-MM-dd");
            // The date check comes before the network request, so the lottery info is fetched at
            // most once per day after a nudge or a recorded "not drawable" result.
            if (cfg.LotteryNudgeDate == today) return; // 今天已提醒过（过期/可抽都只提醒一次）

            // Forces a fresh fetch capped at 5000 ms; a null result returns without recording the
            // date, so a later call the same day tries again.
            var info = await _lotteryInfoStore.GetAsync(force: true, requestTimeoutMs: 5000);
            if (info == null) return; // 拿不到就静默，绝不插 MsgBox 打断
            double costPoints = info.CostPoints;

            if (auth == null || !auth.IsLoggedIn || auth.UserInfo is { NeedBindPhone: true })
            {
                // For logged-out or unbound users a free draw is not announced, and the date is
                // not recorded, so later calls fetch again.
                if (costPoints <= 0) return; // 未登录/未绑机：若需积分才能抽奖则提醒
                cfg.LotteryNudgeDate = today;
                _vm.SaveConfig();
                ToastService.Show(
                    $"{string.Format(UiStrings.LotteryProfileCostNudgeFormat, CastJson.QtyText(costPoints))}{UiStrings.LotteryCostNudgeTail}",
                    ToastType.Info, top: 90.0);
            }
            else
            {
                // 已登录：可抽奖则提醒
                var user = auth.UserInfo;
                // Uses the user's current Points against the fetched info; see IsLotteryDrawable
                // for how the limit and cost combine.
                bool drawable = IsLotteryDrawable(info, user.Points);
                if (!drawable)
                {
                    // A non-drawable result is also recorded for today, so no further fetch or
                    // toast happens until the local date changes.
                    cfg.LotteryNudgeDate = today; // 不可抽今天就不再查
                    _vm.SaveConfig();
                    return;
                }
                cfg.LotteryNudgeDate = today;
                _vm.SaveConfig();
                // Both toasts in this method sit 90 units from the top; MaybeLotteryNudge uses the
                // toast's default position.
                ToastService.Show($"{UiStrings.LotteryAvailable}{UiStrings.LotteryAvailableRich}", ToastType.Info, top: 90.0);
            }
        }

        // ==================== 设备管理 ====================
        private void BtnDevices_Click(object sender, RoutedEventArgs e)
        {
            // Same login guard and single-window reuse as the other account windows, passing the
            // current Auth to a new window.
            if (Auth == null || !Auth.IsLoggedIn)
            {
                MsgBox.Show(this, UiStrings.DevicesNeedLogin, UiStrings.NoticeModalTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_devicesWindow == null || !_devicesWindow.IsLoaded)
                _devicesWindow = new DevicesWindow(Auth) { Owner = this };
            _devicesWindow.Show();
            _devicesWindow.Activate();
        }
    }
}

/*
 * Reacts to authentication-service events for the main window and applies the server's app
 * configuration to the UI. Every auth handler posts its work with Dispatcher.BeginInvoke, so UI
 * changes run on the window's dispatcher without the raiser waiting. Logout and kick share one
 * cleanup path, the phone-binding prompt is guarded by the _bindPhonePromptShown flag and the
 * single _bindWindow reference, and the automatic update prompt fires at most once per window
 * through _updatePrompted. ApplyAppConfig compares versions and either shows a forced-update
 * window, a manual prompt, or nothing, then fills the announcement, contact buttons, APK QR code
 * and carousel, whose retry and rotation timers live in fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Localization;
using MelriVan.Services;
using MelriVan.Services.Backend;
using MelriVan.ViewModels;

namespace MelriVan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Posted with BeginInvoke so the handler returns at once and the cleanup runs on the
        /// window's dispatcher. The logged-out state is reset before the lottery card is refreshed.
        /// </summary>
        private void OnAuthLoggedOut(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(() =>
            {
                ResetLoggedOutUi();
                OnLoggedOutCommonCleanup();
                CloseBindWindowIfOpen();
                RefreshLotteryCardUi();
                RefreshLotteryCardAsync();
            });

        /// <summary>
        /// Same cleanup as an ordinary logout, but the lottery card is not refreshed here.
        /// </summary>
        private void OnAuthKicked(object? sender, string msg) =>
            Dispatcher.BeginInvoke(() =>
            {
                ResetLoggedOutUi();
                OnLoggedOutCommonCleanup();
                CloseBindWindowIfOpen();
            });

        /// <summary>
        /// Shared by logout and kick: sessions are torn down through the view model, then the video
        /// window is closed and forgotten, then the device area is re-evaluated.
        /// </summary>
        private void OnLoggedOutCommonCleanup()
        {
            _vm.TeardownAllSessionsForLoggedOut();
            // An exception from Close is swallowed so the rest of the cleanup still runs.
            try { _videoWindow?.Close(); } catch { }
            // Cleared even when Close threw, so the next open builds a new window instead of
            // reusing a closed one.
            _videoWindow = null;
            UpdateDeviceAreaState();
        }

        /// <summary>
        /// MaybePromptBindPhone runs last; it checks NeedBindPhone and the one-time flag itself, so
        /// repeated user-info events do not stack prompts.
        /// </summary>
        private void OnAuthUserInfoChanged(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(() =>
            {
                RefreshUserUi();
                RefreshShopPoints();
                RefreshLotteryCardUi();
                // The returned task is discarded; this refresh is not awaited and its completion
                // order relative to the next calls is not fixed.
                _ = RefreshLotteryNavAsync();
                UpdateDeviceAreaState();
                MaybePromptBindPhone();
            });

        /// <summary>
        /// The method group is posted directly; ApplyAppConfig reads Auth.AppConfig itself when it
        /// runs.
        /// </summary>
        private void OnAuthAppConfigReady(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(ApplyAppConfig);

        private void OnAuthGatewayResumed(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(ReloadLazyTabsForLogin);

        /// <summary>
        /// The state object carries the notice and this window into ShowNotice, which the
        /// dispatcher then invokes.
        /// </summary>
        private void OnAuthNotice(CastNotice notice) =>
            Dispatcher.BeginInvoke(new NoticeDisplayState { notice = notice, window = this }.ShowNotice);

        /// <summary>
        /// The toast is shown first, then the lottery card is refreshed so points changes are
        /// reflected.
        /// </summary>
        private void OnAuthPointsNotice(CastPointsNotice notice) =>
            Dispatcher.BeginInvoke(() =>
            {
                new PointsNoticeState { pointsNotice = notice, window = this }.ShowPointsToast();
                RefreshLotteryCardAsync();
            });

        private void OnAuthExchangeNotice(CastExchangeNotice notice)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The exchange confirmation is started on the UI thread and not awaited.
                _ = TryConfirmExchangePointsAsync(notice);
            });
        }

        private void OnAuthPlanExpired(string msg) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Only OK opens the plan dialog; Cancel or closing the box just dismisses it, and
                // OpenIfAllowed decides whether it is actually shown.
                if (MsgBox.Show(Window.GetWindow(this), msg, "套餐将在 3 天后到期", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                    PlanModal.OpenIfAllowed();
            });

        private void OnAuthVersionBlocked(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Auth or its config may be absent; without an update URL only a warning box is
                // shown and the app keeps running.
                var cfg = Auth?.AppConfig;
                if (cfg == null || string.IsNullOrEmpty(cfg.UpdateUrl))
                {
                    MsgBox.Show(
                        UiStrings.Main_VersionBlocked_Message,
                        UiStrings.Main_ForceUpdateTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // A verified update source gets the in-app forced-update window; otherwise the
                // user is sent to the download page with mustUpdate set to true.
                if (cfg.UpdateSourceVerified)
                    ShowForceUpdateWindow(cfg, cfg.UpdateNotes);
                else
                    PromptManualUpdate(cfg, cfg.UpdateNotes, true);
            });

        private void OnAuthUnreadNotices(IReadOnlyList<CastUnreadNotice> notices) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Stored for the notice list and badge, popups shown; each is marked read (not awaited).
                ShowUnreadNotices(notices);
                // One mark-read call per notice, each fired without awaiting, so the calls can
                // overlap.
                foreach (var notice in notices)
                    _ = Auth.MarkNoticeReadAsync(notice.Id);
            });

        private void OnAuthInitialized(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Covers a login restored before this window subscribed: the logged-in flag and
                // user UI are set here rather than by a user-info event.
                if (Auth?.IsLoggedIn == true)
                {
                    _isLoggedIn = true;
                    RefreshUserUi();
                    ReloadLazyTabsForLogin();
                }
                // These steps run whether or not a user is logged in; MaybePromptBindPhone returns
                // early when no one is.
                UpdateDeviceAreaState();
                ApplyAppConfig();
                MaybePromptBindPhone();
            });

        /// <summary>
        /// This window owns <paramref name="win"/> once it has been shown; WPF refuses an owner
        /// never shown, so before that the window centres on screen (as MsgBox and PlanModal do).
        /// </summary>
        private T OwnedIfShown<T>(T win) where T : Window
        {
            if (IsVisible) win.Owner = this;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return win;
        }

        /// <summary>
        /// Checks login and NeedBindPhone twice, now and again when the Background-priority
        /// callback runs, because the state can change between posting and running. The flag is set
        /// before posting, so only the first qualifying call ever queues a prompt from here.
        /// </summary>
        private void MaybePromptBindPhone()
        {
            var auth = Auth;
            if (auth?.IsLoggedIn != true || auth.UserInfo?.NeedBindPhone != true)
                return;
            if (_bindPhonePromptShown)
                return;

            _bindPhonePromptShown = true;
            // Background priority lets higher-priority dispatcher work such as layout and
            // rendering finish before the modal window opens.
            Dispatcher.BeginInvoke(
                () =>
                {
                    var current = Auth;
                    if (current?.IsLoggedIn != true || current.UserInfo?.NeedBindPhone != true)
                        return;
                    ShowBindPhoneWindow();
                },
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Unlike MaybePromptBindPhone this is not limited by _bindPhonePromptShown: each blocked
        /// attempt either brings the open bind window forward or opens a new one.
        /// </summary>
        private void OnVmPendingBindBlocked()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (Auth?.IsLoggedIn != true) return;
                if (_bindWindow != null) { _bindWindow.Activate(); return; }
                ShowBindPhoneWindow();
            });
        }

        /// <summary>
        /// Opens the bind window modally and, if the user closes it while still logged in and still
        /// needing a bound phone, logs out. It returns immediately when no one is logged in or a
        /// bind window is already open.
        /// </summary>
        private void ShowBindPhoneWindow()
        {
            var auth = Auth;
            if (auth?.IsLoggedIn != true || _bindWindow != null)
                return;

            // A restored login can get here before the main window is shown.
            var win = OwnedIfShown(new BindPhoneWindow(auth));
            // Stored before ShowDialog so calls made during the modal loop see an open window and
            // activate or return instead of opening a second one.
            _bindWindow = win;
            try
            {
                // ShowDialog blocks here until the window closes, including when
                // CloseBindWindowIfOpen closes it on logout.
                win.ShowDialog();

                if (auth.IsLoggedIn && auth.UserInfo?.NeedBindPhone == true)
                {
                    FileLogger.LogInfo(UiStrings.Main_BindClosedLogout);
                    try
                    {
                        // Logout is called without awaiting; the catch only logs and lets the
                        // method finish.
                        auth.LogoutAsync();
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogWarn(UiStrings.Main_AutoLogoutFailed_Prefix + ex.Message);
                    }
                }
            }
            finally
            {
                // Cleared only if the field still points at this window, so a newer bind window
                // stored meanwhile is not forgotten.
                if (ReferenceEquals(_bindWindow, win))
                    _bindWindow = null;
            }
        }

        private void CloseBindWindowIfOpen()
        {
            // Closing ends the pending ShowDialog; the post-close check in ShowBindPhoneWindow
            // then runs against the current login state. Exceptions from Close are ignored.
            try { _bindWindow?.Close(); }
            catch { }
        }

        private void ResetLoggedOutUi()
        {
            // The flag is cleared before the avatar and profile refreshes run.
            _isLoggedIn = false;
            RefreshTopAvatar();
            RefreshProfilePage();

            // The source is detached and the selection cleared before the selected count is
            // recomputed, so the count shows the empty state.
            CoopDeviceList.ItemsSource = null;
            CoopDeviceList.SelectedItems.Clear();
            UpdateCoopSelectedCount();
        }

        private void RefreshUserUi()
        {
            var user = Auth?.UserInfo;
            // Nothing changes when no user info is loaded yet; the existing avatar and profile
            // stay as they are.
            if (user == null)
                return;

            RefreshTopAvatar();
            RefreshProfilePage();
        }

        private void ApplyAppConfig()
        {
            VersionText.Text = UiStrings.Main_Version_Prefix
                               + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? UiStrings.Main_VersionUnknown);

            var cfg = Auth?.AppConfig;
            if (cfg == null)
                return;

            // The update check runs only when the config carries a version string; otherwise the
            // absence is logged and the rest is still applied.
            if (!string.IsNullOrEmpty(cfg.Version))
            {
                try
                {
                    var cur = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    var ok = Version.TryParse(cfg.Version.TrimStart('v', 'V'), out var remote);
                    FileLogger.LogInfo($"{UiStrings.Main_Version_CheckPrefix}{cur}{UiStrings.Main_Version_CloudLabel}{cfg.Version}{UiStrings.Main_Version_Parsed}{ok}{UiStrings.Main_Version_Parsed2}{remote}");

                    // _updatePrompted limits the automatic prompt to once per window, even if the
                    // config is applied again; the manual check button does not consult it.
                    if (cur != null && ok && remote > cur && !_updatePrompted)
                    {
                        _updatePrompted = true;

                        var notes = string.IsNullOrEmpty(cfg.UpdateNotes)
                            ? UiStrings.Main_UpdateNotes_Default
                            : UiStrings.Main_UpdateNotes_Prefix + cfg.UpdateNotes;
                        FileLogger.LogInfo($"{UiStrings.Main_Version_Triggered}{cfg.UpdateUrl}{UiStrings.Main_Version_ForceFlag}{cfg.ForceUpdate}");

                        // A nonzero ForceUpdate with a URL takes the mandatory path and returns,
                        // so the announcement, contact buttons, APK entry and carousel are not
                        // refreshed on this path. A nonzero ForceUpdate without a URL falls
                        // through to the optional prompt.
                        if (cfg.ForceUpdate != 0 && !string.IsNullOrEmpty(cfg.UpdateUrl))
                        {
                            if (cfg.UpdateSourceVerified)
                            {
                                // If the window has not loaded yet, the prompt is attached to the
                                // Loaded event so it appears after the window does.
                                if (IsLoaded)
                                    ShowForceUpdateWindow(cfg, notes);
                                else
                                    Loaded += (_, _) => ShowForceUpdateWindow(cfg, notes);
                            }
                            else
                            {
                                if (IsLoaded)
                                    PromptManualUpdate(cfg, notes, true);
                                else
                                    Loaded += (_, _) => PromptManualUpdate(cfg, notes, true);
                            }
                            return;
                        }
                        else
                        {
                            // Optional update: the prompt offers the download page, and execution
                            // continues to apply the rest of the config.
                            if (IsLoaded)
                                PromptManualUpdate(cfg, notes, false);
                            else
                                Loaded += (_, _) => PromptManualUpdate(cfg, notes, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the comparison or prompting is logged, and the
                    // remaining config is still applied.
                    FileLogger.LogWarn(UiStrings.Main_VersionCompare_Failed_Prefix + ex.Message);
                }
            }
            else
            {
                FileLogger.LogInfo(UiStrings.Main_NoVersionField);
            }

            // The two announcement areas use different fallback strings when the config has no
            // announcement.
            AnnouncementText.Text = string.IsNullOrEmpty(cfg.Announcement) ? UiStrings.Common_AnnouncementDefault : cfg.Announcement;

            var leftAnn = string.IsNullOrEmpty(cfg.Announcement) ? UiStrings.Common_AnnouncementFallback : cfg.Announcement;
            // The marquee is restarted only when its text actually changes, so reapplying the same
            // config does not reset the scrolling.
            if (LeftAnnouncementText.Text != leftAnn)
            {
                LeftAnnouncementText.Text = leftAnn;
                StartMarquee();
            }
            UpdateApkDownloadEntries();

            // The QQ group entries are always shown; the WeChat entry needs a configured group,
            // and the contact button needs a QQ or WeChat contact.
            BtnQqGroup.Visibility   = Visibility.Visible;
            BtnWechatGroup.Visibility = string.IsNullOrEmpty(cfg.WechatGroup)
                ? Visibility.Collapsed
                : Visibility.Visible;

            QqGroupBarBtn.Visibility = Visibility.Visible;

            BtnContact.Visibility = string.IsNullOrEmpty(cfg.ContactQq) && string.IsNullOrEmpty(cfg.ContactWx)
                ? Visibility.Collapsed
                : Visibility.Visible;

            StartCarousel(cfg.Carousels);
        }

        /// <summary>
        /// mustUpdate only changes the title and wording; in both cases Yes opens the update URL in
        /// the browser and No simply returns, leaving the app running.
        /// </summary>
        private void PromptManualUpdate(AppConfigData cfg, string notes, bool mustUpdate)
        {
            var title = mustUpdate ? UiStrings.Main_ForceUpdateTitle : UiStrings.Main_UpdateAvailable;
            var msg   = mustUpdate
                ? $"{UiStrings.Main_MustUpdate_NewVersion}{cfg.Version}\n{notes}\n\n{UiStrings.Main_MustUpdate_OpenHint}"
                : $"{UiStrings.Main_UpdateAvailable_Prefix}{cfg.Version}{notes}{UiStrings.Main_OpenDownloadPage}";

            var result = MsgBox.Show(msg, title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
                OpenExternalUrl(cfg.UpdateUrl);
        }

        /// <summary>
        /// Builds a borderless forced-update dialog in code, shows it, and hides the main window.
        /// The close button and the exit button shut down the whole application; the update button
        /// asks for confirmation, closes the dialog and launches the self-updater.
        /// </summary>
        private void ShowForceUpdateWindow(AppConfigData cfg, string notes)
        {
            // WindowStyle None with AllowsTransparency lets the rounded, shadowed border define
            // the visible shape.
            var box = new Window
            {
                Title = UiStrings.Main_ForceUpdateTitle,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false
            };

            // The margin leaves space inside the transparent window where the shadow effect can
            // draw.
            var panel = new Border
            {
                Background = (Brush)FindResource(AppBrushKeys.PanelBg),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(12)
            };
            // A resource reference rather than a one-time lookup, so the effect follows later
            // resource changes.
            panel.SetResourceReference(UIElement.EffectProperty, AppBrushKeys.ShadowLg);

            var grid = new Grid();
            // Rows: a fixed 44-pixel header, then the body and the footer sized to their content.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = new Border
            {
                Background = (Brush)FindResource(AppBrushKeys.DangerLightBg),
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                BorderBrush = (Brush)FindResource(AppBrushKeys.WarnStrokeAccent),
                BorderThickness = new Thickness(0,0,0,1)
            };
            // Without a system title bar, dragging the header is the only way to move the window.
            header.MouseLeftButtonDown += (_, _) => box.DragMove();

            var hdr = new Grid { Margin = new Thickness(20, 0, 0, 0) };
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                Background = (Brush)FindResource(AppBrushKeys.DangerAccent),
                Margin = new Thickness(0,0,10,0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "!", FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(icon, 0);

            var title = new TextBlock
            {
                Text = UiStrings.Main_ForceUpdateTitle,
                FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource(AppBrushKeys.Danger),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);

            var closeBtn = new Button
            {
                Style = (Style)FindResource(AppBrushKeys.TitleBarBtn),
                Content = new System.Windows.Shapes.Path
                {
                    Style = (Style)FindResource(AppBrushKeys.PathStyle),
                    Data = (System.Windows.Media.Geometry)FindResource(AppGeometryKeys.IconClose),
                    Width = 13, Height = 13
                },
                Width = 36, Height = 28, Padding = new Thickness(0)
            };
            Grid.SetColumn(closeBtn, 2);
            // Closing the header shuts down the application rather than dismissing the dialog,
            // since the main window is hidden behind it.
            closeBtn.Click += (_, _) => Application.Current.Shutdown();

            hdr.Children.Add(icon);
            hdr.Children.Add(title);
            hdr.Children.Add(closeBtn);
            header.Child = hdr;
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var body = new StackPanel { Margin = new Thickness(ShadowLayerPad, 18, ShadowLayerPad, 8) };
            body.Children.Add(new TextBlock
            {
                Text = $"{UiStrings.Main_MustUpdate_NewVersion}{cfg.Version}{UiStrings.Main_CanUpdateOnly}",
                FontSize = 14, FontWeight = FontWeights.Normal,
                Foreground = (Brush)FindResource(AppBrushKeys.Danger),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });
            // Release notes are shown only when they contain non-whitespace text, trimmed.
            if (!string.IsNullOrWhiteSpace(notes))
            {
                body.Children.Add(new TextBlock
                {
                    Text = notes.Trim(),
                    FontSize = 12,
                    Foreground = (Brush)FindResource(AppBrushKeys.TextSecondary),
                    Margin = new Thickness(0, 0, 0, 4),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            Grid.SetRow(body, 1);
            grid.Children.Add(body);

            var footer = new Border
            {
                Background = (Brush)FindResource(AppBrushKeys.DangerLightBg),
                CornerRadius = new CornerRadius(0, 0, 4, 4),
                BorderBrush = (Brush)FindResource(AppBrushKeys.WarnStrokeAccent),
                BorderThickness = new Thickness(0,1,0,0),
                Padding = new Thickness(ShadowLayerPad, 12, ShadowLayerPad, 16)
            };
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var updateBtn = new Button
            {
                Style = (Style)FindResource(AppBrushKeys.PrimaryBtn),
                Content = UiStrings.Main_ImmediateUpdate,
                MinWidth = 80, Height = 30,
                Margin = new Thickness(0,0,8,0)
            };
            updateBtn.Click += (_, _) =>
            {
                // The confirmation box is owned by the update dialog so it appears above it.
                if (MsgBox.Show(
                        box,
                        UiStrings.UpdateFlow_StartPrompt,
                        UiStrings.UpdateFlow_StartCaption,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // Close raises Closing, so ShutdownOnForceUpdateClosed runs before StartSelfUpdate
                // is called.
                box.Close();
                StartSelfUpdate(cfg);
            };

            var exitBtn = new Button
            {
                Style = (Style)FindResource(AppBrushKeys.DangerOutlineBtn),
                Content = UiStrings.Main_ExitSoftware,
                MinWidth = 80, Height = 30
            };
            exitBtn.Click += (_, _) => Application.Current.Shutdown();

            btnPanel.Children.Add(updateBtn);
            btnPanel.Children.Add(exitBtn);
            footer.Child = btnPanel;
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            panel.Child = grid;
            box.Content = panel;
            // Every way of closing the dialog, including the update button's Close, goes through
            // ShutdownOnForceUpdateClosed.
            box.Closing += (_, _) => ShutdownOnForceUpdateClosed();
            box.Show();
            // Hiding the main window after showing the dialog leaves only the update dialog on
            // screen.
            Hide();
        }

        /// <summary>
        /// Manual check. A missing or unparsable remote version is reported as a network problem. A
        /// newer version with no URL only gets a toast; otherwise a verified source offers the
        /// automatic updater and an unverified one the download page. A remote version equal to or
        /// older than the current one shows an already-latest toast.
        /// </summary>
        private void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            var cfg = Auth?.AppConfig;
            var cur = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            if (cfg == null || string.IsNullOrEmpty(cfg.Version) ||
                !Version.TryParse(cfg.Version.TrimStart('v', 'V'), out var remote))
            {
                ToastService.Show(UiStrings.Main_CheckUpdate_Network, ToastType.Warn);
                return;
            }

            if (cur != null && remote > cur)
            {
                if (string.IsNullOrEmpty(cfg.UpdateUrl))
                {
                    ToastService.Show($"{UiStrings.Main_UpdateAvailable_Prefix}{cfg.Version}{UiStrings.Main_NoDownloadUrl}", ToastType.Warn);
                    return;
                }

                var notes = string.IsNullOrEmpty(cfg.UpdateNotes)
                    ? UiStrings.Main_UpdateNotes_Default
                    : UiStrings.Main_UpdateNotes_Prefix + cfg.UpdateNotes;

                if (cfg.UpdateSourceVerified)
                {
                    var result = MsgBox.Show(
                        $"{UiStrings.Main_UpdateAvailable_Prefix}{cfg.Version}{notes}{UiStrings.Main_AutoUpdateConfirm}",
                        UiStrings.Main_UpdateAvailable,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                    if (result == MessageBoxResult.Yes)
                        StartSelfUpdate(cfg);
                }
                else
                {
                    PromptManualUpdate(cfg, notes, false);
                }
            }
            else
            {
                var current = cur?.ToString(3) ?? UiStrings.Main_VersionUnknown;
                ToastService.Show($"{UiStrings.Main_AlreadyLatest_Prefix}{current}{UiStrings.Main_AlreadyLatest_Suffix}",
                    ToastType.Success);
            }
        }

        /// <summary>
        /// Relaunches this executable as an update helper, passing the URL, file name, MD5 and this
        /// process id, then shuts the app down. It falls back to opening the URL in the browser
        /// when the executable path is unknown or the start throws.
        /// </summary>
        private void StartSelfUpdate(AppConfigData cfg)
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                OpenExternalUrl(cfg.UpdateUrl);
                return;
            }

            // Null config fields are passed as empty strings so every option still has a value
            // following its name.
            var args = new[]
            {
                "--update-helper", "--url", cfg.UpdateUrl ?? string.Empty,
                "--file", cfg.UpdateFileName ?? string.Empty,
                "--md5", cfg.UpdateMd5 ?? string.Empty,
                "--pid", Environment.ProcessId.ToString()
            };

            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo(exePath)
                {
                    UseShellExecute = false
                };
                // ArgumentList quotes each argument separately, so URLs or file names with spaces
                // stay single arguments.
                foreach (var arg in args)
                    startInfo.ArgumentList.Add(arg);
                System.Diagnostics.Process.Start(startInfo);
                // Shutdown is reached only after Process.Start returned without throwing.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                FileLogger.LogError(UiStrings.Main_SelfUpdateFailed_Prefix + ex.Message);
                OpenExternalUrl(cfg.UpdateUrl);
            }
        }

        /// <summary>
        /// The download button is always shown; the QR code is generated from the APK URL. While
        /// the URL is missing the QR is cleared and a retry timer polls this method, and once a URL
        /// is present the timer is stopped.
        /// </summary>
        private void UpdateApkDownloadEntries()
        {
            BtnAppDownload.Visibility = Visibility.Visible;

            try
            {
                var url = Auth?.AppConfig?.ApkDownloadUrl;
                if (string.IsNullOrEmpty(url))
                {
                    GuideQrExternal.Source = null;
                    StartApkEntryRetry();
                    return;
                }

                StopApkEntryRetry();
                // A failure in QR generation is caught below and logged; the retry timer has
                // already been stopped at this point.
                GuideQrExternal.Source = GenerateQrSource(url);
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn(UiStrings.Main_ApkEntryRefreshFailed_Prefix + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when a timer already exists, so calls from the timer's own tick do not
        /// create a second timer or reset the counter.
        /// </summary>
        private void StartApkEntryRetry()
        {
            if (_apkEntryRetryTimer != null) return;

            _apkEntryRetries = 0;
            _apkEntryRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _apkEntryRetryTimer.Tick += (_, _) =>
            {
                // The counter only grows. At tick 20, about 60 seconds in, the interval switches
                // to 30 seconds and that tick skips the refresh; later ticks keep retrying at the
                // slower rate until StopApkEntryRetry.
                _apkEntryRetries++;
                if (_apkEntryRetries == 20)
                {
                    _apkEntryRetryTimer!.Interval = TimeSpan.FromSeconds(30);
                    FileLogger.LogInfo(UiStrings.Main_ApkRetry_TotalFailed);
                    return;
                }

                UpdateApkDownloadEntries();
            };
            _apkEntryRetryTimer.Start();
            FileLogger.LogInfo(UiStrings.Main_ApkRetry_Start);
        }

        /// <summary>
        /// The timer is nulled as well as stopped, so a later missing URL starts a fresh timer at 3
        /// seconds with the counter reset.
        /// </summary>
        private void StopApkEntryRetry()
        {
            _apkEntryRetryTimer?.Stop();
            _apkEntryRetryTimer = null;
        }

        private void StartMarquee()
        {
            // The marquee is not started when StandardChromeExperiment is set.
            if (StandardChromeExperiment) return;

            // Measuring with unbounded size gives the text's full single-line width, even when it
            // is wider than the canvas.
            LeftAnnouncementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var textWidth = LeftAnnouncementText.DesiredSize.Width;
            // Before layout the canvas has no width yet, so 240 is used as an estimate.
            var canvasW = MarqueeCanvas.ActualWidth > 0 ? MarqueeCanvas.ActualWidth : 240;
            var total = canvasW + textWidth;
            if (total <= 0) return;

            // The text scrolls from the canvas's right edge until it is fully off the left, at 40
            // pixels per second with at least 6 seconds: a 240-pixel canvas and 360-pixel text
            // give 600 / 40 = 15 seconds.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = canvasW,
                To = -textWidth,
                Duration = TimeSpan.FromSeconds(Math.Max(6, total / 40.0)),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // Starting a new animation on the same property replaces the running one, so a restart
            // does not stack animations.
            MarqueeTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        }

        /// <summary>
        /// Replaces the carousel content with items ordered by SortOrder; a null list becomes
        /// empty. The image cache and loading set are cleared so images from the previous config
        /// are not reused.
        /// </summary>
        private void StartCarousel(List<CarouselItem>? carousels)
        {
            _carouselItems = carousels?.OrderBy(c => c.SortOrder).ToList() ?? new List<CarouselItem>();
            _carouselImageCache.Clear();
            _carouselImageLoading.Clear();

            // The timer is created once and reused on later config applications, so the Tick
            // handler is attached only once.
            if (_carouselTimer == null)
            {
                _carouselTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _carouselTimer.Tick += (_, _) => SwitchCarouselNext();
            }

            // An empty list gets a single placeholder item, so ShowCarousel(0) always has an item
            // to show.
            if (_carouselItems.Count == 0)
            {
                _carouselItems.Add(new CarouselItem { Title = UiStrings.Main_CarouselEmpty_Default });
            }

            FileLogger.LogInfo($"{UiStrings.Main_Carousel_CountPrefix}{_carouselItems.Count}{UiStrings.Main_Carousel_CountSuffix}");

            _carouselIndex = 0;
            CarouselImageBorder.Visibility = Visibility.Visible;
            CarouselPlaceholder.Visibility = Visibility.Collapsed;

            // Images are preloaded only for items that have an image URL.
            foreach (var c in _carouselItems)
            {
                if (!string.IsNullOrEmpty(c.ImageUrl))
                    PreloadCarouselImage(c.ImageUrl);
            }

            ShowCarousel(0);
            // Rotation every 5 seconds runs only with more than one item; a single item stops any
            // running timer.
            if (_carouselItems.Count > 1)
                _carouselTimer.Start();
            else
                _carouselTimer.Stop();
        }
    }
}

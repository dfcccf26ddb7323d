/*
 * Handles several user-facing responses to backend and view-model events in the main window:
 * avatars, exchange and unread-notice toasts, update prompts, status-bar refreshes, carousel
 * images and the daily check-in. Async work such as image downloads and gateway calls runs off the
 * UI thread, and UI changes are marshalled back through Dispatcher.BeginInvoke. Before applying a
 * result, the code checks that it still matches the current state, such as the same avatar URL or
 * the same carousel slide. Carousel loading shares _carouselImageCache and _carouselImageLoading
 * with the rest of the window, and check-in uses _checkinBusy so only one request runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

public partial class MainWindow : Window
{
    /// <summary>顶栏头像：加载完成后若头像地址未变则填充圆形头像。</summary>
    private async Task LoadTopAvatarAsync(string avatarUrl)
    {
        // A null bitmap means the load failed, and the top avatar is then left exactly as it was.
        BitmapSource? bmp = await LoadAvatarBitmapAsync(avatarUrl);
        if (bmp == null) return;

        Dispatcher.BeginInvoke(() =>
        {
            // The user's avatar may have changed while the download was running, so a result for
            // an older URL is dropped instead of overwriting the newer one.
            if (Auth?.UserInfo?.AvatarUrl != avatarUrl) return;
            var brush = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            // Freezing makes the brush read-only, so WPF can share it without tracking changes.
            brush.Freeze();
            TopAvatarCircle.Fill = brush;
        });
    }

    /// <summary>个人页大头像：加载失败时显示首字占位。</summary>
    private async Task ApplyHeroAvatarAsync(Border? heroBorder, string avatarUrl)
    {
        BitmapSource? bmp = await LoadAvatarBitmapAsync(avatarUrl);
        if (bmp == null)
        {
            // On failure, the initial-letter placeholder text is shown, and any existing hero
            // background is left alone.
            Dispatcher.BeginInvoke(() => ProfileAvatarText.Visibility = Visibility.Visible);
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // This is the same stale-URL check as for the top avatar; a null heroBorder just means
            // there is nothing to paint.
            if (Auth?.UserInfo?.AvatarUrl != avatarUrl) return;
            var brush = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            if (heroBorder != null)
                heroBorder.Background = brush;
        });
    }

    /// <summary>兑换结果提示。</summary>
    private static void ShowExchangeToast(CastExchangeNotice notice)
    {
        // Status codes 1 to 4 each get their own text, and any other value, including 0 or
        // negative numbers, falls through to the default text.
        string statusText = notice.Status switch
        {
            1 => Localization.UiStrings.hch(),
            2 => Localization.UiStrings.hci(),
            3 => Localization.UiStrings.hmg(),
            4 => Localization.UiStrings.hmh(),
            _ => Localization.UiStrings.hmi(),
        };
        // Delivery text is appended only for status 1 when the server sent some; otherwise the
        // ecf() string is used, and likewise for an empty Msg.
        string deliver = notice.Status == 1 && !string.IsNullOrEmpty(notice.DeliverText)
            ? Localization.UiStrings.eqs() + notice.DeliverText
            : Localization.UiStrings.ecf();
        string msg = string.IsNullOrEmpty(notice.Msg) ? Localization.UiStrings.ecf() : Localization.UiStrings.eqs() + notice.Msg;

        // Only status 3 is raised as a warning; every other status, including unknown ones, is
        // shown as info.
        ToastService.Show(
            $"{Localization.UiStrings.ewe()}{notice.ItemName}{Localization.UiStrings.eft()}{statusText}{deliver}{msg}",
            notice.Status == 3 ? ToastType.Warn : ToastType.Info);
    }

    /// <summary>提示警告后在后台刷新用户信息。</summary>
    private void ShowWarningThenRefresh(string? msg)
    {
        ToastService.Show(string.IsNullOrEmpty(msg) ? Localization.UiStrings.hmj() : msg, ToastType.Warn);
        // This call is fire-and-forget on the thread pool. The refresh method catches its own
        // exceptions, so a failure is only logged and never reaches the caller.
        Task.Run(RefreshUserInfoInBackground);
    }

    private async Task RefreshUserInfoInBackground()
    {
        try
        {
            // Any exception from the refresh is turned into a warning log line with the exception
            // message, so the background task never faults.
            await Auth.RefreshUserInfoAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn(Localization.UiStrings.ind() + ex.Message);
        }
    }

    /// <summary>未读通知：写入本地存储，最多弹出 3 个窗口，其余汇总为一条提示。</summary>
    private void ShowUnreadNotices(IReadOnlyList<CastUnreadNotice> notices)
    {
        // Every notice is saved before anything is shown, so RefreshNoticeBadge counts all of
        // them, including the ones that later pop up.
        foreach (CastUnreadNotice n in notices)
        {
            NoticeStore.Add(new NoticeStore.StoredNotice
            {
                ServerId = n.Id,
                Title = n.Title,
                Content = n.Content,
                Popup = n.Popup,
                SentAt = n.SentAt,
            });
        }
        RefreshNoticeBadge();

        // Example: with 5 notices all marked Popup, 3 windows open and the other 2 go into one
        // toast. With 6 non-popup notices, the toast gives the count 6, lists the first 3 titles
        // and adds the hmn() suffix.
        int popped = 0;
        var rest = new List<string>();
        foreach (CastUnreadNotice n in notices)
        {
            // Windows are opened in list order, so the first three popup notices win; a popup
            // notice beyond the third is only listed in the toast.
            if (n.Popup && popped < 3)
            {
                // OwnedIfShown wraps the new NoticeWindow before Show and Activate bring it to the
                // front.
                var win = OwnedIfShown(new NoticeWindow(n.Title, n.Content));
                win.Show();
                win.Activate();
                popped++;
            }
            else
            {
                rest.Add(n.Title);
            }
        }

        if (rest.Count > 0)
        {
            string text = $"{Localization.UiStrings.hmk()}{rest.Count}{Localization.UiStrings.hml()}{string.Join(Localization.UiStrings.hmm(), rest.Take(3))}";
            ToastService.Show(text + (rest.Count > 3 ? Localization.UiStrings.hmn() : Localization.UiStrings.ecf()), ToastType.Info);
        }
    }

    private void ShowForceUpdate(AppConfigData cfg, string notes)
    {
        // Background priority lets pending input and rendering finish before the update window
        // appears.
        Dispatcher.BeginInvoke(() => ShowForceUpdateWindow(cfg, notes), DispatcherPriority.Background);
    }

    private void PromptManualUpdateNow(AppConfigData cfg, string notes)
    {
        Dispatcher.BeginInvoke(() => PromptManualUpdate(cfg, notes, true), DispatcherPriority.Background);
    }

    private void ConfirmAndUpdate(AppConfigData cfg, string notes)
    {
        Dispatcher.BeginInvoke(() => ConfirmAndStartUpdate(cfg, notes), DispatcherPriority.Background);
    }

    /// <summary>更新源可信时确认后自更新，否则走手动更新。</summary>
    private void ConfirmAndStartUpdate(AppConfigData cfg, string notes)
    {
        // Without an update URL, there is nothing to download, so the method only logs and shows
        // no prompt at all.
        if (string.IsNullOrEmpty(cfg.UpdateUrl))
        {
            FileLogger.LogWarn(Localization.UiStrings.hmo());
            return;
        }

        // A verified source gets a Yes/No box, and only Yes starts the self-update. An unverified
        // source skips the self-update and goes to the manual path with false as its third
        // argument.
        if (cfg.UpdateSourceVerified)
        {
            if (MsgBox.Show(Localization.UiStrings.egz() + cfg.Version + notes + Localization.UiStrings.ehq(),
                    Localization.UiStrings.egx(), MessageBoxButton.YesNo, MessageBoxImage.Information,
                    null, null, false) == MessageBoxResult.Yes)
            {
                StartSelfUpdate(cfg);
            }
        }
        else
        {
            PromptManualUpdate(cfg, notes, false);
        }
    }

    /// <summary>强制更新窗口：关闭前二次确认。</summary>
    private static void ConfirmCloseWindow(Window box)
    {
        // The window closes only when the user presses OK; Cancel or dismissing the box keeps the
        // forced-update window open.
        if (MsgBox.Show(Localization.UiStrings.hmp(), Localization.UiStrings.egy(), MessageBoxButton.OKCancel,
                MessageBoxImage.Warning, null, null, false) == MessageBoxResult.OK)
        {
            box.Close();
        }
    }

    /// <summary>证书一律按系统校验结果，后端主机也不例外。</summary>
    private static bool ValidateServerCertificate(string? backendHost, HttpRequestMessage req,
        X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        // A certificate is accepted only when the system reports no SSL policy errors; any name,
        // chain or availability error rejects it.
        return errors == SslPolicyErrors.None;
    }

    /// <summary>视图模型属性变化后刷新对应的状态栏与页面元素。</summary>
    private void ApplyStatusUpdate(string? name)
    {
        // Each property name is compared separately, so a single call updates only the elements
        // tied to that one property.
        if (name == Localization.UiStrings.hmq())
        {
            StatusBarText.Text = _vm.StatusText;
            // The dot uses one resource brush while at least one device is connected and another
            // when none are, and the broken count is refreshed alongside it.
            StatusDot.Foreground = _vm.ConnectedCount > 0
                ? (Brush)FindResource(Localization.UiStrings.eel())
                : (Brush)FindResource(Localization.UiStrings.eek());
            UpdateBrokenCount();
        }
        if (name == Localization.UiStrings.hmr())
            UpdateBrokenCount();
        if (name == Localization.UiStrings.hms())
            PipelineText.Text = _vm.PipelineStatusText;
        if (name == Localization.UiStrings.hmt())
            FpsText.Text = _vm.FpsText;
        if (name == Localization.UiStrings.hmu())
        {
            SyncCoopDeviceList();
            UpdateActiveDeviceName();
            UpdatePageDeviceLabels();
            // Node capability info is fetched without awaiting it; with no connected device, the
            // chip shows fixed text instead.
            if (_vm.ConnectedCount > 0)
                _ = RefreshNodeCapInfoAsync();
            else
                NodeCapChipText.Text = Localization.UiStrings.eix();
            UpdateConnectGuideState();
        }
        // The video image is cleared only when the bitmap has become null; a new non-null bitmap
        // is not handled here.
        if (name == Localization.UiStrings.fbd() && _vm.VideoBitmap == null)
        {
            VideoImage.Source = null;
            VideoImage.Visibility = Visibility.Collapsed;
            UpdateVideoEmptyOverlay();
        }
        if (name == Localization.UiStrings.hmv())
            UpdateVideoEmptyOverlay();
    }

    /// <summary>下载轮播图并写入缓存；失败时缓存占位图。</summary>
    private async Task LoadCarouselImageAsync(string url)
    {
        BitmapImage? bmp = null;
        try
        {
            // Any download or decode error lands in the catch, which logs the URL and leaves bmp
            // null.
            byte[] bytes = await _carouselHttp.GetByteArrayAsync(url);
            bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is what allows the
                // MemoryStream to be disposed right after.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // The bitmap is built on a background thread, so freezing it lets the UI thread use
            // it.
            bmp.Freeze();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn(Localization.UiStrings.ine() + url + Localization.UiStrings.ecu() + ex.Message);
            bmp = null;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // The in-flight marker for the URL is cleared on the UI thread whether the download
            // succeeded or failed.
            _carouselImageLoading.Remove(url);
            if (bmp == null)
            {
                // A failed URL still gets a cache entry, a placeholder image, in place of the real
                // picture.
                _carouselImageCache[url] = GenerateCarouselPlaceholder(Localization.UiStrings.ecf());
                return;
            }

            _carouselImageCache[url] = bmp;
            // The brush is swapped only if the slide on screen still resolves to this URL, so a
            // slow download cannot replace a newer slide's image.
            if (_carouselItems.Count > 0 &&
                _carouselIndex < _carouselItems.Count &&
                ResolveImageUrl(_carouselItems[_carouselIndex].ImageUrl) == url &&
                CarouselImageBrush.ImageSource != bmp)
            {
                CarouselImageBrush.ImageSource = bmp;
            }
        });
    }

    /// <summary>每日签到。</summary>
    private async void RunDailyCheckin()
    {
        AuthManager auth = Auth;
        // If the user is not logged in, a message box explains this and no request is sent.
        if (auth == null || !auth.IsLoggedIn)
        {
            MsgBox.Show(this, Localization.UiStrings.hmw(), Localization.UiStrings.edp(), MessageBoxButton.OK,
                MessageBoxImage.Information, null, null, false);
            return;
        }
        // _checkinBusy blocks a second click while a request is still running, and the finally
        // block always clears it.
        if (_checkinBusy) return;

        _checkinBusy = true;
        CheckinTileSubText.Text = Localization.UiStrings.hmx();
        try
        {
            try
            {
                CastGatewayClient gateway = await auth.EnsureGatewayAsync(default);
                double before = auth.Points;
                // 返回的是签到后的当前积分，本次所得为差值
                (double credits, long streak) = await gateway.DailyCheckInAsync(default);
                // Example: with 120 points before and 130 returned, the quantity text shows 10.
                string qty = CastJson.QtyText(credits - before);
                CheckinTileSubText.Text =
                    $"{Localization.UiStrings.hmy()}{qty}{Localization.UiStrings.hmz()}{streak}{Localization.UiStrings.gxh()}";
                ToastService.Show(
                    $"{Localization.UiStrings.hna()}{qty}{Localization.UiStrings.hnb()}{streak}{Localization.UiStrings.hnc()}",
                    ToastType.Success);
                SoundService.Play("coin", _vm.Config.VolumeHint);
                // The local user info is marked as checked in straight away, so the UI is right
                // even if the refresh below fails.
                if (auth.UserInfo != null)
                {
                    auth.UserInfo.TodayCheckedIn = true;
                    auth.UserInfo.CheckinStreak = streak;
                }

                // A failed refresh is ignored on purpose, because the check-in itself has already
                // succeeded and been shown.
                try
                {
                    await auth.RefreshUserInfoAsync();
                }
                catch
                {
                }

                MaybeChainLotteryNudgeAsync();
            }
            catch (ObnevelApiException ex)
            {
                // A pending-bind error gets its own tile text and handler, and no warning toast is
                // shown.
                if (ex.PendingBind)
                {
                    CheckinTileSubText.Text = Localization.UiStrings.hnd();
                    OnVmPendingBindBlocked();
                    return;
                }

                // One of two failure texts is picked depending on whether the message contains the
                // hne() string; the toast shows the server's message when there is one.
                CheckinTileSubText.Text = ex.Message.Contains(Localization.UiStrings.hne())
                    ? Localization.UiStrings.gxf()
                    : Localization.UiStrings.hnf();
                ToastService.Show(string.IsNullOrEmpty(ex.Message) ? Localization.UiStrings.hng() : ex.Message, ToastType.Warn);
            }
            catch (Exception ex)
            {
                CheckinTileSubText.Text = Localization.UiStrings.gxe();
                FileLogger.LogWarn(Localization.UiStrings.hnh() + ex.Message);
                ToastService.Show(Localization.UiStrings.hni() + ex.Message, ToastType.Error);
            }
        }
        finally
        {
            _checkinBusy = false;
        }
    }
}

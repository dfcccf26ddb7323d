/*
 * Drives several main-window actions: refreshing the lobby lottery badge and the node
 * accessibility chip, downloading a resource, exchanging a shop item, logging out, and sending a
 * dropped file to the device. Most handlers first check the login state on Auth, then call the
 * gateway client from Auth.EnsureGatewayAsync. They then write the result back into named window
 * controls, window fields or the shared view model _vm. Failures end up as toasts, tip text or log
 * warnings rather than propagating out of the handlers.
 */
using Microsoft.Win32;
using MelriVan.Models;
using MelriVan.Resources;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using InteropMessageBox = System.Windows.MessageBox;
using MelriVan.Services;
using MelriVan.Services.Backend;
using MelriVan.ViewModels;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;

using static MelriVan.Resources.Localizer;

namespace MelriVan;

public partial class MainWindow : Window
{
    /// <summary>
    /// 大厅：仅当「点数充足且已达成任一累计门槛」才显示待抽卡提示。
    /// </summary>
    private async Task RefreshLotteryNavAsync()
    {
        try
        {
            // A signed-out user, or one who still has to bind a phone, gets the badge hidden and
            // the card UI redrawn, with no gateway call.
            if (Auth is not { IsLoggedIn: true } || Auth.UserInfo?.NeedBindPhone == true)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (LotteryCardBadge is not null)
                        LotteryCardBadge.Visibility = Visibility.Collapsed;
                    RefreshLotteryCardUi();
                }));
                return;
            }

            // The null-forgiving operator is used because the guard above returned whenever Auth
            // was null.
            var client = await Auth!.EnsureGatewayAsync();
            var lot = await client.GetLotteryAsync();
            // Drawability needs a lottery response plus IsLotteryDrawable on the current points,
            // where missing user info counts as 0 points; a null lottery gives canDraw false and
            // enabled false.
            var canDraw = lot is not null
                && IsLotteryDrawable(lot, Auth.UserInfo?.Points ?? 0);
            var enabled = lot?.Enabled == true;
            // The continuation after the awaits may not be on the UI thread, so the fields and the
            // card are updated through the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _lotteryCanDraw = canDraw;
                _lotteryEnabled = enabled;
                new LotteryCardUpdater { canDraw = canDraw, enabled = enabled, window = this }.UpdateLotteryCard();
            }));
            // The nudge runs only when a draw is possible and is called directly rather than
            // through the dispatcher.
            if (canDraw)
                MaybeLotteryNudge();
        }
        catch (Exception ex)
        {
            // Any failure is only logged and leaves the badge in its previous state.
            FileLogger.LogWarn(L("主页-累计抽卡徽标刷新失败") + ex.Message);
        }
    }

    private async Task RefreshNodeCapInfoAsync()
    {
        try
        {
            if (_vm.Accessibility == null) return;
            // A null capability or a disabled one takes the same "not enabled" branch; otherwise
            // the chip shows the API level in a fixed RGB brush.
            var cap = await _vm.Accessibility.GetCapabilityAsync(timeoutMs: 5000);
            if (cap == null || !cap.Enabled)
            {
                NodeCapChipText.Text = L("节点：未启用无障碍");
                NodeCapChipText.Foreground = (Brush)FindResource("TextTertiaryBrush");
            }
            else
            {
                NodeCapChipText.Text = L("节点 Android ") + cap.ApiLevel;
                NodeCapChipText.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60));
            }
        }
        catch
        {
        }
    }

    private async Task AutoRefreshNodeCaptureAsync()
    {
        // After a 400 ms delay, a node capture is triggered only if a device is active and a video
        // frame already exists.
        await Task.Delay(400);
        if (_vm.ActiveDevice != null && _vm.VideoBitmap != null)
            NodeCapture_Click(this, new RoutedEventArgs());
    }

    private async void DownloadResourceItem_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext must be a CastResourceItem; any other sender is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is not CastResourceItem it) return;
        if (Auth == null) return;
        if (!Auth.IsLoggedIn)
        {
            MsgBox.Show(this, L("请先登录柔梦 CAST 再下载此资料。"), Application.Current.MainWindow.Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (it.Locked)
        {
            // A locked item shows its own lock reason when it has one, otherwise a default
            // level-too-low message.
            ToastService.Show(string.IsNullOrEmpty(it.LockReason)
                ? L("报告等级不足，无法下载该资料。") : it.LockReason, ToastType.Warn);
            return;
        }
        // The user must confirm the download, since the prompt says the points cost is deducted;
        // only OK continues.
        var answer = MsgBox.Show(this,
            L("将为你创建下载链接，并扣除对应积分。\n\n") + $"{it.Name}" + L("\n\n是否继续？"),
            L("下载"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;
        try
        {
            var client = await Auth.EnsureGatewayAsync();
            var dl = await client.DownloadResourceAsync(it.Id);
            // An empty URL in the response is treated as expired or disabled, and nothing is
            // opened.
            if (string.IsNullOrEmpty(dl.Url))
            {
                ToastService.Show(L("未获取到下载链接，可能已过期或禁用"), ToastType.Warn);
                return;
            }
            ToastService.Show(L("下载链接：") + dl.Name + L("（限时访问）"), ToastType.Success);
            // UseShellExecute lets the OS open the URL in the default handler, normally a browser.
            var psi = new ProcessStartInfo(dl.Url) { UseShellExecute = true };
            Process.Start(psi);
        }
        catch (ObnevelApiException ex)
        {
            // API errors show their own message, or a generic failure text when that message is
            // empty.
            ToastService.Show(!string.IsNullOrEmpty(ex.Message) ? ex.Message : L("下载失败"), ToastType.Error);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn(L("下载资料失败：") + ex.Message);
            ToastService.Show(L("下载失败：") + ex.Message, ToastType.Error);
        }
    }

    /// <summary>
    /// 兑换商城商品：校验积分 → 填写兑换表单 → 提交并同步积分、库存与兑换记录。
    /// </summary>
    private async void ExchangeShopItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CastShopItem item) return;

        try
        {
            var client = await Auth.EnsureGatewayAsync();
            var points = Auth.UserInfo?.Points ?? 0;
            // The points check is made against the locally cached points before any dialog is
            // shown, e.g. cost 500 with 300 points only sets the tip text.
            if (item.PointsCost > points)
            {
                ShopTipText.Text = L("积分不足，需 ") + CastJson.QtyText(item.PointsCost) + L(" 积分，当前 ") + CastJson.QtyText(points);
                return;
            }

            var dlg = new ExchangeFormWindow(item, points) { Owner = this };
            // Cancelling the form dialog aborts with no request sent.
            if (dlg.ShowDialog() != true) return;

            ShopTipText.Text = L("正在提交兑换…");
            var result = await client.ExchangeAsync(item.Id, dlg.ContactInfo, dlg.CustomData);

            // Status 1 shows the item name plus any delivered content, status 4 shows a
            // pending-review message, and any other status shows a generic line.
            ShopTipText.Text = result.Status == 1
                ? L("已兑换「") + result.ItemName + (string.IsNullOrEmpty(result.DeliverText) ? L("」。") : L("」，卡密/内容：") + result.DeliverText)
                : result.Status == 4 ? L("已提交兑换申请，请耐心等待管理员处理") : L("该商品可参与兑换");
            ToastService.Show(ShopTipText.Text,
                result.Status == 1 ? ToastType.Success : ToastType.Info);

            // 同步扣返回的积分到本地状态并刷新各处显示
            if (result.HasNewPoints)
            {
                Auth.ApplyPoints(result.NewPoints);
                // SpentPoints is incremented by the item cost only when it already has a value.
                if (Auth.UserInfo?.SpentPoints != null)
                    // 兑换扣除的部分等于 item.PointsCost，记入累计花费供等级计算
                    Auth.UserInfo.SpentPoints = (Auth.UserInfo.SpentPoints ?? 0) + item.PointsCost;
                RefreshShopPoints();
            }
            if (result.HasNewStock)
                item.Stock = result.NewStock;
            // The exchange history is reloaded from page 1 with up to 50 rows and replaces the
            // local collection before the filter view is reapplied.
            var (rows, _) = await client.GetMyExchangesAsync(1, 50);
            _shopExchanges.Clear();
            foreach (var exchange in rows) _shopExchanges.Add(exchange);
            ApplyExchangeFilterView(null);

            // 刷新一次完整账户信息
            if (!result.HasNewPoints)
            {
                try
                {
                    await Auth.RefreshUserInfoAsync();
                }
                catch
                {
                }

                RefreshShopPoints();
            }
            else
            {
                // With new points applied, only the shop item view is rebuilt so changed stock and
                // affordability show up.
                ApplyShopItemsView();
            }
        }
        catch (ObnevelApiException ex)
        {
            ShopTipText.Text = L("兑换失败：") + ex.Message;
        }
        catch (Exception ex)
        {
            ShopTipText.Text = L("兑换失败：") + ex.Message;
        }
    }

    /// <summary>登出当前账户。</summary>
    private async void DoLogout()
    {
        try
        {
            if (Auth != null && Auth.IsLoggedIn)
                await Auth.LogoutAsync();
        }
        catch (Exception ex)
        {
            FileLogger.LogError(FileLogger.Category.System, L("登出时发生异常：") + ex.Message);
        }
    }

#region File Transfer

    private async Task SendFileAsync(string filePath)
    {
        // Null or empty paths are ignored before the overlay appears.
        if (string.IsNullOrEmpty(filePath)) return;
        var fileName = System.IO.Path.GetFileName(filePath);

        FileTransferOverlay.Visibility = Visibility.Visible;
        FileTransferProgress.Value = 0;
        FileTransferPercent.Text = L("0%");
        FileTransferText.Text = L("正在发送: ") + fileName;
        FileTransferCancelBtn.IsEnabled = true;

        try
        {
            await _vm.SendFileAsync(filePath);
            FileTransferText.Text = L("发送成功");
            FileTransferProgress.Value = 100;
            FileTransferPercent.Text = L("100%");
            // The overlay stays visible briefly after each outcome (1.5 s success, 1 s cancel, 2 s
            // failure), and finally hides it in every case.
            await Task.Delay(1500);
        }
        catch (OperationCanceledException)
        {
            FileTransferText.Text = L("已取消");
            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            FileTransferText.Text = L("发送失败: ") + ex.Message;
            await Task.Delay(2000);
        }
        finally
        {
            FileTransferOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>拖入文件后发送到设备。</summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
        // Only the first dropped file is sent; any others are ignored.
        if (files == null || files.Length == 0) return;
        await SendFileAsync(files[0]);
    }

#endregion
}

/*
 * Opens the plan purchase window only for a logged-in user and keeps at most one open. An existing
 * window is brought forward; a new one is owned by the main window when that is visible, and
 * otherwise centered on screen.
 */
using System.Linq;
using System.Windows;

namespace MelriVan;

/// <summary>套餐 / 充值弹窗：登录用户打开 RechargeWindow（已打开则提到前台），未登录只提示。</summary>
public static class PlanModal
{
    public static void OpenIfAllowed()
    {
        var auth = App.Auth;
        if (auth == null || !auth.IsLoggedIn)
        {
            MsgBox.Show("请先登录后再开通或续费套餐。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var open = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
        if (open != null) { open.Activate(); return; }
        var win = new RechargeWindow(auth);
        if (Application.Current.MainWindow is { IsVisible: true } mw) win.Owner = mw;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.Show();
    }
}

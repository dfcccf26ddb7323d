/*
 * Shows the signed-in user's devices and online-time figures. When the window loads, and on each
 * refresh click, it gets the gateway from the shared AuthManager, asks it for the device list and
 * refills the bound collection in place. It then shows the empty-state marker only when no devices
 * came back, and fills the three stat fields from the user info. Any failure is logged and shown
 * as a warning toast, leaving the previous list as it was.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan
{
    public partial class DevicesWindow : Window
    {
        private readonly AuthManager _auth;
        private readonly ObservableCollection<CastDevice> _devices = new();
        /// <summary>
        /// True while a load is in progress, so that repeated refresh clicks cannot start
        /// overlapping fetches.
        /// </summary>
        private bool _loading;

        public DevicesWindow(AuthManager auth)
        {
            _auth = auth;
            InitializeComponent();
            DeviceList.ItemsSource = _devices;
            // The first fetch waits until the window has loaded, so the list, marker and stat
            // controls already exist when they are filled.
            Loaded += async (_, _) => await LoadAsync();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the title bar closes the window; any other press starts a drag.
            if (e.ClickCount == 2) Close();
            else DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Runs after the base close, passing both the owner and this window to TopmostHelper.
            TopmostHelper.SetOwnerTopmost(Owner, this);
        }

        /// <summary>
        /// The task is discarded; LoadAsync catches its own exceptions and reports them, so nothing
        /// is lost.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync();

        private async Task LoadAsync()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                var gw = await _auth.EnsureGatewayAsync();
                var list = await gw.GetMyDevicesAsync();
                // The list is cleared only after the fetch succeeds, so a failed refresh keeps the
                // old entries visible.
                _devices.Clear();
                foreach (var d in list) _devices.Add(d);
                DeviceEmpty.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                var user = _auth.UserInfo;
                // With no user info, all three fields show "--". Otherwise today's hours get one
                // decimal (2.35 gives "2.4") and the total gets no decimals, with group
                // separators.
                StatToday.Text  = user != null ? $"{user.TodayOnlineHours:F1} 小时" : "--";
                StatTotal.Text  = user != null ? $"{user.TotalOnlineHours:N0} 小时" : "--";
                StatRate.Text   = user != null ? $"{user.LevelRate:F1}%" : "--";
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn("[DevicesWindow] 加载设备列表失败：" + ex.Message);
                ToastService.Show("加载设备列表失败：" + ex.Message, ToastType.Warn);
            }
            finally
            {
                _loading = false;
            }
        }
    }
}

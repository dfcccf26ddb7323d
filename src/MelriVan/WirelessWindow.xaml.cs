/*
 * Shows whether the wireless listener is running, the machine's LAN IPv4 addresses paired with the
 * port, and the remembered phones, each of which can be forgotten. Forgetting a device edits and
 * saves the config that was passed in, or a freshly loaded one when none was given.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using MelriVan.Services;

namespace MelriVan;

/// <summary>无线投屏浮动窗：监听状态、本机地址与端口（手机端按此连接）、已信任手机列表。</summary>
public partial class WirelessWindow : Window
{
    private readonly AppConfig _config;

    /// <summary><paramref name="config"/> is the view model's, which the running server checks.</summary>
    public WirelessWindow(int port, bool listening, AppConfig? config = null)
    {
        _config = config ?? ConfigManager.Load();
        InitializeComponent();
        StateText.Text = listening ? $"正在监听端口 {port}，手机与电脑连同一局域网后即可接入"
                                   : $"端口 {port} 未在监听（端口被占用或已在设置中关闭无线投屏）";
        var ips = LocalIPv4();
        AddressText.Text = ips.Length == 0 ? "未找到可用的局域网地址"
                                           : "本机地址：" + string.Join("、", ips.Select(ip => ip + ":" + port));
        RefreshTrusted();
    }

    /// <summary>已连通网卡上的 IPv4 地址（不含回环）。</summary>
    private static string[] LocalIPv4()
    {
        try
        {
            // Keeps only interfaces that are up and not loopback, takes their IPv4 unicast
            // addresses and removes duplicates. Any failure returns an empty array, so the text
            // reports that no address was found.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct().ToArray();
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[无线] 读取本机地址失败：" + ex.Message);
            return Array.Empty<string>();
        }
    }

    private void RefreshTrusted()
    {
        // Binds a copy, so removing an entry from the config does not change the collection the
        // list is showing; RefreshTrusted rebinds after each removal.
        TrustedList.ItemsSource = _config.WirelessTrusted.ToList();
        TrustedEmpty.Visibility = _config.WirelessTrusted.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnForget_Click(object sender, RoutedEventArgs e)
    {
        // The forget button's DataContext is the device for its list row; any other sender is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is not WirelessTrustedDevice dev) return;
        // 移除后该手机下次接入需要重新确认
        _config.WirelessTrusted.Remove(dev);
        ConfigManager.Save(_config);
        RefreshTrusted();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

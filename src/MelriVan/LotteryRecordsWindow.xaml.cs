using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>抽奖记录窗：分页拉取自己的抽奖日志（奖品、结果、消耗、时间）。</summary>
public partial class LotteryRecordsWindow : Window
{
    private readonly AuthManager? _auth;
    private readonly RecordPager _pager = new(async (gw, p, n) =>
    {
        var (items, total) = await gw.GetMyLotteryLogsAsync(p, n);
        return (items.Cast<object>(), total);
    });

    public LotteryRecordsWindow(AuthManager? auth)
    {
        _auth = auth;
        InitializeComponent();
        LogList.ItemsSource = _pager.Items;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void BtnMore_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_pager.Loading) return;
        _pager.Reset();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_auth == null || !_auth.IsLoggedIn) { StatusText.Text = "请先登录"; BtnMore.IsEnabled = false; return; }
        if (_pager.Loading) return;
        StatusText.Text = "加载中…";
        BtnMore.IsEnabled = false;
        try
        {
            await _pager.LoadNextAsync(_auth);
            StatusText.Text = _pager.Items.Count == 0 ? "暂无抽奖记录" : $"已加载 {_pager.Items.Count} 条";
            BtnMore.IsEnabled = _pager.HasMore;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[LotteryRecordsWindow] 加载失败：" + ex.Message);
            StatusText.Text = "加载失败：" + ex.Message;
            BtnMore.IsEnabled = true;
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

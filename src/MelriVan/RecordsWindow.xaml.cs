/*
 * Shows four paged record lists from the gateway, one per tab: orders, point logs, invites and
 * feedback. Each tab has its own RecordPager whose Items collection is bound to that tab's list,
 * so switching tabs keeps what was already loaded. A tab loads its first page when first shown,
 * more pages on demand, and starts over on refresh. The status line and the more button always
 * follow the current tab.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>
/// 分页记录列表：每次从网关拉下一页追加，拉到 total 条为止。
/// </summary>
internal sealed class RecordPager
{
    private const int PageSize = 20;
    /// <summary>
    /// Fetch delegate for one list, given the gateway, a 1-based page number and the page size.
    /// </summary>
    private readonly Func<CastGatewayClient, int, int, Task<(IEnumerable<object> items, long total)>> _fetch;
    private int _page;
    /// <summary>
    /// -1 means no page has been loaded yet, which makes Loaded false and HasMore true.
    /// </summary>
    private long _total = -1;

    public ObservableCollection<object> Items { get; } = new();
    public bool Loading { get; private set; }
    public bool Loaded => _total >= 0;
    public bool HasMore => _total < 0 || Items.Count < _total;

    public RecordPager(Func<CastGatewayClient, int, int, Task<(IEnumerable<object> items, long total)>> fetch) => _fetch = fetch;

    public void Reset()
    {
        _page = 0;
        _total = -1;
        Items.Clear();
    }

    /// <summary>拉下一页；失败抛给调用方显示，已拉到的保留。</summary>
    public async Task LoadNextAsync(AuthManager auth)
    {
        // A call made while a load is running, or after the last page, does nothing.
        if (Loading || !HasMore) return;
        Loading = true;
        try
        {
            var gw = await auth.EnsureGatewayAsync();
            var (items, total) = await _fetch(gw, _page + 1, PageSize);
            var list = items.ToList();
            foreach (var it in list) Items.Add(it);
            // With total 0 and a full page of 20 rows, _total becomes the count + 1, so HasMore
            // stays true. A page of 7 rows sets _total to the count and ends the list. An empty
            // page ends the list even when the server still reports a total.
            _page++;
            // 服务端没给 total（或本页已空）时以「不满一页」判定到底
            _total = total > 0 && list.Count > 0 ? total : (list.Count < PageSize ? Items.Count : Items.Count + 1);
        }
        finally { Loading = false; }
    }
}

/// <summary>详细记录窗：订单、积分明细、邀请记录、反馈，各自分页从网关拉取。</summary>
public partial class RecordsWindow : Window
{
    private readonly AuthManager? _auth;
    private readonly RecordPager[] _pagers;

    public RecordsWindow(AuthManager? auth)
    {
        _auth = auth;
        // InitializeComponent can raise a tab selection change before _pagers is assigned, which
        // is why the selection handler checks for null.
        InitializeComponent();
        // The pager order must match the tab order, because Current indexes _pagers by
        // Tabs.SelectedIndex.
        _pagers = new[]
        {
            new RecordPager(async (gw, p, n) => { var (i, t) = await gw.GetMyOrdersAsync(p, n); return (i.Cast<object>(), t); }),
            new RecordPager(async (gw, p, n) => { var (i, t) = await gw.GetPointLogsAsync(p, n); return (i.Cast<object>(), t); }),
            new RecordPager(async (gw, p, n) => { var (i, t) = await gw.GetMyInvitesAsync(p, n); return (i.Cast<object>(), t); }),
            new RecordPager(async (gw, p, n) => { var (i, t) = await gw.GetMyFeedbacksAsync(p, n); return (i.Cast<object>(), t); }),
        };
        OrderList.ItemsSource = _pagers[0].Items;
        PointList.ItemsSource = _pagers[1].Items;
        InviteList.ItemsSource = _pagers[2].Items;
        FeedbackList.ItemsSource = _pagers[3].Items;
        // When the window is first shown, the first page of the selected tab is loaded.
        Loaded += async (_, _) => { if (!Current.Loaded) await LoadAsync(Current); };
    }

    /// <summary>
    /// SelectedIndex is -1 when no tab is selected, and that falls back to the first pager.
    /// </summary>
    private RecordPager Current => _pagers[Math.Max(0, Tabs.SelectedIndex)];

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 内层 ListView 的选择变化也会冒泡到这里
        if (e.OriginalSource != Tabs || _pagers == null) return;
        if (!Current.Loaded) await LoadAsync(Current);
        else UpdateStatus(Current);
    }

    private async void BtnMore_Click(object sender, RoutedEventArgs e) => await LoadAsync(Current);

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        var pager = Current;
        if (pager.Loading) return;
        pager.Reset();
        await LoadAsync(pager);
    }

    private async Task LoadAsync(RecordPager pager)
    {
        // Without a logged-in user nothing is fetched and the more button is disabled.
        if (_auth == null || !_auth.IsLoggedIn) { StatusText.Text = "请先登录"; BtnMore.IsEnabled = false; return; }
        if (pager.Loading) return;
        StatusText.Text = "加载中…";
        BtnMore.IsEnabled = false;
        try
        {
            await pager.LoadNextAsync(_auth);
            // The status is updated only if the user is still on that tab, so a slow load never
            // overwrites another tab's status.
            if (pager == Current) UpdateStatus(pager);
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[RecordsWindow] 加载失败：" + ex.Message);
            // After a failure the more button is enabled again so the user can retry; rows already
            // loaded stay.
            if (pager == Current) { StatusText.Text = "加载失败：" + ex.Message; BtnMore.IsEnabled = true; }
        }
    }

    private void UpdateStatus(RecordPager pager)
    {
        StatusText.Text = pager.Items.Count == 0 ? "暂无记录" : $"已加载 {pager.Items.Count} 条";
        BtnMore.IsEnabled = pager.HasMore;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

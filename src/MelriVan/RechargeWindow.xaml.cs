/*
 * A WPF window for buying plans. On load it fetches plans grouped by category from the gateway,
 * falling back to separate category and plan calls, then builds category buttons that filter the
 * plan list. Clicking a plan card highlights it, creates a payment order, shows the order's code
 * URL as a QR image and polls the order status. On payment it refreshes user info and closes. A
 * separate card-key path redeems a key, refreshes and closes the same way. One shared
 * CancellationTokenSource marks the current order, so only the latest order's flow resets the busy
 * and polling flags, and closing the window cancels it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>
/// 充值窗口：按分组标签展示套餐，点击套餐后创建扫码支付订单并轮询支付状态；另支持卡密兑换。
/// </summary>
public partial class RechargeWindow : Window
{
    /// <summary>
    /// Supplies the gateway and user info to loading, ordering, polling and redeeming alike.
    /// </summary>
    private readonly AuthManager _auth;

    /// <summary>
    /// Both lists are replaced on each load, from either the grouped call or the fallback calls.
    /// </summary>
    private List<CastPlan> _plans = new();
    private List<CastPlanCategory> _categories = new();
    /// <summary>
    /// Holds only categories that own at least one plan; each key is the category Id as a string.
    /// </summary>
    private readonly List<CategoryItem> _cates = new();
    /// <summary>
    /// "all" is a key that shows every plan; no button carries it, and it is set only when there
    /// are no categories.
    /// </summary>
    private string _activeCate = "all";
    /// <summary>
    /// The highlighted card and its plan; comparing the plan lets repeat clicks during an order be
    /// ignored.
    /// </summary>
    private Border? _selectedBorder;
    private CastPlan? _selectedPlan;

    /// <summary>
    /// Replaced for each new order, so an older flow sees that _pollCts is no longer its own and
    /// leaves the flags alone.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool _busy;
    private bool _polling;

    public RechargeWindow(AuthManager auth)
    {
        _auth = auth;
        InitializeComponent();
        // Caps the height at the work area minus 40; for example, a 900-pixel work area allows at
        // most 860.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);

        Loaded += async (_, _) => await LoadAsync();
    }

    // 自定义标题栏拖拽
    private void TitleBar_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        // A double-click on the title bar closes the window instead of maximizing it.
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // --- 加载套餐列表 ---

    /// <summary>
    /// 调用后端 GetPlanGroupedAsync 获取分组套餐数据，
    /// 分组名称直接作为标签显示，套餐列表按分组过滤展示。
    /// </summary>
    private async Task LoadAsync()
    {
        PlanLoadTip.Text = "正在加载套餐...";
        try
        {
            // A gateway failure here falls to the outer catch and is shown in the load tip.
            var gw = await _auth.EnsureGatewayAsync();

            // 优先调用分组接口
            try
            {
                // Group Ids become category Ids, so each plan's CategoryId matches the button keys
                // built later.
                var groups = await gw.GetPlanGroupedAsync();
                // 分组本身就是「分类」，直接转换为 CastPlanCategory（name = 分组名）
                _categories = groups.Select(g => new CastPlanCategory
                {
                    Id = g.Id,
                    Name = g.Name,
                    Description = g.Description,
                }).ToList();
                // 套餐列表直接从每组内嵌的 Plans 数组拉平合并
                _plans = groups.SelectMany(g => g.Plans).ToList();
                FileLogger.LogInfo($"[充值窗口] 从分组接口加载成功：{groups.Count} 个分组，{_plans.Count} 个套餐");
            }
            catch (Exception ex)
            {
                // 分组接口异常时降级到旧接口
                FileLogger.LogWarn($"[充值窗口] 分组接口降级旧接口：{ex.Message}");
                // If either fallback call throws, the outer catch reports the error.
                _categories = await gw.GetPlanCategoriesAsync();
                _plans      = await gw.GetPlanListAsync();
                FileLogger.LogInfo($"[充值窗口] 旧接口加载：{_categories.Count} 个分类，{_plans.Count} 个套餐");
            }

            // 若没有任何套餐，显示友好提示而非卡住
            if (_plans.Count == 0)
            {
                // Returns before BuildCategories, so the bar and list keep whatever they showed
                // before.
                PlanLoadTip.Text = "暂无可用套餐，请联系管理员后台配置";
                return;
            }

            BuildCategories();
            PlanLoadTip.Text = "";
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn($"[充值窗口] 加载套餐异常：{ex.Message}");
            PlanLoadTip.Text = $"加载失败：{ex.Message}";
        }
    }

    /// <summary>
    /// 根据分组列表构建标签栏，点击标签按 categoryId 过滤展示套餐。
    /// </summary>
    private void BuildCategories()
    {
        _cates.Clear();
        // 只保留有套餐的分类
        foreach (var c in _categories.Where(c => _plans.Any(p => p.CategoryId == c.Id)).ToList())
            _cates.Add(new CategoryItem(c.Id.ToString(), c.Name));

        // 没有分类时隐藏标签栏，平铺全部套餐
        if (_cates.Count == 0)
        {
            CateBar.Visibility = Visibility.Collapsed;
            _activeCate        = "all";
            PlanList.ItemsSource = _plans;
            return;
        }

        CateBar.Visibility = Visibility.Visible;
        // Old buttons are cleared so a reload does not duplicate them.
        CateBar.Children.Clear();

        // 只保留分组标签，不再添加「全部」
        foreach (var (key, label) in _cates.Select(c => (c.Key, c.Label)))
        {
            var btn = new Button
            {
                Content = label,
                Tag     = key,
                Style   = (Style)FindResource("CateBtnStyle"),
                Padding = new Thickness(14, 4, 14, 4),
                Height  = 28,
                FontSize = 11.5,
                Margin  = new Thickness(0, 0, 8, 4),
            };
            btn.Click += Cate_Click;
            CateBar.Children.Add(btn);
        }

        // 直接选中第一个分组
        ApplyCategory(_cates[0].Key);
    }

    private void Cate_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag holds the category key set in BuildCategories.
        if (sender is Button btn && btn.Tag is string key)
            ApplyCategory(key);
    }

    private void ApplyCategory(string key)
    {
        _activeCate = key;

        // Every child is a Button added above, and only the one whose Tag matches the key gets the
        // active style.
        foreach (Button b in CateBar.Children)
            b.Style = (Style)FindResource(
                string.Equals(b.Tag as string, key, StringComparison.Ordinal)
                    ? "CateBtnActiveStyle" : "CateBtnStyle");

        // "all" or a key that is not numeric shows every plan; a numeric key filters by
        // CategoryId.
        if (key == "all")
        {
            PlanList.ItemsSource = _plans;
        }
        else if (long.TryParse(key, out var cateId))
        {
            PlanList.ItemsSource = _plans.Where(p => p.CategoryId == cateId).ToList();
        }
        else
        {
            PlanList.ItemsSource = _plans;
        }
    }

    // --- 点击套餐卡片 ---

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border) return;
        if (border.DataContext is not CastPlan plan) return;
        // Clicking the same plan again while its order is being created or polled is ignored.
        // Another plan, or the same plan once its order has finished, starts a new order.
        if (_selectedPlan == plan && (_busy || _polling)) return;

        if (_selectedBorder != null)
        {
            _selectedBorder.BorderBrush     = (Brush)FindResource("BorderBrush");
            _selectedBorder.BorderThickness = new Thickness(1);
        }
        _selectedBorder = border;
        _selectedPlan   = plan;

        border.BorderBrush     = (Brush)FindResource("AccentBrush");
        border.BorderThickness = new Thickness(2);

        // The task is discarded, so the method must catch its own errors.
        _ = CreateOrderAndPollAsync(plan);
    }

    // --- 创建订单 + 开始扫码轮询 ---

    private async Task CreateOrderAndPollAsync(CastPlan plan)
    {
        // Cancels the previous order's creation or polling before this one takes over.
        _pollCts?.Cancel();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        var ct = cts.Token;
        _polling      = false;
        SetBusy(true);

        QrTip.Foreground       = (Brush)FindResource("DimText");
        QrTip.Text             = "正在创建订单...";
        QrPlaceholder.Visibility = Visibility.Visible;
        QrImage.Source         = null;

        CastCreateOrderResult? order = null;
        try
        {
            FileLogger.LogInfo($"[充值] 用户={FileLogger.MaskUser(_auth.Username)} 创建订单，套餐={plan.Id}");
            var gw = await _auth.EnsureGatewayAsync();
            order = await gw.CreateOrderAsync(plan.Id, ct);

            // A newer click or closing the window cancelled this order, so the result is dropped
            // without touching the UI.
            if (ct.IsCancellationRequested) { order = null; return; }

            // A missing or empty CodeUrl counts as a failure, since there is nothing to scan.
            if (order == null || string.IsNullOrEmpty(order.CodeUrl))
            {
                order      = null;
                QrTip.Text = "订单创建失败，请重试";
                return;
            }

            RenderQrCode(order.CodeUrl);
            QrPlaceholder.Visibility = Visibility.Collapsed;
            QrTip.Text = $"请使用微信扫码支付  {plan.PriceText}";
        }
        catch (OperationCanceledException) { }
        catch (ObnevelApiException ex) { order = null; QrTip.Text = $"创建订单失败：{ex.Message}"; }
        catch (Exception ex)         { order = null; QrTip.Text = $"创建订单失败：{ex.Message}"; }
        finally { if (_pollCts == cts) SetBusy(false); }

        // Order is null after any failure or cancellation, so only a valid order gets polled.
        if (order == null) return;

        // 开始轮询支付状态
        _polling = true;
        try   { await PollOrderStatusAsync(order.OrderNo, ct); }
        catch (OperationCanceledException) { }
        finally { if (_pollCts == cts) _polling = false; }
    }

    /// <summary>每 2 秒调用后端订单详情接口，支付成功后刷新用户余额并关闭窗口。</summary>
    private async Task PollOrderStatusAsync(string orderNo, CancellationToken ct)
    {
        // A 5-minute local-time limit; with the 2-second delay that is about 150 status checks at
        // most.
        var deadline = DateTime.Now.AddMinutes(5);

        while (DateTime.Now < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The delay comes first, so the first status query runs 2 seconds after the QR
                // appears.
                await Task.Delay(2000, ct);
                var status = await (await _auth.EnsureGatewayAsync(ct)).GetOrderStatusAsync(orderNo, ct);

                FileLogger.LogInfo($"[充值] 订单 {orderNo} 状态 {status.Status}");

                // A closed order ends polling; the user must pick a plan again.
                if (status.IsClosed)
                {
                    QrTip.Foreground = (Brush)FindResource("DangerText");
                    QrTip.Text       = "订单已关闭，请重新选择";
                    return;
                }
                if (status.IsPaid)
                {
                    QrTip.Foreground = (Brush)FindResource("SuccessText");
                    QrTip.Text       = "支付成功，正在刷新余额...";

                    bool refreshed = false;
                    // A failed refresh only changes the log text; the window still closes.
                    try { await _auth.RefreshUserInfoAsync(); refreshed = true; } catch { }

                    FileLogger.LogInfo($"[充值] 订单支付成功，余额刷新{(refreshed ? "成功" : "失败")}，正在关闭窗口");
                    // The 1.5-second wait lets the success text be seen, and closing the window
                    // cancels it.
                    await Task.Delay(1500, ct);
                    Close();
                    return;
                }

                QrTip.Text = "请扫码支付";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { FileLogger.LogWarn($"[充值] 轮询异常：{ex.Message}"); }
        }

        // Reached only when the deadline passes without a closed or paid status.
        QrTip.Foreground = (Brush)FindResource("DimText");
        QrTip.Text       = "支付超时（5分钟），请重新创建订单";
    }

    // --- QR 码渲染 ---

    private void RenderQrCode(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data      = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var qr        = new QRCode(data);
        // Draws 8 pixels per module, black on white, with the quiet zone included.
        using var bmp       = qr.GetGraphic(8, System.Drawing.Color.Black, System.Drawing.Color.White, true);

        // GetHbitmap creates a GDI handle that WPF does not free; the finally deletes it even if
        // the conversion throws.
        var hBitmap = bmp.GetHbitmap();
        try
        {
            var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image read-only and usable across threads.
            src.Freeze();
            QrImage.Source = src;
        }
        finally { NativeMethodsHelper.DeleteObject(hBitmap); }
    }

    // --- 卡密兑换 ---

    /// <summary>按钮触发：调用网关兑换卡密，成功后刷新余额并 1.5s 后关闭。</summary>
    private async void BtnRedeem_Click(object sender, RoutedEventArgs e)
    {
        var key = CardKeyBox.Text.Trim();
        if (string.IsNullOrEmpty(key)) { RedeemTip.Foreground = (Brush)FindResource("DangerText"); RedeemTip.Text = "请输入卡密"; return; }
        if (string.IsNullOrEmpty(_auth.Username)) { RedeemTip.Foreground = (Brush)FindResource("DangerText"); RedeemTip.Text = "请先登录"; return; }

        // The button is disabled to block a double submit, and the finally enables it again.
        BtnRedeem.IsEnabled = false;
        RedeemTip.Foreground = (Brush)FindResource("DimText");
        RedeemTip.Text = "兑换中...";

        try
        {
            var gw = await _auth.EnsureGatewayAsync();
            var r = await gw.RedeemCardKeyAsync(key);

            // 兑换成功后同步余额
            bool refreshed = false;
            // A failed refresh still counts as a successful redemption; only the message changes.
            try { await _auth.RefreshUserInfoAsync(); refreshed = true; } catch { }

            RedeemTip.Foreground = (Brush)FindResource("SuccessText");
            RedeemTip.Text = refreshed
                ? $"兑换成功：开通「{r.PlanName}」{r.Days} 天，到期 {r.NewExpireText}"
                : "兑换成功（余额刷新失败，请稍后手动刷新）";
            CardKeyBox.Clear();
            // This delay takes no token, so the window closes 1.5 seconds after success whatever
            // else happens.
            await Task.Delay(1500);
            Close();
        }
        catch (ObnevelApiException ex) { RedeemTip.Foreground = (Brush)FindResource("DangerText"); RedeemTip.Text = $"兑换失败：{ex.Message}"; }
        catch (Exception ex)         { RedeemTip.Foreground = (Brush)FindResource("DangerText"); RedeemTip.Text = $"兑换失败：{ex.Message}"; }
        finally { BtnRedeem.IsEnabled = true; }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops any order creation or polling so it no longer updates the closed window.
        _pollCts?.Cancel();
        base.OnClosed(e);
    }

    private void SetBusy(bool busy)
    {
        // Only records the flag, which Card_Click reads; it changes no UI.
        _busy = busy;
    }

    // --- 分类小结构 ---
    private sealed record CategoryItem(string Key, string Label);
}

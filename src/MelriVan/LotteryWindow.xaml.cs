using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MelriVan.Services;
using MelriVan.Services.Backend;

namespace MelriVan
{
    public partial class LotteryWindow : Window
    {
        private readonly AuthManager _auth;
        private CastLotteryInfo? _info;
        private CastLotteryDrawResult? _lastResult;
        private bool _loading;
        private bool _drawing;

        // 整圈数（圈数 × 360° + 对齐中奖扇区指针），约 4 秒减速停轮
        private const int SpinTurns = 5;

        // 扇区配色：米白 / 浅橙 / 蜜橙循环
        private static readonly Color[] SectorPalette = new[]
        {
            Color.FromRgb(0xFF, 0xF7, 0xE6),
            Color.FromRgb(0xFF, 0xE0, 0xB2),
            Color.FromRgb(0xFF, 0xB3, 0x66),
        };

        public LotteryWindow(AuthManager auth)
        {
            _auth = auth;
            InitializeComponent();
            Loaded += async (_, _) => await LoadAsync();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click closes the window. The return keeps DragMove from running on a closed
            // window.
            if (e.ClickCount == 2) { Close(); return; }
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        // ---------- 加载与渲染 ----------

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // Blocks re-entry. The draw handler also refuses to run while a load is in progress.
            if (_loading) return;
            _loading = true;
            // The draw button stays disabled until the wheel data is loaded. It is re-enabled only
            // when the wheel is open and the account is unlocked.
            BtnDraw.IsEnabled = false;
            LotteryTipText.Text = "正在读取转盘信息…";
            try
            {
                var client = await _auth.EnsureGatewayAsync();
                var info = await client.GetLotteryAsync();
                _info = info;

                TitleText.Text = string.IsNullOrWhiteSpace(info.Title) ? "桜奈奶的积分转盘" : info.Title;
                if (_auth.IsLoggedIn)
                {
                    // A failure to push points to the account is ignored so the window still shows
                    // the fetched balance.
                    try { _auth.ApplyPoints(info.Balance); } catch { }
                }
                LotteryBalanceText.Value = info.Balance;
                RefreshQuota();

                if (!info.Enabled)
                {
                    WheelGrid.Visibility = Visibility.Collapsed;
                    BtnDraw.Visibility = Visibility.Collapsed;
                    LotteryTipText.Text = "转盘暂未开放，请到交流群查看公告。";
                    return;
                }

                RenderWheel();
                RenderCostButton();

                // 账户被锁定时整个转盘冻结，并显示锁定提示
                var lockText = _auth.UserInfo != null && _auth.UserInfo.ExchangeLocked
                    ? _auth.UserInfo.ExchangeLockedText("用户账户校验异常") : "";
                // An empty lock text means the account is not locked.
                BtnDraw.IsEnabled = lockText.Length == 0;
                LotteryTipText.Text = lockText.Length > 0 ? lockText : "转动转盘，试试手气！";
            }
            catch (ObnevelApiException ex)
            {
                FileLogger.LogWarn("LotteryWindow 加载失败（服务端）：" + ex.Message);
                LotteryTipText.Text = "加载失败，点「刷新余额」试试（" + ex.Message + "）";
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn("LotteryWindow 加载失败：" + ex.Message);
                LotteryTipText.Text = "加载失败，点「刷新余额」试试（" + ex.Message + "）";
            }
            finally
            {
                _loading = false;
            }
        }

        private void RefreshQuota()
        {
            if (_info == null)
            {
                LotteryQuotaText.Text = "";
                return;
            }

            // A daily limit of zero or less is shown as a bare count with no cap. A total limit of
            // zero or less hides the total part.
            string daily = _info.DailyLimit <= 0
                ? $"{_info.TodayCount}"
                : $"{_info.TodayCount} / {_info.DailyLimit}";
            string text = "今日已抽 " + daily + " 次";
            if (_info.TotalLimit > 0)
            {
                text += $"　·　累计 {_info.TotalCount} / {_info.TotalLimit} 次";
            }
            LotteryQuotaText.Text = text;
        }

        private void RenderCostButton()
        {
            if (_info == null) return;
            BtnDraw.Content = _info.CostPoints > 0
                ? $"🎰 消耗 {CastJson.QtyText(_info.CostPoints)} 积分，转转转！"
                : "🎰 转动转盘";
        }

        /// <summary>绘制转盘：外圈彩色环 → 等角扇形 → 16 个金点装饰 → 扇区文字（裁切+省略号）→ 中央渐变徽标。</summary>
        private void RenderWheel()
        {
            // The canvas is cleared first so a re-render does not stack shapes. An empty sector
            // list leaves it blank.
            WheelDisc.Children.Clear();
            var sectors = _info?.Sectors;
            if (sectors == null || sectors.Count == 0) return;
            // The centre (150, 150) must match the RotateTransform centre in the XAML, or the
            // wheel wobbles while spinning. The sector disc is 244 wide, which is 2r.
            const double cx = 150, cy = 150, r = 122;

            int n = sectors.Count;
            double angle = 360.0 / n;

            // 外圈彩色光环
            var rim = new Ellipse { Width = 272, Height = 272, Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x5A)), StrokeThickness = 14 };
            // A 272-wide ellipse with a 14 stroke spans radii 129 to 143, so it hugs the sector
            // edge at r = 122.
            PlaceWheel(rim, cx - 136, cy - 136);

            // A single sector is drawn as a full ellipse because an arc from 0° to 360° starts and
            // ends on the same point, and such an arc draws nothing.
            if (n == 1)
            {
                var full = new Ellipse { Width = 244, Height = 244, Fill = new SolidColorBrush(SectorPalette[0]) };
                PlaceWheel(full, cx - r, cy - r);
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    var path = new Path
                    {
                        Data = SectorGeometry(cx, cy, r, i * angle, (i + 1) * angle),
                        Fill = new SolidColorBrush(SectorPalette[i % SectorPalette.Length]),
                        Stroke = new SolidColorBrush(Colors.White),
                        StrokeThickness = 1,
                    };
                    WheelDisc.Children.Add(path);
                }
            }

            // 金点装饰：外圆与奖项圈之间的 16 颗，别压到奖项字
            const double dotRadius = 129;
            for (int i = 0; i < 16; i++)
            {
                // The 16 dots sit 22.5° apart.
                double a = i * 360.0 / 16 * Math.PI / 180.0;
                var dot = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xFA, 0xDC)) };
                // Subtracting 3, half the dot size, centres each dot on the circle.
                PlaceWheel(dot, cx + dotRadius * Math.Sin(a) - 3, cy - dotRadius * Math.Cos(a) - 3);
            }

            // 扇区文字：锚在圆心与圆边之间的文字区
            const double textRadius = 75.64;
            for (int i = 0; i < n; i++)
            {
                double a = (i * angle + angle / 2) * Math.PI / 180.0;
                var label = new Border { Width = 88, Height = 24 };
                label.Child = new TextBlock
                {
                    Text = sectors[i].Name,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8C, 0x4A, 0x0F)),
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    // 奖项过长时裁切成省略号，完整名字走 ToolTip
                    ToolTip = sectors[i].Name,
                };
                // Subtracting half of the 88×24 box centres the label on its anchor point.
                PlaceWheel(label, cx + textRadius * Math.Sin(a) - 44, cy - textRadius * Math.Cos(a) - 12);
            }

            // 中央金色渐变徽标
            var hub = new Ellipse { Width = 58, Height = 58 };
            hub.Fill = new LinearGradientBrush(Color.FromRgb(0xFF, 0xE6, 0x96), Color.FromRgb(0xFF, 0xB4, 0x3C), new Point(0, 0), new Point(1, 1));
            hub.Stroke = new SolidColorBrush(Colors.White);
            hub.StrokeThickness = 2.5;
            PlaceWheel(hub, cx - 29, cy - 29);
        }

        private static Geometry SectorGeometry(double cx, double cy, double r, double startDeg, double endDeg)
        {
            bool largeArc = endDeg - startDeg > 180;
            var fig = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = true };
            fig.Segments.Add(new LineSegment { Point = PolarPoint(cx, cy, r, startDeg) });
            fig.Segments.Add(new ArcSegment
            {
                Point = PolarPoint(cx, cy, r, endDeg),
                Size = new Size(r, r),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = largeArc,
            });
            return new PathGeometry(new[] { fig });
        }

        private static Point PolarPoint(double cx, double cy, double r, double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180.0;
            // 0° is straight up and angles grow clockwise, since screen y points down. For
            // example, 90° gives (cx + r, cy).
            return new Point(cx + r * Math.Sin(rad), cy - r * Math.Cos(rad));
        }

        private void PlaceWheel(UIElement el, double left, double top)
        {
            Canvas.SetLeft(el, left);
            Canvas.SetTop(el, top);
            WheelDisc.Children.Add(el);
        }

        // ---------- 抽奖 ----------

        private async void BtnDraw_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so these flags are the only thing stopping a second draw
            // while one is in flight.
            if (_drawing || _loading) return;
            if (_info == null || !_info.Enabled || _info.Sectors.Count == 0) return;
            if (!_auth.IsLoggedIn) { LotteryTipText.Text = "还未登录"; return; }

            _drawing = true;
            BtnDraw.IsEnabled = false;
            ResultCard.Visibility = Visibility.Collapsed;
            LotteryTipText.Text = "砰砰砰，转盘开转啦…";

            try
            {
                var client = await _auth.EnsureGatewayAsync();
                var result = await client.LotteryDrawAsync();
                _lastResult = result;

                // 本地先累加已消耗积分，避免转盘动画期间余额回跳
                if (result.CostPoints > 0 && _auth.UserInfo?.SpentPoints != null)
                {
                    _auth.UserInfo.SpentPoints += result.CostPoints;
                }
                _auth.ApplyPoints(result.Balance);
                LotteryBalanceText.Value = result.Balance;
                if (_info != null)
                {
                    _info.TodayCount = result.TodayCount;
                }
                RefreshQuota();

                // The result is only revealed after the wheel stops. Balance and quota are already
                // updated before the spin.
                await SpinToAsync(result.SectorIndex);

                ShowResult(result);
                // 有积分变动的奖项由「积分变动」toast 提示，这里只在无变动时弹结果
                if (result.Points - result.CostPoints == 0)
                {
                    ToastService.Show(
                        result.IsWin ? "恭喜获得：" + result.PrizeName : "很遗憾，再接再厉～",
                        result.IsWin ? ToastType.Success : ToastType.Warn);
                }
            }
            catch (ObnevelApiException ex)
            {
                FileLogger.LogWarn("LotteryWindow 抽奖失败：" + ex.Message);
                LotteryTipText.Text = ex.Message;
                ToastService.Show(ex.Message, ToastType.Warn);
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn("LotteryWindow 抽奖失败（异常）：" + ex.Message);
                LotteryTipText.Text = "抽奖失败：" + ex.Message;
            }
            finally
            {
                _drawing = false;
                // 锁定期间不放开转盘按钮
                BtnDraw.IsEnabled = _info?.Enabled == true && _auth.UserInfo?.ExchangeLocked != true;
            }
        }

        /// <summary>把转盘转到指定扇区中心对准指针（0° 正上方），QuinticEase Out 减速 4 秒，停轮时速度平滑归零。</summary>
        private Task SpinToAsync(int sectorIndex)
        {
            // The floor of 1 keeps the division defined even though the click handler already
            // rejects an empty sector list.
            int n = Math.Max(_info?.Sectors.Count ?? 1, 1);
            double angle = 360.0 / n;
            // Sector i's centre sits at i*angle + angle/2 clockwise from the top, so turning the
            // disc by the negative of that brings it under the pointer. With n = 6 and index 2,
            // the centre is at 150° and the target is 210°. C# % keeps the sign of the dividend,
            // hence the fix-up below.
            double target = -(sectorIndex * angle + angle / 2) % 360;
            if (target < 0) target += 360;

            // HoldEnd keeps the animated value as the effective Angle, so each spin starts where
            // the last one stopped. The angle keeps growing across spins.
            double start = WheelRotate.Angle;
            // Only the remainder up to the target is added on top of whole turns, so the wheel
            // always spins forward. With start 100 and target 210, delta is 110 and the end angle
            // is 100 + 1800 + 110 = 2010, which is 210 mod 360.
            double delta = (target - start) % 360;
            if (delta < 0) delta += 360;

            var anim = new DoubleAnimation(start + SpinTurns * 360 + delta, TimeSpan.FromSeconds(4))
            {
                EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            };

            // Continuations run asynchronously so code after the await does not run inline inside
            // the animation's Completed handler.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            anim.Completed += (_, _) => tcs.TrySetResult();
            WheelRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
            return tcs.Task;
        }

        private void ShowResult(CastLotteryDrawResult r)
        {
            // This reset stops the copy button from lingering from an earlier result.
            ResultCopyBtn.Visibility = Visibility.Collapsed;
            switch (r.PrizeType)
            {
                case 1:
                    ResultTitleText.Text = "🎉 " + r.PrizeName + " 到账！";
                    ResultSubText.Text = "已发放 " + CastJson.QtyText(r.Points) + " 到你的账户，可在右侧「牛牛夹鸟屯仓」自助提现。";
                    break;
                case 2:
                    ResultTitleText.Text = "🎉 " + r.PrizeName + " 到账！";
                    ResultSubText.Text = string.IsNullOrEmpty(r.Deliver) ? "库存已锁定，交流群里等奶奶发货～" : r.Deliver;
                    ResultCopyBtn.Visibility = string.IsNullOrEmpty(r.Deliver) ? Visibility.Collapsed : Visibility.Visible;
                    break;
                case 4:
                    ResultTitleText.Text = "🎉 " + r.PrizeName + " 到账！";
                    ResultSubText.Text = "时效 " + r.Days + " 天，重启客户端生效～";
                    break;
                case 5:
                    ResultTitleText.Text = "🎉 " + r.PrizeName + " 到账！";
                    // Status 1 and 2 have their own text. Any other status shows the expired
                    // message.
                    ResultSubText.Text = r.Status == 1 ? "库存已锁定，请耐心等待奶奶发货～" : (r.Status == 2 ? "此凭证已被核销～" : "此凭证已到期废弃～");
                    break;
                // Prize types without a case fall through to the no-win text.
                default:
                    ResultTitleText.Text = "💫 再接再厉～";
                    ResultSubText.Text = "本次未中奖，再试试运气吧，桜奈奶等你回来！";
                    break;
            }

            ResultCard.Visibility = Visibility.Visible;
            LotteryTipText.Text = "转盘还能再来～";
        }

        private void ResultCopyBtn_Click(object sender, RoutedEventArgs e)
        {
            // The code is read from the last draw, which is stored before the spin starts.
            string? text = _lastResult?.Deliver;
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                Clipboard.SetText(text);
                ToastService.Show("奖励码已复制", ToastType.Success);
            }
            catch (Exception ex)
            {
                FileLogger.LogWarn("复制转盘奖励码失败：" + ex.Message);
            }
        }
    }
}

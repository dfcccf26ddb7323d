/*
 * Holds the main window's shared UI state, such as log, floating-window, guide, brightness and
 * diagnostic flags, and the helpers that act on it. It keeps the co-op device list in step with
 * the view model, shows VIP and device-limit prompts one at a time through the dispatcher, and
 * starts a single user-refresh timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MelriVan.Models;
using MelriVan.Services;

namespace MelriVan;

/// <summary>API 日志视图的一行。</summary>
public sealed record LogEntry(string Line, FileLogger.Level Level, FileLogger.Category Category)
{
    // 列表无模板时按原始日志行显示
    public override string ToString() => Line;
}

/// <summary>
/// MainWindow 部分类：日志 / 性能小窗 / 浮动窗 / 亮度 / 引导 / 诊断开关的状态，协作列表同步，
/// VIP 提示队列与用户信息定时刷新。
/// </summary>
public partial class MainWindow
{
    // ===== 日志 =====
    private const int LogListLimit = 1000;
    private bool _logPaused;

    // ===== 浮动窗 / 性能小窗 =====
    private DispatcherTimer? _perfTimer;
    /// <summary>
    /// Each tool window is kept in one nullable field, so at most one instance of each is
    /// referenced at a time.
    /// </summary>
    private ScriptWindow? _scriptWindow;
    private WirelessWindow? _wirelessWindow;
    private SettingsWindow? _settingsWindow;

    // ===== 节点工具 / 抽卡 / 签到 =====
    private readonly ObservableCollection<NodeWindowItem> _nodeWindowItems = new();
    private bool _lotteryCanDraw, _lotteryEnabled;
    private bool _checkinBusy;

    // ===== 新手引导 / 亮度 =====
    private int _guideIndex;
    private int _guideReturnTabIndex = -1;
    private double _brightnessDragStart = -1;   // -1 = 没有拖动
    private CancellationTokenSource? _brightnessSendCts;

    // ===== 诊断开关（F4-F10），各项初始为开，边框手柄为关 =====
    private Window? _expPlainWindow;
    /// <summary>
    /// These switches start on, and _expGripOn starts off.
    /// </summary>
    private bool _expHookOn = true, _expDropOn = true, _expContentOn = true, _expCarouselOn = true, _expScanOn = true;
    private bool _expGripOn;

    // ===== VIP / 设备上限提示 =====
    private bool _deviceLimitPromptShown;
    /// <summary>
    /// Prompts waiting to be shown, in arrival order; only QueueVipPromptPopup's dispatcher loop
    /// removes them.
    /// </summary>
    private readonly Queue<(string Title, string Body)> _vipPromptQueue = new();
    private bool _vipPromptShowing;

    private DispatcherTimer? _userRefreshTimer;

    /// <summary>诊断导出：布局转储的坐标基准与输出。</summary>
    private struct DumpContext
    {
        public UIElement Host;
        public StringBuilder Text;
    }

    /// <summary>元素左上角相对其所在窗口根的位置。</summary>
    private static Point GetElementRootOffset(UIElement el)
    {
        // The window's root content is used when the element sits in a window with UIElement
        // content; otherwise the element is its own reference, which gives (0,0).
        var root = Window.GetWindow(el) is { Content: UIElement c } ? c : el;
        return el.TranslatePoint(new Point(0, 0), root);
    }

    /// <summary>协作列表：已连接设备，重绑后保留仍在列表中的选中项。</summary>
    private void SyncCoopDeviceList()
    {
        // The selection is copied before ItemsSource is replaced, because rebinding clears it.
        var selected = CoopDeviceList.SelectedItems.Cast<DeviceInfo>().ToList();
        var items = _vm.Devices.Where(d => d.IsConnected).ToList();
        CoopDeviceList.ItemsSource = items;
        // Only items that appear in the new list, by Contains, are selected again; devices that
        // disconnected drop out of the selection.
        foreach (var d in selected.Where(items.Contains))
            CoopDeviceList.SelectedItems.Add(d);
        UpdateCoopSelectedCount();
    }

    private void UpdateConnectGuideState() => UpdateDeviceAreaState();

    /// <summary>VIP / 升级提示排队，逐个弹出；确认后打开套餐页。</summary>
    private void QueueVipPromptPopup(string title, string body)
    {
        _vipPromptQueue.Enqueue((title, body));
        // If a loop is already running, it will dequeue the new item itself, since it runs until
        // the queue is empty.
        if (_vipPromptShowing) return;
        _vipPromptShowing = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // A prompt queued while the message box is open is also shown in this same loop;
                // the finally clears the flag even if a box throws.
                while (_vipPromptQueue.Count > 0)
                {
                    var (t, b) = _vipPromptQueue.Dequeue();
                    if (MsgBox.Show(this, b, t, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                        PlanModal.OpenIfAllowed();
                }
            }
            finally { _vipPromptShowing = false; }
        }), DispatcherPriority.Background);
    }

    private void OnVipLimitPrompt(string productName) =>
        Dispatcher.BeginInvoke(new Action(new FreeDevicePromptHandler { window = this, productName = productName }.ShowVipPrompt));

    // DeviceLimitExceeded 以 (超出数, 上限) 触发
    private void OnDeviceLimitExceeded(int overCount, int limit) =>
        Dispatcher.BeginInvoke(new Action(new DeviceLimitPromptHandler { window = this, limit = limit, overCount = overCount }.ShowDeviceLimitPrompt));

    /// <summary>用户信息定时刷新：每 10 秒刷新界面，每 6 次向服务端拉一次。</summary>
    private void StartUserRefreshTimer()
    {
        // The early return keeps repeated calls from creating a second timer and adding a second
        // Tick handler.
        if (_userRefreshTimer != null) return;
        var handler = new UserRefreshHandler { auth = Auth, Owner = this };
        _userRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _userRefreshTimer.Tick += handler.OnRefreshTick;
        _userRefreshTimer.Start();
    }
}

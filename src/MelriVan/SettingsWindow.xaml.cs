/*
 * Settings window that fills its controls from AppConfig and switches pages with a nav list. On
 * Apply it validates every field before changing anything. Changed values are then pushed to the
 * view model or main window, written into the config and saved once, and wireless changes also
 * restart the listener. While open it follows theme and usage-statistics events, and it
 * unsubscribes when closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVan.Services;
using MelriVan.ViewModels;

namespace MelriVan;

/// <summary>
/// 设置浮动窗：左侧 NavList 分页（画面 / 输入 / 无线 / 热键 / 外观 / 关于）。
/// 「应用」只把改动过的项交给视图模型或主窗口生效并写入配置。
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly MainWindow _main;
    private readonly AppConfig _cfg;
    private List<HotkeyRow> _hotkeys = new();

    /// <summary>热键页的一行：动作 Id + 手势文本。</summary>
    public sealed class HotkeyRow
    {
        public string Id { get; init; } = "";
        public string Gesture { get; set; } = "";
    }

    public SettingsWindow(MainViewModel vm, MainWindow main)
    {
        _vm = vm;
        _main = main;
        _cfg = vm.Config;
        InitializeComponent();
        LoadValues();
        NavList.SelectedIndex = 0;
        ThemeManager.ThemeChanged += OnThemeChanged;
        _vm.UsageStatsChanged += OnUsageStatsChanged;
        // Unsubscribing on close stops the static ThemeChanged event and the view model from
        // keeping this window alive or updating closed controls.
        Closed += (_, _) =>
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _vm.UsageStatsChanged -= OnUsageStatsChanged;
        };
    }

    private void LoadValues()
    {
        EncWidthBox.Text = _cfg.EncodeWidth.ToString();
        EncHeightBox.Text = _cfg.EncodeHeight.ToString();
        EncFpsBox.Text = _cfg.EncodeFps.ToString();
        // Bitrate is stored in bits per second and shown in megabits: 8000000 shows as 8, and
        // 2500000 as 2.5.
        EncBitrateBox.Text = (_cfg.EncodeBitrate / 1_000_000.0).ToString("0.##");
        // Only "hevc" selects index 1; any other codec string shows the first item.
        CodecBox.SelectedIndex = _cfg.EncodeCodec == "hevc" ? 1 : 0;
        GpuRenderBox.IsChecked = _cfg.RenderMode == "gpu";
        CardSizeBox.Text = _cfg.CardSize.ToString();

        KeyboardBox.IsChecked = _cfg.KeyboardForwarding;
        EnterSendBox.IsChecked = _cfg.EnterToSend;
        HumanizeBox.IsChecked = _cfg.HumanizeInput;
        JitterBox.IsChecked = _cfg.InputJitter;
        KeepAliveBox.IsChecked = _cfg.KeepAliveEnabled;
        KeepAliveIntervalBox.Text = _cfg.KeepAliveInterval.ToString();

        WirelessEnabledBox.IsChecked = _cfg.WirelessEnabled;
        WirelessPortBox.Text = _cfg.WirelessPort.ToString();
        AutoAcceptBox.IsChecked = _cfg.WirelessAutoAcceptTrusted;

        // Builds one row per action, holding the gesture ResolveGesture returns for it, with null
        // shown as an empty gesture.
        _hotkeys = HotkeyManager.Actions
            .Select(a => new HotkeyRow { Id = a.Id, Gesture = HotkeyManager.ResolveGesture(_cfg, a.Id) ?? "" })
            .ToList();
        HotkeyList.ItemsSource = _hotkeys;
        // Calls both handlers directly to fill the theme and statistics text once at load.
        OnThemeChanged(this, EventArgs.Empty);
        OnUsageStatsChanged();
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Relies on Pages having one child per nav item in the same order; Fail's page numbers 0–3
        // depend on that order too.
        for (int i = 0; i < Pages.Children.Count; i++)
            Pages.Children[i].Visibility = i == NavList.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnThemeChanged(object? sender, EventArgs e) => ThemeText.Text = "当前主题：" + ThemeManager.Current;

    /// <summary>关于页的使用统计；会话开始和结束时由视图模型通知（可能不在界面线程）。</summary>
    private void OnUsageStatsChanged() => Dispatcher.BeginInvoke(() =>
    {
        // 5430 seconds shows as 1 hour 30 minutes: 5430/3600 = 1, 5430/60 = 90, and 90 % 60 = 30.
        var (today, seconds, lastDevice) = _vm.GetUsageStats();
        UsageText.Text = $"今日投屏 {today} 次，累计 {seconds / 3600} 小时 {seconds / 60 % 60} 分钟，"
            + "上次设备：" + (string.IsNullOrEmpty(lastDevice) ? "无" : lastDevice);
    });

    private void BtnTheme_Click(object sender, RoutedEventArgs e) => ThemeManager.ToggleAndSave(_cfg);

    private void BtnHotkeyReset_Click(object sender, RoutedEventArgs e)
    {
        // Clearing every override returns all actions to their resolved defaults, and this is
        // saved at once instead of waiting for Apply.
        _cfg.Hotkeys.Clear();
        _vm.SaveConfig();
        LoadHotkeysOnly();
        StatusText.Text = "热键已恢复默认";
    }

    private void LoadHotkeysOnly()
    {
        foreach (var row in _hotkeys) row.Gesture = HotkeyManager.ResolveGesture(_cfg, row.Id) ?? "";
        // Setting ItemsSource to null first forces the list to rebind, since HotkeyRow raises no
        // change notifications.
        HotkeyList.ItemsSource = null;
        HotkeyList.ItemsSource = _hotkeys;
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Every field is validated before anything is applied, so a bad entry leaves the config
        // and sessions untouched. Fail jumps to the page that holds the field.
        if (!TryInt(EncWidthBox, out int w) || !TryInt(EncHeightBox, out int h) || !TryInt(EncFpsBox, out int fps) || fps <= 0
            || !double.TryParse(EncBitrateBox.Text.Trim(), out double mbps) || mbps <= 0)
        { Fail(0, "分辨率、帧率、码率请填写正数"); return; }
        if (!TryInt(CardSizeBox, out int card) || card < 80) { Fail(0, "设备卡片宽度至少 80"); return; }
        if (!TryInt(KeepAliveIntervalBox, out int keepSec) || keepSec < 5) { Fail(1, "保持唤醒间隔至少 5 秒"); return; }
        if (!TryInt(WirelessPortBox, out int port) || port < 1024 || port > 65535) { Fail(2, "端口范围 1024-65535"); return; }
        // Blank gestures are allowed; only non-empty text that TryParseGesture cannot parse is
        // rejected.
        var badKey = _hotkeys.FirstOrDefault(r => r.Gesture.Trim().Length > 0 && !HotkeyManager.TryParseGesture(r.Gesture.Trim(), out _));
        if (badKey != null) { Fail(3, "无法识别的热键：" + badKey.Id + " = " + badKey.Gesture); return; }

        // 画面：编码参数下发到所有在线会话
        string codec = (CodecBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "avc";
        // 8.5 Mbps becomes 8500000, and the cast drops any fraction.
        int bitrate = (int)(mbps * 1_000_000);
        // Encoding settings are sent only when one of them differs from the config, so applying
        // with no changes leaves running sessions alone.
        if (w != _cfg.EncodeWidth || h != _cfg.EncodeHeight || fps != _cfg.EncodeFps || bitrate != _cfg.EncodeBitrate || codec != _cfg.EncodeCodec)
            _vm.UpdateEncodeParams(w, h, fps, bitrate, codec);
        bool gpu = GpuRenderBox.IsChecked == true;
        if (gpu != (_cfg.RenderMode == "gpu"))
        {
            _cfg.RenderMode = gpu ? "gpu" : "cpu";
            _vm.ApplyRenderMode(gpu);
        }
        if (card != _cfg.CardSize)
        {
            _cfg.CardSize = card;
            _main.SetCardSize(card);
        }

        // 输入
        _cfg.KeyboardForwarding = KeyboardBox.IsChecked == true;
        // Keyboard forwarding is pushed to the main window on every Apply, whether or not it
        // changed.
        _main.SetKeyboardForwarding(_cfg.KeyboardForwarding);
        _cfg.EnterToSend = EnterSendBox.IsChecked == true;
        bool humanize = HumanizeBox.IsChecked == true, jitter = JitterBox.IsChecked == true;
        if (humanize != _cfg.HumanizeInput || jitter != _cfg.InputJitter)
            _vm.ApplyInputHumanize(humanize, jitter);
        bool keep = KeepAliveBox.IsChecked == true;
        if (keep != _cfg.KeepAliveEnabled || keepSec != _cfg.KeepAliveInterval)
            _vm.SetKeepAlive(keep, keepSec);

        // 热键：与默认相同的不写覆盖，空串 = 禁用
        foreach (var row in _hotkeys)
        {
            var g = row.Gesture.Trim();
            // Removing the override before resolving makes ResolveGesture return the default, so
            // only gestures that differ from it are stored. An emptied box with a non-empty
            // default is stored as "", which disables the action.
            _cfg.Hotkeys.Remove(row.Id);
            if (g != (HotkeyManager.ResolveGesture(_cfg, row.Id) ?? "")) _cfg.Hotkeys[row.Id] = g;
        }

        // 无线：开关或端口变化后重启监听
        bool wlan = WirelessEnabledBox.IsChecked == true, autoAccept = AutoAcceptBox.IsChecked == true;
        // Compared before the assignments below overwrite the config, since afterwards no
        // difference could be detected.
        bool restart = wlan != _cfg.WirelessEnabled || port != _cfg.WirelessPort || autoAccept != _cfg.WirelessAutoAcceptTrusted;
        _cfg.WirelessEnabled = wlan;
        _cfg.WirelessPort = port;
        _cfg.WirelessAutoAcceptTrusted = autoAccept;
        _vm.SaveConfig();
        // Runs after SaveConfig, so the config already holds the new values when the restart
        // happens.
        if (restart) _vm.RestartWirelessServer();

        StatusText.Text = "设置已保存";
    }

    private static bool TryInt(TextBox box, out int value) => int.TryParse(box.Text.Trim(), out value);

    private void Fail(int page, string msg)
    {
        NavList.SelectedIndex = page;
        StatusText.Text = msg;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Records operations on the active phone under a chosen name and replays a script file picked from
 * disk, both through the main view model. _recording holds the name being recorded and _running
 * marks a replay in progress. UpdateButtons derives every button state from these two fields, so
 * recording and running exclude each other. Closing the window stops a recording that is still
 * open.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MelriVan.Services;
using MelriVan.ViewModels;
using Microsoft.Win32;

namespace MelriVan;

/// <summary>脚本窗：录制当前手机上的操作（开始/停止），载入脚本文件回放（运行/停止）。</summary>
public partial class ScriptWindow : Window
{
    private readonly MainViewModel _vm;
    private string? _recording;
    private bool _running;

    public ScriptWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        // The default name embeds the current local date and time to the second, so separate
        // openings give distinct names.
        NameBox.Text = "script-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // 关窗时停止录制，避免录制一直挂着
        Closed += (_, _) => { if (_recording != null) _vm.StopScriptRecording(_recording); };
    }

    private void BtnRecord_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { StatusText.Text = "请输入脚本名称"; return; }
        // The name is checked first, then the device; recording needs an active device.
        if (_vm.ActiveDevice == null) { StatusText.Text = "请先选择一台在线的手机"; return; }
        _vm.StartScriptRecording(name);
        _recording = name;
        UpdateButtons();
        StatusText.Text = "正在录制「" + name + "」，在画面上操作手机…";
    }

    private void BtnStopRecord_Click(object sender, RoutedEventArgs e)
    {
        if (_recording == null) return;
        _vm.StopScriptRecording(_recording);
        StatusText.Text = "已停止录制「" + _recording + "」";
        _recording = null;
        UpdateButtons();
    }

    private async void BtnRun_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second replay while one is still being awaited.
        if (_running) return;
        var dlg = new OpenFileDialog { Title = "选择脚本", Filter = "脚本|*.json;*.txt|所有文件|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        _running = true;
        UpdateButtons();
        StatusText.Text = "正在运行 " + System.IO.Path.GetFileName(dlg.FileName) + "…";
        try
        {
            await _vm.RunScriptAsync(dlg.FileName);
            StatusText.Text = "运行结束";
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("[脚本] 运行失败：" + ex.Message);
            StatusText.Text = "运行失败：" + ex.Message;
        }
        finally
        {
            // Reset even after a failure, so the buttons become usable again.
            _running = false;
            UpdateButtons();
        }
    }

    private void BtnStopRun_Click(object sender, RoutedEventArgs e)
    {
        // Only asks the view model to stop. _running is cleared when RunScriptAsync returns, not
        // here.
        _vm.StopScript();
        StatusText.Text = "已停止运行";
    }

    private void UpdateButtons()
    {
        BtnRecord.IsEnabled = _recording == null && !_running;
        BtnStopRecord.IsEnabled = _recording != null;
        BtnRun.IsEnabled = _recording == null && !_running;
        BtnStopRun.IsEnabled = _running;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

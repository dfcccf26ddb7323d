/*
 * Keeps a list of canned text phrases in phrases.json under the data directory and sends the
 * selected phrase to the active phone. The list is loaded once into an observable collection bound
 * to the view, and every add or delete rewrites the whole file. Read and write errors are only
 * logged, so the window keeps working with what is in memory.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using MelriVan.Services;
using MelriVan.ViewModels;

namespace MelriVan;

/// <summary>
/// 快捷短语窗：常用文字存在数据目录的 phrases.json，下次打开仍在；选中一条经输入法通道发到当前手机。
/// </summary>
public partial class PhraseWindow : Window
{
    private static string StorePath => Path.Combine(MelriVan.Services.App.DataDir, "phrases.json");

    private readonly MainViewModel _vm;
    private readonly ObservableCollection<string> _phrases = new();

    public PhraseWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        foreach (var p in Load()) _phrases.Add(p);
        PhraseList.ItemsSource = _phrases;
    }

    private static string[] Load()
    {
        try
        {
            // A missing file, bad JSON or a literal null all end as an empty list.
            if (File.Exists(StorePath))
                return JsonSerializer.Deserialize<string[]>(File.ReadAllText(StorePath)) ?? Array.Empty<string>();
        }
        catch (Exception ex) { FileLogger.LogWarn("快捷短语读取失败：" + ex.Message); }
        return Array.Empty<string>();
    }

    private void Save()
    {
        try
        {
            // The data directory is created first so that the first save on a fresh install can
            // succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(_phrases));
        }
        catch (Exception ex) { FileLogger.LogWarn("快捷短语保存失败：" + ex.Message); }
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var text = NewPhraseBox.Text.Trim();
        // The text is trimmed, and blank text or an exact, case-sensitive duplicate is ignored; in
        // that case the box keeps its text.
        if (text.Length == 0 || _phrases.Contains(text)) return;
        _phrases.Add(text);
        NewPhraseBox.Clear();
        Save();
    }

    private void NewPhraseBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The key is marked handled so that Enter does not travel further after the phrase is
        // added.
        if (e.Key == Key.Enter) { e.Handled = true; BtnAdd_Click(sender, e); }
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (PhraseList.SelectedItem is not string text) return;
        _phrases.Remove(text);
        Save();
    }

    private void BtnSend_Click(object sender, RoutedEventArgs e) => SendSelected();

    private void PhraseList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SendSelected();

    private void SendSelected()
    {
        if (PhraseList.SelectedItem is not string text) return;
        // Nothing is sent without an active device; a warning toast appears instead.
        if (_vm.ActiveDevice == null) { ToastService.Show("请先选择一台在线的手机", ToastType.Warn); return; }
        _vm.SendText(text);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

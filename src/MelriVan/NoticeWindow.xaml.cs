/*
 * Shows one notice's title and body in a borderless window that closes from its close button or a
 * title-bar double-click.
 */
using System;
using System.Windows;
using System.Windows.Input;
using App.Models;

namespace MelriVan;

/// <summary>公告查看窗口：自绘标题栏 + 公告正文。</summary>
public partial class NoticeWindow : Window
{
    /// <summary>构造公告窗口；title 或 content 为空时使用默认文本。</summary>
    public NoticeWindow(string title, string content)
    {
        InitializeComponent();
        // Null or empty values fall back to localized default text, for the title and the content
        // alike.
        TitleText.Text = string.IsNullOrEmpty(title) ? Localization.UiStrings.exg() : title;
        ContentText.Text = string.IsNullOrEmpty(content) ? Localization.UiStrings.exh() : content;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click closes the window; a single press drags it.
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        TopmostHelper.SetOwnerTopmost(Owner, this);
    }
}

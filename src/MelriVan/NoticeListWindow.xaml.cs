/*
 * Lists the stored notices, marks them all as seen when the window opens, and lets the user clear
 * them after confirming. Reload copies NoticeStore.All() into the bound collection and updates the
 * empty text, count label and Clear button together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using App.Models;
using MelriVan.Services;

namespace MelriVan;

public partial class NoticeListWindow : Window
{
    private readonly ObservableCollection<NoticeStore.StoredNotice> _items = new();

    public NoticeListWindow()
    {
        InitializeComponent();
        // Bound once here; Reload only replaces the collection's contents, so the list refreshes
        // through collection change notifications.
        NoticeList.ItemsSource = _items;

        // 打开列表视为已读
        NoticeStore.MarkAllSeen();

        Reload();
    }

    private void Reload()
    {
        IReadOnlyList<NoticeStore.StoredNotice> all = NoticeStore.All();
        _items.Clear();
        foreach (var n in all) _items.Add(n);

        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With three notices, the label shows 3 followed by the localized suffix.
        CountText.Text = _items.Count > 0 ? $"{_items.Count}{Localization.UiStrings.elx()}" : Localization.UiStrings.ecf();
        BtnClearAll.IsEnabled = _items.Count > 0;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnClearAll_Click(object sender, RoutedEventArgs e)
    {
        var result = MsgBox.Show(this, Localization.UiStrings.exd(), Localization.UiStrings.exe(), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // Only OK clears; the close button gives Cancel and a title-bar double-click gives None,
        // and both return here.
        if (result != MessageBoxResult.OK) return;

        NoticeStore.Clear();
        Reload();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        TopmostHelper.SetOwnerTopmost(Owner, this);
    }
}

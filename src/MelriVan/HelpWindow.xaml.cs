using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelriVan;

/// <summary>帮助窗：按主题分页的使用说明；topic 为页标题时打开即定位到该页，null 打开第一页。</summary>
public partial class HelpWindow : Window
{
    public HelpWindow(string? topic)
    {
        InitializeComponent();
        var page = Topics.Items.OfType<TabItem>().FirstOrDefault(t => (t.Header as string) == topic);
        if (page != null) Topics.SelectedItem = page;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

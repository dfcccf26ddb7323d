/*
 * Shows a ready-made QR image under a given title. A double click on the title bar closes the
 * window, and a single press drags it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MelriVan;

/// <summary>二维码查看窗：标题 + 一张已生成好的二维码图。</summary>
public partial class QrImageWindow : Window
{
    public QrImageWindow(string title, ImageSource bitmap)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        QrImage.Source = bitmap;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { Close(); return; }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

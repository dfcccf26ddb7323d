/*
 * Shows a contact dialog with a title, an optional message and two optional QR code images,
 * replacing each missing image with its empty-state text.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MelriVan;

public partial class ContactWindow : Window
{
    public ContactWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML elements exist before they are set; a
    /// blank or whitespace message keeps the default text from XAML.
    /// </summary>
    public ContactWindow(BitmapSource? qqQr, BitmapSource? wxQr, string title = "联系我们", string? message = null) : this()
    {
        TitleText.Text = title;
        if (!string.IsNullOrWhiteSpace(message))
            MessageText.Text = message;

        if (qqQr != null)
            QrImage.Source = qqQr;
        else
        {
            QrBorder.Visibility = Visibility.Collapsed;
            QqEmptyText.Visibility = Visibility.Visible;
        }

        if (wxQr != null)
            WxImage.Source = wxQr;
        else
        {
            WxBorder.Visibility = Visibility.Collapsed;
            WxEmptyText.Visibility = Visibility.Visible;
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            Close();
            return;
        }
        DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}

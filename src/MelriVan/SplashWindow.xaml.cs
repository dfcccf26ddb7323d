/*
 * Startup splash window; its constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace MelriVan;

/// <summary>
/// 启动开屏窗口。
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelriVan;

/// <summary>
/// 在宿主 Grid 上叠一段飘字：向上飘 ~34px 的同时淡出，1.2s 后移除。
/// </summary>
public static class PointsFloatText
{
    public static void Show(Grid host, string text, Brush brush)
    {
        // A null host or empty text adds nothing.
        if (host is null || string.IsNullOrEmpty(text)) return;

        // Not hit-testable, so the overlay never takes clicks meant for the host's content.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            FontWeight = FontWeights.Bold,
            Foreground = brush,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(30, 0, 0, 0),
        };

        var t = new TranslateTransform();
        tb.RenderTransform = t;
        host.Children.Add(tb);

        var anim = new DoubleAnimation
        {
            From = 2,
            To = -34,
            Duration = TimeSpan.FromMilliseconds(1200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        // With no From it fades from the current opacity, waits 750 ms and ends at 1200 ms,
        // together with the rise.
        var fade = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(450),
            BeginTime = TimeSpan.FromMilliseconds(750),
            FillBehavior = FillBehavior.Stop,
        };
        // Removal hangs on the fade, so no element is left behind.
        fade.Completed += (_, _) => host.Children.Remove(tb);

        t.BeginAnimation(TranslateTransform.YProperty, anim);
        tb.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}

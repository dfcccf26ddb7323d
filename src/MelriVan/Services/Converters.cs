/*
 * Three one-way WPF binding converters, and each ConvertBack throws NotSupportedException. The
 * multi-value converter turns two booleans into a brush read from application resources, using
 * keys from Localization.UiStrings. The second inverts a bool into a Visibility. The third chooses
 * between two fixed brushes by comparing a round-trip time against 150.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MelriVan.Services;

/// <summary>两个布尔状态 → 状态色：首项为假、次项为假、皆真各取一种资源色。</summary>
public class A11yStatusBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than two values, or a value that is not a bool, falls back to the same brush as a
        // false first value.
        if (values.Length >= 2 && values[0] is bool first && values[1] is bool second)
        {
            // The first flag is checked first, so a false first value wins whatever the second one
            // is.
            if (!first) return BrushFromResource(Localization.UiStrings.fgw());
            if (!second) return BrushFromResource(Localization.UiStrings.fhe());
            return BrushFromResource(Localization.UiStrings.fgx());
        }
        return BrushFromResource(Localization.UiStrings.fgw());
    }

    /// <summary>
    /// The resource under the key must hold a Color for the cast to succeed, and each call builds a
    /// new brush.
    /// </summary>
    private static SolidColorBrush BrushFromResource(object key)
        => new SolidColorBrush((Color)Application.Current.Resources[key]);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>true → Collapsed，其余 → Visible。</summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>RTT（ms）超过 150 显示为慢速色。</summary>
public class RttBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Normal = new SolidColorBrush(Color.FromRgb(103, 232, 249));
    private static readonly SolidColorBrush Slow = new SolidColorBrush(Color.FromRgb(249, 115, 22));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int rtt && rtt > 150 ? Slow : Normal;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

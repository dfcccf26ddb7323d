using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelriVan;

/// <summary>
/// 数字文本：值变化时给文字一个轻量弹动（缩放 + 淡入），移动端"活着"的感觉。
/// • 动画终点 = 真实值，不存在打不住的风险。
/// • 值与目标相同时不重播，避免噪声。
/// </summary>
public class AnimatedNumberText : TextBlock
{
    /// <summary>
    /// NaN means "no value": it renders as a dash, and the first real value after it appears
    /// without counting.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(AnimatedNumberText),
            new PropertyMetadata(double.NaN, OnValueChanged));

    public static readonly DependencyProperty NumberFormatProperty =
        DependencyProperty.Register(nameof(NumberFormat), typeof(string), typeof(AnimatedNumberText),
            new PropertyMetadata("0.#", (d, e) => ((AnimatedNumberText)d).Refresh()));

    public static readonly DependencyProperty PulseEnabledProperty =
        DependencyProperty.Register(nameof(PulseEnabled), typeof(bool), typeof(AnimatedNumberText),
            new PropertyMetadata(true));

    /// <summary>
    /// Driven by the count animation; every change, each frame included, re-renders Text.
    /// </summary>
    private static readonly DependencyProperty ShownValueProperty =
        DependencyProperty.Register(nameof(ShownValue), typeof(double), typeof(AnimatedNumberText),
            new PropertyMetadata(0.0, (d, e) => ((AnimatedNumberText)d).Refresh()));

    private readonly ScaleTransform _pulse = new();

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string NumberFormat
    {
        get => (string)GetValue(NumberFormatProperty);
        set => SetValue(NumberFormatProperty, value);
    }

    public bool PulseEnabled
    {
        get => (bool)GetValue(PulseEnabledProperty);
        set => SetValue(PulseEnabledProperty, value);
    }

    private double ShownValue
    {
        get => (double)GetValue(ShownValueProperty);
        set => SetValue(ShownValueProperty, value);
    }

    public AnimatedNumberText()
    {
        RenderTransformOrigin = new Point(0.5, 0.5);   // 从正中心放大，不上下漂
        RenderTransform = _pulse;
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (AnimatedNumberText)d;
        double oldV = (double)e.OldValue, newV = (double)e.NewValue;
        if (double.IsNaN(oldV) && double.IsNaN(newV)) return;
        // A running count is dropped, so neither its frames nor a later Refresh bring a number back.
        if (double.IsNaN(newV)) { tb.BeginAnimation(ShownValueProperty, null); tb.ShownValue = newV; tb.Refresh(); return; }
        if (double.IsNaN(oldV)) { tb.ShownValue = newV; tb.Refresh(); return; }   // 首次出现直接显示
        // Changes under 1e-4 count as no change and replay nothing.
        if (Math.Abs(newV - oldV) < 1e-4) return;                   // 相同值不重播
        tb.Animate(oldV, newV, newV > oldV);
    }

    private void Animate(double oldV, double newV, bool rising)
    {
        // Read before the base value is overwritten: mid-count this is the in-flight value, e.g.
        // counting 10→20, at 15 when 30 arrives, the new count starts at 15.
        double shown = ShownValue;                      // 以当前显示值为起点，连续变化也丝滑
        // FillBehavior.Stop drops the animation at its end, so the property falls back to this
        // base value and the final text is exactly newV.
        ShownValue = newV;                              // 终点即真实值

        var numAnim = new DoubleAnimation(newV, TimeSpan.FromMilliseconds(600))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            From = Math.Abs(shown - oldV) < 1e-4 ? oldV : shown,
            FillBehavior = FillBehavior.Stop
        };
        BeginAnimation(ShownValueProperty, numAnim);

        if (rising && PulseEnabled) PlayPulse();
    }

    private void PlayPulse()
    {
        // Scale peaks at 1.16 at 140 ms and is back to 1.0 by 480 ms.
        var pulse = new DoubleAnimationUsingKeyFrames();
        pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.16,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1.0,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(480))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        _pulse.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        _pulse.BeginAnimation(ScaleTransform.ScaleYProperty, pulse.Clone());
    }

    private void Refresh()
    {
        double v = ShownValue;
        // With the default "0.#", 3.14 shows as "3.1".
        Text = double.IsNaN(v) ? "—" : v.ToString(NumberFormat);
    }
}

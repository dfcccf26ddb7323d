/*
 * Draws temporary markup over the mirrored video: fading click rings, drag-drawn highlight boxes
 * and text labels, all children of this canvas in its own coordinates. The EditMode setter turns
 * hit-testing on or off and picks the cursor. A drag must call StartHighlight, then
 * UpdateHighlight, then FinishHighlight; they share one pending rectangle and its origin, and
 * Clear drops both along with all children.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelriVan.Services;

/// <summary>投屏大窗标注工具</summary>
public enum VideoEditMode { None, Click, Highlight, Text }

/// <summary>
/// 投屏大窗上的标注层：点击波纹、框选高亮、文字。坐标都是本层自身坐标（与大窗 RootGrid 重合）。
/// 非编辑模式下不参与命中测试，鼠标直接落到下面的画面上转发给手机。
/// </summary>
public class AnnotationLayer : Canvas
{
    /// <summary>
    /// Click and StartHighlight do nothing unless this matches their tool; AddText does not check
    /// it.
    /// </summary>
    private VideoEditMode _mode;
    /// <summary>
    /// Null when no drag is in progress, which makes UpdateHighlight and FinishHighlight no-ops.
    /// </summary>
    private Rectangle? _pending;
    private Point _start;

    public int VideoW { get; set; }
    public int VideoH { get; set; }
    public int ClickCount { get; private set; }
    public int HighlightCount { get; private set; }

    public VideoEditMode EditMode
    {
        get => _mode;
        set
        {
            _mode = value;
            // Off in None mode so mouse input passes through to the video underneath.
            IsHitTestVisible = value != VideoEditMode.None;
            Cursor = value == VideoEditMode.Text ? System.Windows.Input.Cursors.IBeam
                   : value == VideoEditMode.None ? null : System.Windows.Input.Cursors.Cross;
        }
    }

    public AnnotationLayer()
    {
        // A Transparent rather than null background makes empty areas hit-testable, so edit-mode
        // clicks register anywhere.
        Background = Brushes.Transparent;
        ClipToBounds = true;
        // Set through the property, not the field, so hit-testing starts disabled.
        EditMode = VideoEditMode.None;
    }

    /// <summary>等比缩放（Uniform）后画面在 viewW×viewH 视图里占的矩形（左右或上下留黑边）。</summary>
    public static Rect ContentRect(double viewW, double viewH, int videoW, int videoH)
    {
        // Degenerate sizes fall back to the whole non-negative view, avoiding division by zero.
        if (viewW <= 0 || viewH <= 0 || videoW <= 0 || videoH <= 0) return new Rect(0, 0, Math.Max(0, viewW), Math.Max(0, viewH));
        // Example: a 1000×500 view of 1080×2400 video gives scale min(0.926, 0.208)=0.208, so the
        // picture is 225×500 at x=387.5, y=0.
        double scale = Math.Min(viewW / videoW, viewH / videoH);
        double w = videoW * scale, h = videoH * scale;
        return new Rect((viewW - w) / 2, (viewH - h) / 2, w, h);
    }

    /// <summary>点击标注：在 p 处放一个渐隐的波纹。</summary>
    public void Click(Point p)
    {
        if (_mode != VideoEditMode.Click) return;
        var ring = new Ellipse { Width = 36, Height = 36, Stroke = Brushes.OrangeRed, StrokeThickness = 3, IsHitTestVisible = false };
        // Offset by half the 36-unit size so the ring is centred on p.
        SetLeft(ring, p.X - 18);
        SetTop(ring, p.Y - 18);
        Children.Add(ring);
        ClickCount++;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(800));
        // Removing on completion keeps faded rings from piling up; ClickCount still counts them.
        fade.Completed += (_, _) => Children.Remove(ring);
        ring.BeginAnimation(OpacityProperty, fade);
    }

    public void StartHighlight(Point p)
    {
        if (_mode != VideoEditMode.Highlight) return;
        _start = p;
        _pending = new Rectangle
        {
            Stroke = Brushes.Gold, StrokeThickness = 2, IsHitTestVisible = false,
            Fill = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xD7, 0x00)),
        };
        Place(_pending, p);
        Children.Add(_pending);
    }

    public void UpdateHighlight(Point p)
    {
        if (_pending != null) Place(_pending, p);
    }

    public void FinishHighlight(Point p)
    {
        if (_pending == null) return;
        // The release point is applied before the size test; only boxes under 4 in both directions
        // are dropped, so a 2×50 box is kept.
        Place(_pending, p);
        // 几乎没拖动的框当作误触丢掉
        if (_pending.Width < 4 && _pending.Height < 4) Children.Remove(_pending);
        else HighlightCount++;
        _pending = null;
    }

    /// <summary>文字标注：在 p 处放一段文字。</summary>
    public void AddText(Point p, string text)
    {
        // Blank text adds nothing; text labels are not counted.
        if (string.IsNullOrWhiteSpace(text)) return;
        var tb = new TextBlock
        {
            Text = text, FontSize = 18, Foreground = Brushes.OrangeRed, IsHitTestVisible = false,
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)), Padding = new Thickness(4, 1, 4, 1),
        };
        SetLeft(tb, p.X);
        SetTop(tb, p.Y);
        Children.Add(tb);
    }

    /// <summary>清除全部标注。</summary>
    public void Clear()
    {
        Children.Clear();
        // An in-progress drag is dropped too; ClickCount and HighlightCount are not reset.
        _pending = null;
    }

    private void Place(Rectangle r, Point p)
    {
        // Min corner plus absolute size lets a drag go any direction: start (100,80) to (40,120)
        // gives left 40, top 80, 60×40.
        SetLeft(r, Math.Min(_start.X, p.X));
        SetTop(r, Math.Min(_start.Y, p.Y));
        r.Width = Math.Abs(p.X - _start.X);
        r.Height = Math.Abs(p.Y - _start.Y);
    }
}

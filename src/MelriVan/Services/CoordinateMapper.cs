/*
 * Converts between widget pixels and 0..1 device coordinates for video that is scaled to fit with
 * black bars. Both directions share one picture rectangle.
 */
using System;

namespace MelriVan.Services;

/// <summary>
/// 控件坐标 ↔ 设备归一化坐标。视频按等比缩放居中显示（上下或左右留黑边），
/// Normalize 扣掉黑边后换算到画面内 0..1 并夹紧；ToWidget 反向换算。
/// </summary>
public class CoordinateMapper
{
    public int WidgetWidth { get; set; }
    public int WidgetHeight { get; set; }
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }

    /// <summary>画面在控件内的显示矩形（左、上、宽、高）；视频尺寸未知时铺满控件。</summary>
    (double left, double top, double w, double h) PictureRect()
    {
        double ww = WidgetWidth, wh = WidgetHeight;
        if (VideoWidth <= 0 || VideoHeight <= 0 || ww <= 0 || wh <= 0) return (0, 0, ww, wh);
        // Example: a 1000x1000 widget and a 1920x1080 video give a scale of about 0.52 and a
        // 1000x562.5 picture, with the top at 218.75 and the left at 0.
        double scale = Math.Min(ww / VideoWidth, wh / VideoHeight);
        double pw = VideoWidth * scale, ph = VideoHeight * scale;
        return ((ww - pw) / 2, (wh - ph) / 2, pw, ph);
    }

    public (double nx, double ny) Normalize(double x, double y)
    {
        var (left, top, w, h) = PictureRect();
        // A zero widget size returns the origin instead of dividing by zero.
        if (w <= 0 || h <= 0) return (0, 0);
        return (Math.Clamp((x - left) / w, 0, 1), Math.Clamp((y - top) / h, 0, 1));
    }

    public (double x, double y) ToWidget(double nx, double ny)
    {
        var (left, top, w, h) = PictureRect();
        // No clamping here, so inputs outside 0..1 land in the black bars or beyond the widget.
        return (left + nx * w, top + ny * h);
    }
}

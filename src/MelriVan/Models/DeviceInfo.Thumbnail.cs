/*
 * Adds the card thumbnail to DeviceInfo and sets it through the shared Set helper, so bindings are
 * notified.
 */
using System.Windows.Media;

namespace MelriVan.Models;

/// <summary>DeviceInfo 的 WPF 部分：卡片缩略图（只由程序编译）。</summary>
public partial class DeviceInfo
{
    private ImageSource? _thumbnail;
    public ImageSource? Thumbnail { get => _thumbnail; set => Set(ref _thumbnail, value); }
}

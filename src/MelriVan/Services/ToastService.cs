/*
 * Keeps a bounded, observable list of short-lived toast messages. Show moves to the UI dispatcher,
 * appends an item, trims the oldest items beyond four and starts a timer that later removes the
 * new item.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace MelriVan.Services;

public enum ToastType { Info, Success, Warn, Error }

/// <summary>一条浮动提示</summary>
public sealed class ToastItem
{
    public string Message { get; init; } = "";
    public ToastType Type { get; init; }
    /// <summary>距上一条（或窗口顶部）的额外偏移（像素）</summary>
    public double Top { get; init; }
    /// <summary>
    /// Adds the caller's Top to a fixed 4-pixel gap; a Top of 10 gives a top margin of 14.
    /// </summary>
    public Thickness Margin => new(0, 4 + Top, 0, 0);
}

/// <summary>浮动提示：Items 绑定到主窗口的 ToastHost，任意线程可调用 Show。</summary>
public static class ToastService
{
    private const int MaxItems = 4;
    public static ObservableCollection<ToastItem> Items { get; } = new();

    public static void Show(string message, ToastType type = ToastType.Info, double top = 0)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => Show(message, type, top)));
            return;
        }
        var item = new ToastItem { Message = message, Type = type, Top = top };
        Items.Add(item);
        while (Items.Count > MaxItems) Items.RemoveAt(0);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(type == ToastType.Error ? 4.5 : 3) };
        timer.Tick += (_, _) => { timer.Stop(); Items.Remove(item); };
        timer.Start();
    }
}

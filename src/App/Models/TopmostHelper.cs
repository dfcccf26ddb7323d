/*
 * Raises a WPF window to the top of the Z order with the Win32 SetWindowPos call. The call is
 * queued on another window's dispatcher so it runs after pending layout work, and it leaves
 * position, size and focus as they are.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace App.Models;

internal static class TopmostHelper
{
    // SetWindowPos 用到的三个标志
    private const uint SWP_NOMOVE = 0x0002;   // 不移动窗口位置
    private const uint SWP_NOSIZE = 0x0001;   // 不改变窗口尺寸
    private const uint SWP_NOACTIVATE = 0x0010;  // 不激活窗口(不抢焦点)

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// 在 Loaded 优先级下把 owner 窗口提到 Z 序顶部,但不激活、不移动、不改尺寸。
    /// </summary>
    /// <param name="owner">要提升层级的窗口。传 null 时直接返回。</param>
    /// <param name="window">借其 Dispatcher 排队执行的窗口。</param>
    public static void SetOwnerTopmost(Window owner, Window window)
    {
        if (owner == null)
        {
            return;
        }

        window.Dispatcher.BeginInvoke((Action)delegate
        {
            // The handle stays IntPtr.Zero until the owner's native window exists, and in that
            // case nothing is done.
            IntPtr hwnd = new WindowInteropHelper(owner).Handle;
            if (hwnd != IntPtr.Zero)
            {
                // IntPtr.Zero as hWndInsertAfter is HWND_TOP, and the combined flags equal 0x0013.
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
            }
        }, DispatcherPriority.Loaded);
    }
}

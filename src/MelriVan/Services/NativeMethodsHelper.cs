using System;
using System.Runtime.InteropServices;

namespace MelriVan.Services;

/// <summary>零散的 Win32 调用。</summary>
public static class NativeMethodsHelper
{
    /// <summary>释放 GDI 对象（如 Bitmap.GetHbitmap 得到的句柄）。</summary>
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(IntPtr hObject);
}

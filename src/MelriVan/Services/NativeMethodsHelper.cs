using System;
using System.Runtime.InteropServices;

namespace MelriVan;

/// <summary>少量 Win32 调用。</summary>
internal static class NativeMethodsHelper
{
    /// <summary>释放 GDI 对象（如 Bitmap.GetHbitmap 得到的 HBITMAP）。</summary>
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteObject(IntPtr hObject);
}

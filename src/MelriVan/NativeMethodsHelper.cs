using System.Runtime.InteropServices;

namespace MelriVan;

/// <summary>GDI 句柄释放(Bitmap.GetHbitmap 得到的 HBITMAP 须手动删除)。</summary>
internal static class NativeMethodsHelper
{
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteObject(IntPtr hObject);
}

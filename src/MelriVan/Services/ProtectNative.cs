/*
 * Declares the cdecl entry points of the native library and wraps them in small methods that turn
 * integer results into bool and null strings into empty ones. The library name matches the one
 * ProtectLoader's resolver maps to the extracted file. GetAoaString copies a native UTF-8 buffer
 * into a managed string and releases it through ObnevelFree.
 */
using System;
using System.Runtime.InteropServices;
using MelriVan;
using MelriVan.Services;

namespace MelriVan.Services;

// obnevel_protect.dll 的 P/Invoke 声明
internal static class ProtectNative
{
    private const string Lib = "obnevel_protect.dll";

    /// <summary>
    /// Releases buffers the library hands out, such as the one from ObnevelAoaGetString.
    /// </summary>
    [DllImport(Lib, EntryPoint = "obnevel_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ObnevelFree(IntPtr ptr);

    [DllImport(Lib, EntryPoint = "obnevel_aoa_get_string", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ObnevelAoaGetString(int index, out IntPtr outBuf, out int outLen);

    [DllImport(Lib, EntryPoint = "obnevel_aoa_get_code", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ObnevelAoaGetCode(int code);

    [DllImport(Lib, EntryPoint = "obnevel_set_vip_info", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ObnevelSetVipInfo(string? sn, string? name, int dev);

    [DllImport(Lib, EntryPoint = "obnevel_is_vip", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ObnevelIsVip();

    [DllImport(Lib, EntryPoint = "obnevel_clear_vip_info", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ObnevelClearVipInfo();

    [DllImport(Lib, EntryPoint = "obnevel_session_begin", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ObnevelSessionBegin();

    [DllImport(Lib, EntryPoint = "obnevel_session_end", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ObnevelSessionEnd();

    [DllImport(Lib, EntryPoint = "obnevel_session_count", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ObnevelSessionCount();

    #region 封装

    internal static string? GetAoaString(int index)
    {
        // A nonzero status, a null buffer or a non-positive length all give null.
        if (ObnevelAoaGetString(index, out IntPtr buf, out int len) != 0 || buf == IntPtr.Zero || len <= 0) return null;
        // The buffer comes from the native side and is released through ObnevelFree in finally,
        // even if decoding throws. len is a byte count.
        try { return Marshal.PtrToStringUTF8(buf, len); }
        finally { ObnevelFree(buf); }
    }

    internal static bool IsVip()
    {
        // Any nonzero result counts as true.
        return ObnevelIsVip() != 0;
    }

    internal static void SetVipInfo(string? sn, string? name, int dev)
    {
        // Null arguments are passed as empty strings, so the native side always gets a string.
        ObnevelSetVipInfo(sn ?? string.Empty, name ?? string.Empty, dev);
    }

    internal static void ClearVipInfo()
    {
        ObnevelClearVipInfo();
    }

    internal static bool BeginSession()
    {
        // A nonzero result from the native call means the session began.
        return ObnevelSessionBegin() != 0;
    }

    internal static void EndSession()
    {
        ObnevelSessionEnd();
    }

    internal static int SessionCount()
    {
        // The count is the native side's own value, returned unchanged.
        return ObnevelSessionCount();
    }
    #endregion
}

/*
 * Writes a native library, embedded as a manifest resource, to a folder under the temp path. It
 * then registers a DllImport resolver for the assembly that holds ProtectNative, so that class's
 * imports load that file. Initialize lets only one run proceed at a time through a three-state
 * flag, and ExtractDll skips rewriting when the file on disk already has the same SHA-256.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelriVan.Services;

// 加载嵌在 exe 内的原生保护库 obnevel_protect.dll(P/Invoke 声明见 ProtectNative)
internal static class ProtectLoader
{
    private const string DllName = "obnevel_protect.dll";
    private const string ResourceName = "obnevel_protect.dll";
    private static readonly string ExtractDir = Path.Combine(Path.GetTempPath(), "MelriVanEmbed");
    private static string _dllPath = string.Empty;
    private static int _loaded; // 0 未加载 / 1 已加载 / 2 加载中

    internal static void Initialize()
    {
        // Only a caller that moves the flag from 0 to 2 proceeds; others return at once, whether
        // loading is still running or done. A failure sets the flag back to 0 so a later call
        // tries again.
        if (Interlocked.CompareExchange(ref _loaded, 2, 0) != 0) return;
        try
        {
            _dllPath = ExtractDll();
            NativeLibrary.SetDllImportResolver(typeof(ProtectNative).Assembly, Resolve);
            FileLogger.LogInfo("保护库已加载: " + _dllPath);
            Interlocked.Exchange(ref _loaded, 1);
        }
        catch (Exception ex)
        {
            FileLogger.LogError("保护库加载失败: " + ex.Message);
            Interlocked.Exchange(ref _loaded, 0);
        }
    }

    // 保护库指向抽取出的文件,WinUSB 先按程序目录再按 System32 加载,其余交还默认解析
    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (string.Equals(name, DllName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, "MelriVanEmbed", StringComparison.OrdinalIgnoreCase))
            return NativeLibrary.Load(_dllPath);
        if (string.Equals(name, "WinUSB", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "winusb.dll", StringComparison.OrdinalIgnoreCase))
        {
            if (NativeLibrary.TryLoad("C:\\Windows\\System32\\WinUSB.dll", assembly, DllImportSearchPath.ApplicationDirectory, out var h)) return h;
            if (NativeLibrary.TryLoad("C:\\Windows\\System32\\WinUSB.dll", assembly, DllImportSearchPath.System32, out h)) return h;
        }
        return IntPtr.Zero;
    }

    // 把嵌入资源抽到临时目录,返回落盘路径:同名且内容一致则直接复用(避免反复写盘与占用文件)
    private static string ExtractDll()
    {
        Directory.CreateDirectory(ExtractDir);
        string path = Path.Combine(ExtractDir, ResourceName);
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                        ?? throw new InvalidOperationException("嵌入资源 " + ResourceName + " 缺失");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        byte[] bytes = ms.ToArray();
        string hash = Sha256Hex(bytes);
        bool write = true;
        if (File.Exists(path))
        {
            try
            {
                byte[] old = File.ReadAllBytes(path);
                // Length is compared first so a size mismatch skips hashing, and a read failure
                // keeps write true.
                if (old.Length == bytes.Length && Sha256Hex(old) == hash) write = false;
            }
            catch { /* 被占用等读失败都重写一次 */ }
        }
        if (write)
        {
            // If the existing file is held open elsewhere, this write can throw; Initialize
            // catches and logs the exception.
            File.WriteAllBytes(path, bytes);
            FileLogger.LogInfo($"已抽取保护库 {bytes.Length} 字节 sha256={hash[..12]}");
        }
        return path;
    }

    private static string Sha256Hex(byte[] data)
    {
        // Lowercase hex, 64 characters long; the log above prints the first 12.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
    }
}

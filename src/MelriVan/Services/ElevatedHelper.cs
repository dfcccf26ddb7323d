/*
 * Runs privileged device, driver and firewall work by starting this program again, elevated and in
 * a command-line mode, then reading the child's exit code. The unelevated side only asks for the
 * device restart, and under a lock it remembers which VID/PID pairs the user refused at the UAC
 * prompt, until ClearDeclined. The elevated side's Run*AndExit methods call the Windows tools
 * pnputil and netsh through RunTool and return their exit codes, or 2 on any exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MelriVan.Services;

/// <summary>
/// 需要管理员权限的操作：普通进程以 runas 重新启动本程序的命令行模式（--restart-device 等），
/// 提权子进程执行后以退出码返回结果（入口见 App.OnStartup）。
/// </summary>
public static class ElevatedHelper
{
    private const int ErrorCancelled = 1223;   // 用户在 UAC 提示里点了「否」

    /// <summary>用户拒绝了某设备（VID, PID）的 UAC 提示；同一设备在重新插入前不再弹。</summary>
    public static event Action<int, int>? UacDeclined;

    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by VID/PID, so every device of the same model shares one refusal.
    /// </summary>
    private static readonly HashSet<(int vid, int pid)> Declined = new();

    /// <summary>设备重新接入：允许再次为它请求提权。</summary>
    public static void ClearDeclined(int vid, int pid)
    {
        lock (Gate) Declined.Remove((vid, pid));
    }

    /// <summary>提权重启设备节点（软拔插）；成功返回 true，拒绝/失败返回 false。阻塞至子进程结束。</summary>
    public static bool RunRestartDevice(string pnpId, string name)
    {
        if (string.IsNullOrEmpty(pnpId) || !OperatingSystem.IsWindows()) return false;
        // An id containing VID_1A2B&PID_3C4D gives (6699, 15437); ids without the pattern map to
        // (0, 0) and all share one refusal entry.
        var m = Regex.Match(pnpId, @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");
        var pair = m.Success ? (Convert.ToInt32(m.Groups[1].Value, 16), Convert.ToInt32(m.Groups[2].Value, 16)) : (0, 0);
        // The lock covers only the check; the prompt itself runs without it.
        lock (Gate)
        {
            if (Declined.Contains(pair))
            {
                FileLogger.LogInfo(FileLogger.Category.Device, $"[{name}] 此前已拒绝 UAC，重新插入前不再请求软拔插");
                return false;
            }
        }
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            // The runas verb needs UseShellExecute, and it is what raises the UAC prompt.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            psi.ArgumentList.Add("--restart-device");
            psi.ArgumentList.Add(pnpId);
            using var p = Process.Start(psi);
            if (p == null) return false;
            // After 30 s the method gives up and returns false, and the child is left running.
            if (!p.WaitForExit(30000))
            {
                FileLogger.LogWarn(FileLogger.Category.Device, $"[{name}] 软拔插子进程 30 秒未结束");
                return false;
            }
            FileLogger.LogInfo(FileLogger.Category.Device, $"[{name}] 软拔插子进程退出码 {p.ExitCode}");
            // Exit code 0 from the child, which passes on the tool's own code, means success.
            return p.ExitCode == 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // Remembered so that later calls for this device return false without prompting.
            lock (Gate) Declined.Add(pair);
            FileLogger.LogWarn(FileLogger.Category.Device, $"[{name}] 用户拒绝了 UAC 授权");
            UacDeclined?.Invoke(pair.Item1, pair.Item2);
            return false;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn(FileLogger.Category.Device, $"[{name}] 软拔插启动失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>提权子进程：--wdi-install &lt;srcInf&gt; &lt;workDir&gt;，把驱动 INF 复制到工作目录后装入驱动库并安装。</summary>
    public static int RunWdiInstallAndExit(string[] args)
    {
        try
        {
            // Reads the arguments at positions 2 and 3; if they are missing, the exception gives
            // exit code 2.
            string srcInf = args[2], workDir = args[3];
            Directory.CreateDirectory(workDir);
            string inf = Path.Combine(workDir, Path.GetFileName(srcInf));
            // Skips copying when the INF already sits in workDir, because copying a file onto
            // itself fails.
            if (!string.Equals(Path.GetFullPath(srcInf), Path.GetFullPath(inf), StringComparison.OrdinalIgnoreCase))
                File.Copy(srcInf, inf, true);
            return RunTool("pnputil.exe", workDir, "/add-driver", inf, "/install");
        }
        catch (Exception ex)
        {
            FileLogger.LogError("驱动安装子进程失败：" + ex.Message);
            return 2;
        }
    }

    /// <summary>提权子进程：--restart-device &lt;instanceId&gt;，重启该设备节点。</summary>
    public static int RunRestartDeviceAndExit(string[] args)
    {
        try { return RunTool("pnputil.exe", null, "/restart-device", args[2]); }
        catch (Exception ex)
        {
            FileLogger.LogError("重启设备子进程失败：" + ex.Message);
            return 2;
        }
    }

    /// <summary>提权子进程：--fw-add &lt;pid&gt; [appPath]，为本程序（无线投屏服务）添加入站放行规则。</summary>
    public static int RunFirewallAddAndExit(int pid, string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                // With no path given, the path of the target process's main module is used.
                using var proc = Process.GetProcessById(pid);
                path = proc.MainModule?.FileName;
            }
            if (string.IsNullOrEmpty(path)) return 2;
            string rule = "name=" + App.DataDirName;
            // 先删同名同程序的旧规则，避免重复累积
            RunTool("netsh.exe", null, "advfirewall", "firewall", "delete", "rule", rule, "program=" + path);
            return RunTool("netsh.exe", null, "advfirewall", "firewall", "add", "rule", rule,
                "dir=in", "action=allow", "program=" + path, "enable=yes", "profile=any");
        }
        catch (Exception ex)
        {
            FileLogger.LogError("防火墙规则子进程失败：" + ex.Message);
            return 2;
        }
    }

    private static int RunTool(string exe, string? workDir, params string[] args)
    {
        // Runs the tool directly, without a shell and without a window, so it inherits this
        // process's elevated rights.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        if (workDir != null) psi.WorkingDirectory = workDir;
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(exe + " 未能启动");
        // Waits with no time limit; the tool's exit code becomes this method's result.
        p.WaitForExit();
        FileLogger.LogInfo($"{exe} {string.Join(' ', args)} → {p.ExitCode}");
        return p.ExitCode;
    }
}

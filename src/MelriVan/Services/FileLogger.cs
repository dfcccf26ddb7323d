/*
 * Formats each message into a timestamped line and appends it to app.log. Ordinary calls also keep
 * the line in a bounded in-memory list and raise LineLogged. All public Log* overloads funnel into
 * Write, which updates the buffer first, then the file, then notifies subscribers. One lock object
 * guards both the buffer and the file append, so concurrent callers never interleave lines. File
 * errors and subscriber exceptions are swallowed, so logging never throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelriVan.Services;

/// <summary>
/// 用户的文件日志：追加写入 LogDir\app.log（行格式 "[yyyy-MM-dd HH:mm:ss] &lt;LEVEL&gt; 文本"），
/// 并在内存中保留最近的若干行供日志面板与崩溃报告使用。崩溃记录另由 App 写入兼容日志 MelriVan.log，
/// 启动时只据那份文件判断有无未上报的崩溃。
/// </summary>
public static class FileLogger
{
    public enum Level { Debug, Info, Warn, Error }
    public enum Category { System, Device, Input, Api, Plugin }

    /// <summary>
    /// Capacity of Recent: adding the 501st line evicts the oldest one.
    /// </summary>
    private const int BufferLimit = 500;
    private static readonly object Lock = new();
    /// <summary>
    /// Each entry holds the fully formatted line together with its level and category, kept oldest
    /// first.
    /// </summary>
    private static readonly List<(string, Level, Category)> Recent = new();

    /// <summary>新行写入后触发（行文本、级别、分类）。</summary>
    public static event Action<string, Level, Category>? LineLogged;

    /// <summary>日志目录（可被测试改写）。</summary>
    public static string LogDir { get; set; } = Path.Combine(App.DataDir, "logs");

    public static void Log(string message) => Write(Level.Info, Category.System, message);
    public static void Log(Category category, string message) => Write(Level.Info, category, message);
    public static void LogDebug(string message) => Write(Level.Debug, Category.System, message);
    public static void LogDebug(Category category, string message) => Write(Level.Debug, category, message);
    public static void LogInfo(string message) => Write(Level.Info, Category.System, message);
    public static void LogInfo(Category category, string message) => Write(Level.Info, category, message);
    public static void LogWarn(string message) => Write(Level.Warn, Category.System, message);
    public static void LogWarn(Category category, string message) => Write(Level.Warn, category, message);
    public static void LogError(string message) => Write(Level.Error, Category.System, message);
    public static void LogError(Category category, string message) => Write(Level.Error, category, message);

    /// <summary>含账号、会话等敏感信息的行：只写文件，不进内存缓冲和日志面板。</summary>
    public static void LogSensitive(string message) => Append(Format(Level.Info, message));

    /// <summary>账号打码：保留首尾各两位。</summary>
    public static string MaskUser(string? user)
    {
        // Null and empty both give an empty string. For example, "abcdefg" becomes "ab***fg",
        // while "abcd" becomes "****", so no character of a name of four or fewer is kept.
        if (string.IsNullOrEmpty(user)) return "";
        if (user.Length <= 4) return new string('*', user.Length);
        return user[..2] + new string('*', user.Length - 4) + user[^2..];
    }

    /// <summary>最近的日志行（行、级别、分类），最旧在前。</summary>
    public static List<(string, Level, Category)> GetRecent()
    {
        // Returns a copy taken under the lock, so callers can iterate it while other threads keep
        // logging.
        lock (Lock) return new List<(string, Level, Category)>(Recent);
    }

    public static void ClearBuffer()
    {
        lock (Lock) Recent.Clear();
    }

    /// <summary>
    /// Uses local time and the upper-cased level name, so Level.Warn appears as "&lt;WARN&gt;".
    /// </summary>
    private static string Format(Level level, string message) =>
        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] <{level.ToString().ToUpperInvariant()}> {message}";

    private static void Write(Level level, Category category, string message)
    {
        string line = Format(level, message);
        lock (Lock)
        {
            Recent.Add((line, level, category));
            // Removing index 0 keeps the list at BufferLimit and preserves oldest-first order.
            if (Recent.Count > BufferLimit) Recent.RemoveAt(0);
        }
        // The file append runs after the buffer lock is released but takes the same lock itself.
        Append(line);
        // Raised outside the lock; an exception from a subscriber is caught here and dropped.
        try { LineLogged?.Invoke(line, level, category); } catch { }
    }

    private static void Append(string line)
    {
        try
        {
            lock (Lock)
            {
                // Creates the directory on every append, so a deleted folder or a changed LogDir
                // still works.
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, "app.log"), line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }
}

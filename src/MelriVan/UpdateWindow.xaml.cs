/*
 * Waits for the program it replaces to exit, then downloads, checks and launches its installer.
 * The constructor takes a download URL, an optional file name, an optional MD5 hex digest and the
 * PID to wait for, and loading the window starts RunUpdateAsync. That method polls until the
 * process is gone, streams the download into a temp folder while updating the progress controls,
 * compares the digest, starts the file through the shell and shuts the application down. A digest
 * mismatch or any exception ends in ShowRetry, whose button reruns the whole sequence from the
 * start.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;

namespace MelriVan;

/// <summary>
/// 独立的自动更新窗口。
/// 流程：等主程序(PID)退出 → 下载新版到临时目录 → 校验MD5 → 启动安装程序 → 退出自身。
/// 全程用应用内进度条展示，不依赖系统下载器。
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly string _url;
    private readonly string _fileName;
    private readonly string _md5;
    private readonly int _parentPid;

    public UpdateWindow(string url, string fileName, string md5, int parentPid)
    {
        InitializeComponent();
        _url = url;
        _fileName = fileName;
        _md5 = md5;
        _parentPid = parentPid;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs as async void so the update starts once the window is shown; failures are caught inside
    /// RunUpdateAsync.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RunUpdateAsync();
    }

    private async void RetryBtn_Click(object sender, RoutedEventArgs e)
    {
        // 重试：重新走一遍下载/校验/安装流程
        RetryBtn.Visibility = Visibility.Collapsed;
        await RunUpdateAsync();
    }

    /// <summary>
    /// Started from UI event handlers, so continuations after each await return to the UI thread
    /// and controls can be set directly.
    /// </summary>
    private async Task RunUpdateAsync()
    {
        try
        {
            // 1) 等主程序进程退出，释放文件占用
            if (_parentPid > 0)
            {
                StatusText.Text = "正在等待主程序退出…";
                while (IsProcessRunning(_parentPid))
                    await Task.Delay(500);
            }

            // 2) 下载安装程序
            StatusText.Text = "正在连接更新服务器…";
            // With no file name given, a URL whose path ends in "/Setup2.exe?v=3" yields
            // "Setup2.exe"; a path ending in '/' gives an empty segment and falls back to the
            // default name.
            var fileName = string.IsNullOrEmpty(_fileName)
                ? (_url.Split('?')[0].Split('/').LastOrDefault() is { Length: > 0 } urlName ? urlName : "MelriVan_Setup.exe")
                : _fileName;

            // The same folder is reused on every run; CreateDirectory does nothing if it already
            // exists.
            var tempDir = Path.Combine(Path.GetTempPath(), "MelriVan_Update");
            Directory.CreateDirectory(tempDir);
            var filePath = Path.Combine(tempDir, fileName);

            // 若目标文件已存在（上次可能被占用未删），先尝试删除；若仍为占用则使用新名字
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch
            {
                // 文件被占用无法删除，换一个唯一文件名
                var name = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                // The "N" format gives 32 hex digits without hyphens, keeping the name unique
                // while preserving the extension.
                filePath = Path.Combine(tempDir, $"{name}_{Guid.NewGuid():N}{ext}");
            }

            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(30); // 足够大的安装包也能下完
            // Returns once headers arrive, so the body is read in chunks with progress instead of
            // being buffered whole.
            using var response = await client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead);

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"服务器返回 {(int)response.StatusCode} {response.ReasonPhrase}");

            // -1 marks a missing Content-Length and selects the MB-only status branch.
            var total = response.Content.Headers.ContentLength ?? -1L;
            await using var contentStream = await response.Content.ReadAsStreamAsync();

            const int bufferSize = 81920;
            var buffer = new byte[bufferSize];
            long downloaded = 0;

            await using (var fileStream = File.Create(filePath))
            {
                while (true)
                {
                    var read = await contentStream.ReadAsync(buffer);
                    if (read <= 0) break;
                    await fileStream.WriteAsync(buffer, 0, read);
                    downloaded += read;

                    if (total > 0)
                    {
                        // Multiplying before dividing keeps precision in long arithmetic: 5242880
                        // of 20971520 bytes gives 524288000 / 20971520 = 25.
                        var pct = (int)(downloaded * 100 / total);
                        Progress.Value = pct;
                        StatusText.Text = $"正在下载… {pct}%";
                        DetailText.Text = $"{downloaded / 1024.0 / 1024.0:F1} MB / {total / 1024.0 / 1024.0:F1} MB";
                    }
                    else
                    {
                        StatusText.Text = $"正在下载… {downloaded / 1024.0 / 1024.0:F1} MB";
                    }
                }
                // The file is closed when this block ends, before it is hashed and launched.
                await fileStream.FlushAsync();
            }

            // Fills the bar even when the length was unknown and the bar never moved.
            Progress.Value = 100;

            // 3) 校验 MD5（若未提供则跳过）
            if (!string.IsNullOrWhiteSpace(_md5))
            {
                StatusText.Text = "正在校验文件完整性…";
                var bytes = await File.ReadAllBytesAsync(filePath);
                // ToHexString yields uppercase digits; the comparison ignores case and trims the
                // expected value, so a lowercase digest still matches.
                var actual = Convert.ToHexString(MD5.HashData(bytes));
                if (!string.Equals(actual, _md5.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Services.FileLogger.LogError($"更新失败：MD5 校验不匹配。期望 {_md5}，实际 {actual}");
                    ShowRetry("文件校验失败", "更新包可能已损坏，请点击下方按钮重试");
                    // The installer is not started; a retry downloads the file again.
                    return;
                }
                StatusText.Text = "文件校验通过";
            }

            // 4) 启动安装程序并退出自身
            StatusText.Text = "下载完成，正在启动安装程序…";
            var startInfo = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            };
            // Shell execution starts the file through its association, and the installer is not
            // awaited before shutdown.
            Process.Start(startInfo);

            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and it becomes the detail line.
            Services.FileLogger.LogError($"静默更新失败: {ex.Message}");
            ShowRetry("更新失败", ex.Message);
        }
    }

    /// <summary>
    /// 显示重试状态：进度条归零、状态文本改为失败说明、显示「重试」按钮。
    /// </summary>
    private void ShowRetry(string status, string detail)
    {
        Progress.Value = 0;
        StatusText.Text = status;
        DetailText.Text = detail;
        RetryBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id; a Win32Exception is
    /// also treated as not running.
    /// </summary>
    private static bool IsProcessRunning(int pid)
    {
        try
        {
            Process.GetProcessById(pid);
            return true;
        }
        catch (ArgumentException)
        {
            return false; // 进程不存在
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closing exits the whole application, abandoning any download in progress.
        Application.Current.Shutdown();
    }
}

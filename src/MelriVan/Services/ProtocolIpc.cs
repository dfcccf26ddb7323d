/*
 * Lets a second process hand a link to the running one over a named pipe restricted to the current
 * user. The sender connects, writes one UTF-8 line and waits for the OK line. The listener loop
 * accepts one client at a time, reads one line, passes it on, then replies. Both sides use
 * leaveOpen, so disposing the reader or writer does not close the pipe under the other.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services;

/// <summary>
/// 单实例之间转发协议链接：第二个实例经命名管道把链接发给已运行的实例，后者收下后回一行确认。
/// </summary>
public static class ProtocolIpc
{
    private const string Ack = "OK";

    /// <summary>管道名（按单实例互斥体名派生；测试可改写）。</summary>
    public static string PipeName { get; set; } = UiStrings.hgx() + ".protocol";

    private static CancellationTokenSource? _listenCts;

    /// <summary>把链接发给已运行的实例；对方在超时内确认收下返回 true。</summary>
    public static async Task<bool> SendToRunningInstanceAsync(string url, int timeoutMs)
    {
        // One timeout covers the connect, the write and the reply together.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(cts.Token);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            // No BOM is written, so the receiver's first line is exactly the link.
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true);
            await writer.WriteLineAsync(url.AsMemory(), cts.Token);
            await writer.FlushAsync(cts.Token);
            var reply = await reader.ReadLineAsync(cts.Token);
            // A missing reply returns false; for example, the listener closes without answering
            // when it receives a blank line.
            return reply == Ack;
        }
        catch (Exception ex)
        {
            FileLogger.LogWarn("协议链接转发失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>在本实例监听转发来的链接，逐条交给 onUrl（在后台线程调用）。重复调用无效。</summary>
    public static void StartListener(Action<string> onUrl)
    {
        if (_listenCts != null) return;
        var cts = _listenCts = new CancellationTokenSource();
        var name = PipeName;
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // A new server instance is created for each connection. With one instance
                    // allowed, a second sender keeps waiting in ConnectAsync until the next loop.
                    await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(cts.Token);
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                    await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true);
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    // A client that connects but sends nothing is dropped after five seconds. That
                    // cancellation is not the listener's own, so it falls through to the general
                    // catch below.
                    readCts.CancelAfter(5000);
                    var url = await reader.ReadLineAsync(readCts.Token);
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    // Called before the reply, so the sender sees OK only after onUrl has
                    // returned.
                    onUrl(url.Trim());
                    await writer.WriteLineAsync(Ack);
                    await writer.FlushAsync();
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    FileLogger.LogWarn("协议链接监听异常：" + ex.Message);
                    // A short pause keeps a repeating failure from spinning the loop.
                    await Task.Delay(200);
                }
            }
        });
    }
}

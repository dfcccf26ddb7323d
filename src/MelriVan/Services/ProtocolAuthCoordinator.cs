/*
 * Buffers links that arrive before the UI registers a handler. Once a handler is set, it passes
 * those links and all later ones to the handler on the captured UI context, in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVan.Services;

/// <summary>
/// 协议链接排队：UI 就绪前收到的链接（启动参数或其它实例转发）先存起来，
/// SetUiReady 之后按到达顺序交给 UI 线程上的处理函数。
/// </summary>
public static class ProtocolAuthCoordinator
{
    private static readonly object Gate = new();
    private static readonly Queue<string> Pending = new();
    private static Func<string, Task>? _handler;
    private static SynchronizationContext? _uiContext;

    /// <summary>开始接收其它实例转发来的链接。</summary>
    public static void Start() => ProtocolIpc.StartListener(Enqueue);

    public static void Enqueue(string url)
    {
        lock (Gate)
        {
            // With no handler yet, the link waits in Pending.
            if (_handler == null) { Pending.Enqueue(url); return; }
            Dispatch(url);
        }
    }

    /// <summary>UI 就绪：记下处理函数与当前（UI）线程上下文，并按顺序交出已排队的链接。</summary>
    public static void SetUiReady(Func<string, Task> handler)
    {
        lock (Gate)
        {
            // Must be called on the UI thread; if no context is present, handlers run on whichever
            // thread calls Dispatch.
            _uiContext = SynchronizationContext.Current;
            _handler = handler;
            while (Pending.Count > 0) Dispatch(Pending.Dequeue());
        }
    }

    // 调用方持有 Gate，投递顺序即到达顺序；处理函数不被等待（它自己决定忙时如何处理新链接）。
    private static void Dispatch(string url)
    {
        var handler = _handler!;
        // Post returns at once, so the lock is held only while the link is queued.
        if (_uiContext != null) _uiContext.Post(_ => _ = RunAsync(handler, url), null);
        else _ = RunAsync(handler, url);
    }

    private static async Task RunAsync(Func<string, Task> handler, string url)
    {
        // Handler failures are logged and never rethrown, because nothing awaits this task.
        try { await handler(url); }
        catch (Exception ex) { FileLogger.LogError("协议链接处理失败：" + ex.Message); }
    }
}

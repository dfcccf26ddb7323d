/*
 * Mirrors input from the active device onto every other session whose DevicePath is in the coop
 * set. Pointer, key, swipe and fire-and-forget paste events go into a bounded queue. A single
 * background task drains it and sends each entry to all peers in parallel. Acknowledged text and
 * file sends skip the queue: they run per device at the same time after a random stagger and
 * report each outcome through BroadcastResult. Peers are resolved again when an entry is sent, not
 * when it is queued, so changes to the coop set also affect entries already waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MelriVan.Constants;

namespace MelriVan.Services;

/// <summary>
/// 协控层（多设备同步）：同一设备被勾选进“协控”后，主屏操作被广播到它上面。
/// </summary>
public class CoopController
{
    private readonly Func<IEnumerable<DeviceSession>> _getAllSessions;
    private readonly Func<DeviceSession?> _getActiveSession;

    /// <summary>
    /// Guards _coopDevicePaths. The enabled flag is written under this lock but read without it.
    /// </summary>
    private readonly object _coopLock = new();
    private readonly HashSet<string> _coopDevicePaths = new();
    /// <summary>
    /// Volatile because the Broadcast methods read it from caller threads without taking a lock.
    /// Setting IsCoopEnabled directly leaves the path set unchanged.
    /// </summary>
    private volatile bool _isCoopEnabled;
    public bool IsCoopEnabled
    {
        get => _isCoopEnabled;
        set => _isCoopEnabled = value;
    }

    public event Action<string>? Log;
    /// <summary>
    /// The arguments are device path, short name, and the error text, which is null on success.
    /// </summary>
    public event Action<string, string, string?>? BroadcastResult;

    // 协控阻塞操作的发送抖动上限 ms。
    public int StaggerMs { get; set; }

    private Task StaggerDelayAsync()
    {
        // Otherwise the delay is drawn uniformly from [0, StaggerMs), so StaggerMs 100 gives 0 to
        // 99 ms.
        if (StaggerMs <= 0) return Task.CompletedTask;
        return Task.Delay(_rng.Next(0, StaggerMs));
    }
    /// <summary>
    /// Random.Shared is thread-safe, so concurrent per-device sends can share it.
    /// </summary>
    private static readonly Random _rng = Random.Shared;
    // 有界广播队列：单消费者 drain → 同时只派发一条，发送顺序严格守恒。
    private const int BroadcastQueueCap = 256;
    private readonly object _bqLock = new();
    /// <summary>
    /// Each entry holds the collapsible flag, the pointer id (-1 for non-pointer events) and the
    /// per-device send action.
    /// </summary>
    private readonly List<(bool collapsible, int peer, Action<DeviceSession> send)> _bq = new();
    /// <summary>
    /// Starts at zero. Every enqueue releases it once, including a collapse that replaces an entry
    /// in place.
    /// </summary>
    private readonly SemaphoreSlim _bqSignal = new(0);
    private readonly Task _bqWorker;

    public CoopController(Func<IEnumerable<DeviceSession>> getAllSessions, Func<DeviceSession?> getActiveSession)
    {
        _getAllSessions = getAllSessions;
        _getActiveSession = getActiveSession;
        // 低成本 drain：无待派发时只挂在信号量上，不是忙轮询
        _bqWorker = Task.Run(DrainBroadcastQueue);
    }

    /// <summary>入队：collapsible 时同 peer 的待发 pointer 整条替换；满则丢头。</summary>
    private void EnqueueBroadcast(bool collapsible, int peer, Action<DeviceSession> send)
    {
        lock (_bqLock)
        {
            if (collapsible)
            {
                // Scans from the newest entry and stops at a Down/Up of the same finger, so a move
                // only replaces a move of the same stroke and never overtakes that Down/Up.
                for (int k = _bq.Count - 1; k >= 0 && (_bq[k].collapsible || _bq[k].peer != peer); k--)
                    if (_bq[k].collapsible && _bq[k].peer == peer)
                    {
                        // The replacement keeps the old entry's position. With [Down p0, Move p0],
                        // a new Move p0 overwrites the second slot. With [Move p0, Up p0], the
                        // scan stops at the Up and the new Move is appended.
                        _bq[k] = (true, peer, send);
                        _bqSignal.Release();
                        return;
                    }
            }
            // At 256 entries the oldest one is dropped, even if it is a Down or an Up.
            if (_bq.Count >= BroadcastQueueCap) _bq.RemoveAt(0);
            _bq.Add((collapsible, peer, send));
        }
        _bqSignal.Release();
    }

    private void DrainBroadcastQueue()
    {
        while (true)
        {
            try
            {
                _bqSignal.Wait();
                List<(bool collapsible, int peer, Action<DeviceSession> send)> batch;
                // Copies and clears under the lock, then sends outside it, so enqueuers are not
                // blocked while devices are being sent to.
                lock (_bqLock) { batch = new(_bq); _bq.Clear(); }
                if (batch.Count == 0) continue;
                // 快照 peers：在 _bqLock 外枚举
                var peers = SecondarySessions().ToList();
                // With no peers, the batch is discarded rather than retried.
                if (peers.Count == 0) continue;
                // Parallel.ForEach returns only after every peer has handled the entry, so each
                // device receives the entries in queue order.
                foreach (var (_, _, send) in batch)
                    System.Threading.Tasks.Parallel.ForEach(peers, s =>
                    {
                        // A failure on one device is logged and does not stop the others.
                        try { send(s); }
                        catch (Exception ex) { Log?.Invoke("[协控] " + s.Device.LogTag + " 派发异常: " + ex.Message); }
                    });
            }
            catch (Exception ex) { FileLogger.LogWarn("协控队列异常: " + ex.Message); }
        }
    }

    public void SetCoopPaths(List<string> paths)
    {
        lock (_coopLock)
        {
            _coopDevicePaths.Clear();
            foreach (var p in paths) _coopDevicePaths.Add(p);
            // Set inside the lock, so an empty list turns coop off together with clearing the set.
            IsCoopEnabled = paths.Count > 0;
        }
        Log?.Invoke($"[协控] 已配置 {paths.Count} 个设备");
    }

    /// <summary>协控层所有从设备（与当前操作设备不同且在协控清单中）。</summary>
    public IEnumerable<DeviceSession> SecondarySessions()
    {
        // An iterator, so this runs only when enumerated. The active session is read once and
        // compared by reference.
        var active = _getActiveSession();
        List<string> paths;
        // Copies the set so the lock is not held while yielding to the caller.
        lock (_coopLock) paths = new List<string>(_coopDevicePaths);
        foreach (var s in _getAllSessions())
            if (s != active && paths.Contains(s.Device.DevicePath))
                yield return s;
    }

    /// <summary>向所有协控设备广播指针事件。pointerId 区分手指。</summary>
    public void BroadcastPointer(int eventType, double nx, double ny, bool landscape = false, int pointerId = 0)
    {
        if (!IsCoopEnabled) return;
        // Move 可合流：覆盖同设备**尚未派发**的旧 Move 帧（追赶式回放，压队列）。
        // 坐标是绝对值，最新覆盖旧即可；Down/Up 保持独立语义。
        bool collapsible = eventType == 2; // HidHelper.HID_EVT_MOVE
        EnqueueBroadcast(collapsible, pointerId, s =>
        {
            // Readiness is checked when the entry is sent, not when it is queued.
            if (!s.InputReady)
            {
                Log?.Invoke("[协控] " + s.Device.LogTag + " 未就绪，丢弃指针事件");
                return;
            }
            s.SendPointerInput(pointerId, eventType, nx, ny, landscape);
        });
    }

    public void BroadcastSysKey(int actionCode)
    {
        if (!IsCoopEnabled) return;
        // The entry is not collapsible, and with peer -1 the collapse scan passes over it. A later
        // Move for pointer 0 can therefore overwrite a Move queued before this key and be sent
        // ahead of it.
        EnqueueBroadcast(false, -1, s =>
        {
            if (s.InputReady) s.SendSysKeyInput(actionCode);
        });
    }

    public void BroadcastSwipe(double nx1, double ny1, double nx2, double ny2, bool landscape = false, int durationMs = 300, bool humanize = true)
    {
        if (!IsCoopEnabled) return;
        EnqueueBroadcast(false, -1, s =>
        {
            if (s.InputReady)
                s.SendSwipeInput(nx1, ny1, nx2, ny2, landscape, durationMs, humanize);
        });
    }

    public async Task BroadcastTextAsync(string text)
    {
        if (!IsCoopEnabled) return;
        // Unlike the queued calls, this waits for every device's acknowledgement before returning.
        var targets = SecondarySessions().ToList();
        if (targets.Count == 0) return;
        await Task.WhenAll(targets.Select(s => BroadcastTextAckAsync(s, text)));
    }

    // 阻塞型 ImeAck 同 delay+ack，并回报每设备结果
    private async Task BroadcastTextAckAsync(DeviceSession s, string text)
    {
        string? err = null;
        try
        {
            await StaggerDelayAsync();
            var ack = await s.SendImePasteAckAsync(text, 2000);
            // Ok and a null result both count as success. Empty and ImeDenied get fixed messages,
            // and any other value is reported with its code.
            err = ack switch { ImeAck.Ok => null, ImeAck.Empty => "主体空串", ImeAck.ImeDenied => "输入法/粘贴未就绪", null => null, _ => $"自定义码{ack}" };
        }
        catch (Exception ex) { err = ex.Message; }
        if (err != null) Log?.Invoke("[协控] " + s.Device.LogTag + " 文字发送失败: " + err);
        // Raised for every target, including successes, which carry a null error.
        BroadcastResult?.Invoke(s.Device.DevicePath, s.Device.ShortName, err);
    }

    public void BroadcastText(string text)
    {
        if (!IsCoopEnabled) return;
        // Fire-and-forget: there is no readiness check and no result is reported.
        EnqueueBroadcast(false, -1, s => s.SendImePaste(text));
    }

    public void BroadcastKey(byte usage, bool down)
    {
        if (!IsCoopEnabled) return;
        // Devices whose Hid is null are skipped.
        EnqueueBroadcast(false, -1, s => s.Hid?.SendKeyboardKey(usage, down));
    }

    public void BroadcastReleaseKeys()
    {
        if (!IsCoopEnabled) return;
        EnqueueBroadcast(false, -1, s => s.Hid?.ReleaseAllKeys());
    }

    public async Task BroadcastFile(string filePath, CancellationToken ct = default)
    {
        if (!IsCoopEnabled) return;
        var tasks = new List<Task>();
        foreach (var s in SecondarySessions())
            tasks.Add(SendFileToOneAsync(s, filePath, ct));
        // With no coop devices, this returns without awaiting anything.
        if (tasks.Count > 0) await Task.WhenAll(tasks);
    }

    private async Task SendFileToOneAsync(DeviceSession s, string filePath, CancellationToken ct = default)
    {
        string? err = null;
        try { await StaggerDelayAsync(); await s.SendFileAsync(filePath, 0, ct); }
        catch (OperationCanceledException) { err = MelriVan.Strings.Txt.QqxPanCancel; }
        catch (Exception ex) { err = ex.Message; Log?.Invoke("[协控] " + s.Device.LogTag + " 文件发送失败: " + ex.Message); }
        BroadcastResult?.Invoke(s.Device.DevicePath, s.Device.ShortName, err);
    }
}

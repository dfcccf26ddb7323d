/*
 * Routes UI mouse, touch, wheel, key and text input to whatever device session the injected
 * delegate returns at call time, and mirrors each send to the coop controller when one is set.
 * Pointer paths normalize widget coordinates through one shared mapper. They track down pointers
 * in a locked set, so moves and ups only go out for pointers that went down. Wheel input becomes
 * vertical swipes on a background task, and delta that arrives while a swipe runs is gathered for
 * the next one. HID keys go through a concurrent queue that a pump task drains in order, and text
 * is sent with an awaited device ack reported through OnTextAck.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using MelriVan.Constants;

namespace MelriVan.Services
{
    /// <summary>
    /// 触控 / 鼠标 / 键盘输入的 Facade —— UI 事件从这里进入。
    ///
    /// 取当前会话 → CoordinateMapper 做坐标换算 → 交给 DeviceSession 下发
    /// → 按需广播给合作节点 / 触发 UI 回调。
    /// 取活跃会话的方式不写死 —— 构造时传一个 Func。
    /// </summary>
    public class InputHandler
    {
        /// <summary>
        /// Called on every input path rather than cached, so each event goes to the session active
        /// at that moment; it may return null, and each path checks for that.
        /// </summary>
        readonly Func<DeviceSession?> _getActiveSession;

        /// <summary>合作节点控制器；为 null 时不广播。</summary>
        public CoopController? Coop { get; set; }

        public InputHandler(Func<DeviceSession?> getActiveSession)
        {
            _getActiveSession = getActiveSession;
        }

        #region 触控（多点）

        /// <summary>无线连接下输入通道未就绪、操作被拦截时触发。</summary>
        public event Action? OnWirelessReadOnly;

        /// <summary>鼠标指针动作已下发（动作, nx, ny）。</summary>
        public event Action<int, double, double>? OnPointerEvent;

        /// <summary>物理键已下发（actionCode）。</summary>
        public event Action<int>? OnSysKeyEvent;

        /// <summary>文本已交给设备下发后回调，便于 UI 镜像最近发送。</summary>
        public event Action<string>? OnImeEvent;

        /// <summary>设备侧输入框已清空。</summary>
        public event Action? OnImeClearEvent;

        /// <summary>设备对一次文本输入的应答。param0 恒为 null，
        /// param1 = null 表示成功，否则是错误描述。</summary>
        public event Action<string?, string?>? OnTextAck;

        /// <summary>
        /// Stores the widget and video sizes on the shared mapper that every Normalize and ToWidget
        /// call in this class goes through.
        /// </summary>
        public void UpdateSize(int widgetW, int widgetH, int videoW, int videoH)
        {
            _mapper.WidgetWidth = widgetW;
            _mapper.WidgetHeight = widgetH;
            _mapper.VideoWidth = videoW;
            _mapper.VideoHeight = videoH;
        }

        /// <summary>
        /// The mouse is driven as pointer id 0 with broadcast on, so it also raises OnPointerEvent;
        /// a touch with id 0 shares the same active-set entry.
        /// </summary>
        public void OnMouseDown(Point pos) => StartPoint(0, pos, broadcast: true);

        public void OnTouchDown(int pointerId, Point pos) => StartPoint(pointerId, pos, broadcast: false);

        /// <summary>触摸/指针按下 —— 起一条新的指针流。broadcast=true（鼠标）时另触发 OnPointerEvent。</summary>
        void StartPoint(int pointerId, Point pos, bool broadcast)
        {
            var session = _getActiveSession();
            // Only Down logs the block and raises OnWirelessReadOnly for wireless sessions. A
            // blocked Down never enters the active set, so its later Move and Up are dropped as
            // well.
            if (session == null || !session.InputReady)
            {
                FileLogger.Log(FileLogger.Category.Input, $"[{pointerId}] 触屏被拦截：info={session != null}, 准备就绪={session?.InputReady}");
                if (session != null && session.IsWireless)
                {
                    OnWirelessReadOnly?.Invoke();
                }

                return;
            }

            var (nx, ny) = _mapper.Normalize(pos.X, pos.Y);

            lock (_touchLock)
            {
                // Adding an id that is already present leaves the set unchanged, but its last
                // position is still overwritten and another Down is sent.
                _activePointers.Add(pointerId);
                // The last normalized position is kept so ReleaseAllPointers can send Up where
                // each finger was last seen.
                _lastPtrPos[pointerId] = (nx, ny);
            }

            bool isLandscape = session.IsLandscape;
            session.SendPointerInput(pointerId, PointerDown, nx, ny, isLandscape);
            Coop?.BroadcastPointer(PointerDown, nx, ny, isLandscape, pointerId);

            if (broadcast) OnPointerEvent?.Invoke(PointerDown, nx, ny);
        }

        public void OnMouseMove(Point pos) => TouchMove(0, pos, broadcast: true);

        public void OnTouchMove(int pointerId, Point pos) => TouchMove(pointerId, pos, broadcast: false);

        /// <summary>触摸/指针移动 —— 只对活跃指针起作用。broadcast=true（鼠标）时另触发 OnPointerEvent。</summary>
        void TouchMove(int pointerId, Point pos, bool broadcast)
        {
            // Moves for pointers that are not down, such as mouse hover, are dropped before any
            // session lookup or mapping.
            lock (_touchLock) { if (!_activePointers.Contains(pointerId)) return; }

            var session = _getActiveSession();
            if (session == null || !session.InputReady) return;

            var (nx, ny) = _mapper.Normalize(pos.X, pos.Y);

            lock (_touchLock) { _lastPtrPos[pointerId] = (nx, ny); }

            bool isLandscape = session.IsLandscape;
            session.SendPointerInput(pointerId, PointerMove, nx, ny, isLandscape);
            Coop?.BroadcastPointer(PointerMove, nx, ny, isLandscape, pointerId);

            if (broadcast) OnPointerEvent?.Invoke(PointerMove, nx, ny);
        }

        public void OnMouseUp(Point pos) => EndPoint(0, pos, broadcast: true);

        public void OnTouchUp(int pointerId, Point pos) => EndPoint(pointerId, pos, broadcast: false);

        /// <summary>触摸/鼠标抬起 —— 释放该指针并从活跃集里摘除。broadcast=true（鼠标）时另触发 OnPointerEvent。</summary>
        void EndPoint(int pointerId, Point pos, bool broadcast)
        {
            // Removal happens before the session check, so when the session is not ready the
            // pointer still leaves the set and no Up is sent for it.
            lock (_touchLock)
            {
                if (!_activePointers.Remove(pointerId)) return;   // 不在活跃集（重复 Up / 已被 ReleaseAll 释放）—— 忽略
            }

            var session = _getActiveSession();
            if (session == null || !session.InputReady) return;

            var (nx, ny) = _mapper.Normalize(pos.X, pos.Y);

            lock (_touchLock) { _lastPtrPos.Remove(pointerId); }

            bool isLandscape = session.IsLandscape;
            session.SendPointerInput(pointerId, PointerUp, nx, ny, isLandscape);
            Coop?.BroadcastPointer(PointerUp, nx, ny, isLandscape, pointerId);

            if (broadcast) OnPointerEvent?.Invoke(PointerUp, nx, ny);
        }

        /// <summary>
        /// 释放所有手指 —— 窗口失焦 / 隐藏时调用。<para/>
        /// 直接清空活跃集，不依赖「总有 Up 事件」。
        /// </summary>
        public void ReleaseAllPointers()
        {
            // 1. 在锁内摘出活跃指针 + 最后位置快照
            var pids = new List<int>();
            var poses = new List<(double nx, double ny)>();
            lock (_touchLock)
            {
                if (_activePointers.Count == 0) return;
                foreach (var pid in _activePointers)
                {
                    pids.Add(pid);
                    // Falls back to the centre (0.5, 0.5) for an id with no recorded position.
                    poses.Add(_lastPtrPos.TryGetValue(pid, out var pos) ? pos : (0.5, 0.5));
                }
                // Both collections are emptied before the session check, so pointers are forgotten
                // even when no Up can be sent; a later Up for one of them is ignored by EndPoint.
                _activePointers.Clear();
                _lastPtrPos.Clear();
            }

            // 2. 锁外发 UP 事件，否则设备侧会残留幽灵触摸
            var session = _getActiveSession();
            if (session == null || !session.InputReady) return;
            for (int i = 0; i < pids.Count; i++)
            {
                var (nx, ny) = poses[i];
                // Orientation is read on each send rather than snapshotted, so each Up uses the
                // session's current IsLandscape.
                session.SendPointerInput(pids[i], PointerUp, nx, ny, session.IsLandscape);
                Coop?.BroadcastPointer(PointerUp, nx, ny, session.IsLandscape, pids[i]);
            }

            FileLogger.Log(FileLogger.Category.Input, $"释放所有指针：{pids.Count} 个手指已抬起");
        }

        #endregion

        #region 鼠标滚轮

        /// <summary>鼠标滚轮 —— 合成为一段竖直滑动（轮速决定滑动距离）。
        /// <para/>
        /// 有手指按下时忽略；已有滑动在执行时累积新 delta，完成后接着发，避免快速滚轮丢失。</summary>
        public void OnMouseWheel(Point pos, int delta)
        {
            // Zero delta is ignored, and any non-zero delta yields at least one step.
            if (delta == 0) return;

            // Wheel swipes are suppressed while any finger or mouse button is down, so they never
            // mix with a live pointer stream.
            lock (_touchLock) { if (_activePointers.Count > 0) return; }

            var session = _getActiveSession();
            if (session == null || !session.InputReady) return;

            // FinishScroll reads this to place an accumulated follow-up swipe at the latest wheel
            // position.
            _lastScrollPos = pos;

            // 每 120 delta = 一档，速度因子 0.15/档，上限 0.4
            int steps = Math.Max(1, Math.Abs(delta) / WheelDelta);
            // Examples: delta 240 gives 2 steps and 0.30. Delta 60 gives 0 by integer division,
            // raised to 1 step, so 0.15. Delta 480 gives 0.60, capped to 0.40.
            double rawDist = Math.Min(MaxScrollDist, ScrollSpeedFactor * steps);
            // The sign follows delta: positive delta adds to the normalized y and negative delta
            // subtracts.
            double dist = rawDist * (delta > 0 ? 1 : -1);

            lock (_scrollLock)
            {
                // Only one swipe runs at a time. While it does, new distance is summed, e.g. two
                // more notches of 0.15 add 0.30, to be sent as one swipe later.
                if (_isScrolling)
                {
                    // 动态增量：正在滑动时累积新 delta，前一次完成后下一次自动继续
                    _pendingScrollDist += dist;
                    return;
                }
                _isScrolling = true;
            }

            // Called outside the lock; HandleScroll and FinishScroll clear _isScrolling on every
            // path that ends the chain.
            HandleScroll(session, pos, dist);
        }

        /// <summary>异步发送滚轮 Swipe，完成后检查是否有积压的增量 delta</summary>
        void HandleScroll(DeviceSession session, Point pos, double dist)
        {
            // Readiness is rechecked because this is also reached from FinishScroll, some time
            // after the wheel event.
            if (!session.InputReady)
            {
                FinishScroll();
                return;
            }

            var (rx, ry) = _mapper.Normalize(pos.X, pos.Y);
            // Clamping can shrink the swipe. At ry 0.95 with dist 0.15 it ends at 1.0 and moves 0.05.
            // At ry 0.995 it moves 0.005, which is under 0.01 and is skipped.
            double endY = Math.Clamp(ry + dist, 0, 1);
            if (Math.Abs(endY - ry) < 0.01)
            {
                FinishScroll();
                return;
            }

            bool landscape = session.IsLandscape;

            // The swipe runs on a pool thread so the UI event returns at once; the coop broadcast
            // is sent before the local swipe, with the same arguments.
            Task.Run(() =>
            {
                try
                {
                    Coop?.BroadcastSwipe(rx, ry, rx, endY, landscape, 120, false);
                    session.SendSwipeInput(rx, ry, rx, endY, landscape, 120, false);
                }
                finally
                {
                    // The finally block makes FinishScroll run even if a send throws; otherwise
                    // _isScrolling would stay true and every later wheel event would only
                    // accumulate.
                    FinishScroll();
                }
            });
        }

        /// <summary>滚轮 Swipe 完成后检查是否有积压的增量 delta</summary>
        void FinishScroll()
        {
            double pending;
            Point pos;
            lock (_scrollLock)
            {
                // Pending distance is taken and reset inside the lock, so deltas that arrive after
                // this point start a new accumulation.
                pending = _pendingScrollDist;
                _pendingScrollDist = 0;
                pos = _lastScrollPos;
                // When the sum is below 0.01, e.g. +0.15 then -0.15 giving 0, the chain ends here
                // and the leftover is discarded.
                if (Math.Abs(pending) < 0.01)
                {
                    _isScrolling = false;
                    return;
                }
            }

            // 有新的 delta 需要发送（上次滑动执行期间滚轮又动了）
            var session = _getActiveSession();
            // This continues the chain with the summed distance. HandleScroll calls FinishScroll
            // again, so a burst goes out as swipes one after another. With no ready session the
            // pending distance is dropped and the flag is released.
            if (session != null && session.InputReady)
            {
                HandleScroll(session, pos, pending);
            }
            else
            {
                lock (_scrollLock)
                {
                    _isScrolling = false;
                }
            }
        }

        #endregion

        #region 系统按键

        /// <summary>发送系统物理键（主页/电源）—— fire-and-forget。</summary>
        public void SendSysKey(int actionCode)
        {
            // The returned task is not awaited; exceptions from the background send are caught and
            // logged inside SendSysKeyAsync.
            SendSysKeyAsync(actionCode);
        }
        /// <summary>真实异步实现 —— 在后台线程下发并广播。</summary>
        public async Task SendSysKeyAsync(int actionCode)
        {
            var session = _getActiveSession();
            // 输入没连上则给用户反馈，不下发。
            if (session == null || !session.InputReady)
            {
                FileLogger.LogWarn(FileLogger.Category.Input, $"物理键被拦截：info={session != null}, 准备就绪={session?.InputReady}");
                if (session != null && session.IsWireless)
                    OnWirelessReadOnly?.Invoke();
                return;
            }

            // 同步网络 I/O —— 必须在后台线程跑，不能阻塞 UI 按钮回调。
                await Task.Run(() =>
            {
                try
                {
                    // The boolean result is only logged; the broadcast and OnSysKeyEvent happen
                    // whether it is true or false.
                    bool sent = session.SendSysKeyInput(actionCode);
                    FileLogger.LogInfo(FileLogger.Category.Input, $"物理键 SendSysKey(actionCode={actionCode}) 检验和成功 = {sent}");

                    // 分布式广播给合作节点
                    Coop?.BroadcastSysKey(actionCode);
                    // Raised on the pool thread, so a WPF handler that touches controls has to
                    // marshal to the dispatcher itself.
                    OnSysKeyEvent?.Invoke(actionCode);
                }
                catch (Exception ex)
                {
                    // An exception from the send or the broadcast skips OnSysKeyEvent.
                    FileLogger.LogWarn(FileLogger.Category.Device, $"物理键异常: {ex.Message}");
                }
            });
        }

        #endregion

        #region HID 物理键盘直通

        /// <summary>发送 HID 物理键盘事件。入队后由单条键泵按序下发。
        /// 返回 <c>true</c> = 事件已入队；<c>false</c> = 直接拦截（未注册 HID）。</summary>
        public bool SendHidKey(byte usage, bool down)
        {
            var session = _getActiveSession();
            // Returns false without queueing when the session has no registered HID.
            if (session?.Hid == null || !session.Hid.IsRegistered) return false;
            // The session is captured now, so a queued key goes to the device that was active when
            // it was pressed, even if the active session changes before the pump runs.
            _keyQueue.Enqueue(new KeyCommand(session, usage, down, false));
            StartKeyPumpIfNeeded();
            return true;
        }

        /// <summary>释放所有 HID 按键 —— 窗口失焦 / 切换设备时调用，防止修饰键卡住。入队保序，见 SendHidKey。</summary>
        public void ReleaseHidKeys()
        {
            var session = _getActiveSession();
            if (session?.Hid == null || !session.Hid.IsRegistered) return;
            // Queued behind earlier keys, so a release-all cannot overtake a pending down.
            _keyQueue.Enqueue(new KeyCommand(session, 0, false, true));
            StartKeyPumpIfNeeded();
        }

        /// <summary>若没有键泵在跑则启动一个 —— 一次只允许一条跑（锁内复查）。</summary>
        void StartKeyPumpIfNeeded()
        {
            // Fast unlocked check; the locked recheck below keeps two callers from both starting a
            // pump.
            if (_keyPump != null) return;
            lock (_keyPumpLock)
            {
                if (_keyPump != null) return;
                _keyPump = Task.Run(PumpKeys);
            }
        }

        /// <summary>按序取出并下发队列里的按键，队空即收工；收工时若又有新项入队则再起一条泵。</summary>
        void PumpKeys()
        {
            try
            {
                // Dequeues in FIFO order until the queue is empty; a key that fails is logged and
                // the loop moves on to the next.
                while (_keyQueue.TryDequeue(out var item))
                {
                    try
                    {
                        if (item.ReleaseAll)
                        {
                            item.Session.Hid?.ReleaseAllKeys();
                            Coop?.BroadcastReleaseKeys();
                        }
                        else
                        {
                            item.Session.Hid?.SendKeyboardKey(item.Usage, item.Down);
                            Coop?.BroadcastKey(item.Usage, item.Down);
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogWarn(FileLogger.Category.Device, "HID 按键发送失败: " + ex.Message);
                    }
                }
            }
            finally
            {
                lock (_keyPumpLock)
                {
                    // Clearing the field and rechecking under the lock picks up an item enqueued
                    // after the last TryDequeue, when its producer saw the old non-null _keyPump
                    // and returned. The nested call re-enters the same lock, which Monitor allows.
                    _keyPump = null;
                    if (!_keyQueue.IsEmpty) StartKeyPumpIfNeeded();
                }
            }
        }

        #endregion

        #region IME 文本输入（KCA）

        /// <summary>向设备下发一段文本（IME 粘贴通道），并广播给合作节点。
        /// fire-and-forget：设备应答经 OnTextAck 回报。</summary>
        public void SendText(string text)
        {
            var session = _getActiveSession();
            // Unlike pointer and key input, text only needs a session, not InputReady.
            if (session == null)
            {
                FileLogger.LogWarn(FileLogger.Category.Device, "文本输入被拦截：当前设备连接中断");
                return;
            }

            // Only the first 20 characters are logged, followed by an ellipsis.
            string preview = text.Length > 20 ? text[..20] + "…" : text;
            FileLogger.LogInfo(FileLogger.Category.Input, $"文本输入：{preview}（{text.Length} 字符）");

            // Not awaited, so OnImeEvent fires at once, before the device ack, which arrives later
            // through OnTextAck.
            SendTextAsync(session, text);
            OnImeEvent?.Invoke(text);
        }

        /// <summary>SendText 的真实实现 —— 下发文本并等设备应答（最多 2 秒），同时广播给合作节点。</summary>
        async Task SendTextAsync(DeviceSession session, string text)
        {
            // Started before the coop broadcast so the two proceed concurrently.
            var ackTask = session.SendImePasteAckAsync(text, 2000);

            // 广播输入文本给合作节点
            var coopTask = Coop?.BroadcastTextAsync(text) ?? Task.CompletedTask;

            byte? ack = await ackTask;
            // OnTextAck is raised only after both the device ack and the coop send have completed.
            await coopTask;

            // A null ack is reported as success, the same as Ok. Empty and ImeDenied map to fixed
            // messages, and any other byte is shown by its value.
            string? error = ack switch
            {
                null or ImeAck.Ok => null,
                ImeAck.Empty => "设备应答异常（1）",
                ImeAck.ImeDenied => "设备应答异常（2）",
                _ => $"未知应答 {ack}",
            };

            if (error != null)
                FileLogger.LogWarn(FileLogger.Category.Device, "文本输入失败: " + error);

            // The first argument is always null; a null second argument means success.
            OnTextAck?.Invoke(null, error);
        }

        /// <summary>清空设备侧输入框</summary>
        public void ClearText()
        {
            var session = _getActiveSession();
            if (session == null) return;
            // No InputReady check and no ack; OnImeClearEvent fires as soon as this call returns.
            session.SendImeClear();
            OnImeClearEvent?.Invoke();
        }

        #endregion

        /// <summary>供合作节点复用的指针下发 —— 坐标已归一化，不再换算</summary>
        public void SendPointerNormalized(int eventType, double nx, double ny)
        {
            var session = _getActiveSession();
            if (session == null || !session.InputReady) return;

            // Sends the given event type with no pointer id and no active-set tracking; the coop
            // broadcast uses pointer id 0.
            session.SendPointerInput(eventType, nx, ny, session.IsLandscape);
            Coop?.BroadcastPointer(eventType, nx, ny, session.IsLandscape, 0);
        }

        /// <summary>把归一化的设备坐标映射回 widget 坐标</summary>
        public Point ToWidgetPoint(double nx, double ny)
        {
            var (x, y) = _mapper.ToWidget(nx, ny);
            return new Point(x, y);
        }

        #region 私有

        readonly CoordinateMapper _mapper = new();

        /// <summary>
        /// Action codes used by the local send, the coop broadcast and OnPointerEvent.
        /// </summary>
        const int PointerDown = 1;
        const int PointerMove = 2;
        const int PointerUp = 3;

        /// <summary>每档滚轮对应的滑动距离（归一化）</summary>
        const double ScrollSpeedFactor = 0.15;
        /// <summary>滚轮 Swipe 滑动距离上限</summary>
        const double MaxScrollDist = 0.40;
        /// <summary>物理滚轮一档的 delta（120）</summary>
        const int WheelDelta = 120;

        /// <summary>
        /// Guards _activePointers and _lastPtrPos together; it is held only for collection updates
        /// and never across sends.
        /// </summary>
        readonly object _touchLock = new();
        readonly HashSet<int> _activePointers = new();
        readonly Dictionary<int, (double nx, double ny)> _lastPtrPos = new();

        readonly object _scrollLock = new();
        /// <summary>
        /// True from the start of a wheel swipe until FinishScroll finds nothing pending; guarded
        /// by _scrollLock.
        /// </summary>
        bool _isScrolling;
        double _pendingScrollDist;
        Point _lastScrollPos;

        /// <summary>HID 按键入队 + 单线程泵出（保序 + 按键不再各自派一个线程池任务）。
        /// 泵空时结束；收工在 _keyPumpLock 内完成并复查队列，杜绝「刚收工却有项入队」的竞态。</summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<KeyCommand> _keyQueue = new();
        readonly object _keyPumpLock = new();
        /// <summary>
        /// Non-null while a pump is recorded as running; written only under _keyPumpLock.
        /// </summary>
        Task? _keyPump;

        /// <summary>一项按键输入 —— Session 在入队瞬间快照。
        /// ReleaseAll = true 时走 ReleaseAllKeys，否则按 Usage/Down 投送。</summary>
        sealed record KeyCommand(DeviceSession Session, byte Usage, bool Down, bool ReleaseAll);

        #endregion
    }
}

using System;
using System.Threading;

namespace MelriVan.Services;

/// <summary>
/// USB HID 键盘保活服务 —— 周期性下发一次保活脉冲，
/// 维持设备端 USB HID 在线、防休眠 / USB 超时。<para/>
/// Dispose 时停掉定时器并等在飞回调收完。
/// </summary>
public sealed class KeepAliveService : IDisposable
{
    readonly Func<bool> _isHidReady;
    readonly Action _sendKeepAlive;
    readonly Action<string>? _log;
    Timer? _timer;
    volatile bool _enabled;
    int _intervalSec = 30;

    public bool IsEnabled => _enabled;
    public int IntervalSec => _intervalSec;

    public KeepAliveService(Func<bool> isHidReady, Action sendKeepAlive, Action<string>? log)
    {
        _isHidReady = isHidReady;
        _sendKeepAlive = sendKeepAlive;
        _log = log;
    }

    public void SetEnabled(bool enabled, int intervalSec = 30)
    {
        // Set before the old timer is torn down, so a tick already in flight during a disable sees
        // false and skips.
        _enabled = enabled;
        // Values below 5 are raised to 5, so 2, 0 or -10 all give 5 seconds.
        _intervalSec = Math.Max(5, intervalSec);   // 下限 5 秒
        // 换/关前先摘掉旧 timer：直接 Dispose 后若有 tick 正在跑，会与新建的 timer
        // 并发下发。先置空（防再次读到）、再 DisposeQuietly（等在飞 tick 收完），再造新的。
        var old = _timer;
        _timer = null;
        DisposeQuietly(old);
        if (enabled)
        {
            _timer = new Timer(_ => {
                // Checked on each tick. A tick that is not ready sends nothing and waits for the
                // next period.
                if (!_enabled || !_isHidReady()) return;   // 切换/Dispose 竞态守卫
                try { _sendKeepAlive(); }
                catch (Exception ex) { FileLogger.LogWarn(FileLogger.Category.Api, "HID 保活失败: " + ex.Message); }
            }, null, _intervalSec * 1000, _intervalSec * 1000);
            _log?.Invoke($"HID 保活开启：每 {_intervalSec} 秒下发无按键 f12（keyCode=0）");
        }
        else
        {
            _log?.Invoke("HID 保活已关闭");
        }
    }

    /// <summary>Dispose 并等在执行的回调收完（上限 2s）—— 防 timer Dispose 后残余的在飞 tick
    /// 访问已释放的对象。回调总立刻返回 / 自检 !_enabled 快速退出，故不会真等到 2s。</summary>
    static void DisposeQuietly(Timer? t)
    {
        if (t == null) return;
        using var done = new ManualResetEvent(false);
        // The handle is signalled once all queued callbacks have finished.
        t.Dispose(done);
        try { done.WaitOne(2000); } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // _enabled is left unchanged, so IsEnabled can still read true after Dispose.
        var t = _timer;
        _timer = null;
        DisposeQuietly(t);
    }
}

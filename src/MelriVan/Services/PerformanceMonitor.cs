/*
 * Collects per-device streaming statistics from decode and I/O threads and publishes them once a
 * second. Event methods add to PerfCounters with Interlocked operations. A System.Threading.Timer
 * fires every 1000 ms, swaps the global frame count to zero to build the FPS text, then queues
 * UpdateDeviceStats on the WPF dispatcher. That method swaps each device's counters to zero and
 * writes the rates onto the matching DeviceInfo in the shared collection. Counters are keyed by
 * device path, and the dictionary is guarded by locking on itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using App.Models;

namespace MelriVan.Services;

/// <summary>
/// 性能监控器 — 按设备统计带宽、FPS、解码延迟、丢帧率
/// </summary>
public sealed class PerformanceMonitor : IDisposable
{
    #region 字段
    private readonly ObservableCollection<Models.DeviceInfo> _devices;
    private readonly Dictionary<string, PerfCounters> _counters = new();
    private readonly Action<string>? _onFpsTextChanged;
    private readonly Timer _timer;
    private int _fpsFrameCount;
    private string _fpsText = App.Status.FpsPlaceholder;
    #endregion

    #region 属性
    public string FpsText => _fpsText;
    #endregion

    #region 构造
    public PerformanceMonitor(ObservableCollection<Models.DeviceInfo> devices, Action<string>? onFpsTextChanged)
    {
        _devices = devices;
        _onFpsTextChanged = onFpsTextChanged;
        // The first tick comes after one second, then one every second on a thread-pool thread;
        // Dispose stops it.
        _timer = new Timer(OnTick, null, 1000, 1000);
    }
    #endregion

    #region 公共方法
    /// <summary>
    /// 注册设备统计
    /// </summary>
    public void Register(string devicePath)
    {
        lock (_counters)
        {
            if (!_counters.ContainsKey(devicePath))
                _counters[devicePath] = new PerfCounters();
        }
    }
    
    /// <summary>
    /// 注销设备统计
    /// </summary>
    public void Unregister(string devicePath)
    {
        lock (_counters)
            _counters.Remove(devicePath);
    }
    
    /// <summary>
    /// 记录字节接收
    /// </summary>
    public void OnBytesReceived(string devicePath, int bytes)
    {
        // Get creates a counter for an unknown path, so events for a device that was never
        // registered, or was unregistered, still add an entry.
        var c = Get(devicePath);
        if (c != null) Interlocked.Add(ref c.BytesReceived, bytes);
    }
    
    /// <summary>
    /// 记录帧解码完成
    /// </summary>
    public void OnFrameDecoded(string devicePath, double latencyMs)
    {
        var c = Get(devicePath);
        if (c != null)
        {
            // Only the latest value is kept, and the tick reads it without resetting it.
            c.LastLatencyMs = latencyMs;
            Interlocked.Increment(ref c.FramesDecoded);
        }
    }
    
    /// <summary>
    /// 记录帧丢弃
    /// </summary>
    public void OnFrameDropped(string devicePath)
    {
        var c = Get(devicePath);
        if (c != null) Interlocked.Increment(ref c.FramesDropped);
    }
    
    /// <summary>
    /// 增加 FPS 计数
    /// </summary>
    public void IncrementFpsFrame()
    {
        Interlocked.Increment(ref _fpsFrameCount);
    }
    #endregion

    #region 私有方法
    private PerfCounters? Get(string path)
    {
        lock (_counters)
        {
            if (!_counters.TryGetValue(path, out var c))
            {
                c = new PerfCounters();
                _counters[path] = c;
            }
            return c;
        }
    }
    
    private void OnTick(object? _)
    {
        // 更新全局 FPS 文本
        int fps = Interlocked.Exchange(ref _fpsFrameCount, 0);
        // The swap both reads and resets, so each tick shows the frames counted since the previous
        // tick; the callback runs on the timer thread.
        _fpsText = fps > 0 ? "FPS " + fps + " 帧/秒" : App.Status.FpsPlaceholder;
        _onFpsTextChanged?.Invoke(_fpsText);

        // 切到 UI 线程再碰 ObservableCollection 的属性,避免与 UI 线程并发枚举崩溃
        if (System.Windows.Application.Current?.Dispatcher == null)
            return;
        
        // 切到 UI 线程刷新设备统计
        System.Windows.Application.Current.Dispatcher.BeginInvoke(UpdateDeviceStats);
    }

    /// <summary>
    /// 更新设备统计数值
    /// </summary>
    private void UpdateDeviceStats()
    {
        foreach (var device in _devices)
        {
            PerfCounters? c;
            lock (_counters)
            {
                // Devices without a counter are skipped and keep their previous values.
                if (!_counters.TryGetValue(device.DevicePath, out c)) continue;
            }
            
            long bytes = Interlocked.Exchange(ref c.BytesReceived, 0);
            int decoded = Interlocked.Exchange(ref c.FramesDecoded, 0);
            int dropped = Interlocked.Exchange(ref c.FramesDropped, 0);
            double latency = c.LastLatencyMs;
            
            device.PerfFps = decoded;
            device.Fps = decoded;
            device.PerfDecodeLatencyMs = Math.Round(latency, 1);
            // Bytes are swapped to zero each pass, so this is bytes per interval: 2,500,000 bytes
            // give 2.5 MB/s and 20 Mbps.
            device.PerfUsbBwMbps = Math.Round(bytes / 1_000_000.0, 2);
            device.PerfBitrateMbps = Math.Round((bytes * 8) / 1_000_000.0, 2);
            
            int total = decoded + dropped;
            // Dropped share of all frames in the interval: 58 decoded and 2 dropped give 2 / 60 =
            // 0.033; with no frames the rate is 0.
            device.PerfDropRate = total > 0 ? Math.Round((double)dropped / total, 3) : 0;
        }
    }
    #endregion

    #region 释放资源
    public void Dispose() => _timer?.Dispose();
    #endregion
}

/*
 * Plain per-device counters, kept as public fields so Interlocked calls can take them by ref.
 */
namespace App.Models;

/// <summary>单设备性能计数(由 PerformanceMonitor 原子读写)</summary>
internal class PerfCounters
{
    public long BytesReceived;
    public int FramesDecoded;
    public int FramesDropped;
    public double LastLatencyMs;
}

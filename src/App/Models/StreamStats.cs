using System.Text;
using System.Threading;
using Localization;
using MelriVan.Services;

namespace App.Models;

/// <summary>
/// Receiver-side traffic + decode aggregator.
///
/// Worker threads tick atomically; readers sample via
/// <see cref="GetSnapshot"/>, which returns nothing unless
/// <see cref="IsActive"/> is true.
///
/// Decode mode is sampled every 2 s because <c>UseDxva</c> / <c>UseFfHw</c>
/// are instance fields on <see cref="VideoDecoder"/>; reading them per frame
/// would be wasteful.
/// </summary>
internal static class StreamStats
{
    /// <summary>
    /// Idle cut-off. After this many ms with no decoded frame the
    /// aggregator reads as inactive.
    /// </summary>
    internal const long ActiveWindowMs = 60_000;

    /// <summary>
    /// Decode mode sample cadence.
    /// </summary>
    internal const long ModeSampleIntervalMs = 2_000;

    /// <summary>
    /// DecodeMode values: <c>0</c> means unknown (not sampled yet),
    /// <c>1</c> means hardware, <c>2</c> means software.
    /// </summary>
    internal const int DecodeModeUnknown = 0;
    internal const int DecodeModeHardware = 1;
    internal const int DecodeModeSoftware = 2;

    /// <summary>
    /// LinkType values: <c>1</c> means USB, <c>2</c> means wireless.
    /// </summary>
    internal const int LinkUsb = 1;
    internal const int LinkWireless = 2;

    private static long _recvBytes;
    private static long _decodedFrames;
    private static long _idrRequests;
    private static long _droppedFrames;
    private static long _decodeTicks;
    private static int _decodeMode;
    private static int _linkType;
    private static long _lastFrameTick;
    private static long _modeSampleTick;

    /// <summary>
    /// Per-packet byte add. Skipped when <paramref name="bytes"/>
    /// is zero or negative.
    /// </summary>
    public static void AddReceivedBytes(int bytes)
    {
        if (bytes > 0) Interlocked.Add(ref _recvBytes, bytes);
    }

    /// <summary>
    /// Per-decoded-frame record. <paramref name="decodeMs"/> is the time
    /// spent decoding; <paramref name="isWireless"/> sets the link type.
    /// <paramref name="decoder"/> is sampled at most every
    /// <see cref="ModeSampleIntervalMs"/>.
    /// </summary>
    public static void OnFrameDecoded(double decodeMs, bool isWireless,
        VideoDecoder? decoder)
    {
        Interlocked.Increment(ref _decodedFrames);
        // Stored in 100 ns ticks (10,000 per ms) so fractions survive summing; 2.5 ms adds 25,000.
        // A zero or negative time still counts the frame.
        if (decodeMs > 0) Interlocked.Add(ref _decodeTicks, (long)(decodeMs * TimeSpan.TicksPerMillisecond));

        // Last writer wins, so the link type reflects the most recent frame.
        Volatile.Write(ref _linkType, isWireless ? LinkWireless : LinkUsb);

        var now = Environment.TickCount64;
        // Only this tick drives IsActive; bytes, drops and IDR requests alone never keep the
        // aggregator active.
        Volatile.Write(ref _lastFrameTick, now);

        // Sample decode mode at most once per ModeSampleIntervalMs.
        var lastSample = Volatile.Read(ref _modeSampleTick);
        // The compare-exchange lets one thread claim each interval while losers skip. The slot is
        // claimed before the null check, so a null decoder still uses up the interval.
        if (now - lastSample >= ModeSampleIntervalMs &&
            Interlocked.CompareExchange(ref _modeSampleTick, now, lastSample) == lastSample &&
            decoder != null)
        {
            try
            {
                var hw = decoder.UseDxva || decoder.UseFfHw;
                Volatile.Write(ref _decodeMode, hw ? DecodeModeHardware : DecodeModeSoftware);
            }
            catch
            {
                // Decoder is being torn down on another thread — skip.
            }
        }
    }

    /// <summary>
    /// Counts one IDR request.
    /// </summary>
    public static void OnIdrRequested()
    {
        Interlocked.Increment(ref _idrRequests);
    }

    /// <summary>
    /// Counts one dropped frame.
    /// </summary>
    public static void OnFrameDropped()
    {
        Interlocked.Increment(ref _droppedFrames);
    }

    /// <summary>
    /// True when <see cref="OnFrameDecoded"/> has fired within the last
    /// <see cref="ActiveWindowMs"/>.
    /// </summary>
    public static bool IsActive => IsActiveAt(Environment.TickCount64);

    /// <summary>
    /// Variant of <see cref="IsActive"/>: same gate logic,
    /// but takes the "now" tick as input.
    /// </summary>
    public static bool IsActiveAt(long now)
    {
        var last = Volatile.Read(ref _lastFrameTick);
        // Zero means no frame since start or reset. With last at 10,000, now 69,999 is active and
        // 70,000 is not.
        return last != 0 && (now - last) < ActiveWindowMs;
    }

    /// <summary>
    /// Snapshot read. Returns null when not <see cref="IsActive"/>; the
    /// returned struct is a copy.
    /// </summary>
    public static Snapshot? GetSnapshot()
    {
        // Counters keep accumulating while inactive; only reads are gated.
        if (!IsActive) return null;
        // Fields are read one at a time, so a concurrent update can fall between reads. DecodeMs
        // truncates: 25,000 ticks gives 2.
        return new Snapshot(
            RecvBytes:     Interlocked.Read(ref _recvBytes),
            DecodedFrames: Interlocked.Read(ref _decodedFrames),
            IdrRequests:   Interlocked.Read(ref _idrRequests),
            DecodeMs:      Interlocked.Read(ref _decodeTicks) / TimeSpan.TicksPerMillisecond,
            DroppedFrames: Interlocked.Read(ref _droppedFrames),
            DecodeMode:    Volatile.Read(ref _decodeMode),
            LinkType:      Volatile.Read(ref _linkType));
    }

    /// <summary>
    /// Returns an object with exactly one key whose value holds the seven
    /// numeric fields of the snapshot, or null when inactive or on any error.
    /// </summary>
    public static Dictionary<string, object>? BuildReport()
    {
        try
        {
            var snap = GetSnapshot();
            if (!snap.HasValue) return null;
            var s = snap.Value;
            var value = new Dictionary<string, object>
            {
                [UiStrings.guw()] = s.RecvBytes,
                [UiStrings.gux()] = s.DecodedFrames,
                [UiStrings.guy()]   = s.IdrRequests,
                [UiStrings.eub()] = s.DecodeMs,
                [UiStrings.guz()] = s.DroppedFrames,
                [UiStrings.gva()] = s.DecodeMode,
                [UiStrings.gvb()] = s.LinkType,
            };
            return new Dictionary<string, object>
            {
                [UiStrings.gvc()] = value,
            };
        }
        catch
        {
            // Any exception, including from the key lookups, yields null just like the inactive
            // case.
            return null;
        }
    }

    /// <summary>
    /// Collapses the active window without waiting for
    /// <see cref="ActiveWindowMs"/> to elapse.
    /// </summary>
    internal static void MarkInactive()
    {
        // The tick is nonzero and 60,001 ms old, so IsActiveAt fails at once while counters stay
        // intact. The next decoded frame reactivates.
        Volatile.Write(ref _lastFrameTick, Environment.TickCount64 - ActiveWindowMs - 1);
    }

    /// <summary>
    /// Resets every counter.
    /// </summary>
    internal static void ResetCounters()
    {
        Interlocked.Exchange(ref _recvBytes, 0);
        Interlocked.Exchange(ref _decodedFrames, 0);
        Interlocked.Exchange(ref _idrRequests, 0);
        Interlocked.Exchange(ref _droppedFrames, 0);
        Interlocked.Exchange(ref _decodeTicks, 0);
        // Clearing the sample tick lets the next frame resample decode mode without waiting out
        // the last interval.
        Interlocked.Exchange(ref _modeSampleTick, 0);
        Volatile.Write(ref _decodeMode, DecodeModeUnknown);
        // Zero matches neither LinkUsb nor LinkWireless until the next frame sets it.
        Volatile.Write(ref _linkType, 0);
        // Zero is the never-active marker that IsActiveAt rejects.
        Volatile.Write(ref _lastFrameTick, 0);
    }

    /// <summary>
    /// Snapshot of the counters at a single sample instant.
    /// </summary>
    internal readonly record struct Snapshot(
        long RecvBytes,
        long DecodedFrames,
        long IdrRequests,
        long DecodeMs,
        long DroppedFrames,
        int  DecodeMode,
        int  LinkType);
}

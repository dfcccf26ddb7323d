/*
 * Sends keyboard, multi-touch and system-key input to an Android device over the AOA HID channel,
 * making every request through a caller-supplied vendor control-transfer delegate. Register must
 * upload the combined report descriptor first, because Send refuses while IsRegistered is false.
 * Touch and keyboard calls update shared state (held contacts, keys and modifiers) under one lock.
 * Each report is then built from that state, so it carries the whole current state rather than a
 * change. Send counts consecutive failures and reports a dead channel once through onDead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using static MelriVan.Services.Protocol;

namespace MelriVan.Services;

/// <summary>
/// AOA2 HID 通道（USB）：在 EP0 上注册一个组合 HID 设备（报告 1 = 键盘，报告 2 = 5 点触摸屏，
/// 增强描述符时另有报告 3 = 消费类按键），再以 SEND_HID_EVENT 下发报告。
/// 连续发送失败达阈值时回调 onDead，由会话决定是否重建注册。
/// </summary>
public sealed class AoaHid
{
    /// <summary>
    /// Sets the contact slots in both the descriptor and the touch report built in SendPointer.
    /// </summary>
    const int MaxContacts = 5;
    const int DeadThreshold = 5;
    const ushort HidId = HID_ID_DEFAULT;

    readonly Func<byte, ushort, ushort, byte[], bool> _control;
    readonly bool _enhanced;
    readonly Func<int, bool> _sysKeyFallback;
    readonly Action<int>? _onDead;
    readonly object _lock = new();
    /// <summary>
    /// Modifier bitmask, one bit per usage 0xE0–0xE7.
    /// </summary>
    byte _mods;
    /// <summary>
    /// Six slots of held key usages; 0 marks a free slot.
    /// </summary>
    readonly byte[] _keys = new byte[6];
    /// <summary>
    /// Held contacts keyed by pointer id; sorting keeps their slot order stable from report to
    /// report.
    /// </summary>
    readonly SortedDictionary<int, (ushort x, ushort y)> _contacts = new();
    int _fails;

    public bool IsRegistered { get; private set; }

    /// <param name="control">厂商类主机→设备控制请求 (request, value, index, data)，成功返回 true。</param>
    public AoaHid(Func<byte, ushort, ushort, byte[], bool> control, bool enhanced, Func<int, bool> sysKeyFallback, Action<int>? onDead)
    {
        _control = control;
        _enhanced = enhanced;
        _sysKeyFallback = sysKeyFallback;
        _onDead = onDead;
    }

    public bool Register()
    {
        var desc = BuildDescriptor(_enhanced);
        // The register request carries the descriptor length in index before any descriptor bytes
        // are sent.
        if (!_control(AOA_REGISTER_HID, HidId, (ushort)desc.Length, Array.Empty<byte>())) return false;
        // 描述符超过 EP0 包长时分段下发，index = 偏移
        for (int off = 0; off < desc.Length; off += 64)
        {
            // Chunks of at most 64 bytes with index = offset: a 150-byte descriptor would go out
            // as 64, 64 and 22 bytes at offsets 0, 64 and 128.
            var part = desc.AsSpan(off, Math.Min(64, desc.Length - off)).ToArray();
            // A failed chunk unregisters so a partly uploaded descriptor is not left registered.
            if (!_control(AOA_SET_HID_REPORT_DESC, HidId, (ushort)off, part)) { Unregister(); return false; }
        }
        IsRegistered = true;
        // A fresh registration resets the failure count so onDead can fire again.
        _fails = 0;
        return true;
    }

    public void Unregister()
    {
        IsRegistered = false;
        // IsRegistered is cleared first, so Send stops even if this request fails or throws.
        try { _control(AOA_UNREGISTER_HID, HidId, 0, Array.Empty<byte>()); } catch { }
    }

    #region 触摸

    /// <summary>单指事件（1 按下 / 2 移动 / 3 抬起）；报告里带上所有仍按下的手指。</summary>
    public bool SendPointer(int pointerId, int action, double nx, double ny, bool landscape)
    {
        var (x, y) = ToHid(nx, ny, landscape);
        byte[] report;
        lock (_lock)
        {
            // A sixth new finger is refused; a lift for an unknown id is still sent as a single
            // tip-off entry.
            if (action != 3 && !_contacts.ContainsKey(pointerId) && _contacts.Count >= MaxContacts) return false;
            _contacts[pointerId] = (x, y);
            report = new byte[2 + MaxContacts * 6];
            report[0] = 2;
            int i = 0;
            foreach (var (id, p) in _contacts)
            {
                int o = 2 + i * 6;
                // Every held contact has tip 1 except the one being lifted, which goes out once
                // with tip 0 and is then removed.
                report[o] = (byte)(action == 3 && id == pointerId ? 0 : 1);
                report[o + 1] = (byte)(id & 0x7F);
                // Coordinates are little-endian, low byte first.
                report[o + 2] = (byte)p.x; report[o + 3] = (byte)(p.x >> 8);
                report[o + 4] = (byte)p.y; report[o + 5] = (byte)(p.y >> 8);
                i++;
            }
            // Number of filled slots; unused slots stay zero.
            report[1] = (byte)i;
            if (action == 3) _contacts.Remove(pointerId);
        }
        return Send(report);
    }

    public bool SendTap(double nx, double ny, bool landscape, int holdMs, int fingerId)
    {
        bool ok = SendPointer(fingerId, 1, nx, ny, landscape);
        Thread.Sleep(Math.Max(1, holdMs));
        // The lift is sent even if the press failed; true only if both succeeded.
        return SendPointer(fingerId, 3, nx, ny, landscape) && ok;
    }

    /// <summary>按 ~10ms 一步插值滑动；humanize 时缓入缓出并带轻微弧度。</summary>
    public bool SendSwipe(double x1, double y1, double x2, double y2, bool landscape, int durMs, bool humanize, int fingerId)
    {
        // About 10 ms per step, at least two steps: 300 ms gives 30 steps of 10 ms, 5 ms gives 2
        // steps of 2 ms.
        int steps = Math.Max(2, durMs / 10);
        int stepMs = Math.Max(1, durMs / steps);
        bool ok = SendPointer(fingerId, 1, x1, y1, landscape);
        for (int i = 1; i <= steps && ok; i++)
        {
            double t = (double)i / steps;
            double bow = 0;
            // Smoothstep easing (t=0.25 becomes 0.156) plus a sine bow peaking at 0.01 mid-swipe.
            if (humanize) { t = t * t * (3 - 2 * t); bow = Math.Sin(Math.PI * t) * 0.01; }
            // The bow shifts x only when there is vertical travel and y only when there is
            // horizontal travel, so a vertical swipe bends sideways.
            double x = x1 + (x2 - x1) * t + bow * (y2 - y1 == 0 ? 0 : 1);
            double y = y1 + (y2 - y1) * t + bow * (x2 - x1 == 0 ? 0 : 1);
            Thread.Sleep(stepMs);
            // Moves stop at the first failure, but the lift is still sent at the end point.
            ok = SendPointer(fingerId, 2, Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1), landscape);
        }
        return SendPointer(fingerId, 3, x2, y2, landscape) && ok;
    }

    /// <summary>画面坐标 → 触摸屏坐标（自然竖屏方向，0..32767）。横屏画面按逆时针 90° 旋回。</summary>
    static (ushort x, ushort y) ToHid(double nx, double ny, bool landscape)
    {
        nx = Math.Clamp(nx, 0, 1); ny = Math.Clamp(ny, 0, 1);
        // Example: (0.25, 0.1) rotates to (0.9, 0.25), which scales to (29490, 8192).
        if (landscape) (nx, ny) = (1 - ny, nx);
        return ((ushort)Math.Round(nx * 32767), (ushort)Math.Round(ny * 32767));
    }

    #endregion

    #region 键盘 / 系统键

    /// <summary>按下/抬起一个键盘用法（0xE0–0xE7 为修饰键）；usage 0 只重发当前状态。</summary>
    public bool SendKeyboardKey(byte usage, bool down)
    {
        byte[] report;
        lock (_lock)
        {
            if (usage >= 0xE0 && usage <= 0xE7)
            {
                // Usage 0xE0 maps to bit 0, 0xE7 to bit 7.
                byte bit = (byte)(1 << (usage - 0xE0));
                _mods = down ? (byte)(_mods | bit) : (byte)(_mods & ~bit);
            }
            else if (usage != 0)
            {
                int at = Array.IndexOf(_keys, usage);
                // Pressing a held key or releasing one not held changes nothing, but the current
                // state is still re-sent.
                if (down && at < 0)
                {
                    int free = Array.IndexOf(_keys, (byte)0);
                    // With all six slots taken the key is refused and no report is sent.
                    if (free < 0) return false;
                    _keys[free] = usage;
                }
                else if (!down && at >= 0) _keys[at] = 0;
            }
            report = KeyboardReport();
        }
        return Send(report);
    }

    public bool ReleaseAllKeys()
    {
        byte[] report;
        lock (_lock)
        {
            _mods = 0;
            Array.Clear(_keys);
            report = KeyboardReport();
        }
        return Send(report);
    }

    byte[] KeyboardReport()
    {
        // Layout: report id 1, modifiers, a zero byte, then the six key slots at offsets 3–8.
        var r = new byte[9];
        r[0] = 1; r[1] = _mods;
        Array.Copy(_keys, 0, r, 3, 6);
        return r;
    }

    /// <summary>系统键：增强描述符下走消费类用法（按下再松开），否则/无对应用法时走带内 MSG_SYS_KEY。</summary>
    public bool SendSystemKey(int code)
    {
        ushort usage = code switch
        {
            SysKey.HOME => 0x223,
            SysKey.BACK => 0x224,
            SysKey.RECENT => 0x29F,
            SysKey.POWER => 0x30,
            SysKey.VOL_UP => 0xE9,
            SysKey.VOL_DOWN => 0xEA,
            SysKey.MUTE => 0xE2,
            SysKey.BRIGHTNESS_UP => 0x6F,
            SysKey.BRIGHTNESS_DOWN => 0x70,
            _ => 0,
        };
        // Without the enhanced descriptor there is no report 3, so system keys go through the
        // fallback delegate.
        if (!_enhanced || usage == 0) return _sysKeyFallback(code);
        bool ok = Send(new byte[] { 3, (byte)usage, (byte)(usage >> 8) });
        // Press then all-zero release; true only if both were sent.
        return Send(new byte[] { 3, 0, 0 }) && ok;
    }

    #endregion

    bool Send(byte[] report)
    {
        // While unregistered, Send fails without calling the delegate and without counting a
        // failure.
        bool ok = IsRegistered && _control(AOA_SEND_HID_EVENT, HidId, 0, report);
        if (ok) { _fails = 0; return true; }
        // The counter is interlocked because Send runs outside the lock; onDead fires only when
        // the count reaches exactly DeadThreshold, not on later failures.
        if (IsRegistered && Interlocked.Increment(ref _fails) == DeadThreshold) _onDead?.Invoke(_fails);
        return false;
    }

    /// <summary>组合报告描述符：键盘（报告 1）+ 5 点触摸屏（报告 2）[+ 消费类按键（报告 3）]。</summary>
    static byte[] BuildDescriptor(bool enhanced)
    {
        var d = new List<byte>
        {
            // 键盘：修饰键 8 位 + 保留字节 + 6 个按键
            0x05, 0x01, 0x09, 0x06, 0xA1, 0x01, 0x85, 0x01,
            0x05, 0x07, 0x19, 0xE0, 0x29, 0xE7, 0x15, 0x00, 0x25, 0x01, 0x75, 0x01, 0x95, 0x08, 0x81, 0x02,
            0x95, 0x01, 0x75, 0x08, 0x81, 0x01,
            0x95, 0x06, 0x75, 0x08, 0x15, 0x00, 0x25, 0x65, 0x19, 0x00, 0x29, 0x65, 0x81, 0x00,
            0xC0,
            // 触摸屏：接触数 + 5 × (tip, contact id, x, y)
            0x05, 0x0D, 0x09, 0x04, 0xA1, 0x01, 0x85, 0x02,
            0x09, 0x54, 0x15, 0x00, 0x25, MaxContacts, 0x75, 0x08, 0x95, 0x01, 0x81, 0x02,
        };
        for (int i = 0; i < MaxContacts; i++)
        {
            d.AddRange(new byte[]
            {
                0x05, 0x0D, 0x09, 0x22, 0xA1, 0x02,
                0x09, 0x42, 0x15, 0x00, 0x25, 0x01, 0x75, 0x01, 0x95, 0x01, 0x81, 0x02,
                0x75, 0x07, 0x95, 0x01, 0x81, 0x03,
                0x09, 0x51, 0x25, 0x7F, 0x75, 0x08, 0x95, 0x01, 0x81, 0x02,
                0x05, 0x01, 0x09, 0x30, 0x09, 0x31, 0x15, 0x00, 0x26, 0xFF, 0x7F, 0x75, 0x10, 0x95, 0x02, 0x81, 0x02,
                0xC0,
            });
        }
        d.Add(0xC0);
        // Report 3 is described only when enhanced, matching the check in SendSystemKey.
        if (enhanced)
        {
            d.AddRange(new byte[]
            {
                0x05, 0x0C, 0x09, 0x01, 0xA1, 0x01, 0x85, 0x03,
                0x15, 0x00, 0x26, 0xFF, 0x03, 0x19, 0x00, 0x2A, 0xFF, 0x03, 0x75, 0x10, 0x95, 0x01, 0x81, 0x00,
                0xC0,
            });
        }
        return d.ToArray();
    }
}

/*
 * Opens one USB device that matches a vendor/product pair and an optional serial, using its own
 * libusb context. It claims interface 0 and offers blocking bulk reads and writes on fixed
 * endpoints. TryOpen drives the setup: it rejects non-AOA IDs, creates the context and calls
 * OpenLibUsbDevice with short retries. Only when the system still lists the device but libusb
 * found no candidate does it try two driver installers and then poll again. A static table keyed
 * by (bus, address) holds weak references to the owning instance so that instances do not claim
 * the same device; OpenLibUsbDevice adds entries and ReleaseInterface removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using App.Models;
using MelriVan.Services;

namespace Usb;

/// <summary>
/// AOA 设备的 libusb-1.0 通道：每个实例使用自己的 libusb 上下文，打开并认领 AOA 接口后收发 bulk 端点。
/// 同一 (bus,addr) 设备在多个会话之间只允许一个实例认领。
/// </summary>
internal sealed class UsbDevice : DeviceBase, IDisposable
{
    // ---------- libusb 端点（AOA bulk 端点）----------
    private const byte EP_BULK_IN = 0x81;
    /// <summary>
    /// ReadBulk and WriteBulk always use these two addresses; the set high bit (0x80) marks the IN
    /// direction, as in the USB standard.
    /// </summary>
    private const byte EP_BULK_OUT = 0x01;

    // ---------- 设备选择 ----------
    private readonly int _vid;
    private readonly int _pid;
    private readonly string _serial;
    /// <summary>
    /// Lock object supplied by the caller; ReleaseInterface takes it, so tearing down the handle
    /// and context is serialized with any other code holding the same object.
    /// </summary>
    private readonly object _writeLock;
    /// <summary>
    /// Set only after a successful claim; ReleaseInterface uses it to decide whether
    /// libusb_release_interface must run before the handle is closed.
    /// </summary>
    private bool _interfaceClaimed;
    /// <summary>
    /// Bus and address recorded when this instance registers in _usedOwners; both stay 0 until
    /// then, and ReleaseInterface skips the table cleanup while the bus is 0.
    /// </summary>
    private byte _myBus;
    private byte _myAddr;
    /// <summary>
    /// volatile so that a Dispose on another thread is seen by the check inside _usedLock in
    /// OpenLibUsbDevice and by other instances reading IsDisposed.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Logger from the latest TryOpen call; OpenLibUsbDevice writes its per-device diagnostics
    /// through it.
    /// </summary>
    private Action<string>? LogLine;

    /// <summary>上一次 Open 是否枚举到了匹配 VID:PID 的候选设备。</summary>
    private bool _lastHadCandidates;
    /// <summary>上一次 Open 的首个 libusb_open 失败码（0 = 未走到 open 或未失败）。</summary>
    private int _lastOpenFailRc;
    /// <summary>上一次 Open 是否因跳过「另一实例已认领」候选而失败。</summary>
    private bool _lastOpenUsedSkip;

    /// <summary>Dispose 后置位，之后不再访问已释放的句柄。</summary>
    internal bool IsDisposed => _disposed;

    /// <summary>
    /// Tests only the handle, not _interfaceClaimed; ReleaseInterface resets it to zero.
    /// </summary>
    public bool IsOpen => _usbHandle != IntPtr.Zero;

    public nint Handle => _usbHandle;

    /// <summary>
    /// Stays (0, 0) until OpenLibUsbDevice registers a device, and ReleaseInterface does not reset
    /// it.
    /// </summary>
    public (byte, byte) Location => (_myBus, _myAddr);

    // ---------- libusb 设备句柄（逐设备独立 ctx）----------
    /// <summary>本通道自己的 libusb 上下文：在 Open 中创建，在释放路径中销毁。</summary>
    private nint _usbCtx = IntPtr.Zero;
    /// <summary>已认领接口的设备句柄（非托管指针）。</summary>
    private nint _usbHandle = IntPtr.Zero;

    /// <summary>上一次 <see cref="TryOpen"/> 失败的原因一句话（只读）。</summary>
    public string LastFailReason { get; private set; } = "";

    /// <summary>
    /// 构造时不做任何 USB 操作。
    /// </summary>
    public UsbDevice(int vid, int pid, string serial, object writeLock)
    {
        _vid = vid;
        _pid = pid;
        _serial = serial;
        _writeLock = writeLock;
    }

    /// <summary>
    /// 初始化本通道的 libusb 上下文，打开并认领 AOA 接口。打不开时最多短等 3 次 500ms；
    /// 仅当系统里仍有该设备且枚举不到任何候选时才尝试安装驱动。每次等待后先判 isDisposed。
    /// </summary>
    public bool TryOpen(Action<string>? log, Func<bool> isDisposed)
    {
        // The reason and the logger are reset on each call, so LastFailReason describes only the
        // latest attempt and stays empty on success.
        LastFailReason = "";
        LogLine = log;

        // Polls after a driver install for up to ten tries one second apart, storing any opened
        // handle in _usbHandle; it returns false early once the owner reports disposal.
        bool WaitForDevice()
        {
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(1000);
                if (isDisposed()) return false;
                _usbHandle = OpenLibUsbDevice((ushort)_vid, (ushort)_pid, _serial);
                if (_usbHandle != IntPtr.Zero) return true;
            }
            return false;
        }

        // Prefixes installer messages so they can be told apart in the log; it is attached to the
        // static Log event only for the install call.
        void ForwardLog(string message) => log?.Invoke("[WinUsbDriverInstaller] " + message);

        // Anything other than the AOA vendor ID with one of the AOA product IDs fails before any
        // libusb call, so there is no context to clean up.
        var isAoa = _vid == Protocol.AoaVid && Protocol.AoaPids.Contains(_pid);
        if (!isAoa)
        {
            log?.Invoke($"VID:PID={_vid:X4}:{_pid:X4} 不是 AOA 设备，中断辅助路径");
            LastFailReason = "VID:PID 不是 AOA 设备";
            return false;
        }

        // 初始化本通道自己的 context，设备枚举与接口认领都走它。
        if (LibUsb.libusb_init(out _usbCtx) != 0) { log?.Invoke("libusb_init 失败"); LastFailReason = "libusb_init 失败"; return false; }

        // 打开匹配的设备，打不开时短暂重试
        _usbHandle = OpenLibUsbDevice((ushort)_vid, (ushort)_pid, _serial);
        // Up to three extra attempts 500 ms apart, stopping as soon as a handle appears or the
        // owner is disposed: at most about 1.5 s of sleep after the first try.
        for (int attempt = 0; _usbHandle == IntPtr.Zero && attempt < 3 && !isDisposed(); attempt++)
        {
            Thread.Sleep(500);
            _usbHandle = OpenLibUsbDevice((ushort)_vid, (ushort)_pid, _serial);
        }

        if (_usbHandle == IntPtr.Zero)
        {
            // If the device is gone from the system as well, a driver install cannot help, so the
            // context is released and the call fails.
            if (!UsbDeviceMonitor.IsPnpDevicePresent(_vid, _pid))
            {
                log?.Invoke($"libusb 未找到且系统已无 VID:PID={_vid:X4}:{_pid:X4}（设备确已移除，不自动安装）");
                LastFailReason = "设备已不在系统枚举（确已移除）";
                LibUsb.libusb_exit(_usbCtx); _usbCtx = IntPtr.Zero; return false;
            }

            // 枚举到候选却没有打开成功时设备仍在系统中，此时不安装驱动，
            // 仅在一个候选都枚举不到时才走驱动安装。
            if (_lastHadCandidates)
            {
                // Picks the reason from the diagnostics of the most recent OpenLibUsbDevice call,
                // in priority order. For example, with one candidate owned by another instance and
                // a second failing with -3, the skip is reported.
                var reason = _lastOpenUsedSkip ? "候选均已被另一会话认领（usedLock 跳过）"
                    : _lastOpenFailRc == -3 ? "libusb_open 无访问权限（ACCESS）"
                    : _lastOpenFailRc != 0 ? $"libusb_open rc={_lastOpenFailRc}"
                    : "未知";
                log?.Invoke($"未抢到可认领 AOA 设备（{reason}），**跳过安装驱动**（多开共享 Android 常态，装驱动会装坏健康设备→墓碑 0xE0000210）");
                LastFailReason = _lastOpenUsedSkip ? "候选均已被另一会话认领" : "候选 open 失败";
                LibUsb.libusb_exit(_usbCtx); _usbCtx = IntPtr.Zero; return false;
            }

            log?.Invoke($"libusb 未找到 VID:PID={_vid:X4}:{_pid:X4} 但系统已枚举（疑似残留 WinUSB）→ 后台安装（不前置 pnputil）");

            // Short-circuit: WaitForDevice runs only if the first installer reports success. The
            // second installer runs when this whole expression is false.
            bool installed = WdiInstaller.TryInstall(_vid, _pid) && WaitForDevice();
            if (!installed && !isDisposed())
            {
                log?.Invoke($"wdi-simple 未处理 VID:PID={_vid:X4}:{_pid:X4}，进 P/Invoke 通道「SetupDiInstallDriverFiles」装驱动");
                // The handler is removed in finally, so a throwing install does not leave this
                // instance's closure attached to the static event.
                WinUsbDriverInstaller.Log += ForwardLog;
                try { if (WinUsbDriverInstaller.TryInstall(_vid, _pid)) { installed = WaitForDevice(); } }
                finally { WinUsbDriverInstaller.Log -= ForwardLog; }
            }

            // Disposal during the install path releases any handle WaitForDevice opened, together
            // with the context, through ReleaseInterface.
            if (isDisposed()) { ReleaseInterface(); return false; }
            if (!installed || _usbHandle == IntPtr.Zero)
            {
                log?.Invoke($"安装尝试末 libusb 仍未枚举 {_vid:X4}:{_pid:X4} serial={_serial}（exit4/6 之类取消或墓碑化）");
                LastFailReason = "安装后仍未找到设备（exit 取消/墓碑化）";
                LibUsb.libusb_exit(_usbCtx); _usbCtx = IntPtr.Zero; return false;
            }
        }

        // Enables automatic kernel-driver detaching; its result is not checked, and the explicit
        // detach below is used when the claim still fails.
        LibUsb.libusb_set_auto_detach_kernel_driver(_usbHandle, 1);
        int rc = LibUsb.libusb_claim_interface(_usbHandle, 0);
        if (rc != 0)
        {
            // 接口被内核驱动占用时先分离再重新认领
            if (LibUsb.libusb_kernel_driver_active(_usbHandle, 0) == 1)
            {
                // The detach result is not checked; the second claim's return code decides
                // success.
                LibUsb.libusb_detach_kernel_driver(_usbHandle, 0);
                rc = LibUsb.libusb_claim_interface(_usbHandle, 0);
            }
        }
        // _interfaceClaimed is still false here, so ReleaseInterface skips
        // libusb_release_interface but still closes the handle, exits the context and removes this
        // instance's (bus, address) entry.
        if (rc != 0) { log?.Invoke($"libusb_claim_interface(0) 返回 {rc}"); LastFailReason = $"libusb_claim_interface(0) 返回 {rc}"; ReleaseInterface(); return false; }  /* 释放句柄与 ctx */

        _interfaceClaimed = true;
        log?.Invoke($"libusb 辅助 VID:PID={_vid:X4}:{_pid:X4}");
        return true;
    }

    // ---------- 顺序 bulk IN ----------
    /// <summary>
    /// libusb 顺序 bulk IN，timeout 0=永久阻塞。超时时带回已传输的部分长度。
    /// </summary>
    public int ReadBulk(byte[] buffer, int timeoutMs)
    {
        // -4 is the code LibUsbRcName labels NO_DEV, so callers see an unopened channel the same
        // way as a vanished device.
        if (_usbHandle == IntPtr.Zero) return -4;
        // A single transfer of at most buffer.Length bytes. The result mixes byte counts (zero or
        // more) with negative libusb codes, so callers must test the sign.
        int rc = LibUsb.libusb_bulk_transfer(_usbHandle, EP_BULK_IN, buffer, buffer.Length, out int transferred, (uint)timeoutMs);
        if (rc == 0) return transferred;          // 成功，传输长度
        // A timeout with nothing received returns 0, the same as an empty successful read.
        if (rc == -7) return transferred;         // timeout 带回部分数据
        return rc;                                // pipe/no_dev 等错误码
    }

    /// <summary>顺序 bulk OUT：分段写完整个 payload，最多 25 次传输；失败返回 0，成功返回 payload 长度。</summary>
    public unsafe int WriteBulk(byte[] payload, int timeoutMs)
    {
        // 0 is also the value for every other failure, so callers cannot tell the cause from the
        // result.
        if (_usbHandle == IntPtr.Zero) return 0;
        // Pinning lets each retry pass a pointer offset by the bytes already sent instead of
        // copying the remaining tail.
        fixed (byte* p = payload)
        {
            int sent = 0;
            int attempts = 0;
            while (sent < payload.Length)
            {
                // Counts transfers, not time. For example, 100 bytes with a timeout after 60 and
                // then a success of 40 gives sent = 100 and returns 100; a device stuck at 1000 ms
                // timeouts gives up after 25 tries.
                if (++attempts > 25) return 0;
                int rc = LibUsb.libusb_bulk_transfer(_usbHandle, EP_BULK_OUT, p + sent, payload.Length - sent, out int transferred, (uint)timeoutMs);
                if (rc == 0)
                {
                    sent += transferred;
                    // A successful transfer of zero bytes would loop without progress, so it
                    // counts as failure.
                    if (transferred == 0) return 0;
                }
                else if (rc == -7)
                {
                    // A timeout keeps the partial bytes that went out and retries the remainder.
                    sent += transferred;
                }
                else
                {
                    return 0;
                }
            }
            return payload.Length;
        }
    }

    // ---------- 打开/枚举 ----------
    /// <summary>枚举本通道 ctx 中的 libusb 设备，找指定 VID:PID；给定 serial 时按 serial 匹配。</summary>
    private nint OpenLibUsbDevice(ushort vid, ushort pid, string? serial = null)
    {
        // Enumerates through this instance's context, so it is only valid between libusb_init in
        // TryOpen and the libusb_exit in a release path.
        int cnt = LibUsb.libusb_get_device_list(_usbCtx, out nint list);
        if (cnt < 0 || list == IntPtr.Zero)
        {
            LogLine?.Invoke($"libusb_get_device_list 失败 rc={cnt}");
            return IntPtr.Zero;
        }

        nint chosen = IntPtr.Zero;
        byte chosenBus = 0, chosenAddr = 0;
        int cand = 0, skippedUsed = 0, openFail = 0, serialMismatch = 0;
        // These diagnostics describe only this call; TryOpen reads them after the last call,
        // including calls made by WaitForDevice.
        _lastHadCandidates = false;
        _lastOpenFailRc = 0;
        _lastOpenUsedSkip = false;
        try
        {
            for (int i = 0; i < cnt; i++)
            {
                // The list is a native array of device pointers, read by index times the pointer
                // size.
                nint dev = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                if (dev == IntPtr.Zero) continue;
                LibUsb.DeviceDescriptor desc = default;
                if (LibUsb.libusb_get_device_descriptor(dev, ref desc) != 0) continue;
                if (desc.idVendor != vid || desc.idProduct != pid) continue;

                // 被另一会话已认领且仍存活的设备不重复认领
                byte bus = LibUsb.libusb_get_bus_number(dev);
                byte addr = LibUsb.libusb_get_device_address(dev);
                // Each ID match counts before the ownership check, so a device owned elsewhere
                // still sets _lastHadCandidates and stops TryOpen from installing a driver.
                cand++;
                _lastHadCandidates = true;
                lock (_usedLock)
                {
                    // An entry blocks the device only while its owner is alive and not disposed;
                    // dead or disposed owners are dropped so the device can be claimed again.
                    if (_usedOwners.TryGetValue((bus, addr), out var weakRef) && weakRef.TryGetTarget(out var owner) && !owner.IsDisposed)
                    { skippedUsed++; _lastOpenUsedSkip = true; continue; }
                    else _usedOwners.Remove((bus, addr));
                }

                // Without a serial, the first candidate that opens wins; failed opens move on and
                // record only the first error code.
                if (string.IsNullOrEmpty(serial))
                {
                    // 未指定序列号：打开第一枚未被认领的 VID:PID 设备
                    int orc = LibUsb.libusb_open(dev, out var h);
                    if (orc != 0 || h == IntPtr.Zero)
                    {
                        LogLine?.Invoke($"libusb_open 失败 bus={bus} addr={addr} rc={orc}{LibUsbRcName(orc)}");
                        openFail++;
                        if (_lastOpenFailRc == 0) _lastOpenFailRc = orc;
                        continue;
                    }
                    chosen = h;
                    chosenBus = bus;
                    chosenAddr = addr;
                    LogLine?.Invoke($"libusb 候选 bus={bus} addr={addr}");
                    break;
                }

                // 设备没有 serial 描述符：无法比对，直接采用
                if (desc.iSerialNumber == 0)
                {
                    int orcS = LibUsb.libusb_open(dev, out var hS);
                    if (orcS != 0 || hS == IntPtr.Zero)
                    {
                        LogLine?.Invoke($"libusb_open 失败 bus={bus} addr={addr}（无 serial 描述符）rc={orcS}{LibUsbRcName(orcS)}");
                        openFail++;
                        if (_lastOpenFailRc == 0) _lastOpenFailRc = orcS;
                    }
                    else
                    {
                        chosen = hS;
                        chosenBus = bus;
                        chosenAddr = addr;
                        LogLine?.Invoke($"libusb 候选（无 serial 描述符）bus={bus} addr={addr}（目标 serial={serial}）");
                        break;
                    }
                    continue;
                }

                // Reading the serial string needs an open handle, so each candidate that has a
                // serial is opened first and closed again if it does not match.
                int orc2 = LibUsb.libusb_open(dev, out var h2);
                if (orc2 != 0 || h2 == IntPtr.Zero)
                {
                    LogLine?.Invoke($"libusb_open 失败 bus={bus} addr={addr} rc={orc2}{LibUsbRcName(orc2)}");
                    openFail++;
                    if (_lastOpenFailRc == 0) _lastOpenFailRc = orc2;
                    continue;
                }

                string devSerial = "";
                try
                {
                    var serialBuf = new byte[256];
                    // If the read fails, len is not positive and devSerial stays empty; it then
                    // cannot equal the non-empty target, so the device is closed.
                    int len = LibUsb.libusb_get_string_descriptor_ascii(h2, desc.iSerialNumber, serialBuf, serialBuf.Length);
                    if (len > 0) devSerial = Encoding.ASCII.GetString(serialBuf, 0, len);
                }
                catch (Exception ex)
                {
                    FileLogger.LogWarn(FileLogger.Category.Device, "Open: 读 iSerialNumber 异常：" + ex.Message);
                }

                // The comparison ignores case, so "abc123" matches "ABC123".
                if (string.Equals(devSerial, serial, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = h2;
                    chosenBus = bus;
                    chosenAddr = addr;
                    LogLine?.Invoke($"libusb 辅助强匹配 bus={bus} addr={addr} serial={devSerial}");
                    break;
                }
                else
                {
                    LibUsb.libusb_close(h2);
                    serialMismatch++;
                    LogLine?.Invoke($"libusb 候选 bus={bus} addr={addr} serial={devSerial} ≠ 期望 serial={serial}（open 后回收）");
                }
            }
        }
        finally { LibUsb.libusb_free_device_list(list, 1); }

        if (chosen != IntPtr.Zero)
        {
            bool stored = false;
            lock (_usedLock)
            {
                // If Dispose has already set the flag, the new handle is closed below instead of
                // being registered.
                if (!_disposed) // 已 Dispose 的实例绝不注册为认领者
                {
                    // Overwrites any stale entry for this (bus, address); entries with live owners
                    // were already skipped in the loop.
                    _usedOwners[(chosenBus, chosenAddr)] = new WeakReference<UsbDevice>(this);
                    _myBus = chosenBus;
                    _myAddr = chosenAddr;
                    stored = true;
                }
            }
            if (!stored)
            {
                LogLine?.Invoke("[aoa-libusb] Open 返回时实例已被 Dispose，释放刚开的设备句柄（绝不认领）");
                LibUsb.libusb_close(chosen);
                chosen = IntPtr.Zero;
            }
        }
        else
        {
            // Counts cover this call only; for example, 2 candidates with one owned elsewhere and
            // one failing to open log 1 skip and 1 open failure.
            LogLine?.Invoke($"未匹配 VID:PID={vid:X4}:{pid:X4} serial={serial} 设备：候选 {cand} 个（命中被另一会话认领跳过 {skippedUsed}、libusb_open 失败 {openFail}、serial 不匹配 {serialMismatch}）");
        }
        return chosen;
    }

    /// <summary>libusb 错误码转易读文本。</summary>
    private static string LibUsbRcName(int rc) => rc switch
    {
        0 => "（OK）",
        -1 => "（IO）",
        -3 => "（ACCESS）",
        -4 => "（NO_DEV）",
        -5 => "（NOT_FOUND）",
        -6 => "（BUSY）",
        -11 => "（NO_MEM）",
        -12 => "（NOT_SUPPORTED）",
        _ => "",
    };

    /// <summary>
    /// Releases the interface before closing its handle, and closes the handle before exiting its
    /// context. Each step logs and swallows exceptions so the later steps still run, and zeroed
    /// fields make a repeated call skip the native calls.
    /// </summary>
    private void ReleaseInterface()
    {
        lock (_writeLock)
        {
            if (_interfaceClaimed && _usbHandle != IntPtr.Zero)
            {
                try { LibUsb.libusb_release_interface(_usbHandle, 0); }
                catch (Exception ex) { FileLogger.LogWarn(FileLogger.Category.Device, "ReleaseInterface 异常：" + ex.Message); }
                _interfaceClaimed = false;
            }
            if (_usbHandle != IntPtr.Zero) { try { LibUsb.libusb_close(_usbHandle); } catch (Exception ex) { FileLogger.LogWarn(FileLogger.Category.Device, "libusb_close 异常：" + ex.Message); } _usbHandle = IntPtr.Zero; }
            // 释放本通道自己的 libusb ctx
            if (_usbCtx != IntPtr.Zero) { try { LibUsb.libusb_exit(_usbCtx); } catch (Exception ex) { FileLogger.LogWarn(FileLogger.Category.Device, "libusb_exit 异常：" + ex.Message); } _usbCtx = IntPtr.Zero; }
        }

        // 只移除仍指向本实例的 (bus,addr) 认领记录
        lock (_usedLock)
        {
            // Checks the owner by reference, so an entry that another instance has since
            // registered for the same (bus, address) is left alone.
            if (_myBus != 0 && _usedOwners.TryGetValue((_myBus, _myAddr), out var weakRef)
                && weakRef.TryGetTarget(out var owner) && ReferenceEquals(owner, this))
            {
                _usedOwners.Remove((_myBus, _myAddr));
            }
        }
    }

    public void Dispose()
    {
        // Set before releasing, so an OpenLibUsbDevice finishing on another thread sees the flag
        // under _usedLock and does not register this instance.
        _disposed = true;
        ReleaseInterface();
    }

    /// <summary>
    /// Shared by all instances; weak references let an unreferenced owner be collected, after which
    /// its entry no longer blocks the device.
    /// </summary>
    private static readonly Dictionary<(byte, byte), WeakReference<UsbDevice>> _usedOwners = new Dictionary<(byte, byte), WeakReference<UsbDevice>>();
    /// <summary>
    /// Guards every read and write of _usedOwners.
    /// </summary>
    private static readonly object _usedLock = new object();
}

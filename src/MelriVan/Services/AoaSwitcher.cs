/*
 * Switches an Android device into AOA accessory mode over libusb. It opens the first device with
 * the given vendor and product id, checks that it answers the protocol query, then sends the
 * identification strings and the start request. Each call creates its own libusb context, and the
 * finally block always releases it together with any opened handle. Every failure is logged
 * through Log and returns false.
 */
using System;
using System.Text;
using Usb;
using static MelriVan.Services.Protocol;

namespace MelriVan.Services;

/// <summary>
/// 把普通 Android 设备切到 AOA 配件模式：GET_PROTOCOL(51) → SEND_STRING(52)（厂商、型号、描述、版本、
/// 下载链接）→ START(53)。设备随后以 18D1:2D0x 重新枚举。
/// </summary>
public static class AoaSwitcher
{
    const byte AOA_GET_PROTOCOL = 51;
    const byte AOA_SEND_STRING = 52;
    const byte AOA_START = 53;
    const uint TimeoutMs = 1000;

    public static event Action<string>? Log;

    /// <summary>成功发出 START 并得到应答（Cmd1 ACK）时返回 true。</summary>
    public static bool TrySwitch(int vid, int pid, string? downloadUrl)
    {
        if (LibUsb.libusb_init(out var ctx) != 0) { Log?.Invoke("libusb_init 失败"); return false; }
        nint handle = IntPtr.Zero;
        try
        {
            handle = Open(ctx, vid, pid);
            if (handle == IntPtr.Zero) { Log?.Invoke($"{vid:X4}:{pid:X4} 打开失败"); return false; }

            var ver = new byte[2];
            // Vendor device-to-host request that reads a 2-byte little-endian version; fewer bytes
            // or a version below 1 means no AOA support.
            int rc = LibUsb.libusb_control_transfer(handle, 0xC0, AOA_GET_PROTOCOL, 0, 0, ver, 2, TimeoutMs);
            int protocol = ver[0] | (ver[1] << 8);
            if (rc < 2 || protocol < 1) { Log?.Invoke($"{vid:X4}:{pid:X4} 不支持 AOA（rc={rc} protocol={protocol}）"); return false; }

            // Position in the array is the string index sent in wIndex; null entries, including
            // the last one and a missing downloadUrl, are skipped.
            string?[] strings = { AoaManufacturer, AoaModel, AoaDescription, AoaVersion, downloadUrl, null };
            for (ushort i = 0; i < strings.Length; i++)
            {
                if (strings[i] == null) continue;
                // Each string goes out as UTF-8 with a terminating zero byte.
                var data = Encoding.UTF8.GetBytes(strings[i] + "\0");
                rc = LibUsb.libusb_control_transfer(handle, 0x40, AOA_SEND_STRING, 0, i, data, (ushort)data.Length, TimeoutMs);
                if (rc < 0) { Log?.Invoke($"SEND_STRING[{i}] 失败 rc={rc}"); return false; }
            }

            // Any non-negative return counts as success.
            rc = LibUsb.libusb_control_transfer(handle, 0x40, AOA_START, 0, 0, null, 0, TimeoutMs);
            if (rc < 0) { Log?.Invoke($"START 失败 rc={rc}"); return false; }
            Log?.Invoke($"{vid:X4}:{pid:X4} Cmd1 ACK（AOA v{protocol}）");
            return true;
        }
        finally
        {
            if (handle != IntPtr.Zero) LibUsb.libusb_close(handle);
            LibUsb.libusb_exit(ctx);
        }
    }

    static nint Open(nint ctx, int vid, int pid)
    {
        int cnt = LibUsb.libusb_get_device_list(ctx, out var list);
        // A negative count or null list means no device can be opened.
        if (cnt < 0 || list == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            for (int i = 0; i < cnt; i++)
            {
                // List entries are raw device pointers, one pointer-size apart.
                nint dev = System.Runtime.InteropServices.Marshal.ReadIntPtr(list, i * IntPtr.Size);
                LibUsb.DeviceDescriptor desc = default;
                // Devices whose descriptor cannot be read are skipped.
                if (dev == IntPtr.Zero || LibUsb.libusb_get_device_descriptor(dev, ref desc) != 0) continue;
                if (desc.idVendor != vid || desc.idProduct != pid) continue;
                // If opening a match fails, the search moves on to later devices.
                if (LibUsb.libusb_open(dev, out var h) == 0 && h != IntPtr.Zero) return h;
            }
            return IntPtr.Zero;
        }
        finally { LibUsb.libusb_free_device_list(list, 1); }
    }
}

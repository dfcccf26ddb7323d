/*
 * Declares the native libusb calls used for device enumeration, opening, interface claiming, bulk
 * and control transfers. On platforms other than Windows, it also installs an import resolver so
 * that the shared "libusb-1.0" import name binds to whichever library file actually loads. The
 * resolver must be registered before the first native call, and the static constructor does this.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Usb;

/// <summary>
/// libusb-1.0 的 P/Invoke 声明：UsbDevice 用到的枚举/打开/认领/bulk 调用，以及 AOA 需要的控制传输。
/// Windows 上加载 libusb-1.0.dll，Linux 上加载 libusb-1.0.so.0。
/// </summary>
internal static unsafe class LibUsb
{
    /// <summary>
    /// Every DllImport below uses this exact name, and Resolve compares against it with plain
    /// equality, so both must change together.
    /// </summary>
    private const string Lib = "libusb-1.0";

    static LibUsb()
    {
        // 程序集只能有一个解析器：Windows 上 ProtectLoader 可能已设，默认探测即找到程序旁的 libusb-1.0.dll
        if (!OperatingSystem.IsWindows()) NativeLibrary.SetDllImportResolver(typeof(LibUsb).Assembly, Resolve);
    }

    /// <summary>
    /// The runtime calls this for each native import name of the assembly. Returning zero hands the
    /// name back to the default probing logic.
    /// </summary>
    private static nint Resolve(string name, Assembly asm, DllImportSearchPath? path)
    {
        if (name != Lib) return IntPtr.Zero;
        // Candidates are tried in order and the first successful load wins. If the bare name
        // fails, the versioned .so.0 file is tried, then the .dll name.
        foreach (var candidate in new[] { "libusb-1.0", "libusb-1.0.so.0", "libusb-1.0.dll" })
            if (NativeLibrary.TryLoad(candidate, asm, path, out var h)) return h;
        // When nothing loads, default probing runs next, and a final failure surfaces as
        // DllNotFoundException on the first call.
        return IntPtr.Zero;
    }

    /// <summary>USB 标准设备描述符（18 字节）。</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DeviceDescriptor
    {
        /// <summary>
        /// Pack = 1 and this field order give exactly 18 bytes, which libusb fills through the ref
        /// argument. Reordering fields or changing a field's width breaks the layout.
        /// </summary>
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    [DllImport(Lib)] public static extern int libusb_init(out nint ctx);
    [DllImport(Lib)] public static extern void libusb_exit(nint ctx);
    /// <summary>
    /// The return value is the device count, or a negative libusb error code. The list must be
    /// released with libusb_free_device_list, where a nonzero unrefDevices also drops the device
    /// references.
    /// </summary>
    [DllImport(Lib)] public static extern int libusb_get_device_list(nint ctx, out nint list);
    [DllImport(Lib)] public static extern void libusb_free_device_list(nint list, int unrefDevices);
    [DllImport(Lib)] public static extern int libusb_get_device_descriptor(nint dev, ref DeviceDescriptor desc);
    [DllImport(Lib)] public static extern byte libusb_get_bus_number(nint dev);
    [DllImport(Lib)] public static extern byte libusb_get_device_address(nint dev);
    [DllImport(Lib)] public static extern int libusb_open(nint dev, out nint handle);
    [DllImport(Lib)] public static extern void libusb_close(nint handle);
    [DllImport(Lib)] public static extern int libusb_get_string_descriptor_ascii(nint handle, byte index, byte[] data, int length);
    [DllImport(Lib)] public static extern int libusb_set_auto_detach_kernel_driver(nint handle, int enable);
    [DllImport(Lib)] public static extern int libusb_claim_interface(nint handle, int iface);
    [DllImport(Lib)] public static extern int libusb_release_interface(nint handle, int iface);
    [DllImport(Lib)] public static extern int libusb_kernel_driver_active(nint handle, int iface);
    [DllImport(Lib)] public static extern int libusb_detach_kernel_driver(nint handle, int iface);
    [DllImport(Lib)] public static extern int libusb_bulk_transfer(nint handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    /// <summary>
    /// This overload takes a raw pointer, so the caller must keep the buffer fixed until the call
    /// returns.
    /// </summary>
    [DllImport(Lib)] public static extern int libusb_bulk_transfer(nint handle, byte endpoint, byte* data, int length, out int transferred, uint timeout);
    /// <summary>
    /// data may be null when length is zero, for requests with no data stage.
    /// </summary>
    [DllImport(Lib)] public static extern int libusb_control_transfer(nint handle, byte requestType, byte request, ushort value, ushort index, byte[]? data, ushort length, uint timeout);
}

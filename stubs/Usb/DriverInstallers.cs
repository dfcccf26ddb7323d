// Stand-in for the Windows WinUSB driver install (libwdi's wdi-simple and the SetupDi P/Invoke path):
// no driver can be installed here, so both report failure and say why in the log.
using System;

namespace Usb;

internal static class WdiInstaller
{
    public static bool TryInstall(int vid, int pid) => false;
}

internal static class WinUsbDriverInstaller
{
    public static event Action<string>? Log;

    public static bool TryInstall(int vid, int pid)
    {
        Log?.Invoke($"{vid:X4}:{pid:X4} 驱动安装不可用（本环境无 Windows 驱动安装）");
        return false;
    }
}

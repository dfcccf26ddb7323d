using System.Security.Cryptography;
using System.Text;
using Localization;

namespace App.Models;

/// <summary>
/// Receiver-side device fingerprint: a stable, opaque identifier derived
/// from the registry machine GUID so the raw GUID is never exposed.
///
/// Algorithm: SHA256(salt + lower(trim(machine_guid))) → lowercase hex.
/// The result is computed once per process and cached.
/// </summary>
internal static class MachineId
{
    public static string Value => _lazy.Value;

    /// <summary>
    /// Compute the device fingerprint from the registry machine GUID.
    /// Returns an empty result on any failure.
    /// </summary>
    public static string ReadMachineIdHash()
    {
        try
        {
            return HashMachineGuid(ReadMachineGuid());
        }
        catch
        {
            return UiStrings.ecf();
        }
    }

    /// <summary>
    /// Hashes a given machine GUID; blank input yields an empty result.
    /// </summary>
    public static string HashMachineGuid(string machineGuid)
    {
        // Trimming and lowercasing make GUIDs that differ only in case or surrounding whitespace
        // hash alike.
        var normalized = (machineGuid ?? UiStrings.ecf()).Trim().ToLowerInvariant();
        if (normalized.Length == 0) return UiStrings.ecf();
        var bytes = Encoding.UTF8.GetBytes(UiStrings.gvd() + normalized);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the machine GUID from the 64-bit local-machine registry view.
    /// </summary>
    public static string ReadMachineGuid()
    {
        // Registry64 reads the native view even from a 32-bit process, avoiding the redirected
        // view.
        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(UiStrings.gve());
        // A missing key or a non-string value yields the fallback.
        return key?.GetValue(UiStrings.gvf()) as string ?? UiStrings.ecf();
    }

    /// <summary>
    /// ExecutionAndPublication runs the read once. Because ReadMachineIdHash catches everything, a
    /// failure's fallback stays cached for the process lifetime.
    /// </summary>
    private static readonly Lazy<string> _lazy = new(ReadMachineIdHash, LazyThreadSafetyMode.ExecutionAndPublication);
}

using System.Security.Cryptography;
using System.Text;
using Localization;

namespace App.Models;

/// <summary>
/// Salted SHA256 hashing helpers producing lowercase hex strings.
/// </summary>
internal static class HashUtil
{
    /// <summary>
    /// Hashes <paramref name="salt"/> first, then hashes
    /// <paramref name="value"/> joined with the salt's hash.
    /// </summary>
    public static string ComputeSaltedHash(string value, string salt)
    {
        // A null salt falls back to UiStrings.ecf().
        var saltHash = ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(salt ?? UiStrings.ecf())));
        // A null value concatenates as nothing; the separator and the 64-character salt hash
        // follow it.
        return ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(value + UiStrings.ezm() + saltHash)));
    }

    private static string ToHex(byte[] bytes)
    {
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

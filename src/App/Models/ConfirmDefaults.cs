/*
 * Holds the default confirm page address, read once from UiStrings when the type is first used.
 */
using Localization;

namespace App.Models;

/// <summary>确认页默认地址</summary>
internal static class ConfirmDefaults
{
    public static readonly string DefaultConfirmUrl = UiStrings.DefaultConfirmUrl();
}

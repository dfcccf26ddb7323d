using Localization;

namespace App.Models;

/// <summary>
/// Default endpoint addresses.
/// </summary>
internal static class Endpoints
{
    /// <summary>
    /// Evaluated once when the type initializes, then fixed for the process.
    /// </summary>
    public static readonly string DefaultTcp = UiStrings.gvg();
    public static readonly string DefaultHttp = UiStrings.gvh();
}

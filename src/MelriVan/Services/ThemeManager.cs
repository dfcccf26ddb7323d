/*
 * Swaps the light or dark theme dictionary into the application's merged resources, records the
 * chosen name in Current and raises ThemeChanged. ToggleAndSave flips the theme and persists it to
 * the config. The two key classes hold the resource-key names used inside those dictionaries.
 */
using System;
using System.Linq;
using System.Windows;
using UiStrings = Localization.UiStrings;

namespace MelriVan.Services;

/// <summary>
/// 浅色 / 深色主题：把 Themes/Light.xaml 或 Themes/Dark.xaml 换进 Application.Resources。
/// 深色主题名为 <see cref="UiStrings.eny"/>，其余（含空串）都按浅色处理。
/// </summary>
public static class ThemeManager
{
    public const string Light = "light";

    public static string Current { get; private set; } = Light;

    public static event EventHandler? ThemeChanged;

    public static void Apply(string? theme)
    {
        // Any value other than UiStrings.eny(), including null, falls back to Light, so Current
        // only ever holds one of two names.
        var name = theme == UiStrings.eny() ? UiStrings.eny() : Light;
        var res = Application.Current?.Resources;
        // Without a running Application there is nothing to update, so Current and ThemeChanged
        // stay unchanged.
        if (res == null) return;
        var dict = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/MelriVan;component/Themes/" + (name == Light ? "Light" : "Dark") + ".xaml")
        };
        // Replaces the existing theme dictionary in place, which keeps its position and lookup
        // priority among the merged dictionaries. The first Apply appends instead.
        var old = res.MergedDictionaries.FirstOrDefault(IsThemeDictionary);
        if (old != null) res.MergedDictionaries[res.MergedDictionaries.IndexOf(old)] = dict;
        else res.MergedDictionaries.Add(dict);
        Current = name;
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>切换浅色/深色并写入配置。</summary>
    public static void ToggleAndSave(AppConfig config)
    {
        // Flips based on Current, then copies the resulting name back into the config before
        // saving.
        Apply(Current == UiStrings.eny() ? Light : UiStrings.eny());
        config.Theme = Current;
        ConfigManager.Save(config);
    }

    private static bool IsThemeDictionary(ResourceDictionary d)
    {
        // Matches by URI suffix, ignoring case, so only the two theme files are recognized.
        // Dictionaries without a Source give an empty string and never match.
        var s = d.Source?.OriginalString ?? "";
        return s.EndsWith("Themes/Light.xaml", StringComparison.OrdinalIgnoreCase)
            || s.EndsWith("Themes/Dark.xaml", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>主题字典里画刷、阴影与样式的资源键。</summary>
public static class AppBrushKeys
{
    public const string PanelBg = nameof(PanelBg);
    public const string ShadowLg = nameof(ShadowLg);
    public const string DangerLightBg = nameof(DangerLightBg);
    public const string WarnStrokeAccent = nameof(WarnStrokeAccent);
    public const string DangerAccent = nameof(DangerAccent);
    public const string Danger = nameof(Danger);
    public const string TextSecondary = nameof(TextSecondary);
    public const string TitleBarBtn = nameof(TitleBarBtn);
    public const string PathStyle = nameof(PathStyle);
    public const string PrimaryBtn = nameof(PrimaryBtn);
    public const string DangerOutlineBtn = nameof(DangerOutlineBtn);
}

/// <summary>主题字典里图标几何的资源键。</summary>
public static class AppGeometryKeys
{
    public const string IconClose = nameof(IconClose);
}

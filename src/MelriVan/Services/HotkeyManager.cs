/*
 * Defines the bindable actions, their scopes and default gestures, and turns gesture text into a
 * HotkeyGesture that input code can compare against. ResolveGesture picks the text for an action,
 * preferring a config override over the default. TryParseGesture turns that text into modifiers
 * plus either a key or a supported mouse button. Parsing is strict: unknown or repeated modifiers,
 * bare modifier keys, numeric names and unsupported mouse buttons are all rejected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace MelriVan.Services;

/// <summary>热键作用范围：Mirror 仅在投屏页（第 0 页）生效，Global 任何页面都生效。</summary>
public enum HotkeyScope { Global, Mirror }

/// <summary>一个可绑定热键的动作（Id 也是配置 Hotkeys 里的键）。</summary>
public sealed class HotkeyAction
{
    public string Id { get; }
    public HotkeyScope Scope { get; }
    /// <summary>
    /// Gesture text in the format that TryParseGesture accepts.
    /// </summary>
    public string DefaultGesture { get; }

    public HotkeyAction(string id, HotkeyScope scope, string defaultGesture)
    {
        Id = id; Scope = scope; DefaultGesture = defaultGesture;
    }
}

/// <summary>热键动作 Id。</summary>
public static class HotkeyActions
{
    public const string NextDevice = nameof(NextDevice);
    public const string PrevDevice = nameof(PrevDevice);
    public const string FirstDevice = nameof(FirstDevice);
    public const string SendBack = nameof(SendBack);
    public const string SendHome = nameof(SendHome);
    public const string SendRecent = nameof(SendRecent);
    public const string SendVolUp = nameof(SendVolUp);
    public const string SendVolDown = nameof(SendVolDown);
    public const string FullScreen = nameof(FullScreen);
    public const string AudioForward = nameof(AudioForward);
    public const string VirtualCamera = nameof(VirtualCamera);
    public const string ClipboardSync = nameof(ClipboardSync);
    public const string OpenSettings = nameof(OpenSettings);
    public const string OpenScript = nameof(OpenScript);
    public const string OpenPhrase = nameof(OpenPhrase);
    public const string OpenWireless = nameof(OpenWireless);
}

/// <summary>解析后的手势：修饰键 + 键盘键，或修饰键 + 鼠标中键/侧键。</summary>
public readonly record struct HotkeyGesture(ModifierKeys Modifiers, Key Key, MouseButton? Mouse)
{
    /// <summary>
    /// A gesture bound to a mouse button never matches a key. Modifiers must match exactly, so
    /// Ctrl+Shift+PageDown does not trigger Ctrl+PageDown.
    /// </summary>
    public bool Matches(ModifierKeys modifiers, Key key) => Mouse == null && Key == key && Modifiers == modifiers;
    /// <summary>
    /// Keyboard gestures have a null Mouse value and therefore never equal a button.
    /// </summary>
    public bool Matches(ModifierKeys modifiers, MouseButton button) => Mouse == button && Modifiers == modifiers;
}

/// <summary>热键表：默认手势 + 配置覆盖（AppConfig.Hotkeys，空串 = 禁用）。</summary>
public static class HotkeyManager
{
    /// <summary>按匹配优先顺序排列。</summary>
    public static IReadOnlyList<HotkeyAction> Actions { get; } = new[]
    {
        new HotkeyAction(HotkeyActions.NextDevice, HotkeyScope.Mirror, "Ctrl+PageDown"),
        new HotkeyAction(HotkeyActions.PrevDevice, HotkeyScope.Mirror, "Ctrl+PageUp"),
        new HotkeyAction(HotkeyActions.FirstDevice, HotkeyScope.Mirror, "Ctrl+Home"),
        new HotkeyAction(HotkeyActions.SendBack, HotkeyScope.Mirror, "XButton1"),
        new HotkeyAction(HotkeyActions.SendHome, HotkeyScope.Mirror, "Ctrl+Alt+H"),
        new HotkeyAction(HotkeyActions.SendRecent, HotkeyScope.Mirror, "Ctrl+Alt+R"),
        new HotkeyAction(HotkeyActions.SendVolUp, HotkeyScope.Mirror, "Ctrl+Alt+Up"),
        new HotkeyAction(HotkeyActions.SendVolDown, HotkeyScope.Mirror, "Ctrl+Alt+Down"),
        new HotkeyAction(HotkeyActions.FullScreen, HotkeyScope.Mirror, "F11"),
        new HotkeyAction(HotkeyActions.AudioForward, HotkeyScope.Mirror, "Ctrl+Alt+A"),
        new HotkeyAction(HotkeyActions.VirtualCamera, HotkeyScope.Mirror, "Ctrl+Alt+C"),
        new HotkeyAction(HotkeyActions.ClipboardSync, HotkeyScope.Mirror, "Ctrl+Alt+V"),
        new HotkeyAction(HotkeyActions.OpenSettings, HotkeyScope.Global, "Ctrl+Alt+S"),
        new HotkeyAction(HotkeyActions.OpenScript, HotkeyScope.Global, "Ctrl+Alt+M"),
        new HotkeyAction(HotkeyActions.OpenPhrase, HotkeyScope.Global, "Ctrl+Alt+P"),
        new HotkeyAction(HotkeyActions.OpenWireless, HotkeyScope.Global, "Ctrl+Alt+W"),
    };

    /// <summary>动作当前的手势文本：配置里有覆盖用覆盖（空串 = 禁用，返回 null），否则用默认；未知动作返回 null。</summary>
    public static string? ResolveGesture(AppConfig config, string id)
    {
        // An override wins even for an id absent from Actions; whitespace-only text counts as
        // disabled, the same as an empty string.
        if (config?.Hotkeys != null && config.Hotkeys.TryGetValue(id, out var custom))
            return string.IsNullOrWhiteSpace(custom) ? null : custom;
        // Linear search; the first entry with the id supplies the default.
        foreach (var a in Actions)
            if (a.Id == id) return a.DefaultGesture;
        return null;
    }

    /// <summary>解析「Ctrl+Alt+H」「Shift+F5」「Ctrl+XButton1」这类文本；鼠标只接受中键与两个侧键。</summary>
    public static bool TryParseGesture(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // TrimEntries lets "Ctrl + Alt + H" parse; every part except the last must be a modifier.
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var mods = ModifierKeys.None;
        // The loop stops before the last part, which is the key or mouse button.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var m = parts[i].ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModifierKeys.Control,
                "alt" => ModifierKeys.Alt,
                "shift" => ModifierKeys.Shift,
                "win" or "windows" => ModifierKeys.Windows,
                _ => (ModifierKeys?)null
            };
            // Unknown words and duplicates such as "Ctrl+Control+X" both fail.
            if (m == null || (mods & m.Value) != 0) return false;
            mods |= m.Value;
        }
        var last = parts[^1];
        // A trailing "+", as in "Ctrl+", leaves an empty last part.
        if (last.Length == 0) return false;
        // Enum.TryParse also accepts numbers, so a leading digit is excluded here to stop "1"
        // being read as a MouseButton value.
        if (Enum.TryParse<MouseButton>(last, true, out var mb) && !char.IsDigit(last[0]))
        {
            // Left and Right parse as MouseButton but are refused here.
            if (mb != MouseButton.Middle && mb != MouseButton.XButton1 && mb != MouseButton.XButton2) return false;
            // Key.None accompanies the button in a mouse gesture.
            gesture = new HotkeyGesture(mods, Key.None, mb);
            return true;
        }
        Key key;
        // A single digit maps to the top-row key, so "5" becomes Key.D5. Any other text starting
        // with a digit is refused, because Enum.TryParse would accept it as a raw numeric Key.
        if (last.Length == 1 && char.IsDigit(last[0])) key = Key.D0 + (last[0] - '0');
        else if (char.IsDigit(last[0]) || !Enum.TryParse(last, true, out key)) return false;
        // 单独的修饰键不能作为热键
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System) return false;
        // Example: "Ctrl+Alt+H" yields Modifiers Control|Alt, Key.H and Mouse null.
        gesture = new HotkeyGesture(mods, key, null);
        return true;
    }
}

/*
 * Turns a JSON array of macro steps into flat ActionStep items and then plays them in order as HID
 * calls on a DeviceSession. ParseStep checks and normalizes one JSON object into a caller-supplied
 * ActionStep. It uses CharMap, the modifier/special/function/system key lookups and ParseCombo to
 * resolve keys into HID usages or system codes ahead of time. Execute then dispatches each step by
 * Kind, comparing against the same UiStrings values ParseStep stored, so the two switches must
 * stay in step. Waits and key holds block the calling thread. When keys may be left down, for
 * example on timeout, on a stop on error, or when a text or keypair step fails, Clean calls
 * ReleaseAllKeys.
 */
using System.Text.Json;
using Localization;
using MelriVan.Services;

namespace App.Models;

/// <summary>宏序列执行器：把 JSON 动作数组翻译成手机 HID 调用并按序执行。</summary>
internal static class ActionParser
{
    /// <summary>单次宏最大动作数（防恶意/误传超大数组）。</summary>
    internal const int MaxActions = 64;
    /// <summary>整条序列总耗时上限（毫秒，含所有 wait/tap 等）。</summary>
    internal const int MaxSequenceMs = 60000;
    /// <summary>单段 wait 上限（毫秒）。</summary>
    internal const int MaxWaitMs = 10000;
    /// <summary>type 文本最大字符数。</summary>
    internal const int MaxTextLen = 128;
    /// <summary>组合键默认按下毫秒。</summary>
    internal const int DefaultPressMs = 40;
    /// <summary>press 最小按下毫秒。</summary>
    internal const int MinPressMs = 10;
    /// <summary>press 最大按下毫秒（防误传长按）。</summary>
    internal const int MaxPressMs = 1000;

    /// <summary>CharMap：.NET char -> US 布局 (HID 用法值, 是否带 Shift)。</summary>
    /// <remarks>"带 Shift 才能打"的字符拆成"左 Shift + 裸用法"。这里只覆盖 ASCII 可打印字符。</remarks>
    private static readonly Dictionary<char, (byte Usage, bool Shift)> CharMap = BuildCharMap();

    /// <summary>
    /// Built once at static init; the capacity of 95 matches the entries added below (26 + 26
    /// lowercase/uppercase letters, 10 digits, 10 shifted digits, 22 symbols and space), so every
    /// printable ASCII char from space to tilde is present and nothing else.
    /// </summary>
    private static Dictionary<char, (byte Usage, bool Shift)> BuildCharMap()
    {
        var m = new Dictionary<char, (byte, bool)>(95);
        // 字母 a-z: 04..1D（裸），A-Z 同用法但带 Shift
        for (char c = 'a'; c <= 'z'; c++) m[c] = ((byte)(0x04 + (c - 'a')), false);
        // Uppercase shares the lowercase usage and only sets Shift: 'C' gives 0x04 + ('C' - 'A') =
        // 0x06, the same as 'c', and callers add left Shift around it.
        for (char c = 'A'; c <= 'Z'; c++) m[c] = ((byte)(0x04 + (c - 'A')), true);
        // 数字 1-9: 1E..26；0: 27
        for (char c = '1'; c <= '9'; c++) m[c] = ((byte)(0x1E + (c - '1')), false);
        // '0' comes after '9' in the usage row ('1' is 0x1E, '9' is 0x1E + 8 = 0x26), so it is
        // 0x27 and cannot come from the loop above.
        m['0'] = (0x27, false);
        // Shift+数字 -> 数字字符
        m['!'] = (0x1E, true);
        // Each shifted digit symbol reuses its digit's usage with Shift set, e.g. '!' shares 0x1E
        // with '1'.
        m['@'] = (0x1F, true);
        m['#'] = (0x20, true);
        m['$'] = (0x21, true);
        m['%'] = (0x22, true);
        m['^'] = (0x23, true);
        m['&'] = (0x24, true);
        m['*'] = (0x25, true);
        m['('] = (0x26, true);
        m[')'] = (0x27, true);
        // 符号（裸用法）
        m['-'] = (0x2D, false);
        // Symbols come in pairs on one usage: the bare char has Shift false and its shifted
        // partner has Shift true; keys are exact chars, so lookups are case-sensitive.
        m['_'] = (0x2D, true);
        m['='] = (0x2E, false);
        m['+'] = (0x2E, true);
        m['['] = (0x2F, false);
        m['{'] = (0x2F, true);
        m[']'] = (0x30, false);
        m['}'] = (0x30, true);
        m['\\'] = (0x31, false);
        m['|'] = (0x31, true);
        m[';'] = (0x33, false);
        m[':'] = (0x33, true);
        m['\''] = (0x34, false);
        m['"'] = (0x34, true);
        m['`'] = (0x35, false);
        m['~'] = (0x35, true);
        m[','] = (0x36, false);
        m['<'] = (0x36, true);
        m['.'] = (0x37, false);
        m['>'] = (0x37, true);
        m['/'] = (0x38, false);
        m['?'] = (0x38, true);
        // 空格
        m[' '] = (0x2C, false);
        return m;
    }

    /// <summary>修饰键名（左右 Ctrl/Shift/Alt/GUI）-> HID 用法。</summary>
    internal static bool TryParseModifier(string? name, out byte usage)
    {
        // Matching is plain string equality, so callers must trim and lowercase first, as
        // ParseCombo does; 0 doubles as the not-found marker because every mapped usage is
        // nonzero.
        usage = name switch
        {
            _ when name == UiStrings.frj() || name == UiStrings.fro() => 0xE0, // 左 Ctrl
            _ when name == UiStrings.frq() || name == UiStrings.frr() => 0xE1, // 左 Shift
            _ when name == UiStrings.frk() || name == UiStrings.frt() => 0xE2, // 左 Alt
            _ when name == UiStrings.frl() || name == UiStrings.fru() => 0xE3, // 左 GUI
            _ when name == UiStrings.frp() => 0xE4, // 右 Ctrl
            _ when name == UiStrings.frs() => 0xE5, // 右 Shift
            _ when name == UiStrings.frm() => 0xE6, // 右 Alt
            _ when name == UiStrings.frn() => 0xE7, // 右 GUI
            _ => 0,
        };
        // True only when one of the names above matched.
        return usage != 0;
    }

    /// <summary>命名键 -> 主用法（仅视为非修饰键）。</summary>
    /// <remarks>命中返回 true 且 <paramref name="usage"/> 是用法值；
    /// F1-F12 由特殊规则解析（区间 0x3A-0x45）。</remarks>
    internal static bool TryParseSpecialKey(string? name, out byte usage)
    {
        // Several names may map to one usage; as in TryParseModifier, exact equality is used, so
        // the caller lowercases the name, and 0 means no named key matched.
        usage = name switch
        {
            _ when name == UiStrings.frv() || name == UiStrings.frz() => 0x28, // Enter
            _ when name == UiStrings.fsa() || name == UiStrings.fse() => 0x29, // Escape
            _ when name == UiStrings.fsi() => 0x2A, // Backspace
            _ when name == UiStrings.fsf() => 0x2B, // Tab
            _ when name == UiStrings.frw() => 0x2C, // Space
            _ when name == UiStrings.fsj() => 0x39, // CapsLock
            _ when name == UiStrings.fsl() => 0x46, // PrintScreen
            _ when name == UiStrings.fsm() => 0x47, // ScrollLock
            _ when name == UiStrings.frx() => 0x48, // Pause
            _ when name == UiStrings.fsb() => 0x49, // Insert
            _ when name == UiStrings.fsn() => 0x4A, // Home
            _ when name == UiStrings.fsc() => 0x4B, // PageUp
            _ when name == UiStrings.fsd() || name == UiStrings.fsg() => 0x4C, // Delete
            _ when name == UiStrings.fsh() => 0x4D, // End
            _ when name == UiStrings.fsk() => 0x4E, // PageDown
            _ when name == UiStrings.fry() => 0x4F, // Right
            _ when name == UiStrings.fso() => 0x50, // Left
            _ when name == UiStrings.fsp() => 0x51, // Down
            _ when name == UiStrings.fsq() => 0x52, // Up
            _ when name == UiStrings.fsr() => 0x53, // NumLock
            _ => 0,
        };
        // A named key wins; only unmatched names fall through to the function-key rule.
        if (usage != 0) return true;
        // 未命中命名键时按 fN 形式解析功能键（F1..F12）。
        return TryParseFunctionKey(name, out usage);
    }

    private static bool TryParseFunctionKey(string? name, out byte usage)
    {
        usage = 0;
        // Only a lowercase 'f' followed by one or two more chars qualifies, so "F5" or "f100" fail
        // here; the caller's lowercasing is what lets "F5" through.
        if (name is null || name.Length < 2 || name.Length > 3 || name[0] != 'f') return false;
        var span = name.AsSpan(1);
        if (!int.TryParse(span, out var n) || n is < 1 or > 12) return false;
        // Example "f10": span "10" parses to 10, usage = 0x3A + 9 = 0x43; "f0" and "f13" fail the
        // 1..12 range check.
        usage = (byte)(0x3A + (n - 1));
        return true;
    }

    /// <summary>系统键名 -> 系统键码。</summary>
    internal static bool TryParseSystemKey(string? name, out int code)
    {
        // Codes 11..19 are handed unchanged to SendSystemKey; 0 means unknown. UiStrings.fsn()
        // also names a key in TryParseSpecialKey, and which table applies depends only on the step
        // type.
        code = name switch
        {
            _ when name == UiStrings.fsn() => 11,
            _ when name == UiStrings.fst() => 12,
            _ when name == UiStrings.fsv() => 13,
            _ when name == UiStrings.fsu() => 14,
            _ when name == UiStrings.fsz() || name == UiStrings.eky() || name == UiStrings.fta() => 15,
            _ when name == UiStrings.ekz() || name == UiStrings.fsw() || name == UiStrings.fsx() => 16,
            _ when name == UiStrings.fss() => 17,
            _ when name == UiStrings.fsy() || name == UiStrings.ftc() || name == UiStrings.ftd() => 18,
            _ when name == UiStrings.ftb() || name == UiStrings.fte() || name == UiStrings.ftf() => 19,
            _ => 0,
        };
        return code != 0;
    }

    /// <summary>解析 keypair：形如 "ctrl+c" 或 "ctrl+shift+a" 或单独 "enter"。
    /// 末尾作为主用法（可以是单字符 "c" 或命名键 "enter"/"backspace"/...）。
    /// 返回 (mods 数组, mainUsage, error 为 null 时表示成功)。</summary>
    internal static string? ParseCombo(string? raw, out byte[] modifiers, out byte mainUsage)
    {
        // Outputs are reset first so every early error return leaves no modifiers and a zero main
        // usage.
        modifiers = Array.Empty<byte>();
        mainUsage = 0;
        if (string.IsNullOrWhiteSpace(raw)) return UiStrings.ftg();
        // RemoveEmptyEntries drops blanks, so "ctrl++" becomes just ["ctrl"] and is then refused
        // at the trailing-modifier check; a literal '+' can never be the main key here.
        var parts = raw.Split('+', StringSplitOptions.RemoveEmptyEntries);
        // Reached for input made only of '+' chars, e.g. "+++", which splits into nothing.
        if (parts.Length < 1) return UiStrings.ftg();
        var mods = new List<byte>(parts.Length - 1);
        // 前面的 parts 全部当修饰键解析
        var modParts = parts[..^1];
        foreach (var p in modParts)
        {
            // Each modifier is trimmed and lowercased before lookup, so " Ctrl " matches the same
            // as "ctrl".
            var modName = p.Trim().ToLowerInvariant();
            if (!TryParseModifier(modName, out var modUsage)) return UiStrings.fth() + modName; // unknown modifier
            mods.Add(modUsage);
        }
        // 末尾尽量解析主用法（单字符走 CharMap 会自动拆 + 带 Shift），命名键走 TryParseSpecialKey 直接是主用法。
        var last = parts[^1].Trim();
        // Happens when the last part is only spaces, e.g. "ctrl+ ".
        if (last.Length == 0) return UiStrings.fti();
        // 若末尾即修饰键 -> 认为写错
        if (TryParseModifier(last.ToLowerInvariant(), out _)) return UiStrings.ftj();
        // A single char is looked up before lowercasing, so case decides Shift: "ctrl+a" gives E0
        // with usage 0x04, while "ctrl+A" gives E0, E1 with the same usage.
        if (last.Length == 1)
        {
            var ch = last[0];
            if (!CharMap.TryGetValue(ch, out var entry))
            {
                return UiStrings.ftk() + ch;
            }
            // The implied Shift is appended after the user's modifiers without checking for
            // repeats, so "shift+A" lists 0xE1 twice.
            mainUsage = entry.Usage;
            // 若末尾单字符带 Shift（如 'A'），自动追加左 Shift 修饰键（不改写用户写的 mod）
            if (entry.Shift) mods.Add(0xE1);
        }
        else
        {
            // 命名键：直接用主用法
            if (!TryParseSpecialKey(last.ToLowerInvariant(), out mainUsage)) return UiStrings.ftl() + last.ToLowerInvariant();
        }
        // Modifier order here is the press order used later by ExecuteKeyPair, which releases them
        // in reverse.
        modifiers = mods.ToArray();
        return null;
    }

    /// <summary>parse 一个 JSON 动作元素，构建工作项。失败时返回错误字符串。</summary>
    internal static string? ParseStep(JsonElement el, ActionStep item)
    {
        // Fills the caller's item in place and returns null on success; on failure item may
        // already hold some fields, so a failed item should not be executed.
        if (el.ValueKind != JsonValueKind.Object) return UiStrings.ftm();
        if (!el.TryGetProperty(UiStrings.ftn(), out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return UiStrings.fto();
        // The type is trimmed and lowercased, and Kind is then set to the matching UiStrings value
        // so Execute's comparisons line up.
        var type = (typeEl.GetString() ?? UiStrings.ecf()).Trim().ToLowerInvariant();
        switch (type)
        {
            case var _ when type == UiStrings.ftp():
                item.Kind = UiStrings.ftp();
                // Both coordinates must be numbers in 0..1; TryGetDouble refuses missing,
                // non-numeric or out-of-range values.
                if (!TryGetDouble(el, UiStrings.ekl(), out item.StartX)) return UiStrings.ftw();
                if (!TryGetDouble(el, UiStrings.ftx(), out item.StartY)) return UiStrings.fty();
                // Hold defaults to 60 ms and is clamped to 10..2000: 5 becomes 10, 5000 becomes
                // 2000.
                item.HoldMs = Math.Clamp(GetInt(el, UiStrings.ftz(), 60), MinPressMs, 2000);
                if (!TryGetFingerId(el, out item.FingerId)) return UiStrings.fua();
                return null;
            case var _ when type == UiStrings.ftr():
                item.Kind = UiStrings.ftr();
                if (!TryGetDouble(el, UiStrings.fub(), out item.StartX)) return UiStrings.fuc();
                if (!TryGetDouble(el, UiStrings.fud(), out item.StartY)) return UiStrings.fue();
                if (!TryGetDouble(el, UiStrings.fuf(), out item.EndX)) return UiStrings.fug();
                if (!TryGetDouble(el, UiStrings.fuh(), out item.EndY)) return UiStrings.fui();
                // Speed defaults to 5 and is clamped to 1..10; humanize defaults to on when absent
                // or not a JSON boolean.
                item.Speed = Math.Clamp(GetInt(el, UiStrings.fuj(), 5), 1, 10);
                item.Humanize = GetBool(el, UiStrings.fuk(), true);
                if (!TryGetFingerId(el, out item.FingerId)) return UiStrings.fua();
                return null;
            case var _ when type == UiStrings.epr():
                item.Kind = UiStrings.epr();
                // The text property has the same name as the type string.
                if (!el.TryGetProperty(UiStrings.epr(), out var txtEl) || txtEl.ValueKind != JsonValueKind.String) return UiStrings.ful();
                var s = txtEl.GetString() ?? UiStrings.ecf();
                if (s.Length == 0) return UiStrings.fum();
                // Length is counted in UTF-16 chars, so at most 128 chars pass.
                if (s.Length > MaxTextLen) return UiStrings.fun() + MaxTextLen + UiStrings.ejx();
                foreach (var ch in s)
                {
                    // Any char outside CharMap (non-ASCII, tab, newline) fails the whole step,
                    // though earlier chars stay in item.Chars.
                    if (!CharMap.TryGetValue(ch, out var entry))
                    {
                        return UiStrings.fuo() + ch + UiStrings.fup();
                    }
                    item.Chars.Add((entry.Usage, entry.Shift));
                }
                return null;
            case var _ when type == UiStrings.ftt():
                item.Kind = UiStrings.ftt();
                if (!el.TryGetProperty(UiStrings.fuq(), out var kpEl) || kpEl.ValueKind != JsonValueKind.String) return UiStrings.fur();
                // A missing or non-string key combo is refused before this, so ParseCombo always
                // receives the JSON string; its error is prefixed with this step's message.
                var comboError = ParseCombo(kpEl.GetString() ?? UiStrings.ecf(), out item.Modifiers, out item.MainUsage);
                if (comboError is not null) return UiStrings.fus() + comboError;
                // Press time defaults to 40 ms and is clamped to 10..1000.
                item.PressMs = Math.Clamp(GetInt(el, UiStrings.fut(), DefaultPressMs), MinPressMs, MaxPressMs);
                return null;
            case var _ when type == UiStrings.ftu():
                item.Kind = UiStrings.ftu();
                if (!el.TryGetProperty(UiStrings.ftq(), out var nEl) || nEl.ValueKind != JsonValueKind.String) return UiStrings.fuu();
                // The system key name is normalized like the type before TryParseSystemKey, so
                // case and surrounding spaces do not matter.
                var name = (nEl.GetString() ?? UiStrings.ecf()).Trim().ToLowerInvariant();
                if (!TryParseSystemKey(name, out item.SysCode)) return UiStrings.fuv() + name;
                return null;
            case var _ when type == UiStrings.ftq():
                item.Kind = UiStrings.ftq();
                // A missing usage reads as -1 and fails; 4..231 is accepted, up to 0xE7, the
                // highest modifier usage used above.
                var usage = GetInt(el, UiStrings.fuw(), -1);
                if (usage is < 4 or > 231) return UiStrings.fux();
                item.Usage = (byte)usage;
                // Down defaults to true unless the property is a JSON boolean.
                item.Down = GetBool(el, UiStrings.fsp(), true);
                return null;
            case var _ when type == UiStrings.fts():
                item.Kind = UiStrings.fts();
                // A missing or non-integer value (e.g. 2.5) comes back as -1 and is refused, as
                // are 0 and anything above 10000.
                var ms = GetInt(el, UiStrings.eub(), -1);
                if (ms is < 1 or > MaxWaitMs) return UiStrings.fuy() + MaxWaitMs + UiStrings.ejx();
                item.Ms = ms;
                return null;
            case var _ when type == UiStrings.ftv():
                // This kind carries no fields.
                item.Kind = UiStrings.ftv();
                return null;
            default:
                return UiStrings.fuz() + type;
        }
    }

    /// <summary>解析 0-1 比例 double；ok 时写 out。</summary>
    private static bool TryGetDouble(JsonElement el, string name, out double v)
    {
        // v is written even when out of range, but the false result makes ParseStep return an
        // error, so that value is never used; e.g. 1.2 is refused.
        v = -1;
        if (el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out v))
        {
            return v is >= 0 and <= 1;
        }
        return false;
    }

    /// <summary>按名解析多指 tap 的手指编号。缺省或非数字都视为 0（兼容旧脚本），超范围返回 false。</summary>
    private static bool TryGetFingerId(JsonElement el, out int fingerId)
    {
        // A missing or non-integer id reads as 0; -1 or 10 return false and fail the step.
        fingerId = GetInt(el, UiStrings.fva(), 0);
        return fingerId is >= 0 and <= 9;
    }

    /// <summary>按名解析 int；缺省则 fallback。</summary>
    private static int GetInt(JsonElement el, string name, int fallback)
    {
        // Only JSON numbers are read; a numeric string like "5" falls back.
        if (el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number)
        {
            // GetInt32 throws for non-integral values or values outside int range, e.g. 2.5 or
            // 1e10, and both then fall back.
            try { return p.GetInt32(); }
            catch { return fallback; }
        }
        return fallback;
    }

    /// <summary>按名解析 bool；缺省则 fallback。</summary>
    private static bool GetBool(JsonElement el, string name, bool fallback)
    {
        // Only literal JSON true/false count; "true" as a string or 1 falls back.
        if (el.TryGetProperty(name, out var p))
        {
            if (p.ValueKind == JsonValueKind.True) return true;
            if (p.ValueKind == JsonValueKind.False) return false;
        }
        return fallback;
    }

    /// <summary>把已 parse 好的动作列表串行执行；超时 / out-of-range 坐标 / iOS 拒绝返回错误。</summary>
    internal static ActionResult Execute(DeviceSession session, List<ActionStep> actions, bool stopOnError)
    {
        // Elapsed time is checked only before a step starts, so a step begun just under 60000 ms
        // still runs fully; with a 10000 ms wait the total can reach about 70 s.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int executed = 0; int firstBadIndex = -1; string? firstBadReason = null;
        for (int i = 0; i < actions.Count; i++)
        {
            if (sw.ElapsedMilliseconds > MaxSequenceMs)
            {
                // The reported index is the first step that did not run.
                return Clean(i, UiStrings.fvb(), executed, true, session);
            }
            var item = actions[i];
            // Branches that return bool all map failure to the same message; text and keypair
            // return their own message for the exact HID call that failed.
            string? err = item.Kind switch
            {
                _ when item.Kind == UiStrings.ftp() => session.Hid.SendTap(item.StartX, item.StartY, session.IsLandscape, item.HoldMs, item.FingerId) ? null : UiStrings.fvc(),
                _ when item.Kind == UiStrings.ftr() => ExecuteSwipe(session, item) ? null : UiStrings.fvc(),
                _ when item.Kind == UiStrings.epr() => ExecuteText(session, item),
                _ when item.Kind == UiStrings.ftt() => ExecuteKeyPair(session, item),
                _ when item.Kind == UiStrings.ftu() => session.Hid.SendSystemKey(item.SysCode) ? null : UiStrings.fvc(),
                _ when item.Kind == UiStrings.ftq() => session.Hid.SendKeyboardKey(item.Usage, item.Down) ? null : UiStrings.fvc(),
                _ when item.Kind == UiStrings.fts() => ExecuteWait(item.Ms),
                _ when item.Kind == UiStrings.ftv() => session.Hid.ReleaseAllKeys() ? null : UiStrings.fvc(),
                _ => UiStrings.fvd() + item.Kind,
            };
            if (err is null)
            {
                // Executed counts only steps that succeeded, not steps attempted.
                executed++;
            }
            else
            {
                // The timeout and stop-on-error paths call ReleaseAllKeys. When errors are
                // collected instead, a failed text or keypair step, which may leave Shift or
                // modifiers down, releases them before the loop goes on.
                if (stopOnError) return Clean(i, err, executed, true, session);
                // Clean's result is discarded here; it is called only to release keys, and tap,
                // swipe and other failures release nothing.
                if (item.Kind == UiStrings.epr() || item.Kind == UiStrings.ftt()) Clean(i, err, executed, true, session);
                // Only the first failure is kept: for five steps where steps 1 and 3 fail, the
                // result is Ok false, Index 1, Executed 3.
                if (firstBadIndex < 0) { firstBadIndex = i; firstBadReason = err; }
            }
        }
        // On full success ReleaseAllKeys is not called, so a key left down by a raw key step stays
        // down after the sequence.
        return firstBadIndex < 0 ? new(true, -1, null, executed) : new(false, firstBadIndex, firstBadReason, executed);
    }

    /// <summary>swipe：直接走 SendSwipe。返回是否发送成功。</summary>
    private static bool ExecuteSwipe(DeviceSession session, ActionStep item)
    {
        // speed（1..10）按比例反表达 durationMs：speed=5 即默认 ~300ms 持续；150ms..1500ms 范围内自定。
        int dur = Math.Clamp(1500 / Math.Clamp(item.Speed, 1, 10), 40, 5000);
        // The duration is 1500 / speed with integer division: speed 1 gives 1500 ms, 5 gives 300
        // ms, 10 gives 150 ms, so the 40..5000 clamp does not change any result.
        return session.Hid.SendSwipe(item.StartX, item.StartY, item.EndX, item.EndY, session.IsLandscape, dur, item.Humanize, item.FingerId);
    }

    /// <summary>字符串逐字符注入：复用 CharMap 的查表 + 修饰键拆分策略；任一字符失败 fail-fast。</summary>
    private static string? ExecuteText(DeviceSession session, ActionStep item)
    {
        // Each char runs Shift down, key down, 22 ms, key up, Shift up, 18 ms, about 40 ms plus
        // call time, so 128 chars take at least 5.1 s.
        foreach (var (usage, shift) in item.Chars)
        {
            // An early return here can leave Shift or the key down; Execute releases all keys for
            // a failed text step.
            if (shift && !session.Hid.SendKeyboardKey(0xE1, true)) return UiStrings.fve();
            if (!session.Hid.SendKeyboardKey(usage, true)) return UiStrings.fvf();
            ExecuteWait(22);
            if (!session.Hid.SendKeyboardKey(usage, false)) return UiStrings.fvg();
            if (shift && !session.Hid.SendKeyboardKey(0xE1, false)) return UiStrings.fvh();
            ExecuteWait(18); // 逐字节节流，避免 iPad 因键盘缓冲积压丢键
        }
        return null;
    }

    /// <summary>keypair：先按下所有修饰键 -> 主用法按下 press 毫秒 -> 主用法释放 -> 逆序释放修饰键。</summary>
    private static string? ExecuteKeyPair(DeviceSession session, ActionStep item)
    {
        // Modifiers go down in order and come up in reverse. If a press fails midway, the earlier
        // ones stay down until Execute's ReleaseAllKeys for the failed step.
        foreach (var mod in item.Modifiers)
            if (!session.Hid.SendKeyboardKey(mod, true)) return UiStrings.fvi();
        // This 12 ms pause happens even when there are no modifiers.
        ExecuteWait(12); // 给 iPad 内核一帧让修饰键稳定，再按主键避免某些系统快捷键判定丢失
        if (!session.Hid.SendKeyboardKey(item.MainUsage, true)) return UiStrings.fvf();
        // The main key is held for PressMs, so the step lasts at least 12 + PressMs ms.
        ExecuteWait(item.PressMs);
        if (!session.Hid.SendKeyboardKey(item.MainUsage, false)) return UiStrings.fvg();
        // Release mirrors the press order: "ctrl+shift+a" goes down E0, E1, main, then up main,
        // E1, E0.
        for (int k = item.Modifiers.Length - 1; k >= 0; k--)
            if (!session.Hid.SendKeyboardKey(item.Modifiers[k], false)) return UiStrings.fvj();
        return null;
    }

    /// <summary>ms 等待 —— 阻塞当前线程，始终返回 null。</summary>
    private static string? ExecuteWait(int ms)
    {
        // Blocks the calling thread for the whole wait; values come from ParseStep (1..10000 or
        // clamped press and hold times) or fixed pacing delays.
        Thread.Sleep(ms);
        return null;
    }

    /// <summary>超时/中断时清理 —— 强制释放任何还没自然 up 的键/手指，返回失败结果。</summary>
    private static ActionResult Clean(int index, string reason, int executed, bool releaseAll, DeviceSession session)
    {
        // Every call in this class passes true.
        if (releaseAll)
        {
            // An exception from the release is swallowed so the failure result is still returned;
            // its bool result is ignored.
            try { session.Hid.ReleaseAllKeys(); } catch { /* 忽略 */ }
        }
        return new(false, index, reason, executed);
    }

    /// <summary>每条工作项的平铺解释器形态 —— 把 JSON 数组 + 类型分支结果统一平铺，方便循环内一次性 dispatch。</summary>
    internal sealed class ActionStep
    {
        /// <summary>动作类型（已规范化的类型名）。</summary>
        internal string Kind { get; set; } = UiStrings.ecf();
        /// <summary>tap/swipe 起点 +0..1 比例。</summary>
        internal double StartX;
        /// <summary>
        /// Both start coordinates keep the 0..1 fraction accepted by TryGetDouble; orientation is
        /// applied only when the tap or swipe is sent.
        /// </summary>
        internal double StartY;
        /// <summary>tap 按下毫秒（10..2000）。</summary>
        internal int HoldMs = 60;
        /// <summary>多指手指编号（0-based，0..9）。@remarks 仅 tap/swipe 用；缺省为 0。</summary>
        internal int FingerId = 0;
        /// <summary>swipe 终点 +0..1 比例。</summary>
        internal double EndX;
        /// <summary>
        /// Used only by swipe steps, with the same 0..1 range as the start point.
        /// </summary>
        internal double EndY;
        /// <summary>text 解析后的按键序列（字符用法 + 是否带 Shift）。</summary>
        internal List<(byte Usage, bool Shift)> Chars = new();
        /// <summary>keypair 的修饰键用法（0..N 槽）+ 主用法（单字符用法 / 命名键用法）。</summary>
        internal byte[] Modifiers = Array.Empty<byte>();
        /// <summary>
        /// Holds either the CharMap usage of a single char or a named or function key usage; it is
        /// nonzero whenever ParseCombo succeeded.
        /// </summary>
        internal byte MainUsage;
        /// <summary>keypair 主键按下 -> 释放间隔（毫秒，10..1000）。</summary>
        internal int PressMs = DefaultPressMs;
        /// <summary>swipe 模式：speed 1..10（值越大越快，speed 5 ≈ 300ms）。</summary>
        internal int Speed = 5;
        /// <summary>swipe 模式：humanize 开关（默认开）。</summary>
        internal bool Humanize = true;
        /// <summary>系统键码。</summary>
        internal int SysCode;
        /// <summary>key 用法（4..231）；down 接收 true/false：true=按下，false=释放。</summary>
        internal byte Usage;
        /// <summary>
        /// A raw key step with Down false releases a key pressed by an earlier step, so a key can
        /// stay down across steps until then or until ReleaseAllKeys.
        /// </summary>
        internal bool Down = true;
        /// <summary>wait 毫秒（1..10000）。</summary>
        internal int Ms;
    }

    /// <summary>执行结果记录。</summary>
    internal sealed record ActionResult(bool Ok, int Index, string? Detail, int Executed);
}

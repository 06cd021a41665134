/*
 * Turns shortcut text into a registered Windows hotkey and compares it against WPF key events.
 * Register validates and canonicalizes the text, then converts it to modifier flags and a
 * virtual-key code. It registers these with the window's handle and hooks that window's message
 * loop, and WndProc runs the stored action when the matching hotkey message arrives. The handle,
 * source and action are set together only after a successful registration, and Unregister clears
 * all of them. For in-window use, TryNormalize produces canonical text, which ToKeys parses back
 * into WPF values for Matches.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace FolderSpaceDetective.Services;

/// <summary>
/// The system-wide search shortcut, and the parsing and matching of the in-window shortcuts.
/// Gesture text is canonical as "Ctrl+Alt+Shift+Win+Key" with the modifiers in that order. The
/// text methods are pure string logic; only the Key-based methods load WPF types.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Passed to RegisterHotKey and checked against wParam in WndProc; since the id is fixed, an
    /// instance holds one global shortcut at a time.
    /// </summary>
    private const int HotkeyId = 0x4653;
    /// <summary>
    /// The WM_HOTKEY window message.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Sets the canonical order; indexes match the modifier indexes in TryNormalize and the flags
    /// array in FormatGesture.
    /// </summary>
    private static readonly string[] ModifierNames = { "Ctrl", "Alt", "Shift", "Win" };
    private static readonly Dictionary<string, string> KeyNames = BuildKeyNames();
    private HwndSource? _source;
    private IntPtr _handle;
    private Action? _onPressed;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why registration failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Needs the owner's window handle, so call it from SourceInitialized or later. The action
    /// runs on the window's UI thread.
    /// </summary>
    public bool Register(Window owner, string gesture, Action onPressed, out string error)
    {
        // Runs before any check, so even a rejected gesture leaves the earlier shortcut
        // unregistered.
        Unregister();
        if (!TryNormalizeGesture(gesture ?? "", out var normalized, out error))
            return false;
        // Placed after parsing, so problems in the gesture text are reported first.
        if (!OperatingSystem.IsWindows())
        {
            error = "A global shortcut can only be registered on Windows.";
            return false;
        }
        // The handle stays zero until the window's source has been created.
        var handle = new WindowInteropHelper(owner).Handle;
        if (handle == IntPtr.Zero)
        {
            error = "The window is not ready to receive a global shortcut.";
            return false;
        }
        ToKeys(normalized, out var modifiers, out var key);
        // MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8; MOD_NOREPEAT 0x4000 stops auto-repeat.
        uint flags = 0x4000 | ((modifiers & ModifierKeys.Alt) != 0 ? 1u : 0) | ((modifiers & ModifierKeys.Control) != 0 ? 2u : 0) |
                     ((modifiers & ModifierKeys.Shift) != 0 ? 4u : 0) | ((modifiers & ModifierKeys.Windows) != 0 ? 8u : 0);
        // KeyInterop.VirtualKeyFromKey turns the WPF key into the Win32 virtual-key code.
        if (!RegisterHotKey(handle, HotkeyId, flags, (uint)KeyInterop.VirtualKeyFromKey(key)))
        {
            // Read straight after the failing call, before anything else can overwrite the last
            // error.
            error = $"The shortcut {normalized} could not be registered. It may already be used by another program. ({new Win32Exception(Marshal.GetLastWin32Error()).Message})";
            return false;
        }
        _handle = handle;
        _onPressed = onPressed;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);
        return true;
    }

    public void Unregister()
    {
        if (_handle != IntPtr.Zero)
            UnregisterHotKey(_handle, HotkeyId);
        // Removing the hook stops the old action from running after unregistering.
        _source?.RemoveHook(WndProc);
        _source = null;
        _handle = IntPtr.Zero;
        _onPressed = null;
    }

    public void Dispose() => Unregister();

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // wParam carries the hotkey id, so hotkey messages with other ids are left unhandled.
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId && _onPressed is { } action)
        {
            handled = true;
            action();
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Uses the global rules, so a gesture without a modifier never matches here.
    /// </summary>
    public static bool MatchesGesture(string gesture, KeyEventArgs e) =>
        TryNormalizeGesture(gesture ?? "", out var normalized, out _) && Matches(normalized, e);

    /// <summary>
    /// Accepts gestures without a modifier; modifiers must still match exactly, so "Enter" does
    /// not fire on Shift+Enter.
    /// </summary>
    public static bool MatchesLocalGesture(string gesture, KeyEventArgs e) =>
        TryNormalizeLocalGesture(gesture ?? "", out var normalized, out _) && Matches(normalized, e);

    public static bool TryNormalizeGesture(string value, out string normalized, out string error) =>
        TryNormalize(value, false, out normalized, out error);

    public static bool TryNormalizeLocalGesture(string value, out string normalized, out string error) =>
        TryNormalize(value, true, out normalized, out error);

    /// <summary>
    /// A key outside the supported list keeps its WPF name, which the normalizers then refuse.
    /// </summary>
    public static string FormatGesture(ModifierKeys modifiers, Key key)
    {
        var flags = new[] { ModifierKeys.Control, ModifierKeys.Alt, ModifierKeys.Shift, ModifierKeys.Windows };
        var parts = ModifierNames.Where((_, i) => (modifiers & flags[i]) != 0).ToList();
        // Reverse lookup of the canonical name whose Key equals key; Distinct drops the duplicates
        // the aliases add. For example, Key.D5 gives "5" and Key.Back gives "Backspace".
        parts.Add(KeyNames.Values.Distinct().FirstOrDefault(name => ToKey(name) == key) ?? key.ToString());
        return string.Join("+", parts);
    }

    private static bool Matches(string normalized, KeyEventArgs e)
    {
        ToKeys(normalized, out var modifiers, out var key);
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // still compares F.
        var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
        // Exact equality, so an extra modifier that is held down prevents a match.
        return pressed == key && Keyboard.Modifiers == modifiers;
    }

    private static void ToKeys(string normalized, out ModifierKeys modifiers, out Key key)
    {
        // Canonical text always ends with the key, so every part before the last one is a
        // modifier, and "Win" falls to the default arm.
        var parts = normalized.Split('+');
        modifiers = ModifierKeys.None;
        foreach (var part in parts[..^1])
            modifiers |= part switch { "Ctrl" => ModifierKeys.Control, "Alt" => ModifierKeys.Alt, "Shift" => ModifierKeys.Shift, _ => ModifierKeys.Windows };
        key = ToKey(parts[^1]);
    }

    private static Key ToKey(string name) => name switch
    {
        { Length: 1 } when char.IsDigit(name[0]) => Key.D0 + (name[0] - '0'),
        "Backspace" => Key.Back,
        _ => Enum.Parse<Key>(name)
    };

    private static bool TryNormalize(string value, bool allowUnmodified, out string normalized, out string error)
    {
        normalized = "";
        // Splitting on '+' means the plus key itself must be written as OemPlus or Add; trimming
        // accepts "Ctrl + F".
        var parts = (value ?? "").Split('+').Select(p => p.Trim()).ToList();
        // Only empty or all-white-space input gives a single empty part.
        if (parts.Count == 1 && parts[0].Length == 0)
        {
            error = "Enter a shortcut, for example Ctrl+Alt+F.";
            return false;
        }
        var modifiers = new bool[ModifierNames.Length];
        string? key = null;
        foreach (var part in parts)
        {
            // Case-insensitive, and repeats set the same flag, so "ctrl+Control+F" becomes
            // "Ctrl+F".
            int modifier = part.ToLowerInvariant() switch { "ctrl" or "control" => 0, "alt" => 1, "shift" => 2, "win" or "windows" => 3, _ => -1 };
            if (modifier >= 0)
                modifiers[modifier] = true;
            else if (key != null)
            {
                error = $"\"{value}\" names more than one key. Use modifiers plus one key, for example Ctrl+Alt+F.";
                return false;
            }
            else if (!KeyNames.TryGetValue(part, out key))
            {
                // An empty part, as in "Ctrl++F", reaches this branch when no key has been seen
                // yet.
                error = part.Length == 0 ? $"\"{value}\" is not a valid shortcut." : $"\"{part}\" is not a key that can be used in a shortcut.";
                return false;
            }
        }
        // The text held only modifiers, such as "Ctrl+Alt".
        if (key == null)
        {
            error = $"\"{value}\" has no key. Add a key after the modifiers, for example Ctrl+Alt+F.";
            return false;
        }
        // Only the global form requires a modifier; the local form accepts a bare key such as
        // "Enter".
        if (!allowUnmodified && !modifiers.Any(m => m))
        {
            error = "Add Ctrl, Alt, Shift or Win to this shortcut.";
            return false;
        }
        // Rebuilt in ModifierNames order, with the key's canonical name: "shift+ctrl+pgdn" becomes
        // "Ctrl+Shift+PageDown".
        normalized = string.Join("+", ModifierNames.Where((_, i) => modifiers[i]).Append(key));
        error = "";
        return true;
    }

    /// <summary>
    /// Every accepted spelling, case-insensitive, mapped to its canonical name.
    /// </summary>
    private static Dictionary<string, string> BuildKeyNames()
    {
        // Each canonical name must convert to a Key through ToKey.
        var canonical = new List<string>
        {
            "Enter", "Escape", "Tab", "Space", "Backspace", "Delete", "Insert", "Home", "End", "PageUp", "PageDown",
            "Up", "Down", "Left", "Right", "PrintScreen", "Pause", "Multiply", "Add", "Subtract", "Decimal", "Divide",
            "OemPlus", "OemMinus", "OemComma", "OemPeriod", "OemQuestion", "OemTilde", "OemOpenBrackets",
            "OemCloseBrackets", "OemPipe", "OemQuotes", "OemSemicolon", "OemBackslash"
        };
        canonical.AddRange(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()));
        // Digit names "0" to "9", which ToKey maps to D0 to D9.
        canonical.AddRange(Enumerable.Range(0, 10).Select(d => d.ToString()));
        canonical.AddRange(Enumerable.Range(0, 10).Select(d => "NumPad" + d));
        canonical.AddRange(Enumerable.Range(1, 24).Select(n => "F" + n));
        var names = canonical.ToDictionary(n => n, n => n, StringComparer.OrdinalIgnoreCase);
        // These aliases resolve to canonical names; the dictionary ignores case, so "esc" also
        // works.
        foreach (var (alias, name) in new[] { ("Return", "Enter"), ("Esc", "Escape"), ("Del", "Delete"), ("Ins", "Insert"), ("Back", "Backspace"),
                     ("PgUp", "PageUp"), ("Prior", "PageUp"), ("PgDn", "PageDown"), ("Next", "PageDown") })
            names[alias] = name;
        // Accepts WPF's own names, from "D0" to "D9", for the top-row digits.
        for (int d = 0; d < 10; d++)
            names["D" + d] = d.ToString();
        return names;
    }
}

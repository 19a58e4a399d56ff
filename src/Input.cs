using System.Runtime.InteropServices;

namespace EdgeOS.App;

/// <summary>Keys and text for the panel's key buttons, as if typed on the keyboard, and locking the PC.</summary>
internal static class Input
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    // The union is as large as its largest member, the mouse input.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    private static readonly Dictionary<string, ushort> Modifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = 0x11, ["control"] = 0x11, ["shift"] = 0x10, ["alt"] = 0x12,
        ["win"] = 0x5B, ["meta"] = 0x5B,
    };

    private static readonly Dictionary<string, ushort> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["esc"] = 0x1B, ["escape"] = 0x1B, ["enter"] = 0x0D, ["return"] = 0x0D, ["tab"] = 0x09,
        ["space"] = 0x20, ["backspace"] = 0x08, ["delete"] = 0x2E, ["del"] = 0x2E, ["insert"] = 0x2D,
        ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21, ["pagedown"] = 0x22,
        ["up"] = 0x26, ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27,
        ["printscreen"] = 0x2C, ["capslock"] = 0x14, ["pause"] = 0x13,
        ["volumeup"] = 0xAF, ["volumedown"] = 0xAE, ["volumemute"] = 0xAD, ["mute"] = 0xAD,
        ["medianext"] = 0xB0, ["mediaprev"] = 0xB1, ["mediastop"] = 0xB2, ["mediaplaypause"] = 0xB3, ["playpause"] = 0xB3,
    };

    // Keys that Windows reports with the extended-key flag; without it, Num Lock turns arrows into digits.
    private static readonly HashSet<ushort> Extended = new() { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0x2C, 0x5B };

    /// <summary>The virtual keys of a combo such as "ctrl+shift+esc": the modifiers, then the key.
    /// Null with the name of the part that is not a key.</summary>
    internal static (List<ushort>? keys, string error) Parse(string combo)
    {
        var parts = combo.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return (null, "No keys.");
        var keys = new List<ushort>();
        foreach (var p in parts)
        {
            if (Modifiers.TryGetValue(p, out var vk) || Keys.TryGetValue(p, out vk)) { }
            else if (p.Length == 1 && char.IsLetterOrDigit(p[0]) && p[0] < 128) vk = char.ToUpperInvariant(p[0]);
            else if (p.Length is 2 or 3 && (p[0] is 'f' or 'F') && int.TryParse(p[1..], out var n) && n is >= 1 and <= 24) vk = (ushort)(0x6F + n);
            else return (null, $"Unknown key \"{p}\".");
            keys.Add(vk);
        }
        return (keys, "");
    }

    /// <summary>Presses the combo: modifiers down, the key down and up, modifiers up, as one input.</summary>
    public static (bool ok, string error) SendCombo(string combo)
    {
        var (keys, error) = Parse(combo);
        if (keys == null) return (false, error);
        var events = keys.Select(k => Key(k, false)).Concat(Enumerable.Reverse(keys).Select(k => Key(k, true))).ToArray();
        var sent = SendInput((uint)events.Length, events, Marshal.SizeOf<INPUT>());
        return sent == events.Length ? (true, "") : (false, "Windows did not take the keys.");
    }

    /// <summary>Types the text as Unicode key events, whatever the keyboard layout.</summary>
    public static void TypeText(string text)
    {
        if (text.Length == 0) return;
        var events = text.SelectMany(c => new[] { Unicode(c, false), Unicode(c, true) }).ToArray();
        SendInput((uint)events.Length, events, Marshal.SizeOf<INPUT>());
    }

    public static bool Lock() => LockWorkStation();

    private static INPUT Key(ushort vk, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT
        {
            wVk = vk,
            dwFlags = (up ? KEYEVENTF_KEYUP : 0) | (Extended.Contains(vk) ? KEYEVENTF_EXTENDEDKEY : 0),
        } },
    };

    private static INPUT Unicode(char c, bool up) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0) } },
    };
}

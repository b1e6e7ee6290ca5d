using System.Runtime.InteropServices;

namespace IsleCompanion.Services;

/// <summary>
/// Reads whether a key or mouse button is held, from the operating system, by the Win32
/// virtual-key codes that AppSettings stores: GetAsyncKeyState on Windows, the X11 keymap on
/// Linux (the display named by DISPLAY). The hotkey and push-to-talk services poll it, so keys
/// are seen while another window (the game) has focus.
/// </summary>
internal static class KeyboardState
{
    private static readonly object Gate = new();
    private static nint _display;
    private static string? _displayName;
    private static bool _opened;
    private static bool _xinput;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string? name);

    [DllImport("libX11.so.6")]
    private static extern int XQueryKeymap(nint display, byte[] keys);

    [DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(nint display, nuint keysym);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XQueryExtension(nint display, string name, out int opcode, out int firstEvent, out int firstError);

    [DllImport("libX11.so.6")]
    private static extern int XFree(nint data);

    [DllImport("libXi.so.6")]
    private static extern int XIQueryVersion(nint display, ref int major, ref int minor);

    [DllImport("libXi.so.6")]
    private static extern int XIQueryPointer(nint display, int deviceId, nint window, out nint root, out nint child,
        out double rootX, out double rootY, out double x, out double y, out ButtonState buttons, out ModifierState modifiers, out ModifierState group);

    private struct ButtonState
    {
        public int MaskLength;
        public nint Mask;
    }

    private struct ModifierState
    {
        public int Base, Latched, Locked, Effective;
    }

    /// <summary>
    /// Null when keys can be read; otherwise why not, for the services' status lines.
    /// </summary>
    public static string? Unavailable
    {
        get
        {
            if (OperatingSystem.IsWindows()) return null;
            if (!OperatingSystem.IsLinux()) return "Global hotkeys are not available on this system.";
            return Display() != 0 ? null : "Global hotkeys need an X11 display (DISPLAY is not set or cannot be opened).";
        }
    }

    /// <summary>
    /// True when the key and every modifier in the RegisterHotKey mask (Alt 0x1, Ctrl 0x2,
    /// Shift 0x4, Win 0x8) are held. Zero means "not set" and is never down.
    /// </summary>
    public static bool IsChordDown(int virtualKey, int modifiers)
    {
        if (virtualKey == 0) return false;
        if ((modifiers & 0x1) != 0 && !IsDown(0x12)) return false;
        if ((modifiers & 0x2) != 0 && !IsDown(0x11)) return false;
        if ((modifiers & 0x4) != 0 && !IsDown(0x10)) return false;
        if ((modifiers & 0x8) != 0 && !IsDown(0x5B)) return false;
        return IsDown(virtualKey);
    }

    public static bool IsDown(int virtualKey)
    {
        if (OperatingSystem.IsWindows())
            return (GetAsyncKeyState(virtualKey) & 0x8000) != 0 ||
                (virtualKey == 0x5B && (GetAsyncKeyState(0x5C) & 0x8000) != 0);

        lock (Gate)
        {
            var display = Display();
            if (display == 0) return false;
            // Middle, Mouse 4 and Mouse 5 are X buttons 2, 8 and 9.
            if (virtualKey is 0x04 or 0x05 or 0x06)
                return IsButtonDown(display, virtualKey == 0x04 ? 2 : virtualKey + 3);

            var keys = new byte[32];
            XQueryKeymap(display, keys);
            foreach (var keysym in KeysymsFor(virtualKey))
            {
                var code = XKeysymToKeycode(display, keysym);
                if (code != 0 && (keys[code >> 3] & (1 << (code & 7))) != 0) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Mouse 4 and 5 are only in the XInput 2 button state, not in the core pointer mask. Device 2 is
    /// the virtual core pointer, which every pointer's buttons reach.
    /// </summary>
    private static bool IsButtonDown(nint display, int button)
    {
        if (!_xinput ||
            XIQueryPointer(display, 2, XDefaultRootWindow(display), out _, out _, out _, out _, out _, out _, out var buttons, out _, out _) == 0)
            return false;
        try
        {
            return button >> 3 < buttons.MaskLength && (Marshal.ReadByte(buttons.Mask, button >> 3) & (1 << (button & 7))) != 0;
        }
        finally
        {
            XFree(buttons.Mask);
        }
    }

    /// <summary>
    /// The connection to the display DISPLAY names, opened again when DISPLAY changes.
    /// </summary>
    private static nint Display()
    {
        var name = Environment.GetEnvironmentVariable("DISPLAY");
        lock (Gate)
        {
            if (_opened && name == _displayName) return _display;
            _opened = true;
            _displayName = name;
            _display = CallXLibrary(() => string.IsNullOrEmpty(name) ? 0 : XOpenDisplay(name));
            // XInput 2 requests are only made after the server has agreed to version 2.0.
            int major = 2, minor = 0;
            _xinput = _display != 0 && XQueryExtension(_display, "XInputExtension", out _, out _, out _) != 0 &&
                CallXLibrary(() => XIQueryVersion(_display, ref major, ref minor) == 0 ? 1 : 0) == 1;
            return _display;
        }
    }

    /// <summary>
    /// Zero when the X library (libX11, or libXi for the mouse buttons) is not installed.
    /// </summary>
    private static nint CallXLibrary(Func<nint> call)
    {
        try
        {
            return call();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The X keysyms of a virtual key: both sides of a modifier, lower-case letters, and the
    /// keys SettingsView can capture.
    /// </summary>
    private static nuint[] KeysymsFor(int vk) => vk switch
    {
        0x10 => [0xFFE1, 0xFFE2],
        0x11 => [0xFFE3, 0xFFE4],
        0x12 => [0xFFE9, 0xFFEA, 0xFE03],
        0x5B => [0xFFEB, 0xFFEC],
        >= 0x41 and <= 0x5A => [(nuint)(vk + 0x20)],
        >= 0x30 and <= 0x39 or 0x20 => [(nuint)vk],
        >= 0x60 and <= 0x69 => [(nuint)(0xFFB0 + vk - 0x60)],
        >= 0x70 and <= 0x87 => [(nuint)(0xFFBE + vk - 0x70)],
        0x09 or 0x0D or 0x08 or 0x13 => [(nuint)(0xFF00 + vk)],
        >= 0x21 and <= 0x28 => [X11Navigation[vk - 0x21]],
        _ => OtherKeysyms.TryGetValue(vk, out var keysym) ? [keysym] : []
    };

    // Page Up, Page Down, End, Home, Left, Up, Right, Down.
    private static readonly nuint[] X11Navigation = [0xFF55, 0xFF56, 0xFF57, 0xFF50, 0xFF51, 0xFF52, 0xFF53, 0xFF54];

    private static readonly Dictionary<int, nuint> OtherKeysyms = new()
    {
        [0x2E] = 0xFFFF, [0x2D] = 0xFF63, [0x14] = 0xFFE5, [0x90] = 0xFF7F, [0x91] = 0xFF14, [0x2C] = 0xFF61,
        [0x6A] = 0xFFAA, [0x6B] = 0xFFAB, [0x6D] = 0xFFAD, [0x6E] = 0xFFAE, [0x6F] = 0xFFAF,
        [0xBA] = ';', [0xBB] = '=', [0xBC] = ',', [0xBD] = '-', [0xBE] = '.', [0xBF] = '/', [0xC0] = '`',
        [0xDB] = '[', [0xDC] = '\\', [0xDD] = ']', [0xDE] = '\''
    };
}

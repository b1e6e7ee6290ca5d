/*
 * Lets the user pick hotkeys and voice settings: a Set button records which of four hotkey slots
 * is waiting, and the next key or mouse button press on the view is turned into a Windows
 * virtual-key code, a modifier mask and a display string. Those three values go to the view model,
 * which decides whether to accept them. Capture ends when the view model accepts a key, Escape is
 * pressed or a Clear button is clicked. The tunnelling handlers registered in the constructor see
 * input before child controls do, and they ignore everything while no capture is pending.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.Generic;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Records which hotkey slot the next key or mouse press fills. None means no capture is in
    /// progress, and both input handlers then return at once.
    /// </summary>
    private enum CaptureTarget { None, Map, Prime, Voice, VoiceDeafen }
    private CaptureTarget _captureTarget = CaptureTarget.None;

    public SettingsView()
    {
        InitializeComponent();
        // Capture the key on both the page and content tunnel in case the
        // selected combobox ordinarily consumes normal typing events.
        AddHandler(InputElement.KeyDownEvent, OnHotkeyKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The pointer handler also tunnels, so middle and side mouse buttons are seen before any
        // child control can mark them handled.
        AddHandler(InputElement.PointerPressedEvent, OnHotkeyPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void RefreshAudioDevices_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => (DataContext as SettingsViewModel)?.ReloadAudioDevices();

    /// <summary>
    /// The handler is async void because it is an event handler; the button click only starts the
    /// view model's async apply.
    /// </summary>
    private async void ApplyAudioDevices_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            await vm.ApplyAudioDevicesAsync();
    }
    private void PushToTalkMode_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => (DataContext as SettingsViewModel)?.SetVoiceMode(openMic: false);
    private void OpenMicMode_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => (DataContext as SettingsViewModel)?.SetVoiceMode(openMic: true);
    private void SetVoiceHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.Voice;
        (DataContext as SettingsViewModel)?.BeginVoiceCapture();
        // Moves keyboard focus onto the view so that key presses are routed to it while capture
        // waits.
        Focus();
    }
    private void ClearVoiceHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.None;
        (DataContext as SettingsViewModel)?.ClearVoiceHotkey();
    }
    private void SetVoiceDeafenHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.VoiceDeafen;
        (DataContext as SettingsViewModel)?.BeginVoiceDeafenCapture();
        Focus();
    }
    private void ClearVoiceDeafenHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.None;
        (DataContext as SettingsViewModel)?.ClearVoiceDeafenHotkey();
    }

    private void SetMapHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.Map;
        if (DataContext is SettingsViewModel settings)
        {
            // Resets the voice capture button's label before map capture starts.
            settings.VoiceCaptureButtonText = "Set Hotkey";
            settings.BeginMapCapture();
        }
        Focus();
    }

    private void SetPrimeHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.Prime;
        if (DataContext is SettingsViewModel settings)
        {
            settings.VoiceCaptureButtonText = "Set Hotkey";
            settings.BeginPrimeCapture();
        }
        Focus();
    }

    private void ClearMapHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.None;
        (DataContext as SettingsViewModel)?.ClearHotkey(isMap: true);
    }

    private void ClearPrimeHotkey_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _captureTarget = CaptureTarget.None;
        (DataContext as SettingsViewModel)?.ClearHotkey(isMap: false);
    }

    // Mouse buttons often reserve KeyDown, especially Mouse 4/5. Track the pressed
    // state directly from the hardware pointer and prevent the normal Back/Forward
    // page navigation from firing while the capture is active.
    private void OnHotkeyPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Also returns when the DataContext is not a SettingsViewModel, so there is nowhere to
        // store a result.
        if (_captureTarget == CaptureTarget.None || DataContext is not SettingsViewModel settings)
            return;

        var point = e.GetCurrentPoint(this);
        var properties = point.Properties;
        int virtualKey;
        string buttonName;
        // Checks are ordered Mouse 4, Mouse 5, then middle. If several buttons are down at once,
        // the first match wins.
        if (properties.IsXButton1Pressed)
        {
            virtualKey = 0x05; // VK_XBUTTON1
            buttonName = "Mouse 4";
        }
        else if (properties.IsXButton2Pressed)
        {
            virtualKey = 0x06; // VK_XBUTTON2
            buttonName = "Mouse 5";
        }
        else if (properties.IsMiddleButtonPressed)
        {
            virtualKey = 0x04; // VK_MBUTTON
            buttonName = "Middle Mouse";
        }
        else
        {
            // Left and right clicks fall through here unhandled, so ordinary buttons, including
            // the Clear buttons, still work during a capture.
            return;
        }

        // KeyModifiers is a flags enum, so ToString gives text such as "Control, Shift", which
        // GetWindowsModifiers turns into 0x2 | 0x4 = 0x6.
        int modifiers = GetWindowsModifiers(e.KeyModifiers.ToString());
        string display = BuildDisplay(modifiers, buttonName);
        bool captured = _captureTarget switch
        {
            CaptureTarget.Voice => settings.AssignVoiceHotkey(virtualKey, modifiers, display),
            CaptureTarget.VoiceDeafen => settings.AssignVoiceDeafenHotkey(virtualKey, modifiers, display),
            CaptureTarget.Map => settings.AssignHotkey(true, virtualKey, modifiers, display),
            CaptureTarget.Prime => settings.AssignHotkey(false, virtualKey, modifiers, display),
            _ => false
        };
        // If the view model rejects the combination, the target stays set so the user can try
        // another button or key.
        if (captured)
            _captureTarget = CaptureTarget.None;
        // Marked handled even when the view model rejects the press, so a side button never
        // triggers Back/Forward while capture is pending.
        e.Handled = true;
    }

    private void OnHotkeyKeyDown(object? sender, KeyEventArgs e)
    {
        if (_captureTarget == CaptureTarget.None || DataContext is not SettingsViewModel settings)
            return;

        // Matching works on the Key enum's name, so the helpers below compare strings rather than
        // enum values.
        string keyName = e.Key.ToString();
        if (string.Equals(keyName, "Escape", System.StringComparison.OrdinalIgnoreCase))
        {
            // Escape cancels the capture and can never itself be bound as a hotkey.
            _captureTarget = CaptureTarget.None;
            settings.CancelCapture();
            e.Handled = true;
            return;
        }

        // A lone Ctrl, Shift, Alt or Win press is swallowed, and capture keeps waiting. The held
        // modifier is read later from KeyModifiers when the main key arrives.
        if (IsModifierKey(keyName))
        {
            e.Handled = true;
            return;
        }

        if (!TryGetVirtualKey(keyName, out int virtualKey, out string friendlyKeyName))
        {
            // Capture stays active after this message, so the next press is tried straight away.
            settings.HotkeyStatus = "That key cannot be registered by Windows. Try another key or combination.";
            e.Handled = true;
            return;
        }

        int modifiers = GetWindowsModifiers(e.KeyModifiers.ToString());
        string display = BuildDisplay(modifiers, friendlyKeyName);
        if (_captureTarget == CaptureTarget.Voice || _captureTarget == CaptureTarget.VoiceDeafen)
        {
            // Voice and deafen slots use their own assign methods. Map and prime share
            // AssignHotkey, told apart by a flag.
            bool captured = _captureTarget == CaptureTarget.Voice
                ? settings.AssignVoiceHotkey(virtualKey, modifiers, display)
                : settings.AssignVoiceDeafenHotkey(virtualKey, modifiers, display);
            if (captured)
                _captureTarget = CaptureTarget.None;
        }
        else
        {
            bool isMapHotkey = _captureTarget == CaptureTarget.Map;
            if (settings.AssignHotkey(isMapHotkey, virtualKey, modifiers, display))
                _captureTarget = CaptureTarget.None;
        }
        // Every key press is marked handled while capture is active, so the focused control never
        // acts on a key meant as a hotkey.
        e.Handled = true;
    }

    /// <summary>
    /// This is a substring test, so names such as "LeftCtrl", "RightShift" or "LeftAlt" all count
    /// as modifiers.
    /// </summary>
    private static bool IsModifierKey(string keyName)
        => keyName.Contains("Ctrl", System.StringComparison.OrdinalIgnoreCase)
        || keyName.Contains("Control", System.StringComparison.OrdinalIgnoreCase)
        || keyName.Contains("Shift", System.StringComparison.OrdinalIgnoreCase)
        || keyName.Contains("Alt", System.StringComparison.OrdinalIgnoreCase)
        || keyName.Contains("Meta", System.StringComparison.OrdinalIgnoreCase)
        || keyName == "LWin" || keyName == "RWin";

    // Windows RegisterHotKey modifiers: MOD_ALT=0x1, MOD_CONTROL=0x2,
    // MOD_SHIFT=0x4, MOD_WIN=0x8.
    private static int GetWindowsModifiers(string modifiers)
    {
        // "Win" is matched as well as "Meta", so either spelling sets the 0x8 bit.
        int result = 0;
        if (modifiers.Contains("Alt", System.StringComparison.OrdinalIgnoreCase)) result |= 0x1;
        if (modifiers.Contains("Control", System.StringComparison.OrdinalIgnoreCase) ||
            modifiers.Contains("Ctrl", System.StringComparison.OrdinalIgnoreCase)) result |= 0x2;
        if (modifiers.Contains("Shift", System.StringComparison.OrdinalIgnoreCase)) result |= 0x4;
        if (modifiers.Contains("Meta", System.StringComparison.OrdinalIgnoreCase) ||
            modifiers.Contains("Win", System.StringComparison.OrdinalIgnoreCase)) result |= 0x8;
        return result;
    }

    /// <summary>
    /// Order is fixed at Ctrl, Alt, Shift, Win, whatever order the bits were set in. For example,
    /// mask 0x6 with key "F5" gives "Ctrl + Shift + F5".
    /// </summary>
    private static string BuildDisplay(int modifiers, string keyName)
    {
        var parts = new System.Collections.Generic.List<string>();
        if ((modifiers & 0x2) != 0) parts.Add("Ctrl");
        if ((modifiers & 0x1) != 0) parts.Add("Alt");
        if ((modifiers & 0x4) != 0) parts.Add("Shift");
        if ((modifiers & 0x8) != 0) parts.Add("Win");
        parts.Add(keyName);
        return string.Join(" + ", parts);
    }

    // Converts Avalonia's physical enum names into Win32 virtual-key codes.
    // Letters/digits deliberately rely on their matching Win32 ASCII codes.
    private static bool TryGetVirtualKey(string keyName, out int virtualKey, out string friendlyName)
    {
        // Defaults mean an unmatched name returns false with virtual key 0 and the raw name as its
        // friendly form.
        virtualKey = 0;
        friendlyName = keyName;
        // A single-letter name such as "A" uses its upper-case character code, 0x41, as the
        // virtual key.
        if (keyName.Length == 1 && char.IsLetter(keyName[0]))
        {
            friendlyName = keyName.ToUpperInvariant();
            virtualKey = friendlyName[0];
            return true;
        }
        // Top-row digits are named "D0" to "D9". "D7" maps to 0x30 + 7 = 0x37 and displays as "7".
        if (keyName.Length == 2 && keyName[0] == 'D' && char.IsDigit(keyName[1]))
        {
            friendlyName = keyName[1].ToString();
            virtualKey = 0x30 + (keyName[1] - '0');
            return true;
        }
        // The slice skips the six characters of "NumPad", so "NumPad3" parses 3 and maps to 0x60 +
        // 3 = 0x63. "NumLock" fails the prefix test and reaches the table below.
        if (keyName.StartsWith("NumPad", System.StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(keyName[6..], out int numpad) && numpad is >= 0 and <= 9)
        {
            friendlyName = $"Num {numpad}";
            virtualKey = 0x60 + numpad;
            return true;
        }
        // A bare "F" fails the parse because nothing follows it, and names such as "Home" or "End"
        // don't start with F. "F5" maps to 0x70 + 5 − 1 = 0x74, and only F1 to F24 are accepted.
        if (keyName.StartsWith('F') &&
            int.TryParse(keyName[1..], out int function) && function is >= 1 and <= 24)
        {
            friendlyName = $"F{function}";
            virtualKey = 0x70 + function - 1;
            return true;
        }

        // Several entries list two spellings for the same key, for example "Back" or "Backspace",
        // so either Key enum name maps to one code and label.
        var known = keyName switch
        {
            "Space" => (0x20, "Space"),
            "Tab" => (0x09, "Tab"),
            "Enter" or "Return" => (0x0D, "Enter"),
            "Back" or "Backspace" => (0x08, "Backspace"),
            "Delete" => (0x2E, "Delete"),
            "Insert" => (0x2D, "Insert"),
            "Home" => (0x24, "Home"),
            "End" => (0x23, "End"),
            "PageUp" or "Prior" => (0x21, "Page Up"),
            "PageDown" or "Next" => (0x22, "Page Down"),
            "Left" => (0x25, "Left Arrow"),
            "Up" => (0x26, "Up Arrow"),
            "Right" => (0x27, "Right Arrow"),
            "Down" => (0x28, "Down Arrow"),
            "Capital" or "CapsLock" => (0x14, "Caps Lock"),
            "NumLock" => (0x90, "Num Lock"),
            "Scroll" or "ScrollLock" => (0x91, "Scroll Lock"),
            "Pause" => (0x13, "Pause"),
            "PrintScreen" or "Snapshot" => (0x2C, "Print Screen"),
            "Add" => (0x6B, "Num +"),
            "Subtract" => (0x6D, "Num -"),
            "Multiply" => (0x6A, "Num *"),
            "Divide" => (0x6F, "Num /"),
            "Decimal" => (0x6E, "Num ."),
            "OemSemicolon" or "Oem1" => (0xBA, ";"),
            "OemPlus" => (0xBB, "+"),
            "OemComma" => (0xBC, ","),
            "OemMinus" => (0xBD, "-"),
            "OemPeriod" => (0xBE, "."),
            "OemQuestion" or "Oem2" => (0xBF, "/"),
            "OemTilde" or "Oem3" => (0xC0, "`"),
            "OemOpenBrackets" or "Oem4" => (0xDB, "["),
            "OemPipe" or "Oem5" => (0xDC, "\\"),
            "OemCloseBrackets" or "Oem6" => (0xDD, "]"),
            "OemQuotes" or "Oem7" => (0xDE, "'"),
            _ => (0, keyName)
        };
        (virtualKey, friendlyName) = known;
        // Only the default arm yields 0, so any name not matched above returns false.
        return virtualKey != 0;
    }
}

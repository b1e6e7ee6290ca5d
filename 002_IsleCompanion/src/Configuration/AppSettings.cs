/*
 * Holds the user's settings as plain properties with defaults; if an instance is filled by
 * deserialization, properties missing from the input keep these defaults. Each hotkey is stored as
 * a Windows virtual-key code, modifier flags and a display string.
 */
using System.Text.Json;

namespace IsleCompanion.Configuration;

public class AppSettings
{
    /// <summary>
    /// Has no initializer, so it is null until set.
    /// </summary>
    public string LastSeasonalDecoration { get; set; }
    public int MapRefreshIntervalSeconds { get; set; } = 5;
    public bool MapLocationNamesEnabled { get; set; } = true;
    /// <summary>
    /// 0x4D is the M key, and modifiers 0x0003 combine Alt (1) and Control (2), which matches the
    /// display text below.
    /// </summary>
    public int MapOverlayHotkeyVirtualKey { get; set; } = 0x4D;
    public int MapOverlayHotkeyModifiers { get; set; } = 0x0003;
    public string MapOverlayHotkeyDisplay { get; set; } = "Ctrl + Alt + M";
    public int PrimeTrackerHotkeyVirtualKey { get; set; } = 0x50;
    public int PrimeTrackerHotkeyModifiers { get; set; } = 0x0003;
    public string PrimeTrackerHotkeyDisplay { get; set; } = "Ctrl + Alt + P";
    public bool ShowDeafenOverlay { get; set; } = true;
    public bool VoiceSettingsEnabled { get; set; }
    public bool VoiceOpenMic { get; set; }
    public string VoicePushToTalkDisplay { get; set; } = "Not set";
    /// <summary>
    /// Key and modifiers default to 0, which matches the "Not set" display above.
    /// </summary>
    public int VoicePushToTalkVirtualKey { get; set; }
    public int VoicePushToTalkModifiers { get; set; }
    public int VoiceDeafenHotkeyVirtualKey { get; set; } = 0x44;
    public int VoiceDeafenHotkeyModifiers { get; set; } = 0x0003;
    public string VoiceDeafenHotkeyDisplay { get; set; } = "Ctrl + Alt + D";
    public double VoicePlaybackVolume { get; set; } = 100;
    public double VoiceMicrophoneVolume { get; set; } = 100;
    public string VoiceInputDeviceId { get; set; } = "";
    public string VoiceInputDeviceName { get; set; } = "System Default";
    public string VoiceOutputDeviceId { get; set; } = "";
    public string VoiceOutputDeviceName { get; set; } = "System Default";
}

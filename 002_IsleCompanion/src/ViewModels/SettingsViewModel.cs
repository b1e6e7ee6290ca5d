/*
 * Backs the settings page by mirroring the shared settings object from SettingsService into
 * observable properties and writing every user change straight back into it. Each change is saved
 * at once and then pushed live: overlay and deafen keys go through OverlayHotkeyService, while
 * voice mode and volumes go through VoiceControlService via SaveVoiceSettings. A key binding is
 * set in two steps: a Begin*Capture call only switches button and status text, then the caller
 * reports the pressed key to an Assign* method, or calls CancelCapture or a Clear* method. Audio
 * devices are listed by ReloadAudioDevices, and ApplyAudioDevicesAsync saves the chosen pair and
 * reconnects voice through the Mumble publisher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Configuration;
using IsleCompanion.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IsleCompanion.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Every method edits _settingsService.Settings in place and then calls Save, so this object is
    /// the single source the observable properties are copied from.
    /// </summary>
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Apply returns a status string, which the hotkey methods show directly in HotkeyStatus.
    /// </summary>
    private readonly OverlayHotkeyService _hotkeyService;
    private readonly VoiceControlService _voiceControlService;
    private readonly MumblePositionPublisher _mumblePositionPublisher;

    /// <summary>
    /// The constructor fills these backing fields directly, so no change notifications or
    /// On...Changed hooks run during construction; the volume hooks therefore do not save on
    /// startup.
    /// </summary>
    [ObservableProperty] private string _mapHotkeyDisplay;
    [ObservableProperty] private string _primeHotkeyDisplay;
    [ObservableProperty] private string _voicePushToTalkDisplay;
    [ObservableProperty] private string _voiceDeafenHotkeyDisplay;
    /// <summary>
    /// Every writer sets IsPushToTalk and IsOpenMic as opposites of each other.
    /// </summary>
    [ObservableProperty] private bool _isPushToTalk;
    [ObservableProperty] private bool _isOpenMic;
    [ObservableProperty] private double _voicePlaybackVolume;
    [ObservableProperty] private double _voiceMicrophoneVolume;
    [ObservableProperty] private AudioDeviceOption _selectedInputDevice;
    [ObservableProperty] private AudioDeviceOption _selectedOutputDevice;
    /// <summary>
    /// True while ApplyAudioDevicesAsync is awaiting; it blocks a second apply from starting.
    /// </summary>
    [ObservableProperty] private bool _isApplyingAudioDevices;

    /// <summary>
    /// Assigned only when the constructor receives both a theme API and a session; otherwise it is
    /// left unassigned.
    /// </summary>
    public AppThemesViewModel AppThemes { get; }

    /// <summary>
    /// Has no backing field and reads through to the settings. The setter returns early when the
    /// value is unchanged, so it skips both the save and the notification.
    /// </summary>
    public bool ShowDeafenOverlay
    {
        get => _settingsService.Settings.ShowDeafenOverlay;
        set
        {
            if (value == ShowDeafenOverlay) return;
            _settingsService.Settings.ShowDeafenOverlay = value;
            _settingsService.Save();
            OnPropertyChanged(nameof(ShowDeafenOverlay));
        }
    }

    public MumblePositionPublisher VoicePublisher => _mumblePositionPublisher;
    /// <summary>
    /// The toolkit generates commands from these methods, and each one forwards to the publisher
    /// without changing any status text.
    /// </summary>
    [RelayCommand] private Task ConnectVoiceAsync() => VoicePublisher.ConnectVoiceAsync();
    [RelayCommand] private Task DisconnectVoiceAsync() => VoicePublisher.DisconnectVoiceAsync();
    [RelayCommand] private void OpenVoiceSettings() => VoicePublisher.OpenVoiceSettings();
    /// <summary>
    /// This is created by the field initializer, which runs before the constructor body, so the
    /// constructor's ReloadAudioDevices call can already use it.
    /// </summary>
    private readonly MumbleAudioDeviceService _audioDeviceService = new();

    [ObservableProperty] private string _mapCaptureButtonText = "Set Hotkey";
    [ObservableProperty] private string _primeCaptureButtonText = "Set Hotkey";
    [ObservableProperty] private string _hotkeyStatus = "Press each saved hotkey once to open its overlay and again to close it.";
    [ObservableProperty] private string _voiceCaptureButtonText = "Set Hotkey";
    [ObservableProperty] private string _voiceDeafenCaptureButtonText = "Set Hotkey";
    [ObservableProperty] private string _voiceStatus = "Choose Push to Talk or Open Mic. Voice settings save automatically.";
    /// <summary>
    /// Both lists start empty rather than null, so FirstOrDefault in ApplyAudioDevicesAsync works
    /// even if no listing has succeeded.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AudioDeviceOption> _inputDevices = Array.Empty<AudioDeviceOption>();
    [ObservableProperty] private IReadOnlyList<AudioDeviceOption> _outputDevices = Array.Empty<AudioDeviceOption>();

    public SettingsViewModel(
        SettingsService settingsService,
        OverlayHotkeyService hotkeyService,
        VoiceControlService voiceControlService,
        MumblePositionPublisher mumblePositionPublisher,
        EvolutionApiService? themeApi = null,
        AuthSession? themeSession = null)
    {
        _settingsService = settingsService;
        _hotkeyService = hotkeyService;
        _voiceControlService = voiceControlService;
        _mumblePositionPublisher = mumblePositionPublisher;

        if (themeApi != null && themeSession != null)
            AppThemes = new AppThemesViewModel(themeApi, themeSession, null);

        AppSettings settings = settingsService.Settings;
        _mapHotkeyDisplay = settings.MapOverlayHotkeyDisplay;
        _primeHotkeyDisplay = settings.PrimeTrackerHotkeyDisplay;
        _voicePushToTalkDisplay = settings.VoicePushToTalkDisplay;
        _voiceDeafenHotkeyDisplay = settings.VoiceDeafenHotkeyDisplay;
        _isOpenMic = settings.VoiceOpenMic;
        _isPushToTalk = !settings.VoiceOpenMic;
        _voicePlaybackVolume = settings.VoicePlaybackVolume;
        _voiceMicrophoneVolume = settings.VoiceMicrophoneVolume;
        // Called last because it reads the saved device ids, and it sets properties through their
        // generated setters.
        ReloadAudioDevices();
    }

    /// <summary>
    /// If listing throws, any lists not yet replaced keep their earlier values (the empty arrays at
    /// startup), and the status shows the exception message.
    /// </summary>
    public void ReloadAudioDevices()
    {
        try
        {
            AppSettings settings = _settingsService.Settings;
            InputDevices = _audioDeviceService.GetInputDevices();
            OutputDevices = _audioDeviceService.GetOutputDevices();
            // A saved id that is no longer listed comes back as an "Unavailable" placeholder, so
            // the user can see which device has gone missing.
            SelectedInputDevice = SelectSavedDevice(InputDevices, settings.VoiceInputDeviceId, settings.VoiceInputDeviceName);
            SelectedOutputDevice = SelectSavedDevice(OutputDevices, settings.VoiceOutputDeviceId, settings.VoiceOutputDeviceName);
            VoiceStatus = "Audio devices refreshed. Choose devices and click Apply & Reconnect.";
        }
        catch (System.Exception exception)
        {
            VoiceStatus = "Windows could not list the audio devices: " + exception.Message;
        }
    }

    public async Task ApplyAudioDevicesAsync()
    {
        // A call made while an apply is already running returns at once; the finally block clears
        // the flag even when the reconnect fails.
        if (IsApplyingAudioDevices) return;

        // Falls back from the current selection to the first listed device and then to
        // SystemDefault, so both input and output always have a value.
        AudioDeviceOption input = SelectedInputDevice ?? InputDevices.FirstOrDefault() ?? AudioDeviceOption.SystemDefault;
        AudioDeviceOption output = SelectedOutputDevice ?? OutputDevices.FirstOrDefault() ?? AudioDeviceOption.SystemDefault;

        IsApplyingAudioDevices = true;
        VoiceStatus = "Applying microphone and speaker choices, then reconnecting voice...";
        try
        {
            AppSettings settings = _settingsService.Settings;
            // The device choice is saved before reconnecting, so it persists even when the
            // reconnect throws; the failure message in the catch block relies on this order.
            // An "Unavailable" placeholder (neither listed nor the default) keeps its saved name.
            settings.VoiceInputDeviceId = input.Id;
            settings.VoiceInputDeviceName = input.IsDefault || InputDevices.Contains(input) ? input.Name : settings.VoiceInputDeviceName;
            settings.VoiceOutputDeviceId = output.Id;
            settings.VoiceOutputDeviceName = output.IsDefault || OutputDevices.Contains(output) ? output.Name : settings.VoiceOutputDeviceName;
            _settingsService.Save();

            // The reconnect takes the chosen option objects rather than rereading the settings.
            await _audioDeviceService.ApplyAndReconnectAsync(input, output, _mumblePositionPublisher);
            VoiceStatus = $"Voice reconnected with microphone: {input.Name}; speakers: {output.Name}.";
        }
        catch (System.Exception exception)
        {
            VoiceStatus = "The device choice was saved, but voice could not reconnect: " + exception.Message;
        }
        finally
        {
            IsApplyingAudioDevices = false;
        }
    }

    /// <summary>
    /// Opens the same Mumble settings as the OpenVoiceSettings command, but also updates
    /// VoiceStatus.
    /// </summary>
    public void OpenMumbleForBetaTesting()
    {
        _mumblePositionPublisher.OpenVoiceSettings();
        VoiceStatus = "Mumble opened for beta troubleshooting. Normal players will not need this tool.";
    }

    /// <summary>
    /// Matches the saved id case-insensitively against the listed devices. If no device matches but
    /// an id was saved, it returns a placeholder that keeps that id and shows "Unavailable: "
    /// before the saved name. Because the placeholder is not in the list, applying it writes the
    /// same id back and keeps the saved name.
    /// </summary>
    private static AudioDeviceOption SelectSavedDevice(
        IReadOnlyList<AudioDeviceOption> devices,
        string? savedId,
        string savedName)
    {
        AudioDeviceOption? saved = devices.FirstOrDefault(device => string.Equals(device.Id, savedId, StringComparison.OrdinalIgnoreCase));
        if (saved != null) return saved;

        // An empty or whitespace id counts as no saved choice, so the first listed device is used,
        // or SystemDefault when the list is empty.
        if (!string.IsNullOrWhiteSpace(savedId))
            return new AudioDeviceOption(savedId!, "Unavailable: " + savedName, false);

        return devices.FirstOrDefault() ?? AudioDeviceOption.SystemDefault;
    }

    /// <summary>
    /// Only changes text: it marks Push to Talk as listening and resets the other three capture
    /// buttons.
    /// </summary>
    public void BeginVoiceCapture()
    {
        VoiceCaptureButtonText = "Listening...";
        MapCaptureButtonText = "Set Hotkey";
        PrimeCaptureButtonText = "Set Hotkey";
        VoiceDeafenCaptureButtonText = "Set Hotkey";
        VoiceStatus = "Listening for Push to Talk. Press Esc to cancel.";
    }

    public void BeginVoiceDeafenCapture()
    {
        VoiceDeafenCaptureButtonText = "Listening...";
        VoiceCaptureButtonText = "Set Hotkey";
        MapCaptureButtonText = "Set Hotkey";
        PrimeCaptureButtonText = "Set Hotkey";
        VoiceStatus = "Listening for Toggle Deafen. Press Esc to cancel.";
    }

    /// <summary>
    /// A conflict means the same virtual key with the same modifiers. For example, a key already
    /// used alone by the Map overlay can still be taken here together with a modifier. On rejection
    /// nothing is saved and the method returns false.
    /// </summary>
    public bool AssignVoiceDeafenHotkey(int virtualKey, int modifiers, string display)
    {
        AppSettings settings = _settingsService.Settings;
        bool usedByOverlay = (settings.MapOverlayHotkeyVirtualKey == virtualKey && settings.MapOverlayHotkeyModifiers == modifiers)
            || (settings.PrimeTrackerHotkeyVirtualKey == virtualKey && settings.PrimeTrackerHotkeyModifiers == modifiers);
        bool usedByPushToTalk = settings.VoicePushToTalkVirtualKey == virtualKey && settings.VoicePushToTalkModifiers == modifiers;
        if (usedByOverlay || usedByPushToTalk)
        {
            VoiceStatus = "That key is already assigned. Choose another Toggle Deafen key.";
            return false;
        }

        settings.VoiceDeafenHotkeyVirtualKey = virtualKey;
        settings.VoiceDeafenHotkeyModifiers = modifiers;
        settings.VoiceDeafenHotkeyDisplay = display;
        VoiceDeafenHotkeyDisplay = display;
        VoiceDeafenCaptureButtonText = "Set Hotkey";
        _settingsService.Save();
        VoiceStatus = "Toggle Deafen is active on " + display + ".";
        // The deafen key is registered through the overlay hotkey service rather than voice
        // control, so HotkeyStatus is replaced by that service's result.
        HotkeyStatus = _hotkeyService.Apply(settings);
        return true;
    }

    public void ClearVoiceDeafenHotkey()
    {
        AppSettings settings = _settingsService.Settings;
        // Zero marks the key as unset; SetVoiceMode checks the Push to Talk key for the same zero.
        settings.VoiceDeafenHotkeyVirtualKey = 0;
        settings.VoiceDeafenHotkeyModifiers = 0;
        settings.VoiceDeafenHotkeyDisplay = "Not set";
        VoiceDeafenHotkeyDisplay = "Not set";
        VoiceDeafenCaptureButtonText = "Set Hotkey";
        _settingsService.Save();
        VoiceStatus = "Toggle Deafen hotkey cleared.";
        HotkeyStatus = _hotkeyService.Apply(settings);
    }

    /// <summary>
    /// Checks the pair against the Map, Prime and deafen keys. If the deafen key matches, its
    /// message is chosen even when an overlay also matches.
    /// </summary>
    public bool AssignVoiceHotkey(int virtualKey, int modifiers, string display)
    {
        AppSettings settings = _settingsService.Settings;
        bool mapUsesIt = settings.MapOverlayHotkeyVirtualKey == virtualKey
            && settings.MapOverlayHotkeyModifiers == modifiers;
        bool primeUsesIt = settings.PrimeTrackerHotkeyVirtualKey == virtualKey
            && settings.PrimeTrackerHotkeyModifiers == modifiers;
        bool deafenUsesIt = settings.VoiceDeafenHotkeyVirtualKey == virtualKey
            && settings.VoiceDeafenHotkeyModifiers == modifiers;
        if (mapUsesIt || primeUsesIt || deafenUsesIt)
        {
            VoiceStatus = deafenUsesIt
                ? "That key is already assigned to Toggle Deafen. Choose another Push to Talk key."
                : "That key is already assigned to an overlay. Choose another Push to Talk key.";
            return false;
        }

        settings.VoicePushToTalkVirtualKey = virtualKey;
        settings.VoicePushToTalkModifiers = modifiers;
        settings.VoicePushToTalkDisplay = display;
        // Assigning a key also switches to Push to Talk and turns voice settings on, so the new
        // key takes effect without a separate mode change.
        settings.VoiceOpenMic = false;
        settings.VoiceSettingsEnabled = true;
        VoicePushToTalkDisplay = display;
        IsPushToTalk = true;
        IsOpenMic = false;
        VoiceCaptureButtonText = "Set Hotkey";
        VoiceStatus = "Push to Talk is active on " + display + ".";
        SaveVoiceSettings();
        return true;
    }

    /// <summary>
    /// Only the key is cleared; the voice mode flags stay as they are.
    /// </summary>
    public void ClearVoiceHotkey()
    {
        AppSettings settings = _settingsService.Settings;
        settings.VoicePushToTalkVirtualKey = 0;
        settings.VoicePushToTalkModifiers = 0;
        settings.VoicePushToTalkDisplay = "Not set";
        VoicePushToTalkDisplay = "Not set";
        VoiceCaptureButtonText = "Set Hotkey";
        VoiceStatus = "Push to Talk key cleared. Choose a new key before using that mode.";
        SaveVoiceSettings();
    }

    /// <summary>
    /// Asking for Push to Talk with no key (virtual key 0) still selects that mode in the UI but
    /// saves VoiceSettingsEnabled as false; AssignVoiceHotkey later sets it to true.
    /// </summary>
    public void SetVoiceMode(bool openMic)
    {
        AppSettings settings = _settingsService.Settings;
        if (!openMic && settings.VoicePushToTalkVirtualKey == 0)
        {
            settings.VoiceOpenMic = false;
            settings.VoiceSettingsEnabled = false;
            IsOpenMic = false;
            IsPushToTalk = true;
            VoiceStatus = "Choose a Push to Talk hotkey before this mode becomes active.";
            SaveVoiceSettings();
            return;
        }

        settings.VoiceOpenMic = openMic;
        settings.VoiceSettingsEnabled = true;
        IsOpenMic = openMic;
        IsPushToTalk = !openMic;
        VoiceStatus = openMic
            ? "Open Mic is active. Your microphone transmits continuously."
            : "Push to Talk is active on " + settings.VoicePushToTalkDisplay + ".";
        SaveVoiceSettings();
    }

    /// <summary>
    /// The toolkit calls this hook whenever the property changes through its setter, so every
    /// slider change both saves and reapplies the voice settings.
    /// </summary>
    partial void OnVoicePlaybackVolumeChanged(double value)
    {
        _settingsService.Settings.VoicePlaybackVolume = value;
        SaveVoiceSettings();
    }

    partial void OnVoiceMicrophoneVolumeChanged(double value)
    {
        _settingsService.Settings.VoiceMicrophoneVolume = value;
        SaveVoiceSettings();
    }

    /// <summary>
    /// Saves before applying, so the settings on disk match what VoiceControlService receives.
    /// </summary>
    private void SaveVoiceSettings()
    {
        _settingsService.Save();
        _voiceControlService.Apply(_settingsService.Settings);
    }

    public void BeginMapCapture()
    {
        MapCaptureButtonText = "Listening...";
        PrimeCaptureButtonText = "Set Hotkey";
        VoiceDeafenCaptureButtonText = "Set Hotkey";
        HotkeyStatus = "Listening for the Live Map hotkey. Press Esc to cancel.";
    }

    public void BeginPrimeCapture()
    {
        PrimeCaptureButtonText = "Listening...";
        MapCaptureButtonText = "Set Hotkey";
        VoiceDeafenCaptureButtonText = "Set Hotkey";
        HotkeyStatus = "Listening for the Prime Tracker hotkey. Press Esc to cancel.";
    }

    public void CancelCapture()
    {
        MapCaptureButtonText = "Set Hotkey";
        PrimeCaptureButtonText = "Set Hotkey";
        VoiceCaptureButtonText = "Set Hotkey";
        VoiceDeafenCaptureButtonText = "Set Hotkey";
        HotkeyStatus = "Hotkey capture cancelled.";
        VoiceStatus = "Hotkey capture cancelled.";
    }

    /// <summary>
    /// isMap chooses which overlay to set. The key pair is checked against the other overlay and
    /// both voice keys, but not against this overlay's own current key, so assigning the same key
    /// again succeeds. The voice message is shown whenever either voice key matches.
    /// </summary>
    public bool AssignHotkey(bool isMap, int virtualKey, int modifiers, string display)
    {
        AppSettings settings = _settingsService.Settings;
        bool otherUsesIt = isMap
            ? settings.PrimeTrackerHotkeyVirtualKey == virtualKey && settings.PrimeTrackerHotkeyModifiers == modifiers
            : settings.MapOverlayHotkeyVirtualKey == virtualKey && settings.MapOverlayHotkeyModifiers == modifiers;

        bool voiceKeyUsesIt = (settings.VoicePushToTalkVirtualKey == virtualKey
            && settings.VoicePushToTalkModifiers == modifiers)
            || (settings.VoiceDeafenHotkeyVirtualKey == virtualKey
                && settings.VoiceDeafenHotkeyModifiers == modifiers);
        if (otherUsesIt || voiceKeyUsesIt)
        {
            HotkeyStatus = voiceKeyUsesIt
                ? "That key is already assigned to Push to Talk."
                : "That key is already assigned to the other overlay.";
            return false;
        }

        if (isMap)
        {
            settings.MapOverlayHotkeyVirtualKey = virtualKey;
            settings.MapOverlayHotkeyModifiers = modifiers;
            settings.MapOverlayHotkeyDisplay = display;
            MapHotkeyDisplay = display;
        }
        else
        {
            settings.PrimeTrackerHotkeyVirtualKey = virtualKey;
            settings.PrimeTrackerHotkeyModifiers = modifiers;
            settings.PrimeTrackerHotkeyDisplay = display;
            PrimeHotkeyDisplay = display;
        }

        _settingsService.Save();
        // Resets both overlay capture buttons whichever overlay was set; the voice capture buttons
        // are left unchanged.
        MapCaptureButtonText = "Set Hotkey";
        PrimeCaptureButtonText = "Set Hotkey";
        HotkeyStatus = _hotkeyService.Apply(settings);
        return true;
    }

    /// <summary>
    /// Clears the chosen overlay's key to zero and "Not set", then saves and re-registers the
    /// remaining hotkeys.
    /// </summary>
    public void ClearHotkey(bool isMap)
    {
        AppSettings settings = _settingsService.Settings;
        if (isMap)
        {
            settings.MapOverlayHotkeyVirtualKey = 0;
            settings.MapOverlayHotkeyModifiers = 0;
            settings.MapOverlayHotkeyDisplay = "Not set";
            MapHotkeyDisplay = "Not set";
        }
        else
        {
            settings.PrimeTrackerHotkeyVirtualKey = 0;
            settings.PrimeTrackerHotkeyModifiers = 0;
            settings.PrimeTrackerHotkeyDisplay = "Not set";
            PrimeHotkeyDisplay = "Not set";
        }

        _settingsService.Save();
        MapCaptureButtonText = "Set Hotkey";
        PrimeCaptureButtonText = "Set Hotkey";
        HotkeyStatus = _hotkeyService.Apply(settings);
    }
}

using Avalonia.Threading;
using IsleCompanion.Configuration;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Services;

/// <summary>
/// The global Live Map, Prime Tracker and Toggle Deafen hotkeys. The keys are polled from the
/// operating system, so they work while the game has focus; each press toggles once, on the UI
/// thread.
/// </summary>
public sealed class OverlayHotkeyService : IDisposable
{
    private sealed record Hotkey(string Name, int VirtualKey, int Modifiers, string Display, Action Toggle)
    {
        public bool WasDown { get; set; }
    }

    private readonly MapViewModel _mapViewModel;
    private readonly VoiceControlService _voiceControlService;
    private readonly object _gate = new();
    private List<Hotkey> _hotkeys = new();
    private Timer? _pollTimer;

    public OverlayHotkeyService(MapViewModel mapViewModel, VoiceControlService voiceControlService)
    {
        _mapViewModel = mapViewModel;
        _voiceControlService = voiceControlService;
    }

    /// <summary>
    /// Replaces the active hotkeys with the saved ones and says which are active. A key that
    /// another hotkey or Push to Talk already uses is refused.
    /// </summary>
    public string Apply(AppSettings settings)
    {
        var unavailable = KeyboardState.Unavailable;
        var wanted = new[]
        {
            new Hotkey("Live Map", settings.MapOverlayHotkeyVirtualKey, settings.MapOverlayHotkeyModifiers, settings.MapOverlayHotkeyDisplay,
                () => OverlayWindowManager.ToggleMapOverlay(_mapViewModel)),
            new Hotkey("Prime Tracker", settings.PrimeTrackerHotkeyVirtualKey, settings.PrimeTrackerHotkeyModifiers, settings.PrimeTrackerHotkeyDisplay,
                () => OverlayWindowManager.TogglePrimeTracker(_mapViewModel)),
            new Hotkey("Toggle Deafen", settings.VoiceDeafenHotkeyVirtualKey, settings.VoiceDeafenHotkeyModifiers, settings.VoiceDeafenHotkeyDisplay,
                _voiceControlService.ToggleDeafen)
        };

        var active = new List<Hotkey>();
        var refused = new List<string>();
        foreach (var hotkey in wanted.Where(hotkey => hotkey.VirtualKey != 0))
        {
            bool taken = active.Any(other => other.VirtualKey == hotkey.VirtualKey && other.Modifiers == hotkey.Modifiers)
                || (settings.VoicePushToTalkVirtualKey == hotkey.VirtualKey && settings.VoicePushToTalkModifiers == hotkey.Modifiers);
            if (taken) refused.Add(hotkey.Name);
            else active.Add(hotkey);
        }

        lock (_gate)
        {
            _hotkeys = unavailable is null ? active : new List<Hotkey>();
            // A key held while the hotkeys are applied does not fire until it is pressed again.
            foreach (var hotkey in _hotkeys) hotkey.WasDown = true;
            _pollTimer ??= new Timer(_ => Poll(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(30));
        }

        if (unavailable is not null) return unavailable;
        var status = active.Count == 0
            ? "No overlay hotkeys are set."
            : "Hotkeys ready: " + string.Join(", ", active.Select(hotkey => $"{hotkey.Name} ({hotkey.Display})")) + ". Press once to open and again to close.";
        return refused.Count == 0 ? status : status + " Refused because its key is already in use: " + string.Join(", ", refused) + ".";
    }

    private void Poll()
    {
        lock (_gate)
        {
            foreach (var hotkey in _hotkeys)
            {
                bool down = KeyboardState.IsChordDown(hotkey.VirtualKey, hotkey.Modifiers);
                if (down && !hotkey.WasDown) Dispatcher.UIThread.Post(hotkey.Toggle);
                hotkey.WasDown = down;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pollTimer?.Dispose();
            _pollTimer = null;
            _hotkeys = new List<Hotkey>();
        }
    }
}

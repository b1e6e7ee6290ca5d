using Avalonia.Controls;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Services;

/// <summary>
/// Keeps at most one live-map overlay and one prime-tracker window. Showing one that is already
/// open brings it to the front; the hotkeys toggle them; the main window closes both on exit.
/// </summary>
public static class OverlayWindowManager
{
    private static Window? _mapOverlay;
    private static Window? _primeTracker;

    public static void ShowMapOverlay(MapViewModel viewModel) => Show(ref _mapOverlay, () => new MapOverlayWindow(viewModel));

    public static void ShowPrimeTracker(MapViewModel viewModel) => Show(ref _primeTracker, () => new PrimeTrackerOverlayWindow(viewModel));

    public static void ToggleMapOverlay(MapViewModel viewModel)
    {
        if (_mapOverlay is not null) _mapOverlay.Close();
        else ShowMapOverlay(viewModel);
    }

    public static void TogglePrimeTracker(MapViewModel viewModel)
    {
        if (_primeTracker is not null) _primeTracker.Close();
        else ShowPrimeTracker(viewModel);
    }

    public static void CloseAll()
    {
        _mapOverlay?.Close();
        _primeTracker?.Close();
    }

    private static void Show(ref Window? slot, Func<Window> create)
    {
        if (slot is not null)
        {
            slot.Activate();
            return;
        }

        var window = create();
        slot = window;
        // The slot is cleared only by its own window, so a closed overlay can be opened again.
        window.Closed += (_, _) =>
        {
            if (_mapOverlay == window) _mapOverlay = null;
            if (_primeTracker == window) _primeTracker = null;
        };
        window.Show();
    }
}

using Avalonia;
using Avalonia.Threading;
using IsleCompanion.Views;

namespace IsleCompanion.Services;

/// <summary>
/// Shows the deafen badge over the game while the setting "Show deafen status over the game" is
/// on. The setting is re-read every second, so the Settings checkbox takes effect at once.
/// </summary>
public sealed class DeafenOverlayService : IDisposable
{
    private readonly VoiceControlService _voice;
    private readonly SettingsService _settings;
    private readonly DispatcherTimer _settingTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DeafenOverlayWindow? _window;

    public DeafenOverlayService(VoiceControlService voice, SettingsService settings)
    {
        _voice = voice;
        _settings = settings;
        _voice.DeafenedChanged += OnDeafenedChanged;
        _settingTimer.Tick += (_, _) => Refresh();
        _settingTimer.Start();
        Refresh();
    }

    private void OnDeafenedChanged(object? sender, bool deafened) => Dispatcher.UIThread.Post(Refresh);

    private void Refresh()
    {
        if (!_settings.Settings.ShowDeafenOverlay)
        {
            _window?.Close();
            _window = null;
            return;
        }

        if (_window is null)
        {
            _window = new DeafenOverlayWindow();
            // Top centre of the primary screen, clear of the game's own top-left HUD.
            var screen = (_window.Screens.Primary ?? _window.Screens.All.FirstOrDefault())?.WorkingArea;
            if (screen is { } area)
                _window.Position = new PixelPoint(area.X + (area.Width - (int)(_window.Width * _window.DesktopScaling)) / 2, area.Y + 12);
            _window.Show();
        }
        _window.UpdateStatus(_voice.IsDeafened);
    }

    public void Dispose()
    {
        _settingTimer.Stop();
        _voice.DeafenedChanged -= OnDeafenedChanged;
        _window?.Close();
        _window = null;
    }
}

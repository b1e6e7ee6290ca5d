/*
 * Connect and disconnect requests from the settings UI run one at a time through a single-permit
 * gate, each ending by writing the five status strings that the UI binds to. Start launches one
 * background loop that wakes every second and, only while IsConnected is true, reads the current
 * fix from the position coordinator and hands it to the Mumble link. The loop also notices when
 * the engine this app started has exited and flips the status back to disconnected on the UI
 * thread. Dispose stops the loop, drops the link and closes the engine, in that order.
 */
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace IsleCompanion.Services;

/// <summary>
/// Proximity voice: connects the voice engine to the community's voice server (the backend's
/// host, Mumble's port) and, while connected, publishes the player's position through the Mumble
/// link so nearby players are heard louder. Its status is what the settings card and the status
/// bar show.
/// </summary>
public sealed partial class MumblePositionPublisher : ObservableObject, IDisposable
{
    private const int VoicePort = 64738;
    private static readonly TimeSpan PublishInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// A position older than this is not published, as the overlays hide such a fix.
    /// </summary>
    private static readonly TimeSpan StalePosition = TimeSpan.FromSeconds(30);

    private readonly EvolutionApiService _api;
    private readonly CurrentPlayerPositionCoordinator _coordinator;
    private readonly AuthSession _session;
    private readonly MumbleLinkService _link = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One permit, so a disconnect and a connect never interleave; ApplyAndReconnectAsync's
    /// disconnect-then-connect therefore runs strictly in that order.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private Task? _loop;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _detail = "";
    /// <summary>
    /// IsDisconnected is derived from this field, so its change is raised as well, letting bindings
    /// on either one update.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDisconnected))] private bool _isConnected;

    public bool IsDisconnected => !IsConnected;

    public MumblePositionPublisher(EvolutionApiService api, CurrentPlayerPositionCoordinator coordinator, AuthSession session, SettingsService settings)
    {
        _api = api;
        _coordinator = coordinator;
        _session = session;
        ShowDisconnected();
    }

    private string Server => $"{_api.VoiceHost}:{VoicePort}";

    /// <summary>
    /// ??= makes repeated Start calls reuse the first loop instead of launching a second publisher.
    /// </summary>
    public void Start() => _loop ??= Task.Run(PublishLoopAsync);

    public async Task ConnectVoiceAsync()
    {
        await _connectGate.WaitAsync();
        try
        {
            if (MumbleVoiceEngine.Locate() is null)
            {
                ShowDisconnected();
                return;
            }

            SetStatus("Connecting...", "Connecting...", "Connecting proximity voice", "Starting the voice engine and joining the voice server.", "Voice server: " + Server);
            var user = Uri.EscapeDataString(FirstNonEmpty(_session.Username, _session.SteamId, Environment.UserName));
            if (!await MumbleVoiceEngine.ConnectAsync($"mumble://{user}@{Server}/?version=1.2.0"))
            {
                SetStatus("Connect failed", "Not connected", "Voice could not connect", "The voice engine refused the connection. Try again, or open the voice settings.", "Voice server: " + Server);
                return;
            }

            // Set before linking so the loop starts publishing on its next tick; a false result
            // from the link only changes the detail line, not the connected state.
            IsConnected = true;
            var linked = _link.Connect();
            SetStatus("Connected", "Connected", "Proximity voice is on",
                "Players near your dinosaur hear you; the Push to Talk and Toggle Deafen keys work in game.",
                "Voice server: " + Server + (linked ? " · position link active" : " · position link needs Windows"));
        }
        finally
        {
            _connectGate.Release();
        }
    }

    public async Task DisconnectVoiceAsync()
    {
        await _connectGate.WaitAsync();
        try
        {
            // Close can block for up to three seconds waiting for the engine to exit, so it runs
            // off the caller's thread.
            await Task.Run(MumbleVoiceEngine.Close);
            _link.Dispose();
            IsConnected = false;
            ShowDisconnected();
        }
        finally
        {
            _connectGate.Release();
        }
    }

    public void OpenVoiceSettings()
    {
        // Open is false only when no engine is found or it fails to start; the status is then
        // refreshed.
        if (!MumbleVoiceEngine.Open()) ShowDisconnected();
    }

    private void ShowDisconnected()
    {
        IsConnected = false;
        // Locate is checked each time, so installing or removing the engine changes the message on
        // the next refresh.
        if (MumbleVoiceEngine.Locate() is null)
            SetStatus(MumbleVoiceEngine.NotInstalled, MumbleVoiceEngine.NotInstalled, "Voice engine not installed",
                OperatingSystem.IsWindows()
                    ? "The Mumble voice client that ships beside the Companion is missing. Reinstall the Companion to restore it."
                    : "Proximity voice uses the Mumble voice client. Install it so that `mumble` is on the PATH, then connect.",
                "No voice engine found.");
        else
            SetStatus("Disconnected", "Disconnected", "Proximity voice is off", "Connect to talk with players near your dinosaur.", "Voice server: " + Server);
    }

    private void SetStatus(string status, string statusText, string title, string description, string detail)
    {
        Status = status;
        StatusText = statusText;
        Title = title;
        Description = description;
        Detail = detail;
    }

    private async Task PublishLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first publish happens about one second after
                // Start; cancelling during it throws and ends the loop below.
                await Task.Delay(PublishInterval, _stop.Token);
                if (!IsConnected) continue;
                if (MumbleVoiceEngine.HasExited)
                {
                    // The player closed the engine themselves.
                    _link.Dispose();
                    // Posted because the status properties are bound to the UI while this loop
                    // runs on a pool thread; ShowDisconnected clears IsConnected so later ticks
                    // skip.
                    Dispatcher.UIThread.Post(ShowDisconnected);
                    continue;
                }

                var position = await _coordinator.GetForDisplayAsync(_stop.Token);
                // A fix updated 45 seconds ago is skipped. A fresh one with GameX 120000, GameY
                // 50000, GameZ 3000 is published as (500, 30, 1200).
                if (position is null || DateTimeOffset.UtcNow - position.UpdatedUtc > StalePosition) continue;
                // Mumble wants metres with Y up; the game gives centimetres with Z up.
                _link.PublishPosition((float)(position.GameY / 100), (float)(position.GameZ / 100), (float)(position.GameX / 100));
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Any other failure costs only this tick; the loop keeps running.
                Debug.WriteLine($"[Voice] Position publish failed: {exception.GetType().Name}");
            }
        }
    }

    private static string FirstNonEmpty(params string[] values) => values.First(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Proximity voice without positions is no proximity voice, so the engine this app started
    /// closes with it.
    /// </summary>
    public void Dispose()
    {
        // Cancelling wakes the loop from its delay so it returns; the engine is closed
        // synchronously here.
        _stop.Cancel();
        _link.Dispose();
        MumbleVoiceEngine.Close();
    }
}

using IsleCompanion.Configuration;

namespace IsleCompanion.Services;

/// <summary>
/// Drives the voice engine's transmit and deafen state: push to talk follows the saved key as the
/// operating system reports it, open mic transmits continuously, and deafen is toggled by its
/// hotkey. Engine commands run one after another off the UI thread.
/// </summary>
public sealed class VoiceControlService : IDisposable
{
    private readonly SettingsService _settings;
    private readonly object _gate = new();
    private Task _commands = Task.CompletedTask;
    private Timer? _pollTimer;
    private int _pushToTalkKey;
    private int _pushToTalkModifiers;
    private bool _openMic;
    private bool _enabled;
    private bool _transmitting;
    private bool _disposed;

    public VoiceControlService(SettingsService settings)
    {
        _settings = settings;
        MumbleVoiceEngine.Connected += OnEngineConnected;
    }

    public bool IsDeafened { get; private set; }

    /// <summary>
    /// Raised with the new state on the thread that toggled it.
    /// </summary>
    public event EventHandler<bool>? DeafenedChanged;

    public void Start()
    {
        Apply(_settings.Settings);
        _pollTimer ??= new Timer(_ => PollPushToTalk(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(25));
    }

    public void Apply(AppSettings settings)
    {
        lock (_gate)
        {
            _pushToTalkKey = settings.VoicePushToTalkVirtualKey;
            _pushToTalkModifiers = settings.VoicePushToTalkModifiers;
            _openMic = settings.VoiceOpenMic;
            _enabled = settings.VoiceSettingsEnabled;
            // Open mic transmits from now on; leaving it (or turning voice off) stops at once,
            // and push to talk then transmits only while its key is held.
            SetTransmitting(_enabled && _openMic);
        }
    }

    public void ToggleDeafen()
    {
        bool deafened;
        lock (_gate)
        {
            deafened = IsDeafened = !IsDeafened;
            Send(deafened ? "deaf" : "undeaf");
        }
        DeafenedChanged?.Invoke(this, deafened);
    }

    private void PollPushToTalk()
    {
        lock (_gate)
        {
            if (_disposed || !_enabled || _openMic || _pushToTalkKey == 0) return;
            SetTransmitting(KeyboardState.IsChordDown(_pushToTalkKey, _pushToTalkModifiers));
        }
    }

    private void SetTransmitting(bool transmit)
    {
        if (transmit == _transmitting) return;
        _transmitting = transmit;
        Send(transmit ? "starttalking" : "stoptalking");
    }

    /// <summary>
    /// A freshly connected engine starts talking-off and undeafened, so the current state is sent
    /// again.
    /// </summary>
    private void OnEngineConnected(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            if (_transmitting) Send("starttalking");
            if (IsDeafened) Send("deaf");
        }
    }

    private void Send(string action) =>
        _commands = _commands.ContinueWith(_ => MumbleVoiceEngine.Rpc(action), TaskScheduler.Default);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            MumbleVoiceEngine.Connected -= OnEngineConnected;
            _pollTimer?.Dispose();
            SetTransmitting(false);
        }
    }
}

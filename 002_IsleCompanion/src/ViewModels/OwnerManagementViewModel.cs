/*
 * Builds the owner's management screen out of child view models that share one API service, and
 * decides who may manage Prismatic skins. OwnerServerViewModel handles the live server:
 * RefreshAsync loads the hourly coin rate, the server settings with their revision, and the
 * connection status, in that order. It enables editing only for a running server that is not
 * already in an operation. A restart is two steps: Prepare builds a pending request and opens the
 * confirmation dialog, and ConfirmAsync sends that request once. The private flags _busy and
 * _coinsSaving, together with ShowConfirmation, gate every command; NotifyCommands re-queries them
 * after those flags change.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Auth;
using Evolution.Shared.Models;
using Evolution.Shared.Skins;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

/// <summary>
/// The owner's complete operations centre: Physgun, the managed AI catalogue, the
/// protected audit ledger and the existing Prismatic administration surface.
/// </summary>
public sealed class OwnerManagementViewModel : ViewModelBase
{
    /// <summary>
    /// Compared ordinally with the session's SteamId; an exact match grants Prismatic management
    /// whatever the user's role.
    /// </summary>
    private const string PrismaticOwnerSteamId = "76561190000000000";

    public OwnerManagementViewModel(EvolutionApiService api, AuthSession authSession)
    {
        Api = api;
        Server = new OwnerServerViewModel(api);
        // The override counts only when the variable is exactly "1", and even then it grants
        // access only to users with the Owner role.
        var showcaseOverride = string.Equals(
            Environment.GetEnvironmentVariable("EVOLUTION_PRISMATIC_CARD_PREVIEW"),
            "1",
            StringComparison.Ordinal);
        CanManageOwnerPrismatic =
            string.Equals(authSession.SteamId, PrismaticOwnerSteamId, StringComparison.Ordinal)
            || (showcaseOverride && authSession.Role == UserRole.Owner);
        ManagedCatalog = new SkinCatalogEditorViewModel(
            api,
            SkinCatalogEditorScope.OwnerManaged);
        // This child starts loading its audit data as soon as it is constructed.
        AuditLog = new OwnerAuditViewModel(api);
        // The Animated Skins tab is shown only when CanManageOwnerPrismatic is true.
        OwnerPrismaticCodes = new SkinManagementViewModel(
            api,
            ownerPrismaticOnly: true);
    }

    public OwnerServerViewModel Server { get; }
    public EvolutionApiService Api { get; }
    public SkinCatalogEditorViewModel ManagedCatalog { get; }
    public OwnerAuditViewModel AuditLog { get; }
    public SkinManagementViewModel OwnerPrismaticCodes { get; }
    public bool CanManageOwnerPrismatic { get; }
    /// <summary>
    /// Read from Api each time; no change notification is raised for it.
    /// </summary>
    public bool CanManageAllSkins => Api.CanManageAllSkins;
}

/// <summary>Separate server-control state so target editing never changes the Physgun draft.</summary>
public sealed class OwnerServerViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    /// <summary>
    /// Set while a refresh or a restart submission is in flight; it is a plain field, so command
    /// states are refreshed through NotifyCommands.
    /// </summary>
    private bool _busy;
    private bool _canEdit;
    private string _connection = "Not checked";
    private string _confirmation = "";
    private string _controlMessage = "Loading server settings…";
    /// <summary>
    /// Placeholder draft values, replaced by the server's values on the first successful refresh.
    /// </summary>
    private decimal _day = 45;
    private string _dialogTitle = "Confirm server restart";
    private decimal _density = 1;
    private decimal _growth = 1;
    private decimal _interval = 40;
    private decimal _night = 20;
    private decimal _plants = 1;
    private string _players = "—";
    private string _revision = "";
    private bool _showConfirmation;
    private string _updated = "Refresh to check the server.";

    public OwnerServerViewModel(EvolutionApiService api)
    {
        _api = api;
        // Restart and save-and-restart share one rule: editing is allowed, nothing is in flight,
        // and no dialog is open.
        RestartCommand = new RelayCommand(
            () => Prepare(false),
            () => CanEdit && !_busy && !_coinsSaving && !ShowConfirmation);
        SaveRestartCommand = new RelayCommand(
            () => Prepare(true),
            () => CanEdit && !_busy && !_coinsSaving && !ShowConfirmation);
        // Clearing the pending request means a later Confirm does nothing. Cancel stays available
        // while the dialog is open, but not while a request is being sent.
        CancelCommand = new RelayCommand(
            () =>
            {
                _pending = null;
                ShowConfirmation = false;
            },
            () => !_busy);
        // AwaitingConfirmation is true only between Prepare and the start of ConfirmAsync, so the
        // restart cannot be confirmed twice.
        ConfirmCommand = new AsyncRelayCommand(
            ConfirmAsync,
            () => AwaitingConfirmation && !_busy);
        RefreshCommand = new AsyncRelayCommand(
            RefreshAsync,
            () => !_busy && !_coinsSaving && !ShowConfirmation);
        SaveCoinsCommand = new AsyncRelayCommand(
            () => SaveCoinsAsync(),
            () => CoinsReady && !_coinsSaving && !_busy && !ShowConfirmation);
        StartCoinEventCommand = new AsyncRelayCommand(
            () => SaveCoinsAsync(true),
            () => CoinsReady && !_coinsSaving && !_busy && !ShowConfirmation);
    }

    private decimal _hourlyCoins = 50;
    private decimal _eventHours = 24;
    /// <summary>
    /// Sent with each coin update and replaced by the revision the server returns; it starts at 0
    /// until a refresh loads the real value.
    /// </summary>
    private int _coinRevision;
    private string _coinMessage = "Refresh to load the current hourly reward.";
    private bool _coinsReady;
    private bool _coinsSaving;
    private async Task SaveCoinsAsync(bool timed = false)
    {
        // Accepts only whole numbers from 0 to 10,000; 12.5 is rejected because Truncate gives 12.
        // A rejected value only sets the message, and no request is sent.
        if (HourlyCoins < 0 || HourlyCoins > 10000 || decimal.Truncate(HourlyCoins) != HourlyCoins)
        {
            CoinMessage = "Choose a whole number from 0 to 10,000.";
            return;
        }

        // The duration is checked only for a timed event; a plain save sends null as the duration.
        if (timed && (EventHours < 1 || EventHours > 168 || decimal.Truncate(EventHours) != EventHours))
        {
            CoinMessage = "Choose 1 to 168 whole hours.";
            return;
        }

        _coinsSaving = true;
        // _coinsSaving is a plain field, so the commands must be told to re-query their state.
        NotifyCommands();
        try
        {
            var response = await _api.SetHourlyCoinRateAsync(new UpdateHourlyCoinRate(
                (int)HourlyCoins,
                _coinRevision,
                timed ? (int)EventHours : null));
            // On success the server's rate and revision are adopted; on failure the typed value
            // and the old revision are kept.
            if (response.Succeeded && response.Value is { } saved)
            {
                _coinRevision = saved.Revision;
                HourlyCoins = saved.CoinsPerHour;
                CoinMessage = DescribeRate(saved);
                return;
            }
            CoinMessage = response.Error;
        }
        finally
        {
            // Runs even if the call throws, so the coin commands are never left disabled.
            _coinsSaving = false;
            NotifyCommands();
        }
    }

    private static string DescribeRate(HourlyCoinRate rate)
    {
        // A set end time means a timed event, shown in local time together with the rate it
        // returns to afterwards; otherwise the normal rate is described.
        return rate.EventEndsUtc is { } ends
            ? $"Event: {rate.CoinsPerHour:N0} coins/hour until {ends.ToLocalTime():g}. Then returns to {rate.ReturnCoinsPerHour:N0} coins/hour."
            : $"Normal rate: {rate.CoinsPerHour:N0} coins per verified game hour.";
    }

    public decimal HourlyCoins
    {
        get => _hourlyCoins;
        set => SetProperty(ref _hourlyCoins, value);
    }

    public decimal EventHours
    {
        get => _eventHours;
        set => SetProperty(ref _eventHours, value);
    }

    public string CoinMessage
    {
        get => _coinMessage;
        private set => SetProperty(ref _coinMessage, value);
    }

    public bool CoinsReady
    {
        get => _coinsReady;
        private set
        {
            // Both coin commands depend on this flag, so they re-query even when the value is
            // unchanged.
            SetProperty(ref _coinsReady, value);
            SaveCoinsCommand.NotifyCanExecuteChanged();
            StartCoinEventCommand.NotifyCanExecuteChanged();
        }
    }

    public IAsyncRelayCommand SaveCoinsCommand { get; }
    public IAsyncRelayCommand StartCoinEventCommand { get; }
    private bool _awaitingConfirmation;
    /// <summary>
    /// Null until the first successful settings fetch; Prepare does nothing without it and uses it
    /// for the "before" values in the dialog.
    /// </summary>
    private OwnerServerSettings? _loaded;
    private OwnerServerRestartRequest? _pending;

    public string Connection
    {
        get => _connection;
        private set => SetProperty(ref _connection, value);
    }
    public string Players
    {
        get => _players;
        private set => SetProperty(ref _players, value);
    }
    public string Updated
    {
        get => _updated;
        private set => SetProperty(ref _updated, value);
    }
    /// <summary>
    /// The dialog stays visible after submission to show the result, but this flag turns false, so
    /// only Cancel (labelled Close) can dismiss it.
    /// </summary>
    public bool AwaitingConfirmation
    {
        get => _awaitingConfirmation;
        private set
        {
            SetProperty(ref _awaitingConfirmation, value);
            ConfirmCommand.NotifyCanExecuteChanged();
        }
    }
    private string _dismissLabel = "Cancel";
    public string DismissLabel
    {
        get => _dismissLabel;
        private set => SetProperty(ref _dismissLabel, value);
    }
    public string DialogTitle
    {
        get => _dialogTitle;
        private set => SetProperty(ref _dialogTitle, value);
    }
    /// <summary>
    /// Day and the five properties after it are editable drafts; they reach the server only through
    /// Prepare(true).
    /// </summary>
    public decimal Day
    {
        get => _day;
        set => SetProperty(ref _day, value);
    }
    public decimal Night
    {
        get => _night;
        set => SetProperty(ref _night, value);
    }
    public decimal Interval
    {
        get => _interval;
        set => SetProperty(ref _interval, value);
    }
    public decimal Growth
    {
        get => _growth;
        set => SetProperty(ref _growth, value);
    }
    public decimal Density
    {
        get => _density;
        set => SetProperty(ref _density, value);
    }
    public decimal Plants
    {
        get => _plants;
        set => SetProperty(ref _plants, value);
    }
    public string ControlMessage
    {
        get => _controlMessage;
        private set => SetProperty(ref _controlMessage, value);
    }
    public string Confirmation
    {
        get => _confirmation;
        private set => SetProperty(ref _confirmation, value);
    }
    public bool CanEdit
    {
        get => _canEdit;
        private set
        {
            // Every command's CanExecute depends on CanEdit or ShowConfirmation, so all of them
            // re-query on each set.
            SetProperty(ref _canEdit, value);
            NotifyCommands();
        }
    }
    public bool ShowConfirmation
    {
        get => _showConfirmation;
        private set
        {
            SetProperty(ref _showConfirmation, value);
            NotifyCommands();
        }
    }
    public IRelayCommand RestartCommand { get; }
    public IRelayCommand SaveRestartCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand ConfirmCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    private void NotifyCommands()
    {
        RestartCommand.NotifyCanExecuteChanged();
        SaveRestartCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        SaveCoinsCommand.NotifyCanExecuteChanged();
        StartCoinEventCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    private async Task RefreshAsync()
    {
        // The CanEdit assignment below calls NotifyCommands, so the commands are disabled for the
        // rest of the refresh.
        _busy = true;
        CanEdit = false;
        Connection = "Checking…";
        Players = "—";
        ControlMessage = "Loading server settings…";
        CoinMessage = "Loading hourly rewards…";
        try
        {
            // Cleared first so the coin commands stay disabled if fetching the rate fails.
            CoinsReady = false;
            var coinRate = await _api.GetHourlyCoinRateAsync();
            if (coinRate.Succeeded && coinRate.Value is { } currentRate)
            {
                HourlyCoins = currentRate.CoinsPerHour;
                _coinRevision = currentRate.Revision;
                CoinsReady = true;
                CoinMessage = DescribeRate(currentRate);
            }
            else
            {
                CoinMessage = coinRate.Error;
            }

            // The settings fetch runs whether or not the coin fetch succeeded.
            var control = await _api.GetOwnerServerControlAsync();
            if (control.Succeeded && control.Value?.Settings is { } settings)
            {
                _loaded = settings;
                _revision = control.Value.Revision;
                Day = settings.ServerDayLengthMinutes;
                Night = settings.ServerNightLengthMinutes;
                Interval = settings.AISpawnInterval;
                Growth = settings.GrowthMultiplier;
                Density = settings.AIDensity;
                Plants = settings.PlantSpawnMultiplier;
                ControlMessage = $"Server: {control.Value.State}. {control.Value.Message}";
                // Editing is enabled only when State is "running" and OperationState is not
                // "working"; any other combination leaves it off.
                CanEdit = control.Value.State == "running" && control.Value.OperationState != "working";
            }
            else
            {
                ControlMessage = control.Error;
            }
            var status = await _api.GetOwnerServerStatusAsync();
            // The early return still runs the finally block, which clears _busy and re-enables the
            // commands.
            if (!status.Succeeded || status.Value is null)
            {
                Connection = "Status unavailable";
                Updated = "Matching VPS update required, or server connection unavailable.";
                return;
            }
            var value = status.Value;
            Connection = value.GameFeedAvailable ? "Game feed connected" : "Game feed unavailable";
            // A missing player count shows as "Unknown".
            Players = value.PlayerCount?.ToString() ?? "Unknown";
            Updated = value.LastPlayerUpdateUtc is { } updated
                ? $"Player reading: {updated.ToLocalTime():g}. Checked: {value.CheckedUtc.ToLocalTime():T}."
                : "Waiting for the first player reading.";
        }
        finally
        {
            _busy = false;
            NotifyCommands();
        }
    }
    private void Prepare(bool save)
    {
        // Does nothing unless the server is editable and settings have been loaded at least once.
        if (!CanEdit || _loaded is not { } loaded) return;
        var settings = new OwnerServerSettings
        {
            ServerDayLengthMinutes = Day,
            ServerNightLengthMinutes = Night,
            AISpawnInterval = Interval,
            GrowthMultiplier = Growth,
            AIDensity = Density,
            PlantSpawnMultiplier = Plants
        };
        // Each request gets a new RequestId and carries the revision from the last refresh.
        // Settings is null for a plain restart, so the drafts are not applied.
        _pending = new OwnerServerRestartRequest
        {
            RequestId = Guid.NewGuid(),
            Revision = _revision,
            Confirmed = true,
            Settings = save ? settings : null
        };
        // Lists each loaded value next to its draft; for example, a loaded day of 45 and a draft
        // of 60 appear as "45 → 60 minutes".
        Confirmation = save
            ? $"Restart LIVE and save these settings?\n\nDay length: {loaded.ServerDayLengthMinutes} → {Day} minutes\nNight length: {loaded.ServerNightLengthMinutes} → {Night} minutes\nAI spawn interval: {loaded.AISpawnInterval} → {Interval}\nGrowth multiplier: {loaded.GrowthMultiplier} → {Growth}\nAI density: {loaded.AIDensity} → {Density}\nPlant spawn multiplier: {loaded.PlantSpawnMultiplier} → {Plants}\n\nAll players will be disconnected. Players should safe-log first."
            : "Restart the LIVE game server? All players will be disconnected. Players should safe-log first. Unsaved settings will not be applied.";
        DialogTitle = "Confirm server restart";
        DismissLabel = "Cancel";
        AwaitingConfirmation = true;
        ShowConfirmation = true;
    }

    private async Task ConfirmAsync()
    {
        if (_pending is not { } request)
        {
            return;
        }

        // The pending request is cleared before the await, so it can be sent at most once.
        _pending = null;
        _busy = true;
        AwaitingConfirmation = false;
        // CanEdit is set back to true only by RefreshAsync, so editing stays locked after a
        // restart until the next refresh.
        CanEdit = false;
        DialogTitle = "Submitting restart";
        Confirmation = "Sending the restart request. Please wait for the response…";
        try
        {
            var result = await _api.RestartOwnerServerAsync(request);
            ControlMessage = result.Succeeded && result.Value is not null
                ? result.Value.Message
                : "Restart response was not confirmed. Refresh status and check Physgun before trying again.";
            DialogTitle = result.Succeeded ? "Restart response" : "Restart not confirmed";
            Confirmation = ControlMessage;
            // The dialog now shows the outcome and stays open until it is dismissed through
            // CancelCommand.
            DismissLabel = "Close";
        }
        finally
        {
            _busy = false;
            NotifyCommands();
        }
    }
}

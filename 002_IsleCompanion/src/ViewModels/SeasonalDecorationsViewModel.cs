/*
 * Loads and changes the seasonal decorations shared by all players, using a revision number from
 * the last successful load or apply as a guard. Refresh stores the server's revision and season.
 * Apply is enabled only once a revision is known, and it sends that revision with the chosen
 * season. Any failed load or apply clears the revision, so Apply stays disabled until a later
 * Refresh succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Seasons;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;
public sealed class SeasonalDecorationsViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    /// <summary>
    /// A null _revision means no confirmed server state, which ApplyCommand's CanExecute checks.
    /// </summary>
    private long? _revision; private bool _busy; private string _selectedSeason = "None";
    private string _status = "Refresh to load the current season.";
    public IReadOnlyList<string> Seasons => DecorationSeasons.All;
    public string SelectedSeason { get => _selectedSeason; set => SetProperty(ref _selectedSeason, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    /// <summary>
    /// Both commands are notified on each set. This also re-checks Apply after _revision changes,
    /// because every call ends by clearing IsBusy.
    /// </summary>
    public bool IsBusy { get => _busy; private set { SetProperty(ref _busy, value); RefreshCommand.NotifyCanExecuteChanged(); ApplyCommand.NotifyCanExecuteChanged(); } }
    public IAsyncRelayCommand RefreshCommand { get; } public IAsyncRelayCommand ApplyCommand { get; }
    public SeasonalDecorationsViewModel(EvolutionApiService api) { _api = api;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        ApplyCommand = new AsyncRelayCommand(ApplyAsync, () => !IsBusy && _revision.HasValue);
    }
    public async Task RefreshAsync() { IsBusy = true; try {
        var r = await _api.GetSeasonalDecorationsAsync(); if (r.Succeeded && r.Value is { } v) { _revision = v.Revision; SelectedSeason = v.Season; Status = $"Current decorations for all players: {v.Season}."; } else { _revision = null; Status = r.Error ?? "Could not load seasonal settings."; }
    } finally { IsBusy = false; } }
    /// <summary>
    /// With no known revision it returns early, without touching the busy state.
    /// </summary>
    private async Task ApplyAsync() { if (_revision is not { } revision) return; IsBusy = true; try {
        var r = await _api.SetSeasonalDecorationsAsync(SelectedSeason, revision);
        // The returned revision and season replace the local ones, so the next apply sends the
        // fresh revision.
        if (r.Succeeded && r.Value is { } v) { _revision = v.Revision; SelectedSeason = v.Season; Status = $"{v.Season} applied. Connected, updated apps refresh within about 30 seconds."; }
        else { _revision = null; Status = (r.Error ?? "The change could not be verified.") + " Refresh before trying again."; }
    } finally { IsBusy = false; } }
}

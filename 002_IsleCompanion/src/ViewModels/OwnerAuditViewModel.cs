/*
 * Loads the owner audit ledger from the API and shows a filtered, sorted view of it. Each
 * successful load replaces a private master list of events, rebuilds the account, category and
 * action choices from that data, and keeps earlier selections where they still exist. Every filter
 * and sort setter re-runs ApplyFilter when its value changes, and ApplyFilter always rebuilds
 * Events from the master list. The constructor starts the first load, and RefreshCommand stays
 * disabled while a load is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

public sealed class OwnerAuditViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    /// <summary>
    /// Full event set from the last successful load; ApplyFilter reads only this list, so Events is
    /// always a projection of it.
    /// </summary>
    private readonly List<OwnerAuditEvent> _allEvents = [];
    private bool _isBusy;
    private string _searchText = string.Empty;
    /// <summary>
    /// "All" matches the first entry of Categories and Actions, and ApplyFilter skips that filter
    /// when it sees it.
    /// </summary>
    private string _selectedCategory = "All";
    private string _selectedAction = "All";
    /// <summary>
    /// Must equal one of the SortOptions strings; any other text falls through to newest first in
    /// ApplyFilter.
    /// </summary>
    private string _sortOrder = "Newest first";
    private string _statusMessage = "Loading the protected audit ledger...";
    private OwnerAuditAccount? _selectedAccount;
    private OwnerAuditAccount? _activityPlayer;

    public OwnerAuditViewModel(EvolutionApiService api)
    {
        _api = api;
        ClearFiltersCommand = new RelayCommand(() =>
        {
            SearchText = "";
            SelectedCategory = "All";
            SelectedAction = "All";
            SelectedActivityPlayer = null;
            SortOrder = "Newest first";
        });
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // The load is not awaited, and IsBusy keeps RefreshCommand disabled until it finishes.
        _ = LoadAsync();
    }

    public ObservableCollection<OwnerAuditEvent> Events { get; } = [];
    public ObservableCollection<OwnerAuditAccount> Accounts { get; } = [];
    public ObservableCollection<string> Categories { get; } = ["All"];
    public ObservableCollection<string> Actions { get; } = ["All"];
    public IReadOnlyList<string> SortOptions { get; } =
        ["Newest first", "Oldest first", "Player name", "Action"];

    public string SelectedAction
    {
        get => _selectedAction;
        // SetProperty returns false when the value is unchanged, so setting the same value does
        // not re-filter.
        set { if (SetProperty(ref _selectedAction, value)) ApplyFilter(); }
    }

    public string SortOrder
    {
        get => _sortOrder;
        set { if (SetProperty(ref _sortOrder, value)) ApplyFilter(); }
    }

    public OwnerAuditAccount? SelectedActivityPlayer
    {
        get => _activityPlayer;
        set { if (SetProperty(ref _activityPlayer, value)) ApplyFilter(); }
    }

    public IRelayCommand ClearFiltersCommand { get; }

    public IAsyncRelayCommand RefreshCommand { get; }

    public OwnerAuditAccount? SelectedAccount
    {
        get => _selectedAccount;
        // Unlike the filter properties, this selection does not affect which events are shown.
        set => SetProperty(ref _selectedAccount, value);
    }

    public OwnerAuditSummary Summary { get; private set; } = new();

    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }

    public string SelectedCategory
    {
        get => _selectedCategory;
        set { if (SetProperty(ref _selectedCategory, value)) ApplyFilter(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // RefreshCommand's CanExecute reads IsBusy, so the command is told to re-query
            // whenever IsBusy changes.
            if (SetProperty(ref _isBusy, value)) RefreshCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        var response = await _api.GetOwnerAuditAsync();
        // On failure the previous events, accounts and choices stay as they were; only the status
        // text changes.
        if (!response.Succeeded || response.Value is null)
        {
            StatusMessage = response.Error;
            IsBusy = false;
            return;
        }

        var snapshot = response.Value;
        Summary = snapshot.Summary;
        // Summary has a plain private setter, so the change is raised by hand.
        OnPropertyChanged(nameof(Summary));
        // The SteamId is kept before the list is rebuilt so the same account can be found again in
        // the new snapshot; if it is gone the first account is chosen, or null when there are
        // none.
        var selectedSteamId = SelectedAccount?.SteamId;
        Accounts.Clear();
        foreach (var account in snapshot.Accounts) Accounts.Add(account);
        SelectedAccount = Accounts.FirstOrDefault(account => account.SteamId == selectedSteamId)
            ?? Accounts.FirstOrDefault();
        _allEvents.Clear();
        _allEvents.AddRange(snapshot.Events);
        Actions.Clear();
        Actions.Add("All");
        foreach (var action in _allEvents.Select(x => x.ActionDisplay).Distinct().Order())
            Actions.Add(action);
        // If the saved action label is no longer offered, the selection resets to "All", and that
        // setter re-filters.
        if (!Actions.Contains(SelectedAction)) SelectedAction = "All";
        var selected = SelectedActivityPlayer;
        if (selected is not null)
            SelectedActivityPlayer = Accounts.FirstOrDefault(x => x.SteamId == selected.SteamId);
        Categories.Clear();
        Categories.Add("All");
        foreach (var category in _allEvents.Select(entry => entry.Category).Distinct().Order())
            Categories.Add(category);
        if (!Categories.Contains(SelectedCategory)) SelectedCategory = "All";
        // Runs even when no setter changed, so Events always reflects the new snapshot.
        ApplyFilter();
        IsBusy = false;
    }

    private void ApplyFilter()
    {
        // The filters compose lazily in this order: category, action, player, text search, then
        // sort.
        var filtered = _allEvents.AsEnumerable();
        if (SelectedCategory != "All")
            filtered = filtered.Where(entry => entry.Category == SelectedCategory);
        if (SelectedAction != "All") filtered = filtered.Where(x => x.ActionDisplay == SelectedAction);
        var player = SelectedActivityPlayer;
        if (player is not null)
            filtered = filtered.Where(x => x.SteamId == player.SteamId || x.ActorSteamId == player.SteamId);
        // The search is trimmed, so text made only of spaces applies no search; "  rex " matches
        // "REX" in Details, because case is ignored.
        var search = SearchText.Trim();
        if (search.Length > 0)
            filtered = filtered.Where(entry =>
                entry.ActorUsername.Contains(search, StringComparison.OrdinalIgnoreCase)
                || entry.ActorSteamId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || entry.Username.Contains(search, StringComparison.OrdinalIgnoreCase)
                || entry.SteamId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || entry.ItemId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || entry.Action.Contains(search, StringComparison.OrdinalIgnoreCase)
                || entry.Details.Contains(search, StringComparison.OrdinalIgnoreCase));

        // The name and action sorts break ties newest first; two events for the same player appear
        // with the later one first.
        filtered = SortOrder switch
        {
            "Oldest first" => filtered.OrderBy(x => x.OccurredUtc),
            "Player name" => filtered.OrderBy(x => x.Username, StringComparer.OrdinalIgnoreCase).ThenByDescending(x => x.OccurredUtc),
            "Action" => filtered.OrderBy(x => x.Action, StringComparer.OrdinalIgnoreCase).ThenByDescending(x => x.OccurredUtc),
            _ => filtered.OrderByDescending(x => x.OccurredUtc)
        };

        Events.Clear();
        foreach (var entry in filtered) Events.Add(entry);
        StatusMessage =
            $"Showing {Events.Count:N0} of {_allEvents.Count:N0} recorded events.";
    }
}

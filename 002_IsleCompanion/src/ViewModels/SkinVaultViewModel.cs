/*
 * Backs the admin Skin Vault, which lists catalog skins whose release status is Upcoming or
 * Retired and lets an admin change that status or release a skin to the Store. Loading fetches the
 * admin catalog into a private master list, and every search or sort change rebuilds the bound
 * collection from that list. Saving sends the selected entry back with only its lifecycle fields
 * changed, then reloads the vault, reselecting the item unless it went live. A shared busy flag
 * gates all three commands, and the embedded catalog editor is reloaded only by an explicit
 * refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

/// <summary>
/// Read-only row for one vault skin, deriving its status and availability text from the entry's
/// release status and rarity.
/// </summary>
public sealed class SkinVaultItemViewModel
{
    public SkinVaultItemViewModel(AdminSkinCatalogEntry entry)
    {
        Entry = entry;
        Skin = SkinCatalogMapper.ToSkinDefinition(entry.Skin);
    }

    public AdminSkinCatalogEntry Entry { get; }

    public SkinDefinition Skin { get; }

    /// <summary>
    /// Whether the rarity may appear in the Store at all; hidden rarities can never be released
    /// from the vault.
    /// </summary>
    public bool CanRelease => SkinEconomyRules.CanAppearInStore(Entry.Skin.Rarity);

    public bool IsUpcoming => string.Equals(
        Entry.Skin.ReleaseStatus,
        "Upcoming",
        StringComparison.OrdinalIgnoreCase);

    public bool IsRetired => string.Equals(
        Entry.Skin.ReleaseStatus,
        "Retired",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything not Retired shows as UPCOMING; the search also matches this text, so typing
    /// "legacy" finds retired skins.
    /// </summary>
    public string StatusText => IsRetired ? "RETIRED · LEGACY" : "UPCOMING";

    /// <summary>
    /// Retired wins over rarity, so a retired hidden-rarity skin still reads as no longer sold.
    /// </summary>
    public string AvailabilityText => IsRetired
        ? "No longer sold. Existing owners keep this skin permanently."
        : CanRelease
            ? "Not released yet. Ready when its catalog details are complete."
            : "Protected hidden rarity · code redemption only";
}

public sealed class SkinVaultViewModel : ViewModelBase
{
    private readonly EvolutionApiService _apiService;
    /// <summary>
    /// Master copy of the loaded vault entries; Skins is only the filtered, sorted view rebuilt
    /// from it.
    /// </summary>
    private readonly List<SkinVaultItemViewModel> _allSkins = [];
    private SkinVaultItemViewModel? _selectedSkin;
    private string _searchText = string.Empty;
    private string _selectedSortOption = "Status";
    private string _selectedVaultStatus = "Upcoming";
    private bool _isBusy;
    private string _statusMessage = "Loading the Skin Vault...";

    public SkinVaultViewModel(EvolutionApiService apiService)
    {
        _apiService = apiService;
        Editor = new SkinCatalogEditorViewModel(
            apiService,
            SkinCatalogEditorScope.Admin,
            vaultOnly: true);
        SaveStatusCommand = new AsyncRelayCommand(SaveStatusAsync, CanSaveStatus);
        ReleaseCommand = new AsyncRelayCommand(ReleaseAsync, CanRelease);
        RefreshCommand = new AsyncRelayCommand(RefreshAllAsync, () => !IsBusy);
        // Loading starts without being awaited; commands stay disabled through IsBusy until it
        // finishes.
        _ = LoadAsync();
    }

    public ObservableCollection<SkinVaultItemViewModel> Skins { get; } = [];

    public IReadOnlyList<string> SortOptions { get; } =
    [
        "Status",
        "Name (A-Z)",
        "Name (Z-A)",
        "Rarity"
    ];

    public IReadOnlyList<string> VaultStatusOptions { get; } =
    [
        "Upcoming",
        "Retired"
    ];

    public SkinCatalogEditorViewModel Editor { get; }

    public IAsyncRelayCommand SaveStatusCommand { get; }

    public IAsyncRelayCommand ReleaseCommand { get; }

    public IAsyncRelayCommand RefreshCommand { get; }

    public SkinVaultItemViewModel? SelectedSkin
    {
        get => _selectedSkin;
        set
        {
            if (SetProperty(ref _selectedSkin, value))
            {
                if (value is not null)
                {
                    // Picking a skin preloads the status picker with its current status, so Save
                    // without a change rewrites the same status.
                    SelectedVaultStatus = value.IsRetired
                        ? "Retired"
                        : "Upcoming";
                }

                SaveStatusCommand.NotifyCanExecuteChanged();
                ReleaseCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public string SelectedSortOption
    {
        get => _selectedSortOption;
        set
        {
            if (SetProperty(ref _selectedSortOption, value))
            {
                ApplyFilter();
            }
        }
    }

    public string SelectedVaultStatus
    {
        get => _selectedVaultStatus;
        set
        {
            if (SetProperty(ref _selectedVaultStatus, value))
            {
                SaveStatusCommand.NotifyCanExecuteChanged();
            }
        }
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
            if (SetProperty(ref _isBusy, value))
            {
                SaveStatusCommand.NotifyCanExecuteChanged();
                ReleaseCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private bool CanSaveStatus() => !IsBusy && SelectedSkin is not null;

    /// <summary>
    /// Also requires the skin's rarity to be a Store rarity, so hidden-rarity skins never enable
    /// Release.
    /// </summary>
    private bool CanRelease() => !IsBusy && SelectedSkin?.CanRelease == true;

    private async Task RefreshAllAsync()
    {
        await LoadAsync();
        await Editor.ReloadAsync();
    }

    /// <summary>
    /// On failure the previous list stays in place and only the error message is shown.
    /// </summary>
    private async Task LoadAsync(string? selectItemId = null)
    {
        IsBusy = true;
        SkinApiResult<IReadOnlyList<AdminSkinCatalogEntry>> result = await _apiService.GetAdminSkinCatalogAsync();
        if (!result.Succeeded || result.Value is null)
        {
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        _allSkins.Clear();
        // Entries with any other status, such as Live, are dropped, which is why a released skin
        // disappears from the vault.
        _allSkins.AddRange(result.Value
            .Where(entry =>
                string.Equals(entry.Skin.ReleaseStatus, "Upcoming", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Skin.ReleaseStatus, "Retired", StringComparison.OrdinalIgnoreCase))
            .Select(entry => new SkinVaultItemViewModel(entry)));

        // Rebuilds the visible list first, then reports counts over the full list, not the
        // filtered one.
        ApplyFilter(selectItemId);
        StatusMessage =
            $"{_allSkins.Count(item => item.IsUpcoming)} upcoming · " +
            $"{_allSkins.Count(item => item.IsRetired)} retired";
        IsBusy = false;
    }

    private void ApplyFilter(string? preferredItemId = null)
    {
        // Blank or whitespace-only search text shows every skin.
        string search = SearchText.Trim();
        IEnumerable<SkinVaultItemViewModel> filtered = _allSkins;
        if (search.Length > 0)
        {
            filtered = filtered.Where(item =>
                item.Skin.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.Creator.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.RarityName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.StatusText.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Status sorts by the IsRetired flag, false first, so upcoming skins come before retired
        // ones; "Name (A-Z)" and any unknown option fall to the default name sort.
        filtered = SelectedSortOption switch
        {
            "Name (Z-A)" => filtered.OrderByDescending(item => item.Skin.Name, StringComparer.CurrentCultureIgnoreCase),
            "Rarity" => filtered.OrderBy(item => item.Skin.RarityName).ThenBy(item => item.Skin.Name),
            "Status" => filtered.OrderBy(item => item.IsRetired).ThenBy(item => item.Skin.Name),
            _ => filtered.OrderBy(item => item.Skin.Name, StringComparer.CurrentCultureIgnoreCase)
        };

        Skins.Clear();
        foreach (SkinVaultItemViewModel item in filtered)
        {
            Skins.Add(item);
        }

        // A requested item is selected even if a previous selection existed; if the search hides
        // it, FirstOrDefault yields null and the selection clears.
        if (preferredItemId is not null)
        {
            SelectedSkin = Skins.FirstOrDefault(item =>
                string.Equals(item.Entry.Skin.ItemId, preferredItemId, StringComparison.OrdinalIgnoreCase));
            return;
        }

        // Otherwise the current selection survives only while it is still in the visible list.
        if (SelectedSkin is not null && !Skins.Contains(SelectedSkin))
        {
            SelectedSkin = null;
        }
    }

    /// <summary>
    /// Saves whatever status the picker holds, which may equal the skin's current one.
    /// </summary>
    private Task SaveStatusAsync() => SaveLifecycleAsync(SelectedVaultStatus);

    private Task ReleaseAsync() => SaveLifecycleAsync("Live");

    /// <summary>
    /// Builds a full save request from the stored entry so fields other than status are resent
    /// unchanged; IsInStore is true only for a live status, and purchasability follows the rarity.
    /// </summary>
    private async Task SaveLifecycleAsync(string releaseStatus)
    {
        if (SelectedSkin is null)
        {
            return;
        }

        SkinVaultItemViewModel selected = SelectedSkin;
        SkinCatalogEntry skin = selected.Entry.Skin;
        var request = new SaveSkinCatalogEntryRequest
        {
            ItemId = skin.ItemId,
            Name = skin.Name,
            Description = skin.Description,
            Creator = skin.Creator,
            Rarity = skin.Rarity,
            StreamerName = skin.StreamerName,
            Colors = skin.Colors,
            IsPurchasable = SkinEconomyRules.IsStoreRarity(skin.Rarity),
            IsVisible = true,
            IsInStore = SkinEconomyRules.IsLive(releaseStatus),
            ReleaseStatus = releaseStatus,
            GameSkinCode = selected.Entry.GameSkinCode
        };

        IsBusy = true;
        StatusMessage = SkinEconomyRules.IsLive(releaseStatus)
            ? $"Releasing {skin.Name} to the Store..."
            : $"Marking {skin.Name} as {releaseStatus}...";
        SkinApiResult<AdminSkinCatalogEntry> result = await _apiService.SaveAdminSkinAsync(request);
        if (!result.Succeeded || result.Value is null)
        {
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        // A released skin no longer passes the vault's status filter, so nothing is reselected;
        // otherwise the saved item is reselected by its returned id.
        await LoadAsync(SkinEconomyRules.IsLive(releaseStatus)
            ? null
            : result.Value.Skin.ItemId);
        // Overwrites the counts message that LoadAsync just set; the fallback arm covers the Live
        // release.
        StatusMessage = releaseStatus switch
        {
            "Retired" => $"{skin.Name} is retired. Existing owners kept it and now see the Legacy pill.",
            "Upcoming" => $"{skin.Name} is marked Upcoming and remains hidden from the Store.",
            _ => $"{skin.Name} is live and has moved from the Vault to the Store."
        };
    }
}

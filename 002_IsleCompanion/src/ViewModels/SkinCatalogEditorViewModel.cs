/*
 * Loads the managed skin catalog from the API service and lets an operator browse, search, create,
 * edit, preview and delete skins within a permission scope. LoadAsync filters the entries by scope
 * and vault mode into a private master list sorted by name, copies that list into SkinSuggestions,
 * and ApplyFilter narrows it into Skins by the search text. EditSelected or BeginNew fills the
 * editable fields, and SaveAsync or PreviewAsync sends them to the service. IsBusy and
 * IsEditorOpen feed the CanExecute checks of the commands, so their setters re-query them.
 * Deletion takes two clicks on the same skin, and a save or delete ends by reloading the catalog.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Models;
using IsleCompanion.Services;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

public sealed class SkinCatalogEditorViewModel : ViewModelBase
{
    private readonly EvolutionApiService _apiService;
    /// <summary>
    /// Effective scope. It becomes FullSkinAdmin whenever the service reports CanManageAllSkins,
    /// whatever scope was requested.
    /// </summary>
    private readonly SkinCatalogEditorScope _scope;
    /// <summary>
    /// When true, only Upcoming or Retired entries are loaded and ReleaseStatusOptions offers only
    /// those two values.
    /// </summary>
    private readonly bool _vaultOnly;
    /// <summary>
    /// Scope-filtered entries sorted by name. Skins and SkinSuggestions are rebuilt from this list.
    /// </summary>
    private readonly List<SkinCatalogEditorItemViewModel> _allSkins = [];
    private SkinCatalogEditorItemViewModel? _selectedSkin;
    private string _statusMessage = "Loading the managed skin catalog...";
    private string _itemId = string.Empty;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _creator = "Evolution Team";
    private string _rarity = "Uncommon";
    private string _eventTheme = "None";
    public IReadOnlyList<string> EventThemeOptions { get; } = new[] { "None", "Halloween", "Thanksgiving", "GoT" };
    public string EventTheme
    {
        get => _eventTheme;
        set
        {
            // The seasonal preview flags are derived from the theme, so they are raised only when
            // the value actually changes.
            if (SetProperty(ref _eventTheme, value))
            {
                OnPropertyChanged(nameof(ShowThanksgivingCardPreview));
                OnPropertyChanged(nameof(ShowGotCardPreview));
                OnPropertyChanged(nameof(ShowSeasonalCardPreview));
            }
        }
    }
    /// <summary>
    /// Offered only to FullSkinAdmin scope.
    /// </summary>
    private static readonly string[] FullRarityOptions =
        ["Uncommon", "Rare", "Epic", "Legendary", "Exclusive", "Founder", "Secret", "Admin", "Owner", "Streamer"];
    /// <summary>
    /// Leaves out Admin, Owner and Streamer. EditSelected appends Admin when an Admin-scope user
    /// edits a skin that is already Admin.
    /// </summary>
    private static readonly string[] AdminRarityOptions =
        ["Uncommon", "Rare", "Epic", "Legendary", "Exclusive", "Founder", "Secret"];
    private string _streamerName = string.Empty;
    /// <summary>
    /// Six comma-separated channels, which matches the count PreviewAsync requires.
    /// </summary>
    private string _colors = "#202020, #404040, #606060, #808080, #A0A0A0, #C0C0C0";
    private string _purchaseMode = "Available for Purchase";
    private string _gameSkinCode = string.Empty;
    private string _releaseStatus = "Upcoming";
    private IReadOnlyList<string> _rarityOptions = [];
    private string _searchText = string.Empty;
    private SkinCatalogEditorItemViewModel? _selectedSearchSuggestion;
    private bool _isEditorOpen;
    private bool _isCreating;
    private bool _isBusy;
    /// <summary>
    /// Item ID armed by the first Delete click. Changing the selection or a failed delete clears
    /// it, so the next click only arms again.
    /// </summary>
    private string? _pendingDeleteItemId;
    /// <summary>
    /// Stops a burst of SearchText changes from posting more than one pending filter pass.
    /// </summary>
    private bool _filterUpdateQueued;

    public ObservableCollection<SkinCatalogEditorItemViewModel> Skins { get; } = [];
    public ObservableCollection<SkinCatalogEditorItemViewModel> SkinSuggestions { get; } = [];
    public IReadOnlyList<string> PurchaseModeOptions { get; } =
        [
            "Available for Purchase",
            "Code Redemption Only"
        ];

    public SkinCatalogEditorViewModel(EvolutionApiService apiService, SkinCatalogEditorScope scope = SkinCatalogEditorScope.Admin, bool vaultOnly = false)
    {
        _apiService = apiService;
        // The options use the effective scope, but the default rarity below switches on the scope
        // argument as passed. A promoted caller who asked for StreamerManaged therefore starts on
        // "Streamer" while seeing all ten rarities.
        _scope = apiService.CanManageAllSkins ? SkinCatalogEditorScope.FullSkinAdmin : scope;
        _vaultOnly = vaultOnly;
        _rarityOptions = _scope == SkinCatalogEditorScope.FullSkinAdmin
            ? FullRarityOptions
            : scope switch
            {
                SkinCatalogEditorScope.StreamerManaged => new[] { "Streamer", "Admin" },
                SkinCatalogEditorScope.OwnerManaged => ["Admin", "Owner", "Streamer"],
                _ => AdminRarityOptions
            };
        _rarity = scope switch
        {
            SkinCatalogEditorScope.StreamerManaged => "Streamer",
            SkinCatalogEditorScope.OwnerManaged => "Admin",
            _ => "Uncommon"
        };
        // These predicates are re-evaluated only when the SelectedSkin, IsEditorOpen and IsBusy
        // setters call NotifyCanExecuteChanged.
        EditSelectedCommand = new RelayCommand(EditSelected, () => SelectedSkin is not null && !IsBusy);
        NewSkinCommand = new RelayCommand(BeginNew, () => !IsBusy);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => IsEditorOpen && !IsBusy);
        PreviewCommand = new AsyncRelayCommand(PreviewAsync, () => IsEditorOpen && !IsBusy);
        CancelCommand = new RelayCommand(CancelEdit, () => IsEditorOpen && !IsBusy);
        // Streamer-managed scope can never delete, and deleting is blocked while the editor is
        // open.
        DeleteSelectedCommand = new AsyncRelayCommand(
            DeleteSelectedAsync,
            () => _scope != SkinCatalogEditorScope.StreamerManaged && SelectedSkin is not null && !IsBusy && !IsEditorOpen);
        // The task is discarded, so the constructor returns before the catalog arrives. IsBusy
        // stays true until LoadAsync finishes.
        _ = LoadAsync();
    }

    public IReadOnlyList<string> RarityOptions
    {
        get => _rarityOptions;
        private set => SetProperty(ref _rarityOptions, value);
    }
    public IReadOnlyList<string> ReleaseStatusOptions =>
        _vaultOnly ? ["Upcoming", "Retired"] : SkinEconomyRules.ReleaseStatuses;

    public IRelayCommand EditSelectedCommand { get; }
    public IRelayCommand NewSkinCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand PreviewCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                QueueFilterUpdate();
            }
        }
    }

    /// <summary>
    /// Posts ApplyFilter at Background priority, so it runs after the pending input work. By then
    /// it reads the latest SearchText.
    /// </summary>
    private void QueueFilterUpdate()
    {
        if (_filterUpdateQueued)
        {
            return;
        }

        _filterUpdateQueued = true;
        Dispatcher.UIThread.Post(
            () =>
            {
                // Clearing the flag before filtering lets a change made during the pass queue a
                // fresh one.
                _filterUpdateQueued = false;
                ApplyFilter();
            },
            DispatcherPriority.Background);
    }

    public SkinCatalogEditorItemViewModel? SelectedSkin
    {
        get => _selectedSkin;
        set
        {
            if (SetProperty(ref _selectedSkin, value))
            {
                // A new selection disarms any pending delete, so a confirmation never carries over
                // to a different skin.
                _pendingDeleteItemId = null;
                OnPropertyChanged(nameof(DeleteButtonText));
                EditSelectedCommand.NotifyCanExecuteChanged();
                DeleteSelectedCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public SkinCatalogEditorItemViewModel? SelectedSearchSuggestion
    {
        get => _selectedSearchSuggestion;
        set
        {
            // Setting the suggestion to null, as CancelEdit does, only stores the value and leaves
            // the selection and search as they are.
            if (!SetProperty(ref _selectedSearchSuggestion, value) || value is null)
            {
                return;
            }

            SelectedSkin = value;
            // Copying the name into the search queues a filter pass, which narrows Skins to
            // matching entries. The ordinal check avoids a redundant set when the text is already
            // identical.
            if (!string.Equals(SearchText, value.Skin.Name, StringComparison.Ordinal))
            {
                SearchText = value.Skin.Name;
            }
        }
    }

    public bool IsEditorOpen
    {
        get => _isEditorOpen;
        private set
        {
            if (SetProperty(ref _isEditorOpen, value))
            {
                SaveCommand.NotifyCanExecuteChanged();
                PreviewCommand.NotifyCanExecuteChanged();
                CancelCommand.NotifyCanExecuteChanged();
                DeleteSelectedCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(EditorTitle));
            }
        }
    }

    public bool IsCreating
    {
        get => _isCreating;
        private set
        {
            if (SetProperty(ref _isCreating, value))
            {
                OnPropertyChanged(nameof(EditorTitle));
                OnPropertyChanged(nameof(CanChooseRarity));
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Every command checks !IsBusy, so all six are re-queried.
            if (SetProperty(ref _isBusy, value))
            {
                EditSelectedCommand.NotifyCanExecuteChanged();
                NewSkinCommand.NotifyCanExecuteChanged();
                SaveCommand.NotifyCanExecuteChanged();
                PreviewCommand.NotifyCanExecuteChanged();
                CancelCommand.NotifyCanExecuteChanged();
                DeleteSelectedCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsStreamerMode => string.Equals(Rarity, "Streamer", StringComparison.OrdinalIgnoreCase);
    public bool ShowThanksgivingCardPreview => string.Equals(EventTheme, "Thanksgiving", StringComparison.OrdinalIgnoreCase);
    public bool ShowSeasonalCardPreview => ShowThanksgivingCardPreview || ShowGotCardPreview;
    public bool ShowGotCardPreview => string.Equals(EventTheme, "GoT", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Creating always allows a rarity choice. When editing, StreamerManaged scope cannot change
    /// rarity, and Admin scope cannot change a skin whose rarity is Admin. For example, Admin scope
    /// editing an "admin" skin gives false.
    /// </summary>
    public bool CanChooseRarity => (_scope != SkinCatalogEditorScope.StreamerManaged || IsCreating) &&
                                   (_scope != SkinCatalogEditorScope.Admin || IsCreating || !string.Equals(Rarity, "Admin", StringComparison.OrdinalIgnoreCase));
    public string CatalogTitle => _scope switch
    {
        SkinCatalogEditorScope.StreamerManaged => "Admin & Streamer Skins",
        SkinCatalogEditorScope.OwnerManaged => "Owner-Managed Catalog",
        _ => _vaultOnly ? "Vault Skin Workshop" : "Skin Catalog"
    };
    public string NewSkinButtonText => _scope == SkinCatalogEditorScope.OwnerManaged ? "New Managed Skin" : "New Skin";
    public string EditorTitle => IsCreating ? "Create Skin" : $"Edit {Name}";
    /// <summary>
    /// The confirm wording appears only while the armed ID matches the selected skin, compared
    /// without case.
    /// </summary>
    public string DeleteButtonText => SelectedSkin is not null &&
        string.Equals(_pendingDeleteItemId, SelectedSkin.Entry.Skin.ItemId, StringComparison.OrdinalIgnoreCase)
            ? $"Confirm Delete {SelectedSkin.Skin.Name}"
            : "Delete Selected";

    public string ItemId { get => _itemId; set => SetProperty(ref _itemId, value); }

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(EditorTitle));
            }
        }
    }

    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string Creator { get => _creator; set => SetProperty(ref _creator, value); }
    public string StreamerName { get => _streamerName; set => SetProperty(ref _streamerName, value); }
    public bool IsExclusiveRarity => string.Equals(Rarity, "Exclusive", StringComparison.OrdinalIgnoreCase);

    public string Rarity
    {
        get => _rarity;
        set
        {
            if (SetProperty(ref _rarity, value))
            {
                // Advanced tiers are never sold in the store: constrain the
                // commerce options and normalize any leftover purchase mode.
                if (!SkinEconomyRules.IsStoreRarity(value))
                {
                    // This assignment goes through the PurchaseMode setter, so
                    // IsAvailableForPurchase and PriceText are raised as well.
                    PurchaseMode = "Code Redemption Only";
                }

                OnPropertyChanged(nameof(IsExclusiveRarity));
                OnPropertyChanged(nameof(CanChoosePurchaseMode));
                OnPropertyChanged(nameof(PriceText));
                OnPropertyChanged(nameof(IsStreamerMode));
                OnPropertyChanged(nameof(CanChooseRarity));
            }
        }
    }

    /// <summary>
    /// N0 prints the price with group separators and no decimals. Outside purchase mode no price is
    /// looked up.
    /// </summary>
    public string PriceText => IsAvailableForPurchase ? $"{SkinEconomyRules.GetPrice(Rarity):N0} Evo Coins" : "Not sold in the Store";
    public string Colors
    {
        get => _colors;
        set
        {
            if (SetProperty(ref _colors, value))
            {
                OnPropertyChanged(nameof(ThanksgivingPreviewColors));
            }
        }
    }

    /// <summary>
    /// Builds a new SkinDefinition on every read, with SkinCode set to the raw Colors text, and
    /// returns its brushes.
    /// </summary>
    public IReadOnlyList<Avalonia.Media.IBrush> ThanksgivingPreviewColors =>
        new SkinDefinition { SkinCode = Colors }.Colors;

    public string PurchaseMode
    {
        get => _purchaseMode;
        set
        {
            if (SetProperty(ref _purchaseMode, value))
            {
                OnPropertyChanged(nameof(IsAvailableForPurchase));
                OnPropertyChanged(nameof(PriceText));
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against the first PurchaseModeOptions entry.
    /// </summary>
    public bool IsAvailableForPurchase => PurchaseMode == "Available for Purchase";
    public bool CanChoosePurchaseMode => SkinEconomyRules.IsStoreRarity(Rarity);

    public string ReleaseStatus { get => _releaseStatus; set => SetProperty(ref _releaseStatus, value); }

    public string GameSkinCode
    {
        get => _gameSkinCode;
        set => SetProperty(ref _gameSkinCode, value);
    }

    /// <summary>
    /// Public refresh that keeps the current selection only if ApplyFilter still finds it in Skins.
    /// </summary>
    public Task ReloadAsync() => LoadAsync();
    public IAsyncRelayCommand DeleteSelectedCommand { get; }

    /// <summary>
    /// When selectItemId is given, ApplyFilter selects that entry after the lists are rebuilt.
    /// </summary>
    private async Task LoadAsync(string? selectItemId = null)
    {
        IsBusy = true;
        SkinApiResult<IReadOnlyList<AdminSkinCatalogEntry>> result = await _apiService.GetAdminSkinCatalogAsync();
        // On failure the existing lists are left untouched and only the error text is shown.
        if (!result.Succeeded || result.Value is null)
        {
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        // The master list is cleared only after a successful fetch, so a failed reload keeps the
        // old catalog visible.
        _allSkins.Clear();
        // Full admins see every entry. Every other scope drops animated skins. Streamer-managed
        // keeps Streamer and Admin. Owner-managed keeps Admin, Owner and Streamer. Admin scope drops
        // Owner and Streamer.
        var entries = result.Value.Where(entry => _scope == SkinCatalogEditorScope.FullSkinAdmin ||
            (_scope == SkinCatalogEditorScope.StreamerManaged
                ? (string.Equals(entry.Skin.Rarity, "Streamer", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Skin.Rarity, "Admin", StringComparison.OrdinalIgnoreCase)) && !entry.Skin.IsAnimated
                : _scope == SkinCatalogEditorScope.OwnerManaged
                    ? IsOwnerManagedRarity(entry.Skin.Rarity) && !entry.Skin.IsAnimated
                    : !string.Equals(entry.Skin.Rarity, "Owner", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(entry.Skin.Rarity, "Streamer", StringComparison.OrdinalIgnoreCase) &&
                        !entry.Skin.IsAnimated));
        // Vault mode narrows the scope filter further by release status, compared without case.
        if (_vaultOnly)
        {
            entries = entries.Where(entry =>
                string.Equals(entry.Skin.ReleaseStatus, "Upcoming", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Skin.ReleaseStatus, "Retired", StringComparison.OrdinalIgnoreCase));
        }

        foreach (AdminSkinCatalogEntry entry in entries.OrderBy(entry => entry.Skin.Name))
        {
            _allSkins.Add(new SkinCatalogEditorItemViewModel(entry));
        }
        // Suggestions hold the whole scoped catalog, unaffected by the search text.
        SkinSuggestions.Clear();
        foreach (SkinCatalogEditorItemViewModel skin in _allSkins)
        {
            SkinSuggestions.Add(skin);
        }
        ApplyFilter(selectItemId);
        // The plural suffix is dropped only for exactly one skin. For example, 1 gives "1
        // manageable skin" and 0 or 3 give "skins".
        StatusMessage = _vaultOnly
            ? $"{_allSkins.Count} upcoming or retired skin{(_allSkins.Count == 1 ? string.Empty : "s")} ready to create or edit."
            : _scope == SkinCatalogEditorScope.OwnerManaged
                ? $"{_allSkins.Count} owner-managed skin{(_allSkins.Count == 1 ? string.Empty : "s")}: Admin, Owner, and Streamer."
                : $"{_allSkins.Count} manageable skin{(_allSkins.Count == 1 ? string.Empty : "s")}. Your assigned Admin skin is included automatically.";
        IsBusy = false;
    }

    /// <summary>
    /// Matches trimmed search text as a case-insensitive substring of name, rarity name, creator,
    /// item ID or description. Empty text keeps every entry.
    /// </summary>
    private void ApplyFilter(string? preferredItemId = null)
    {
        // Only used when preferredItemId is set, in which case it equals that ID.
        string? selectedItemId = preferredItemId ?? SelectedSkin?.Entry.Skin.ItemId;
        string search = SearchText.Trim();
        IEnumerable<SkinCatalogEditorItemViewModel> filtered = _allSkins;
        if (search.Length > 0)
        {
            filtered = filtered.Where(item =>
                item.Skin.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.RarityName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.Creator.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Entry.Skin.ItemId.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.Description.Contains(search, StringComparison.OrdinalIgnoreCase));
        }
        Skins.Clear();
        foreach (SkinCatalogEditorItemViewModel skin in filtered)
        {
            Skins.Add(skin);
        }

        if (preferredItemId is not null)
        {
            // Looked up in SkinSuggestions, the full list, so the saved skin is selected even when
            // the current search hides it from Skins. A missing ID sets null.
            SelectedSkin = SkinSuggestions.FirstOrDefault(item =>
                string.Equals(item.Entry.Skin.ItemId, selectedItemId, StringComparison.OrdinalIgnoreCase));
        }
        else if (SelectedSkin is not null && !Skins.Contains(SelectedSkin))
        {
            // A selection that the search no longer shows is dropped. Through the setter, this
            // also disarms a pending delete.
            SelectedSkin = null;
        }
    }

    /// <summary>
    /// Copies the selected entry into the editable fields and opens the editor in edit mode.
    /// </summary>
    private void EditSelected()
    {
        if (SelectedSkin is null)
        {
            return;
        }
        AdminSkinCatalogEntry entry = SelectedSkin.Entry;
        // An Admin-scope user editing an Admin skin gets the seven admin rarities plus "Admin", so
        // the current value stays in the list.
        RarityOptions = _scope == SkinCatalogEditorScope.FullSkinAdmin
            ? FullRarityOptions
            : _scope == SkinCatalogEditorScope.Admin && string.Equals(entry.Skin.Rarity, "Admin", StringComparison.OrdinalIgnoreCase)
                ? [.. AdminRarityOptions, "Admin"]
                : _scope == SkinCatalogEditorScope.OwnerManaged
                    ? ["Admin", "Owner", "Streamer"]
                    : _scope == SkinCatalogEditorScope.StreamerManaged
                        ? new[] { "Streamer", "Admin" }
                        : AdminRarityOptions;
        ItemId = entry.Skin.ItemId;
        Name = entry.Skin.Name;
        Description = entry.Skin.Description;
        Creator = entry.Skin.Creator;
        // Rarity is set before PurchaseMode because its setter may force "Code Redemption Only".
        // The assignment below then restores the stored purchasability.
        Rarity = entry.Skin.Rarity;
        EventTheme = entry.Skin.EventTheme ?? "None";
        StreamerName = entry.Skin.StreamerName;
        // Stored channels are joined back into the same comma-separated form that SaveAsync
        // splits.
        Colors = string.Join(", ", entry.Skin.Colors);
        PurchaseMode = entry.Skin.IsPurchasable ? "Available for Purchase" : "Code Redemption Only";
        GameSkinCode = entry.GameSkinCode;
        ReleaseStatus = entry.Skin.ReleaseStatus;
        // Vault options hold only Upcoming and Retired, so a status that IsLive reports as live is
        // shown as Upcoming.
        if (_vaultOnly && SkinEconomyRules.IsLive(ReleaseStatus)) ReleaseStatus = "Upcoming";
        IsCreating = false;
        IsEditorOpen = true;
    }

    /// <summary>
    /// Resets every field to its defaults for the scope and opens the editor in create mode.
    /// </summary>
    private void BeginNew()
    {
        RarityOptions = _scope == SkinCatalogEditorScope.FullSkinAdmin
            ? FullRarityOptions
            : _scope == SkinCatalogEditorScope.OwnerManaged
                ? ["Admin", "Owner", "Streamer"]
                : _scope == SkinCatalogEditorScope.StreamerManaged
                    ? new[] { "Streamer", "Admin" }
                    : AdminRarityOptions;
        ItemId = string.Empty;
        EventTheme = "None";
        Name = string.Empty;
        Description = string.Empty;
        Creator = "Evolution Team";
        Rarity = _scope == SkinCatalogEditorScope.OwnerManaged ? "Admin" : _scope == SkinCatalogEditorScope.StreamerManaged ? "Streamer" : "Uncommon";
        StreamerName = string.Empty;
        Colors = "#202020, #404040, #606060, #808080, #A0A0A0, #C0C0C0";
        // Set after Rarity, so this value is the one that stays.
        PurchaseMode = "Available for Purchase";
        GameSkinCode = string.Empty;
        ReleaseStatus = "Upcoming";
        IsCreating = true;
        IsEditorOpen = true;
    }

    /// <summary>
    /// Closes the editor without clearing the fields. Emptying the search queues a filter pass that
    /// shows the whole catalog again.
    /// </summary>
    private void CancelEdit()
    {
        IsEditorOpen = false;
        SelectedSearchSuggestion = null;
        SearchText = string.Empty;
        StatusMessage = "Back to the full skin catalog. No catalog changes were saved.";
    }

    /// <summary>
    /// The first click on a skin only arms it. A second click while the same skin is selected
    /// performs the delete.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (SelectedSkin is null)
        {
            return;
        }

        string itemId = SelectedSkin.Entry.Skin.ItemId;
        string skinName = SelectedSkin.Skin.Name;
        if (!string.Equals(_pendingDeleteItemId, itemId, StringComparison.OrdinalIgnoreCase))
        {
            _pendingDeleteItemId = itemId;
            OnPropertyChanged(nameof(DeleteButtonText));
            StatusMessage = $"Delete {skinName}? Click the red confirmation button again. This removes it from every player and refunds purchases.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Deleting {skinName}...";
        SkinApiResult<AdminSkinCatalogEntry> result = await _apiService.DeleteAdminSkinAsync(itemId);
        if (!result.Succeeded)
        {
            // Failure disarms the delete, so a retry needs two clicks again.
            _pendingDeleteItemId = null;
            OnPropertyChanged(nameof(DeleteButtonText));
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        _pendingDeleteItemId = null;
        IsEditorOpen = false;
        // IsBusy is not reset here because LoadAsync clears it on both its success and failure
        // paths.
        await LoadAsync();
        // Set after the reload so it replaces the count message LoadAsync writes.
        StatusMessage = $"{skinName} was permanently deleted. Purchases were refunded and redemption codes were disabled.";
    }

    private async Task SaveAsync()
    {
        // Blank entries are dropped. For example, "#111, ,#222" sends two colors, and unlike
        // PreviewAsync there is no count check.
        string[] colors = Colors.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // ItemId is sent empty when creating. StreamerName is sent only for Streamer rarity, and
        // IsInStore follows whether the release status is live.
        SaveSkinCatalogEntryRequest request = new()
        {
            ItemId = IsCreating ? string.Empty : ItemId,
            Name = Name,
            Description = Description,
            Creator = Creator,
            Rarity = Rarity,
            EventTheme = EventTheme,
            StreamerName = IsStreamerMode ? StreamerName : string.Empty,
            Colors = colors,
            IsPurchasable = IsAvailableForPurchase,
            IsVisible = true,
            IsInStore = SkinEconomyRules.IsLive(ReleaseStatus),
            ReleaseStatus = ReleaseStatus,
            GameSkinCode = GameSkinCode
        };

        IsBusy = true;
        // Trimming affects only the message. The request carries Name as typed.
        StatusMessage = $"Saving {Name.Trim()}...";
        SkinApiResult<AdminSkinCatalogEntry> result = IsCreating
            ? await _apiService.CreateAdminSkinAsync(request)
            : await _apiService.SaveAdminSkinAsync(request);
        if (!result.Succeeded || result.Value is null)
        {
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        // The ID comes from the service result, so a newly created skin is reselected after the
        // reload.
        string savedItemId = result.Value.Skin.ItemId;
        IsEditorOpen = false;
        // Cleared before the reload, which sets it again for the duration of the fetch.
        IsBusy = false;
        await LoadAsync(savedItemId);
        // IsCreating still holds the mode at save time because neither closing the editor nor
        // LoadAsync resets it.
        StatusMessage = IsCreating
            ? $"{result.Value.Skin.Name} saved to the Skin Vault."
            : _vaultOnly
                ? $"{result.Value.Skin.Name} was updated in the Skin Vault."
                : $"{result.Value.Skin.Name} saved. Its catalog details are updated.";
    }

    private async Task PreviewAsync()
    {
        // Exactly six non-blank entries are required. For example, "#111,#222,,#333" splits into
        // three and is rejected.
        string[] colors = Colors.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (colors.Length != 6)
        {
            StatusMessage = "Enter all six channels. Use KEEP for a channel that should not change.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Applying {Name.Trim()} as a live preview...";
        SkinApiResult<SkinEquipResult> result = await _apiService.PreviewAdminSkinAsync(new PreviewSkinRequest
        {
            Name = Name,
            Colors = colors
        });
        // Success needs both the API call and the returned equip result to succeed. Otherwise the
        // outer error text is shown.
        StatusMessage = result.Succeeded && result.Value?.Succeeded == true
            ? "Live preview applied. Adjust the channels and preview again, or save when it looks right."
            : result.Error;
        IsBusy = false;
    }

    /// <summary>
    /// Case-insensitive test for the three rarities that owner-managed scope lists.
    /// </summary>
    private static bool IsOwnerManagedRarity(string rarity) =>
        string.Equals(rarity, "Admin", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(rarity, "Owner", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(rarity, "Streamer", StringComparison.OrdinalIgnoreCase);
}

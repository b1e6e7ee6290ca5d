/*
 * Loads the skins the current account may issue and shows them as a filterable list. A selected
 * skin can be turned into a batch of one-time codes, or, in owner mode, granted to or removed from
 * an admin account's collection. The constructor wires three async commands and, by default,
 * starts LoadAsync without awaiting it. LoadAsync fills the private master lists, and ApplyFilter
 * then copies the matching skins into VisibleSkins and keeps or replaces the selection. Changing
 * SelectedSkin, SelectedRecipient or IsBusy re-queries the commands' CanExecute, and a selection
 * change also cancels a pending removal confirmation. With owner mode and a preview environment
 * variable both set, load failures fall back to a local entry, and actions only post a status
 * message.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Models;
using IsleCompanion.Services;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

/// <summary>
/// Owner-only interface for personalized skin catalogs, one-time redemption
/// codes, and direct collection grants.
/// </summary>
public sealed class SkinManagementViewModel : ViewModelBase
{
    private readonly EvolutionApiService _apiService;
    /// <summary>
    /// When true, only animated skins are listed, built-in animated presets are merged in, admin
    /// recipients are loaded, and the grant and remove commands can run.
    /// </summary>
    private readonly bool _ownerPrismaticOnly;
    /// <summary>
    /// Local preview can only be on in owner mode; actions then set a status message and call no
    /// service.
    /// </summary>
    private readonly bool _isLocalPreview;
    /// <summary>
    /// Master list of loaded skins; VisibleSkins holds the subset that matches the current search.
    /// </summary>
    private readonly List<IssuableSkinViewModel> _allSkins = new();
    private readonly List<AdminEvoCoinAccount> _allRecipients = new();
    private IssuableSkinViewModel? _selectedSkin;
    private AdminEvoCoinAccount? _selectedRecipient;
    private string _searchText = string.Empty;
    private string _recipientSearchText = string.Empty;
    private string _generatedCode = string.Empty;
    private string _statusMessage = "Loading skins you are authorized to issue...";
    private bool _isBusy;
    private int _codeQuantity = 1;
    /// <summary>
    /// Holds "itemId|steamId" for the removal awaiting a second click, or null when no confirmation
    /// is pending.
    /// </summary>
    private string? _pendingRemovalKey;

    public ObservableCollection<IssuableSkinViewModel> VisibleSkins { get; } = new();
    public ObservableCollection<AdminEvoCoinAccount> Recipients { get; } = new();

    public SkinManagementViewModel(
        EvolutionApiService apiService,
        bool ownerPrismaticOnly = false,
        bool loadImmediately = true)
    {
        _apiService = apiService;
        _ownerPrismaticOnly = ownerPrismaticOnly;
        // Preview needs the variable to be exactly "1"; any other value, or no variable, leaves it
        // off.
        _isLocalPreview = ownerPrismaticOnly &&
                          string.Equals(Environment.GetEnvironmentVariable("EVOLUTION_PRISMATIC_CARD_PREVIEW"), "1", StringComparison.Ordinal);
        GenerateCodeCommand = new AsyncRelayCommand(GenerateCodeAsync, CanGenerateCode);
        GrantToCollectionCommand = new AsyncRelayCommand(GrantToCollectionAsync, CanManageSelectedPlayer);
        RemoveFromCollectionCommand = new AsyncRelayCommand(RemoveFromCollectionAsync, CanManageSelectedPlayer);
        // The task is discarded, so load results reach the user only through StatusMessage;
        // passing false lets the caller skip loading entirely.
        if (loadImmediately) _ = LoadAsync();
    }

    public IAsyncRelayCommand GenerateCodeCommand { get; }
    public IAsyncRelayCommand GrantToCollectionCommand { get; }
    public IAsyncRelayCommand RemoveFromCollectionCommand { get; }
    public bool ShowOwnerPrismaticRemoval => _ownerPrismaticOnly;
    public bool ShowStandardSkinManagement => !_ownerPrismaticOnly;

    public string SearchText
    {
        get => _searchText;
        // SetProperty returns false for an equal value, so the list is re-filtered only on a real
        // change.
        set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
    }

    public string RecipientSearchText
    {
        get => _recipientSearchText;
        // Unlike SearchText, changing this does not filter Recipients here.
        set => SetProperty(ref _recipientSearchText, value);
    }

    public IssuableSkinViewModel? SelectedSkin
    {
        get => _selectedSkin;
        set
        {
            if (SetProperty(ref _selectedSkin, value))
            {
                // A generated batch belongs to the previous skin, so it is cleared, and the armed
                // removal is reset so a confirm click cannot apply to a different skin.
                GeneratedCode = string.Empty;
                GenerateCodeCommand.NotifyCanExecuteChanged();
                GrantToCollectionCommand.NotifyCanExecuteChanged();
                RemoveFromCollectionCommand.NotifyCanExecuteChanged();
                ResetRemovalConfirmation();
            }
        }
    }

    public AdminEvoCoinAccount? SelectedRecipient
    {
        get => _selectedRecipient;
        set
        {
            if (SetProperty(ref _selectedRecipient, value))
            {
                GrantToCollectionCommand.NotifyCanExecuteChanged();
                RemoveFromCollectionCommand.NotifyCanExecuteChanged();
                ResetRemovalConfirmation();
            }
        }
    }

    public string GeneratedCode
    {
        get => _generatedCode;
        private set
        {
            // HasGeneratedCode is computed from this value, so it needs its own change
            // notification.
            if (SetProperty(ref _generatedCode, value)) OnPropertyChanged(nameof(HasGeneratedCode));
        }
    }

    public bool HasGeneratedCode => !string.IsNullOrWhiteSpace(GeneratedCode);

    public string RemoveButtonText =>
        _pendingRemovalKey is null ? "Remove from Collection" : "Confirm Removal";

    public int CodeQuantity
    {
        get => _codeQuantity;
        // Values are clamped before storing, e.g. 0 becomes 1 and 40 becomes 25.
        set => SetProperty(ref _codeQuantity, Math.Clamp(value, 1, 25));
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
                // All three CanExecute checks read IsBusy, so each command is re-queried.
                GenerateCodeCommand.NotifyCanExecuteChanged();
                GrantToCollectionCommand.NotifyCanExecuteChanged();
                RemoveFromCollectionCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private bool CanGenerateCode() => !IsBusy && SelectedSkin is not null;
    /// <summary>
    /// Grant and remove need owner mode plus both a skin and a recipient; code generation needs
    /// only a skin.
    /// </summary>
    private bool CanManageSelectedPlayer() =>
        _ownerPrismaticOnly && !IsBusy && SelectedSkin is not null && SelectedRecipient is not null;

    private async Task LoadAsync()
    {
        SkinApiResult<IReadOnlyList<SkinCatalogEntry>> skinsResult = await _apiService.GetIssuableSkinsAsync();
        if (!skinsResult.Succeeded || skinsResult.Value is null)
        {
            // In preview, a failed catalog load is replaced by the single prismatic entry, and
            // recipients are not loaded.
            if (_isLocalPreview)
            {
                _allSkins.Clear();
                _allSkins.Add(new IssuableSkinViewModel(CreatePrismaticPreviewEntry()));
                ApplyFilter();
                StatusMessage = "Local owner-control review only — live owner data could not be loaded.";
                return;
            }
            StatusMessage = skinsResult.Error;
            return;
        }

        _allSkins.Clear();
        // Owner mode keeps only animated entries; the order is highest PrestigePriority first,
        // then name.
        _allSkins.AddRange(skinsResult.Value
            .Where(entry => !_ownerPrismaticOnly || entry.IsAnimated)
            .Select(entry => new IssuableSkinViewModel(entry))
            .OrderByDescending(entry => entry.Skin.PrestigePriority)
            .ThenBy(entry => entry.Skin.Name));
        if (_ownerPrismaticOnly)
        {
            foreach (SkinCatalogEntry preset in CreateAnimatedAdminPreviewEntries())
            {
                // A preset is added only when no loaded entry has its ItemId, ignoring case, so
                // the server's entry wins; presets are appended after the sorted list.
                if (_allSkins.All(item => !string.Equals(item.CatalogEntry.ItemId, preset.ItemId, StringComparison.OrdinalIgnoreCase)))
                {
                    _allSkins.Add(new IssuableSkinViewModel(preset));
                }
            }
        }
        // Preview with nothing loaded still shows one entry to review.
        if (_isLocalPreview && _allSkins.Count == 0)
        {
            _allSkins.Add(new IssuableSkinViewModel(CreatePrismaticPreviewEntry()));
        }
        if (_ownerPrismaticOnly)
        {
            var accounts = await _apiService.GetAdminEvoCoinAccountsAsync();
            // If recipients fail to load, the skins are still shown, with the error as the status.
            if (!accounts.Succeeded || accounts.Value is null)
            {
                // The skins are shown before returning, so a recipient failure does not hide them.
                ApplyFilter();
                StatusMessage = accounts.Error;
                return;
            }
            _allRecipients.Clear();
            // Only accounts whose role is "Admin", in any case, become recipients, sorted by
            // username ignoring case.
            _allRecipients.AddRange(accounts.Value
                .Where(player => string.Equals(player.Role, "Admin", StringComparison.OrdinalIgnoreCase))
                .OrderBy(player => player.Username, StringComparer.OrdinalIgnoreCase));
            Recipients.Clear();
            foreach (var recipient in _allRecipients) Recipients.Add(recipient);
        }
        ApplyFilter();
        // Preview wording comes first; an empty list gets a mode-specific message; otherwise the
        // user gets usage instructions.
        StatusMessage = _isLocalPreview
            ? "Local owner-control review — actions are simulated and do not change live data."
            : _allSkins.Count == 0
            ? _ownerPrismaticOnly
                ? "This Steam account is not authorized to create Prismatic codes."
                : "No personalized skins are assigned to this account. Ask an Owner to assign one."
            : "Select a verified skin preview, choose 1 to 25 codes, then generate the batch.";
    }

    private void ApplyFilter()
    {
        // Trimming makes a whitespace-only search show every skin; otherwise a skin matches on a
        // case-insensitive substring of name, rarity name or creator.
        string search = SearchText.Trim();
        IEnumerable<IssuableSkinViewModel> filtered = _allSkins;
        if (search.Length > 0)
        {
            filtered = filtered.Where(item =>
                item.Skin.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.RarityName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                item.Skin.Creator.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // The previous selection is kept if it is still visible; otherwise the first visible skin
        // is selected, or null when nothing matches.
        IssuableSkinViewModel? selectedSkin = SelectedSkin;
        VisibleSkins.Clear();
        foreach (IssuableSkinViewModel item in filtered) VisibleSkins.Add(item);
        SelectedSkin = selectedSkin is not null && VisibleSkins.Contains(selectedSkin)
            ? selectedSkin
            : VisibleSkins.FirstOrDefault();
    }

    private async Task GenerateCodeAsync()
    {
        if (SelectedSkin is null) return;
        if (_isLocalPreview)
        {
            StatusMessage = "Local review only — no code was generated.";
            return;
        }
        IsBusy = true;
        // The old batch is cleared before the request, so a failed request shows no stale codes.
        GeneratedCode = string.Empty;
        StatusMessage = $"Generating {CodeQuantity} secure {SelectedSkin.Skin.Name} code(s)...";

        SkinApiResult<GeneratedSkinCodes> result =
            await _apiService.GenerateSkinCodesAsync(SelectedSkin.CatalogEntry.ItemId, CodeQuantity);
        // An empty code array counts as failure.
        if (!result.Succeeded || result.Value is null || result.Value.Codes.Length == 0)
        {
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        // One code a line, so the whole batch copies at once.
        GeneratedCode = string.Join(Environment.NewLine, result.Value.Codes);
        StatusMessage = $"{result.Value.Codes.Length} single-use {SelectedSkin.Skin.Name} code(s) ready to copy.";
        IsBusy = false;
    }

    private async Task RemoveFromCollectionAsync()
    {
        if (SelectedSkin is null || SelectedRecipient is null)
        {
            StatusMessage = "Choose a player and an animated skin.";
            return;
        }
        if (_isLocalPreview)
        {
            StatusMessage = "Local review only — no skin was removed.";
            return;
        }

        // The key ties the confirmation to one skin and player pair. The first click arms it, and
        // a second click with the same key removes. Switching skin or player resets it, so two
        // clicks are needed again.
        string key = $"{SelectedSkin.CatalogEntry.ItemId}|{SelectedRecipient.SteamId}";
        if (!string.Equals(_pendingRemovalKey, key, StringComparison.OrdinalIgnoreCase))
        {
            _pendingRemovalKey = key;
            OnPropertyChanged(nameof(RemoveButtonText));
            StatusMessage = $"Remove {SelectedSkin.Skin.Name} from {SelectedRecipient.Username}'s Collection? " +
                            $"Click Confirm Removal to proceed.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Removing {SelectedSkin.Skin.Name} from {SelectedRecipient.Username}'s Collection...";
        SkinApiResult<RemoveSkinFromPlayerResult> result =
            await _apiService.RemoveSkinFromPlayerAsync(SelectedSkin.CatalogEntry.ItemId, SelectedRecipient.SteamId);
        // On success the message uses the skin and user names returned by the service.
        StatusMessage = result.Succeeded && result.Value is not null
            ? $"{result.Value.SkinName} was removed from {result.Value.Username}'s Collection."
            : result.Error;
        IsBusy = false;
        // Clearing afterwards makes the next removal need two clicks again.
        ResetRemovalConfirmation();
    }

    private async Task GrantToCollectionAsync()
    {
        if (SelectedSkin is null || SelectedRecipient is null)
        {
            StatusMessage = "Choose a player and an animated skin.";
            return;
        }
        if (_isLocalPreview)
        {
            StatusMessage = "Local review only — no skin was granted.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Giving {SelectedSkin.Skin.Name} to {SelectedRecipient.Username}...";
        SkinApiResult<GrantSkinToPlayerResult> result =
            await _apiService.GrantSkinToPlayerAsync(SelectedSkin.CatalogEntry.ItemId, SelectedRecipient.SteamId);
        StatusMessage = result.Succeeded && result.Value is not null
            ? $"{result.Value.SkinName} was added to {result.Value.Username}'s Collection."
            : result.Error;
        IsBusy = false;
        // A grant also disarms any pending removal for this pair.
        ResetRemovalConfirmation();
    }

    private void ResetRemovalConfirmation()
    {
        // A notification is raised only when a confirmation was actually pending.
        if (_pendingRemovalKey is null) return;
        _pendingRemovalKey = null;
        OnPropertyChanged(nameof(RemoveButtonText));
    }

    /// <summary>
    /// Fixed entry used only in local preview, when nothing else could be shown.
    /// </summary>
    private static SkinCatalogEntry CreatePrismaticPreviewEntry() => new()
    {
        ItemId = "dana-prismatic",
        Name = "Prismatic",
        Description = "A continuously shifting owner-exclusive spectrum.",
        Creator = "PixelHeron",
        Rarity = "Owner",
        Colors = ["#FF245F", "#FF8A1F", "#FFE83D", "#35E879", "#27C7FF", "#E044FF"],
        Price = 0,
        IsPurchasable = false,
        IsVisible = true,
        IsInStore = false,
        ReleaseStatus = "Preview",
        IsAnimated = true,
        IsOwnerExclusive = true
    };

    /// <summary>
    /// Animated presets merged into the owner-mode list when the server has no entry with the same
    /// ItemId.
    /// </summary>
    private static SkinCatalogEntry[] CreateAnimatedAdminPreviewEntries() => new[]
    {
        AnimatedAdminPreview("omar-animated", "Abyssal Tide", "The deep remembers.",
            ["#010208", "#03102A", "#061F6B", "#0A4F9C", "#1599DB", "#14A6FF"]),
        AnimatedAdminPreview("petra-animated", "Toxic Revenant", "What the waste claimed, it could not keep.",
            ["#020202", "#1F2124", "#380373", "#6105B3", "#2EB306", "#2EFF00"]),
        AnimatedAdminPreview("quinn-animated", "Morticia",
            "Cara Mia",
            ["#000000", "#0A0B0B", "#151619", "#210207", "#36040A", "#500810"]),
        AnimatedAdminPreview("rosa-animated", "Violet Nocturne", "Where moonlight fades, the violet blooms.",
            ["#010101", "#090A0C", "#1F2026", "#3B2B59", "#7A61A8", "#B894EB"])
    };

    /// <summary>
    /// Shared fields for the presets; only the ID, name, description and colors vary.
    /// </summary>
    private static SkinCatalogEntry AnimatedAdminPreview(string itemId, string name, string description, string[] colors) => new()
    {
        ItemId = itemId,
        Name = name,
        Description = description,
        Creator = "Evolution Team",
        Rarity = "Admin",
        Colors = colors,
        IsVisible = true,
        IsInStore = false,
        ReleaseStatus = "Preview",
        IsAnimated = true,
        AnimationProfile = "custom"
    };
}

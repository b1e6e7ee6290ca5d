/*
 * Drives the player's skin store: it loads the public catalog and the player's ownership profile,
 * keeps only live, in-store skins outside the Founder and Secret rarities, and orders them by
 * rarity rank then name. All kept items stay in the bound collection, and search and rarity
 * filters only toggle each item's visibility flag while a summary counts the visible ones.
 * Purchases come back through each item's command into PurchaseAsync, which updates ownership and
 * the wallet balance from the server's reply.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

public sealed class StoreViewModel : ViewModelBase
{
    private readonly EvolutionApiService _apiService;
    private readonly List<SkinStoreItemViewModel> _allSkins = [];
    private int _balance;
    private bool _isBusy;
    /// <summary>
    /// Written only by ApplyFilters, which raises FilterSummary itself because this is a plain
    /// field.
    /// </summary>
    private int _visibleSkinCount;
    private string _statusMessage = "Loading the skin store...";
    private string _searchText = string.Empty;
    private string _selectedRarity = "All Rarities";

    public StoreViewModel(EvolutionApiService apiService)
    {
        _apiService = apiService;
        // Loading runs without being awaited; until it completes the collections are empty.
        _ = LoadAsync();
    }

    public ObservableCollection<SkinStoreItemViewModel> Skins { get; } = [];

    public ObservableCollection<string> RarityFilterOptions { get; } =
    [
        "All Rarities"
    ];

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilters();
            }
        }
    }

    public string SelectedRarity
    {
        get => _selectedRarity;
        set
        {
            if (SetProperty(ref _selectedRarity, value))
            {
                ApplyFilters();
            }
        }
    }

    public string FilterSummary => $"Showing {_visibleSkinCount:N0} of {_allSkins.Count:N0} skins";

    public int Balance
    {
        get => _balance;
        private set
        {
            if (SetProperty(ref _balance, value))
            {
                OnPropertyChanged(nameof(BalanceText));
            }
        }
    }

    /// <summary>
    /// Lets other code push a balance into the store from outside.
    /// </summary>
    internal void ApplyWalletBalance(int balance) => Balance = balance;

    public string BalanceText => $"{Balance:N0} Evo Coins";

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        // Both requests run in sequence before either is checked, and a catalog error takes
        // precedence over a profile error.
        SkinApiResult<IReadOnlyList<SkinCatalogEntry>> catalogResult = await _apiService.GetSkinCatalogAsync();
        SkinApiResult<SkinCommerceProfile> profileResult = await _apiService.GetSkinProfileAsync();
        if (!catalogResult.Succeeded || catalogResult.Value is null)
        {
            StatusMessage = catalogResult.Error;
            IsBusy = false;
            return;
        }

        if (!profileResult.Succeeded || profileResult.Value is null)
        {
            StatusMessage = profileResult.Error;
            IsBusy = false;
            return;
        }

        // Owned ids are matched case-insensitively against catalog item ids.
        var ownedSkinIds = new HashSet<string>(
            profileResult.Value.OwnedSkinIds,
            StringComparer.OrdinalIgnoreCase);
        _allSkins.Clear();
        // Skins must be in the store, live, and not Founder or Secret, whatever other rarity they
        // have.
        foreach (SkinCatalogEntry entry in catalogResult.Value
            .Where(entry =>
                entry.IsInStore &&
                SkinEconomyRules.IsLive(entry.ReleaseStatus) &&
                !string.Equals(entry.Rarity, "Founder", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entry.Rarity, "Secret", StringComparison.OrdinalIgnoreCase))
            .OrderBy(entry => GetRaritySortOrder(entry.Rarity))
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Setting IsOwned in the initializer runs after the constructor, so the command's
            // enabled state is refreshed for owned items.
            var item = new SkinStoreItemViewModel(entry, PurchaseAsync)
            {
                IsOwned = ownedSkinIds.Contains(entry.ItemId)
            };
            _allSkins.Add(item);
        }

        // Rarity options are rebuilt from the loaded skins only, in the same rank order, after the
        // fixed "All Rarities" entry.
        RarityFilterOptions.Clear();
        RarityFilterOptions.Add("All Rarities");
        foreach (string rarity in _allSkins
            .Select(item => item.CatalogEntry.Rarity)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(GetRaritySortOrder))
        {
            RarityFilterOptions.Add(rarity);
        }

        // If the previous choice no longer exists the filter resets, and that setter already runs
        // ApplyFilters once.
        if (!RarityFilterOptions.Contains(SelectedRarity))
        {
            SelectedRarity = "All Rarities";
        }

        // Every kept skin is added; filtering hides items through MatchesCurrentFilter rather than
        // removing them.
        Skins.Clear();
        foreach (SkinStoreItemViewModel item in _allSkins)
        {
            Skins.Add(item);
        }

        ApplyFilters();

        Balance = profileResult.Value.Balance;
        StatusMessage = "Earn Evo Coins for verified game time at the server’s configured hourly rate.";
        IsBusy = false;
    }

    private void ApplyFilters()
    {
        string search = SearchText.Trim();
        // Whitespace around the search text is ignored, and "All Rarities" disables the rarity
        // test.
        bool allRarities = string.Equals(SelectedRarity, "All Rarities", StringComparison.OrdinalIgnoreCase);
        var visibleCount = 0;

        foreach (SkinStoreItemViewModel item in _allSkins)
        {
            bool matchesRarity =
                allRarities ||
                string.Equals(
                    item.CatalogEntry.Rarity,
                    SelectedRarity,
                    StringComparison.OrdinalIgnoreCase);
            bool matchesSearch =
                search.Length == 0 ||
                item.Skin.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                item.Skin.Creator.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                item.Skin.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                item.Skin.RarityName.Contains(search, StringComparison.CurrentCultureIgnoreCase);

            item.MatchesCurrentFilter = matchesRarity && matchesSearch;
            if (item.MatchesCurrentFilter)
            {
                visibleCount++;
            }
        }

        _visibleSkinCount = visibleCount;
        OnPropertyChanged(nameof(FilterSummary));
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " Rare" ranks 20; unknown rarities get
    /// int.MaxValue and sort last, then by name.
    /// </summary>
    private static int GetRaritySortOrder(string rarity) => rarity.Trim().ToLowerInvariant() switch
    {
        "uncommon" => 10,
        "rare" => 20,
        "epic" => 30,
        "legendary" => 40,
        "exclusive" => 50,
        "admin" => 60,
        "streamer" => 70,
        "founder" => 80,
        "secret" => 90,
        "owner" => 100,
        _ => int.MaxValue
    };

    private async Task PurchaseAsync(SkinStoreItemViewModel item)
    {
        // Guards against overlapping purchases and against stale clicks on owned or
        // non-purchasable items.
        if (IsBusy || !item.CanPurchase)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Purchasing {item.Skin.Name}...";
        SkinApiResult<SkinPurchaseResult> result = await _apiService.PurchaseSkinAsync(item.CatalogEntry.ItemId);
        if (!result.Succeeded || result.Value is null)
        {
            StatusMessage = result.Error;
            IsBusy = false;
            return;
        }

        // Marks the item owned locally and takes the balance from the server's reply rather than
        // subtracting the price.
        item.IsOwned = true;
        Balance = result.Value.Balance;
        StatusMessage = $"{item.Skin.Name} is now in your Collection.";
        IsBusy = false;
    }
}

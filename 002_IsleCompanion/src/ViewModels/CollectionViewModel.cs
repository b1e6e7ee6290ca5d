/*
 * Shows the skins the user owns. It fetches the skin catalog and the user's profile, keeps only
 * the catalog entries whose ids the profile lists, and sorts them into the observable Skins list.
 * A reload starts from the constructor, after a code is redeemed, or through the callback handed
 * to the refunds model. Each reload takes a new generation number so that results from older loads
 * are discarded. When an environment variable is set, a local Prismatic card is mixed in or shown
 * alone. Dispose cancels the shared token and unhooks the redeem handler.
 */
using System.Collections.ObjectModel;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.ViewModels;

public sealed class CollectionViewModel : ViewModelBase, IDisposable
{
    private readonly EvolutionApiService _apiService;
    /// <summary>
    /// Holds the unsorted master list. Skins is rebuilt from it on every sort.
    /// </summary>
    private readonly List<SkinDefinition> _allSkins = [];
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the same delegate.
    /// </summary>
    private readonly EventHandler _redeemedHandler;
    private string _selectedSortOption = "Prestige";
    private string _statusMessage = "Loading your Collection...";
    /// <summary>
    /// Only the load whose number still matches this field may change state.
    /// </summary>
    private int _loadGeneration;
    private bool _disposed;
    private bool _isBusy;

    public ObservableCollection<SkinDefinition> Skins { get; } = [];
    public IReadOnlyList<string> SortOptions { get; } = ["Prestige", "Name (A-Z)", "Name (Z-A)", "Creator"];
    public CollectionViewModel(EvolutionApiService apiService, SkinDefinition? previewSkin = null)
    {
        _apiService = apiService;
        Redeem = new(apiService);
        // Refunds is given StartLoad so it can trigger a collection reload.
        Refunds = new(apiService, StartLoad);
        _redeemedHandler = (_, _) => StartLoad();
        Redeem.Redeemed += _redeemedHandler;
        // A supplied preview skin skips the network entirely and is shown alone.
        if (previewSkin is not null)
        {
            _allSkins.Add(previewSkin);
            ApplySorting();
            StatusMessage = "Local card preview";
        }
        else
        {
            StartLoad();
        }
    }

    internal EvolutionApiService Api => _apiService;
    public RedeemViewModel Redeem { get; }
    public SkinRefundsViewModel Refunds { get; }

    public string SelectedSortOption
    {
        get => _selectedSortOption;
        // The list is re-sorted only when the value actually changes.
        set { if (SetProperty(ref _selectedSortOption, value)) ApplySorting(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Computed from Skins, so ApplySorting and the error path raise its change by hand.
    /// </summary>
    public string CollectionCount => $"{Skins.Count} Skins Owned";

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public async Task ApplySkinAsync(SkinDefinition skin)
    {
        if (_disposed) return;
        if (skin.IsLocalPreview)
        {
            StatusMessage = "This skin is displayed for local review only.";
            return;
        }

        // IsBusy blocks a second equip while one is still running, and skins without an id are
        // ignored.
        if (IsBusy || string.IsNullOrWhiteSpace(skin.ItemId))
            return;

        IsBusy = true;
        StatusMessage = $"Equipping {skin.Name}...";
        try
        {
            var result = await _apiService.EquipSkinAsync(skin.ItemId, _lifetimeCancellation.Token);
            // Disposal is checked again after the await, because Dispose may have run while the
            // call was pending.
            if (_disposed) return;
            StatusMessage = result.Succeeded && result.Value is not null
                ? result.Value.Message
                : result.Error;
        }
        catch (Exception)
        {
            if (!_disposed)
                StatusMessage = "The skin could not be applied. Your dinosaur and Collection were not changed.";
        }
        finally
        {
            if (!_disposed)
                IsBusy = false;
        }
    }

    private void StartLoad()
    {
        if (_disposed) return;
        // For example, loads 1 and 2 start back to back. If load 1 finishes last, it sees 1 != 2
        // and discards its results.
        var generation = ++_loadGeneration;
        _ = LoadAsync(generation, _lifetimeCancellation.Token);
    }

    private void ShowPrismaticPreviewOnly()
    {
        _allSkins.Clear();
        _allSkins.Add(CreatePrismaticCardPreview());
        ApplySorting();
        StatusMessage = "Local Prismatic card review only — the live Collection could not be loaded.";
    }

    private async Task LoadAsync(int generation, CancellationToken cancellationToken)
    {
        try
        {
            var isPreview = IsPrismaticCardPreviewEnabled();
            // Catalog and profile are fetched one after the other, and both must finish before any
            // check runs.
            var catalogResult = await _apiService.GetSkinCatalogAsync(cancellationToken);
            var profileResult = await _apiService.GetSkinProfileAsync(cancellationToken);
            if (_disposed || cancellationToken.IsCancellationRequested || generation != _loadGeneration)
                return;

            if (!catalogResult.Succeeded || catalogResult.Value is null)
            {
                // In preview mode a failed fetch still shows the Prismatic card instead of an
                // error.
                if (isPreview)
                {
                    ShowPrismaticPreviewOnly();
                    return;
                }
                StatusMessage = catalogResult.Error;
                return;
            }

            if (!profileResult.Succeeded || profileResult.Value is null)
            {
                if (isPreview)
                {
                    ShowPrismaticPreviewOnly();
                    return;
                }
                StatusMessage = profileResult.Error;
                return;
            }

            // Ids are matched case-insensitively. A null owned list becomes empty, and a null
            // ItemId is compared as an empty string.
            var owned = new HashSet<string>(profileResult.Value.OwnedSkinIds ?? [], StringComparer.OrdinalIgnoreCase);
            _allSkins.Clear();
            _allSkins.AddRange(catalogResult.Value
                .Where(entry => entry is not null && owned.Contains(entry.ItemId ?? string.Empty))
                .Select(SkinCatalogMapper.ToSkinDefinition));

            // The preview card is added only when no owned skin is already owner-Prismatic.
            if (isPreview && _allSkins.All(skin => !skin.IsOwnerPrismatic))
                _allSkins.Add(CreatePrismaticCardPreview());

            ApplySorting();
            StatusMessage = isPreview
                ? "Your live Collection is shown with a local Prismatic preview. Preview equipping is disabled and no live data is changed."
                : _allSkins.Count == 0
                    ? "You do not own any skins yet. Visit the Store or redeem a code."
                    : "These skins are saved permanently in your Evolution Companion collection.";
        }
        catch (Exception)
        {
            // Only the current load clears the lists, so a stale failure can't wipe newer results.
            if (!_disposed && generation == _loadGeneration)
            {
                _allSkins.Clear();
                Skins.Clear();
                OnPropertyChanged(nameof(CollectionCount));
                StatusMessage = "The Collection could not be displayed. Your skins are safe; please try opening the page again.";
            }
        }
    }

    private void ApplySorting()
    {
        // "Prestige" and any unrecognised option use the default order: highest PrestigePriority
        // first, then by name.
        IEnumerable<SkinDefinition> sorted = SelectedSortOption switch
        {
            "Name (A-Z)" => _allSkins.OrderBy(skin => skin.Name),
            "Name (Z-A)" => _allSkins.OrderByDescending(skin => skin.Name),
            "Creator" => _allSkins.OrderBy(skin => skin.Creator).ThenByDescending(skin => skin.PrestigePriority),
            _ => _allSkins.OrderByDescending(skin => skin.PrestigePriority).ThenBy(skin => skin.Name),
        };

        Skins.Clear();
        foreach (var skin in sorted)
            Skins.Add(skin);
        OnPropertyChanged(nameof(CollectionCount));
    }

    /// <summary>
    /// Only the exact value "1" enables the preview.
    /// </summary>
    private static bool IsPrismaticCardPreviewEnabled() =>
        string.Equals(Environment.GetEnvironmentVariable("EVOLUTION_PRISMATIC_CARD_PREVIEW"), "1", StringComparison.Ordinal);

    /// <summary>
    /// IsLocalPreview is set, so ApplySkinAsync refuses to equip this card.
    /// </summary>
    private static SkinDefinition CreatePrismaticCardPreview() => new()
    {
        ItemId = "owner-prismatic-preview",
        Name = "Prismatic",
        Description = "A continuously shifting owner-exclusive spectrum.",
        Creator = "SampleCreator",
        Rarity = SkinRarity.Owner,
        ReleaseStatus = "Preview",
        IsAnimated = true,
        IsOwnerExclusive = true,
        IsLocalPreview = true,
        SkinCode = "#FF245F,#FF8A1F,#FFE83D,#35E879,#27C7FF,#E044FF",
    };

    public void Dispose()
    {
        // Safe to call twice: the second call returns at once.
        if (_disposed)
            return;
        // The flag is set first so that in-flight loads and equips stop touching state once they
        // resume.
        _disposed = true;
        Refunds.Dispose();
        Redeem.Redeemed -= _redeemedHandler;
        // Cancel comes before Dispose so that pending API calls see the cancellation.
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }
}

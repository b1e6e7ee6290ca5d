/*
 * Wraps one store catalog entry for display and purchase, pairing it with a mapped skin definition
 * and a purchase command whose action the owning view model supplies. Ownership is the state that
 * changes after construction and affects buying, and setting it refreshes the derived purchase
 * flag, the button text and the command's enabled state together.
 */
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;
using IsleCompanion.Models;

namespace IsleCompanion.ViewModels;

public sealed class SkinStoreItemViewModel : ViewModelBase
{
    private bool _isOwned;
    /// <summary>
    /// Starts true so every item counts as visible until the owner runs its first filter pass.
    /// </summary>
    private bool _matchesCurrentFilter = true;

    public SkinStoreItemViewModel(
        SkinCatalogEntry catalogEntry,
        Func<SkinStoreItemViewModel, Task> purchaseAsync)
    {
        CatalogEntry = catalogEntry;
        Skin = SkinCatalogMapper.ToSkinDefinition(catalogEntry);
        // The command hands this item back to the owner's callback and is enabled only while
        // CanPurchase holds, so owned or code-only entries stay disabled.
        PurchaseCommand = new AsyncRelayCommand(
            () => purchaseAsync(this),
            () => CanPurchase);
    }

    public SkinCatalogEntry CatalogEntry { get; }

    public SkinDefinition Skin { get; }

    public IAsyncRelayCommand PurchaseCommand { get; }

    public bool IsOwned
    {
        get => _isOwned;
        set
        {
            if (SetProperty(ref _isOwned, value))
            {
                OnPropertyChanged(nameof(CanPurchase));
                OnPropertyChanged(nameof(ActionText));
                PurchaseCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool CanPurchase => CatalogEntry.IsPurchasable && !IsOwned;

    public bool MatchesCurrentFilter
    {
        get => _matchesCurrentFilter;
        set => SetProperty(ref _matchesCurrentFilter, value);
    }

    public string PriceText => CatalogEntry.IsPurchasable
        ? $"{CatalogEntry.Price:N0} Evo Coins"
        : "Redemption Code Only";

    public string ActionText => IsOwned ? "Owned" : CatalogEntry.IsPurchasable ? "Purchase" : "Code Only";
}

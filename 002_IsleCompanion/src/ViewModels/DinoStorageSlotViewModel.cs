/*
 * View model for one storage slot card: it holds the slot's ownership, price, stored dinosaur and
 * auction reservation flags, and derives every card text, colour and stat bar from them. Each
 * command wraps a delegate supplied by the owner, which receives this slot as its argument. The
 * action button countdown is driven from outside: BeginCountdown, then repeated RefreshCountdown
 * calls, then EndCountdown or MarkFinishing. The partial change handlers near the end raise
 * notifications for computed properties the attributes don't cover, and they cancel a
 * half-finished delete confirmation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Models;
using IsleCompanion.Models;

namespace IsleCompanion.ViewModels;

public partial class DinoStorageSlotViewModel : ObservableObject
{
    /// <summary>
    /// While set, ActionButtonText shows the seconds left until this instant; null means no
    /// countdown is running.
    /// </summary>
    private DateTimeOffset? _countdownEndsUtc;
    private bool _isFinishing;
    /// <summary>
    /// Arms the two-click delete; it is cleared whenever the stored dinosaur or the auction flags
    /// change, so an old confirmation never applies to new contents.
    /// </summary>
    private bool _deleteConfirmationPending;

    /// <summary>
    /// IsOwned is assigned last because its change handler calls RenameCommand, which must already
    /// exist; with isOwned true and the assignment moved earlier, that call would hit a null
    /// command.
    /// </summary>
    public DinoStorageSlotViewModel(
        int number,
        bool isOwned,
        bool isSpecial,
        int priceCoins,
        int minimumGrowthPercent,
        Func<DinoStorageSlotViewModel, Task> action,
        Func<DinoStorageSlotViewModel, Task> purchase,
        Func<DinoStorageSlotViewModel, Task> rename,
        Func<DinoStorageSlotViewModel, Task> delete)
    {
        Number = number;
        IsSpecial = isSpecial;
        PriceCoins = priceCoins;
        MinimumGrowthPercent = minimumGrowthPercent;
        // Blocked while the slot is reserved for an auction; OnIsPendingSaleChanged re-evaluates
        // this condition when either pending flag flips.
        ActionCommand = new AsyncRelayCommand(() => action(this), () => !IsAuctionReserved);
        PurchaseCommand = new AsyncRelayCommand(() => purchase(this));
        // Seeds the draft with the current name so editing starts from it, and is only available
        // on owned slots.
        RenameCommand = new RelayCommand(() => { NameDraft = CustomName; IsRenaming = true; }, () => IsOwned);
        SaveRenameCommand = new AsyncRelayCommand(() => rename(this));
        CancelRenameCommand = new RelayCommand(() => IsRenaming = false);
        DeleteCommand = new AsyncRelayCommand(async () =>
        {
            // The first click only arms the confirmation and shows a notice; the delegate runs on
            // the second click.
            if (!_deleteConfirmationPending)
            {
                _deleteConfirmationPending = true;
                OperationNotice = "Click Delete again to remove this dinosaur from your storage.";
                OnPropertyChanged(nameof(DeleteButtonText));
                return;
            }

            // If the delegate throws, the two lines below are skipped, so the confirmation stays
            // armed.
            await delete(this);
            _deleteConfirmationPending = false;
            OnPropertyChanged(nameof(DeleteButtonText));
        }, () => !IsAuctionReserved);
        IsOwned = isOwned;
    }

    public bool IsAuctionReserved => IsPendingSale || IsPendingBid;
    /// <summary>
    /// A pending sale takes precedence; any other state yields the bid wording.
    /// </summary>
    public string AuctionLockText => IsPendingSale ? "Locked for auction" : "Reserved for your bid";

    public int Number { get; }
    public int DisplayNumber => StorageSlotDisplay.Number(Number);
    public bool IsSpecial { get; }
    public int PriceCoins { get; }
    public int MinimumGrowthPercent { get; }
    public IAsyncRelayCommand ActionCommand { get; }
    public IAsyncRelayCommand PurchaseCommand { get; }
    public IRelayCommand RenameCommand { get; }
    public IAsyncRelayCommand SaveRenameCommand { get; }
    public IRelayCommand CancelRenameCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public bool IsNotRenaming => !IsRenaming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DinosaurText))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(NoticeText))]
    [NotifyPropertyChangedFor(nameof(NoticeColor))]
    public partial bool IsPendingSale { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DinosaurText))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(NoticeText))]
    [NotifyPropertyChangedFor(nameof(NoticeColor))]
    public partial bool IsPendingBid { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessText))]
    [NotifyPropertyChangedFor(nameof(IsLocked))]
    [NotifyPropertyChangedFor(nameof(CardBackground))]
    [NotifyPropertyChangedFor(nameof(CardBorder))]
    [NotifyPropertyChangedFor(nameof(MainTextColor))]
    [NotifyPropertyChangedFor(nameof(GrowthTextColor))]
    public partial bool IsOwned { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRenaming))]
    public partial bool IsRenaming { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    public partial string CustomName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string NameDraft { get; set; } = string.Empty;

    [ObservableProperty]
    public partial StoredDino? StoredDino { get; set; }
    /// <summary>
    /// A plain field rather than an observable property; only ActionButtonText reads it, and the
    /// countdown methods raise that property themselves.
    /// </summary>
    private string _countdownVerb = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoticeText))]
    [NotifyPropertyChangedFor(nameof(NoticeColor))]
    public partial string OperationNotice { get; set; } = string.Empty;

    /// <summary>
    /// For example, DisplayNumber 3 with CustomName "Rex" gives "Slot 3 · Rex"; a blank or
    /// whitespace name gives "Slot 3".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(CustomName) ? $"Slot {DisplayNumber}" : $"Slot {DisplayNumber} · {CustomName}";
    public string AccessText => IsOwned ? "OWNED" : $"LOCKED · {PriceCoins:N0} EVO COINS";
    public string GrowthText => $"{MinimumGrowthPercent}% growth minimum";
    /// <summary>
    /// Priority order: pending bid, then pending sale, then any operation notice, and otherwise the
    /// growth requirement.
    /// </summary>
    public string NoticeText => IsPendingBid ? "Your winning dinosaur arrives here automatically. Outbid or cancelled? This slot is released."
        : IsPendingSale ? "Locked while listed. No bids or cancelled? Your dinosaur returns here."
        : !string.IsNullOrWhiteSpace(OperationNotice) ? OperationNotice
        : GrowthText;
    /// <summary>
    /// The first colour marks a reservation, the second an operation notice; with neither, the
    /// growth text colour is used.
    /// </summary>
    public string NoticeColor => IsAuctionReserved ? "#FFC06A" : string.IsNullOrWhiteSpace(OperationNotice) ? GrowthTextColor : "#FF8A96";
    public string DinosaurText => IsPendingBid ? "Reserved on Black Market" : IsPendingSale ? "Listed on Black Market" : StoredDino?.DisplayName ?? "Empty slot";
    /// <summary>
    /// The "0.#" format keeps at most one decimal, so 87.25 growth shows as "87.3%"; Prime elders
    /// get an extra " · Prime" suffix.
    /// </summary>
    public string DetailText => StoredDino is null ? string.Empty : $"{StoredDino.GrowthPercent:0.#}% · {StoredDino.Gender}{(StoredDino.IsPrimeElder ? " · Prime" : string.Empty)}";
    public string EntombmentText => StoredDinoDetails.Entombments(StoredDino);
    public bool HasMutation1 => Mutation1Text.Length > 0;
    public string Mutation1Text => StoredDinoDetails.MutationGroup(StoredDino, 1);
    public bool HasMutation2 => Mutation2Text.Length > 0;
    public string Mutation2Text => StoredDinoDetails.MutationGroup(StoredDino, 2);
    public bool HasMutation3 => Mutation3Text.Length > 0;
    public string Mutation3Text => StoredDinoDetails.MutationGroup(StoredDino, 3);
    public bool HasMutation4 => Mutation4Text.Length > 0;
    public string Mutation4Text => StoredDinoDetails.MutationGroup(StoredDino, 4);
    public bool HasStoredDino => StoredDino is not null;
    /// <summary>
    /// Missing dinosaurs read as 0, so empty slots show empty bars.
    /// </summary>
    public double HealthPercent => NormalizePercent(StoredDino?.Health ?? 0);
    public double StaminaPercent => NormalizePercent(StoredDino?.Stamina ?? 0);
    public double HungerPercent => NormalizePercent(StoredDino?.Hunger ?? 0);
    public double ThirstPercent => NormalizePercent(StoredDino?.Thirst ?? 0);
    /// <summary>
    /// The fill widths repeat the 0–100 percentages, so the view must scale bars against 100.
    /// </summary>
    public double HealthFillWidth => HealthPercent;
    public double StaminaFillWidth => StaminaPercent;
    public double HungerFillWidth => HungerPercent;
    public double ThirstFillWidth => ThirstPercent;
    public string HealthText => $"HP {HealthPercent:0}";
    public string StaminaText => $"STA {StaminaPercent:0}";
    public string HungerText => $"FOOD {HungerPercent:0}";
    public string ThirstText => $"H2O {ThirstPercent:0}";
    public bool IsLocked => !IsOwned;
    /// <summary>
    /// Special slots take precedence over ownership, and each literal is passed through
    /// AppAccentPreview.ColorFor before use.
    /// </summary>
    public string CardBackground => IsleCompanion.Services.AppAccentPreview.ColorFor(IsSpecial ? "#D926170F" : IsOwned ? "#E0151716" : "#D9111312");
    public string CardBorder => IsleCompanion.Services.AppAccentPreview.ColorFor(IsSpecial ? "#D97824" : IsOwned ? "#705033" : "#4D3827");
    /// <summary>
    /// For special slots the literal is returned directly, without ColorFor, unlike the other
    /// branches.
    /// </summary>
    public string MainTextColor => IsSpecial ? "#FFC06A" : IsleCompanion.Services.AppAccentPreview.ColorFor(IsOwned ? "#F3E8D5" : "#8F8273");
    public string GrowthTextColor => IsSpecial ? IsleCompanion.Services.AppAccentPreview.ColorFor("#FF9A3D") : MainTextColor;
    public string BuyButtonText => $"Buy Slot · {PriceCoins:N0} Coins";
    /// <summary>
    /// Checked in order: reservation, running countdown, finishing, then empty or filled. With verb
    /// "Storing" and 4.2 s left, Ceiling gives "Storing · 5s"; an overdue end time shows 0 instead
    /// of a negative number.
    /// </summary>
    public string ActionButtonText => IsAuctionReserved ? "Slot reserved"
        : _countdownEndsUtc is { } endsAt ? $"{_countdownVerb} · {Math.Max(0, (int)Math.Ceiling((endsAt - DateTimeOffset.UtcNow).TotalSeconds))}s"
        : _isFinishing ? "Finishing..."
        : StoredDino is null ? "Store Dinosaur" : "Deploy Dinosaur";
    public string DeleteButtonText => _deleteConfirmationPending ? "Confirm Delete" : "Delete Dinosaur";

    /// <summary>
    /// A negative duration is treated as zero, and any earlier finishing state is cleared.
    /// </summary>
    public void BeginCountdown(string verb, int seconds)
    {
        _countdownVerb = verb;
        _isFinishing = false;
        _countdownEndsUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, seconds));
        OnPropertyChanged(nameof(ActionButtonText));
    }

    /// <summary>
    /// The remaining time is computed from the clock on every read, so the owner must call this
    /// repeatedly to refresh the label; it does nothing when no countdown is running, and it ends
    /// the countdown once the end time has passed.
    /// </summary>
    public void RefreshCountdown()
    {
        if (_countdownEndsUtc is null) return;
        if (_countdownEndsUtc <= DateTimeOffset.UtcNow) EndCountdown();
        else OnPropertyChanged(nameof(ActionButtonText));
    }

    /// <summary>
    /// Resets the button to the reservation, store or deploy text.
    /// </summary>
    public void EndCountdown()
    {
        _countdownEndsUtc = null;
        _countdownVerb = string.Empty;
        _isFinishing = false;
        OnPropertyChanged(nameof(ActionButtonText));
    }

    /// <summary>
    /// Clears the end time so the "Finishing..." branch in ActionButtonText is reached; the verb is
    /// left as it was.
    /// </summary>
    public void MarkFinishing()
    {
        _countdownEndsUtc = null;
        _isFinishing = true;
        OnPropertyChanged(nameof(ActionButtonText));
    }

    /// <summary>
    /// The notice is only visible when the slot isn't reserved, because NoticeText puts the auction
    /// messages first.
    /// </summary>
    public void ShowNotice(string message) => OperationNotice = message;
    public void ClearNotice() => OperationNotice = string.Empty;

    /// <summary>
    /// Values from 0 to 1 are read as fractions and anything else as a percentage, then clamped:
    /// 0.75 becomes 75, 42 stays 42, 150 becomes 100 and -5 becomes 0. Exactly 1 becomes 100.
    /// </summary>
    private static double NormalizePercent(double value) =>
        Math.Clamp(value is >= 0 and <= 1 ? value * 100 : value, 0, 100);

    /// <summary>
    /// Shared by both pending flags. It raises the reservation properties that the attributes don't
    /// list, cancels any armed delete, and re-checks both guarded commands.
    /// </summary>
    partial void OnIsPendingSaleChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAuctionReserved));
        OnPropertyChanged(nameof(AuctionLockText));
        _deleteConfirmationPending = false;
        OnPropertyChanged(nameof(DeleteButtonText));
        ActionCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsPendingBidChanged(bool value) => OnIsPendingSaleChanged(value);

    /// <summary>
    /// Losing ownership closes an open rename editor, and Rename becomes unavailable.
    /// </summary>
    partial void OnIsOwnedChanged(bool value)
    {
        if (!value) IsRenaming = false;
        RenameCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// StoredDino carries no NotifyPropertyChangedFor attributes, so every property derived from it
    /// is raised here by hand; a new derived property must be added to this list or the view won't
    /// update.
    /// </summary>
    partial void OnStoredDinoChanged(StoredDino? value)
    {
        _deleteConfirmationPending = false;
        OnPropertyChanged(nameof(DeleteButtonText));
        OnPropertyChanged(nameof(DinosaurText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(EntombmentText));
        OnPropertyChanged(nameof(Mutation1Text));
        OnPropertyChanged(nameof(HasMutation1));
        OnPropertyChanged(nameof(Mutation2Text));
        OnPropertyChanged(nameof(HasMutation2));
        OnPropertyChanged(nameof(Mutation3Text));
        OnPropertyChanged(nameof(HasMutation3));
        OnPropertyChanged(nameof(Mutation4Text));
        OnPropertyChanged(nameof(HasMutation4));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(HasStoredDino));
        OnPropertyChanged(nameof(HealthPercent));
        OnPropertyChanged(nameof(StaminaPercent));
        OnPropertyChanged(nameof(HungerPercent));
        OnPropertyChanged(nameof(ThirstPercent));
        OnPropertyChanged(nameof(HealthFillWidth));
        OnPropertyChanged(nameof(StaminaFillWidth));
        OnPropertyChanged(nameof(HungerFillWidth));
        OnPropertyChanged(nameof(ThirstFillWidth));
        OnPropertyChanged(nameof(HealthText));
        OnPropertyChanged(nameof(StaminaText));
        OnPropertyChanged(nameof(HungerText));
        OnPropertyChanged(nameof(ThirstText));
    }
}

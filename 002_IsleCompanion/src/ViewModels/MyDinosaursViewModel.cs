/*
 * Drives a dinosaur storage screen with twelve slots: it stores the player's current dinosaur into
 * a slot, deploys a saved one back, buys, renames and deletes slots, and runs a Slay action that
 * must be pressed twice. Each call to EvolutionApiService shares the _lifetime token. Store and
 * apply return an operation id, which MonitorOperationAsync polls once per second until the
 * operation settles. Slot ownership and stored dinosaurs are always re-fetched together, and
 * generation counters drop stale responses. A one-second timer redraws the countdowns and
 * re-fetches storage while idle, and Dispose cancels the token so pending awaits end.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Dinos;
using Evolution.Shared.Enums;
using Evolution.Shared.Models;
using IsleCompanion.Models;
using IsleCompanion.Services;
using System.Collections.ObjectModel;

namespace IsleCompanion.ViewModels;

public partial class MyDinosaursViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Ticks once per second for RunDisplayTimerAsync. Disposing it in Dispose, together with the
    /// token, ends that loop.
    /// </summary>
    private readonly PeriodicTimer _displayTimer = new(TimeSpan.FromSeconds(1));
    /// <summary>
    /// Only Dispose cancels this token. Every delay and API call takes it, so disposal aborts
    /// in-flight work with OperationCanceledException, and the catch filters swallow that only once
    /// _disposed is set.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private ObservableCollection<StoredDino> _storedDinosaurs = [];
    private bool _disposed;
    /// <summary>
    /// Incremented when each storage fetch starts. A response is applied only if no newer fetch
    /// began meanwhile, so a slow older response cannot overwrite a newer one.
    /// </summary>
    private int _storageRefreshGeneration;
    private readonly EvolutionApiService _api;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Null means no cooldown is known, and CanSlay then treats Slay as available.
    /// </summary>
    private DateTimeOffset? _nextAvailableUtc;
    private bool _integrationReady;
    private bool _spawned;
    /// <summary>
    /// Set by the first Slay press so that the second press performs the kill. It is reset in
    /// SlayAsync's finally block.
    /// </summary>
    private bool _confirmationPending;
    /// <summary>
    /// Blocks concurrent purchases. It is separate from IsBusy, so a purchase can run while a store
    /// or apply is in progress.
    /// </summary>
    private bool _purchaseInProgress;
    /// <summary>
    /// True only after a successful ownership fetch. A purchase will not proceed while it is false.
    /// </summary>
    private bool _slotOwnershipLoaded;
    /// <summary>
    /// Works like _storageRefreshGeneration. A successful purchase also bumps it, so an ownership
    /// fetch that started before the purchase is discarded instead of reverting the new ownership.
    /// </summary>
    private int _slotOwnershipGeneration;

    /// <summary>
    /// Gates store, apply, slot actions, delete and Slay. The generated commands are not
    /// re-evaluated automatically, so code that changes it calls NotifyStorageCommands or
    /// SlayCommand.NotifyCanExecuteChanged.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string slayAvailabilityText = "Checking Slay availability...";

    [ObservableProperty]
    private string slayStatusMessage = string.Empty;

    [ObservableProperty]
    private string slayButtonText = "Slay My Dinosaur";

    [ObservableProperty]
    private StoredDino? selectedStoredDino;

    [ObservableProperty]
    private DinoStorageSlotViewModel? selectedSlot;

    [ObservableProperty]
    private string storageStatusMessage = "Spawn into LIVE, remain in one location, then press Store Dinosaur.";

    [ObservableProperty]
    private string applyButtonText = "Apply Selected Dinosaur";

    /// <summary>
    /// Changing Balance also raises BalanceText. N0 adds group separators, so 12500 shows as
    /// "12,500 Evo Coins" in an English culture.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceText))]
    private int balance;

    public string BalanceText => $"{Balance:N0} Evo Coins";

    /// <summary>
    /// A refresh replaces the whole collection rather than mutating it, so bindings see a single
    /// property change.
    /// </summary>
    public ObservableCollection<StoredDino> StoredDinosaurs
    {
        get => _storedDinosaurs;
        private set => SetProperty(ref _storedDinosaurs, value);
    }

    public ObservableCollection<DinoStorageSlotViewModel> StorageSlots { get; } = [];

    /// <summary>
    /// BuildStorageSlots must run before the fire-and-forget tasks, because they look up
    /// StorageSlots. IsBusy is raised before RecoverOperationsAsync starts, which keeps store and
    /// apply disabled until a possibly unfinished server operation has been checked.
    /// </summary>
    public MyDinosaursViewModel(EvolutionApiService api, AuthSession authSession)
    {
        _api = api;
        _authSession = authSession;
        BuildStorageSlots();
        _ = RefreshStatusAsync();
        IsBusy = true;
        _ = RecoverOperationsAsync();
        _ = RefreshSlotOwnershipAsync();
        _ = RunDisplayTimerAsync();
    }

    /// <summary>
    /// Both store and apply require a Steam id from the session. CanApply also needs a selected
    /// stored dinosaur.
    /// </summary>
    private bool CanStore() => !_disposed && !IsBusy && !string.IsNullOrWhiteSpace(_authSession.SteamId);
    private bool CanApply() => CanStore() && SelectedStoredDino is not null;

    [RelayCommand(CanExecute = nameof(CanStore))]
    private async Task StoreDinosaurAsync()
    {
        // An owned selected slot is used even if it already holds a dinosaur. Otherwise the first
        // owned empty slot in display order is chosen, and if there is none nothing happens.
        var targetSlot = SelectedSlot is { IsOwned: true } selectedOwned
            ? selectedOwned
            : StorageSlots.FirstOrDefault(item => item.IsOwned && item.StoredDino is null);
        if (targetSlot is not null)
            await StoreDinosaurIntoSlotAsync(targetSlot);
    }

    private async Task StoreDinosaurIntoSlotAsync(DinoStorageSlotViewModel slot)
    {
        // Slots reserved by an auction are skipped without any message.
        if (slot.IsAuctionReserved) return;
        IsBusy = true;
        NotifyStorageCommands();
        slot.ClearNotice();
        try
        {
            StorageStatusMessage = "Stay in the same location for 10 seconds. Turning and looking around are allowed.";
            var response = await _api.StoreDinoAsync(slot.Number, _authSession.SteamId, _lifetime.Token);
            StorageStatusMessage = response.Succeeded && response.Value is not null
                ? response.Value.Message
                : StorageSlotDisplay.Message(response.Error);
            if (response.Succeeded && response.Value is not null)
            {
                // The countdown length comes from the server. Storage is re-fetched after
                // monitoring whatever the final status, so the slot shows what the server actually
                // holds.
                slot.BeginCountdown("Storing", response.Value.CountdownSeconds);
                if (response.Value.OperationId is { } operationId)
                    await MonitorOperationAsync(slot, operationId);
                await RefreshStoredDinosaursAsync();
            }
            else
            {
                slot.ShowNotice(StorageSlotDisplay.Message(response.Error));
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        finally
        {
            // After disposal the slot and busy state are left untouched.
            if (!_disposed)
            {
                slot.EndCountdown();
                IsBusy = false;
                NotifyStorageCommands();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyStoredDinoAsync()
    {
        if (SelectedSlot is not null)
            await ApplyStoredDinoFromSlotAsync(SelectedSlot);
    }

    private async Task ApplyStoredDinoFromSlotAsync(DinoStorageSlotViewModel slot)
    {
        if (slot.StoredDino is null || slot.IsAuctionReserved) return;
        SelectedStoredDino = slot.StoredDino;
        IsBusy = true;
        NotifyStorageCommands();
        slot.ClearNotice();
        try
        {
            var response = await _api.ApplyStoredDinoAsync(slot.StoredDino.Id, _authSession.SteamId, _lifetime.Token);
            StorageStatusMessage = response.Succeeded && response.Value is not null
                ? response.Value.Message
                : StorageSlotDisplay.Message(response.Error);
            if (response.Succeeded && response.Value is not null)
            {
                // The overlay is reset before monitoring and again in a finally block. The second
                // reset still happens if monitoring ends by failure, timeout or cancellation.
                IsleCompanion.Views.PrimeTrackerOverlayWindow.ResetForDeployment();
                slot.BeginCountdown("Deploying", response.Value.CountdownSeconds);
                if (response.Value.OperationId is { } operationId)
                {
                    try
                    {
                        await MonitorOperationAsync(slot, operationId);
                    }
                    finally
                    {
                        IsleCompanion.Views.PrimeTrackerOverlayWindow.ResetForDeployment();
                    }
                }
                await RefreshStoredDinosaursAsync();
            }
            else
            {
                slot.ShowNotice(StorageSlotDisplay.Message(response.Error));
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        finally
        {
            // Restores the apply button text and releases the busy state, letting the commands
            // re-enable.
            slot.EndCountdown();
            ApplyButtonText = "Apply Selected Dinosaur";
            IsBusy = false;
            NotifyStorageCommands();
        }
    }

    /// <summary>
    /// Runs once from the constructor. It re-attaches to the first server operation still Pending,
    /// Spawning, Storing or Finishing, then clears the IsBusy flag the constructor raised. If the
    /// operation's slot number matches none of slots 1 to 12, it stops without monitoring.
    /// </summary>
    private async Task RecoverOperationsAsync()
    {
        try
        {
            await RefreshStoredDinosaursAsync();
            var operations = await _api.GetDinoOperationsAsync(_lifetime.Token);
            if (_disposed || !operations.Succeeded || operations.Value is null) return;
            var operation = operations.Value.FirstOrDefault(o =>
                o.Status is DinoOperationStatus.Pending or DinoOperationStatus.Spawning
                    or DinoOperationStatus.Storing or DinoOperationStatus.Finishing);
            if (operation is null) return;
            var slot = StorageSlots.FirstOrDefault(s => s.Number == operation.SlotNumber);
            if (slot is null) return;
            // Puts the slot into its finishing state before polling, because no countdown is known
            // for an operation that began earlier.
            slot.MarkFinishing();
            slot.ShowNotice("Checking your previous dinosaur operation. Your saved copy remains protected.");
            try
            {
                await MonitorOperationAsync(slot, operation.Id);
            }
            finally
            {
                // The overlay reset applies only to Apply operations, matching
                // ApplyStoredDinoFromSlotAsync.
                if (operation.Type == DinoOperationType.Apply)
                    IsleCompanion.Views.PrimeTrackerOverlayWindow.ResetForDeployment();
            }
            if (!_disposed)
            {
                slot.EndCountdown();
                await RefreshStoredDinosaursAsync();
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        finally
        {
            if (!_disposed)
            {
                IsBusy = false;
                NotifyStorageCommands();
            }
        }
    }

    /// <summary>
    /// Polls at most 90 times, one second apart. Failed requests and null statuses use up an
    /// attempt and are skipped. Completed, Failed, RolledBack and Finishing end the loop. Storing
    /// marks the slot finishing and keeps polling, and any other status keeps polling. If all 90
    /// attempts run out, the slot gets a long-wait notice. Task.Delay throws once the lifetime
    /// token is cancelled.
    /// </summary>
    private async Task MonitorOperationAsync(DinoStorageSlotViewModel slot, Guid operationId)
    {
        for (var attempt = 0; attempt < 90; attempt++)
        {
            await Task.Delay(1000, _lifetime.Token);
            var status = await _api.GetDinoOperationAsync(operationId, _lifetime.Token);
            if (!status.Succeeded || status.Value?.Status is null) continue;
            switch (status.Value.Status)
            {
                case DinoOperationStatus.Completed:
                    slot.ClearNotice();
                    return;
                case DinoOperationStatus.Failed or DinoOperationStatus.RolledBack:
                    slot.ShowNotice(string.IsNullOrWhiteSpace(status.Value.Message)
                        ? "The dinosaur operation could not finish."
                        : status.Value.Message);
                    return;
                case DinoOperationStatus.Finishing:
                    slot.ShowNotice("Waiting for game confirmation. Your saved dinosaur remains protected.");
                    slot.MarkFinishing();
                    return;
                case DinoOperationStatus.Storing:
                    slot.MarkFinishing();
                    break;
                default:
                    break;
            }
        }
        slot.ShowNotice("The operation is taking longer than expected. Please wait before trying another slot.");
    }

    [RelayCommand]
    private async Task RefreshStoredDinosaursAsync() => await RefreshStoredDinosaursCoreAsync();

    /// <summary>
    /// Ownership is refreshed first so that IsOwned is current before slots are repopulated. For
    /// example, a timer fetch takes generation 4 and a button fetch takes 5. If the generation-4
    /// response arrives last, the check against the counter (now 5) drops it.
    /// </summary>
    private async Task RefreshStoredDinosaursCoreAsync()
    {
        if (_disposed) return;
        await RefreshSlotOwnershipAsync();
        if (_disposed) return;
        var generation = Interlocked.Increment(ref _storageRefreshGeneration);
        var result = await _api.GetStoredDinosAsync(_lifetime.Token);
        if (_disposed || generation != _storageRefreshGeneration) return;
        // Slot and collection updates run on the Avalonia UI thread. The checks are repeated
        // inside because disposal or a newer fetch can occur before the callback runs.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_disposed || generation != _storageRefreshGeneration) return;
            if (!result.Succeeded || result.Value is null)
            {
                StorageStatusMessage = StorageSlotDisplay.Message(result.Error);
                return;
            }
            // The refresh creates new StoredDino instances, so the previous selection is matched
            // by Id. If there is no match, the first dinosaur is selected.
            var prior = SelectedStoredDino;
            StoredDinosaurs = [.. result.Value];
            PopulateStorageSlots();
            SelectedStoredDino = prior is not null
                ? StoredDinosaurs.FirstOrDefault(x => x.Id == prior.Id) ?? StoredDinosaurs.FirstOrDefault()
                : StoredDinosaurs.FirstOrDefault();
            // Setting SelectedSlot triggers OnSelectedSlotChanged, which replaces
            // SelectedStoredDino with that slot's dinosaur. If the fallback picks an empty owned
            // slot, the selected dinosaur becomes null.
            SelectedSlot = StorageSlots.FirstOrDefault(slot => slot.StoredDino is { } dino && dino.Id == SelectedStoredDino?.Id)
                ?? StorageSlots.FirstOrDefault(slot => slot.IsOwned);
        });
    }

    private void BuildStorageSlots()
    {
        StorageSlots.Clear();
        // Slots are ordered by the key StorageSlotDisplay.Number returns for each number. The list
        // order therefore need not run 1 to 12, while each slot keeps its server number.
        foreach (var number in Enumerable.Range(1, 12).OrderBy(StorageSlotDisplay.Number))
        {
            // Slots 6 and 12 are the flexible slots (1500 coins, 50% growth minimum). Every other
            // slot except slot 1 costs 1000 with a 75% minimum, and slot 1 is free.
            var isFlexibleSlot = number is 6 or 12;
            // Slot 1 is flagged by the second argument. It is free but still gets the 75% minimum,
            // slot 6 gets 1500 and 50%, and slot 3 gets 1000 and 75%. The four callbacks route the
            // slot's buttons back into this view model.
            StorageSlots.Add(new DinoStorageSlotViewModel(
                number,
                number == 1,
                isFlexibleSlot,
                number == 1 ? 0 : isFlexibleSlot ? 1500 : 1000,
                isFlexibleSlot ? 50 : 75,
                HandleSlotActionAsync,
                HandleSlotPurchaseAsync,
                HandleSlotRenameAsync,
                HandleStoredDinoDeleteAsync));
        }

        // This is the first slot in display order, which is not necessarily slot 1.
        SelectedSlot = StorageSlots[0];
    }

    /// <summary>
    /// A slot's single action button stores into the slot when it is empty and deploys from it when
    /// it is full.
    /// </summary>
    private async Task HandleSlotActionAsync(DinoStorageSlotViewModel slot)
    {
        if (_disposed || IsBusy || !slot.IsOwned || slot.IsAuctionReserved) return;
        SelectedSlot = slot;
        if (slot.StoredDino is null)
            await StoreDinosaurIntoSlotAsync(slot);
        else
            await ApplyStoredDinoFromSlotAsync(slot);
    }

    /// <summary>
    /// If ownership was never loaded, it is fetched first. The purchase stops if the fetch still
    /// fails or shows the slot is already owned.
    /// </summary>
    private async Task HandleSlotPurchaseAsync(DinoStorageSlotViewModel slot)
    {
        if (_disposed || _purchaseInProgress || slot.IsOwned) return;
        _purchaseInProgress = true;
        try
        {
            if (!_slotOwnershipLoaded)
            {
                await RefreshSlotOwnershipAsync();
                if (!_slotOwnershipLoaded || _disposed)
                    return;
                if (slot.IsOwned)
                {
                    StorageStatusMessage = $"You already own Slot {slot.DisplayNumber}.";
                    return;
                }
            }

            StorageStatusMessage = $"Purchasing Slot {slot.DisplayNumber}...";
            var result = await _api.PurchaseDinoStorageSlotAsync(slot.Number, _lifetime.Token);
            if (!result.Succeeded || result.Value is null)
            {
                // After a failed purchase, ownership is re-fetched. If the slot now shows as
                // owned, the user sees success instead of the error.
                await RefreshSlotOwnershipAsync();
                if (_disposed) return;
                if (slot.IsOwned)
                    StorageStatusMessage = $"Slot {slot.DisplayNumber} is owned and ready to use.";
                else
                    StorageStatusMessage = StorageSlotDisplay.Message(result.Error);
                return;
            }

            if (_disposed) return;
            // Discards any ownership fetch still in flight, so it cannot overwrite the owned list
            // the purchase just returned.
            Interlocked.Increment(ref _slotOwnershipGeneration);
            ApplySlotOwnership(result.Value.OwnedSlotNumbers);
            Balance = result.Value.Balance;
            StorageStatusMessage =
                $"{StorageSlotDisplay.Message(result.Value.Message)} Remaining balance: {result.Value.Balance:N0} Evo Coins.";
        }
        finally
        {
            _purchaseInProgress = false;
        }
    }

    /// <summary>
    /// On success the slot is cleared by re-fetching storage rather than by editing the slot
    /// directly. On failure the error is shown on the slot itself.
    /// </summary>
    private async Task HandleStoredDinoDeleteAsync(DinoStorageSlotViewModel slot)
    {
        if (IsBusy || slot.StoredDino is null || slot.IsAuctionReserved) return;

        IsBusy = true;
        NotifyStorageCommands();
        slot.ClearNotice();
        try
        {
            var result = await _api.DeleteStoredDinoAsync(slot.StoredDino.Id, _lifetime.Token);
            StorageStatusMessage = result.Succeeded && result.Value is not null
                ? $"The saved dinosaur was removed from Slot {slot.DisplayNumber}."
                : StorageSlotDisplay.Message(result.Error);
            if (result.Succeeded)
            {
                await RefreshStoredDinosaursAsync();
            }
            else
            {
                slot.ShowNotice(StorageSlotDisplay.Message(result.Error));
            }
        }
        finally
        {
            IsBusy = false;
            NotifyStorageCommands();
        }
    }

    /// <summary>
    /// A successful fetch sets ownership, slot names, pending sale and bid flags, and the balance.
    /// A slot without a name gets an empty string. A failed fetch marks ownership as not loaded but
    /// leaves the existing IsOwned values as they were.
    /// </summary>
    private async Task RefreshSlotOwnershipAsync()
    {
        var generation = Interlocked.Increment(ref _slotOwnershipGeneration);
        var result = await _api.GetDinoStorageAccessAsync(_lifetime.Token);
        if (_disposed || generation != _slotOwnershipGeneration)
            return;
        if (result.Succeeded && result.Value is not null)
        {
            _slotOwnershipLoaded = true;
            ApplySlotOwnership(result.Value.OwnedSlotNumbers);
            foreach (var slot in StorageSlots)
            {
                slot.CustomName = result.Value.SlotNames.GetValueOrDefault(slot.Number, string.Empty);
                slot.IsPendingSale = result.Value.PendingSaleSlotNumbers.Contains(slot.Number);
                slot.IsPendingBid = result.Value.PendingBidSlotNumbers.Contains(slot.Number);
            }
            Balance = result.Value.Balance;
            return;
        }
        _slotOwnershipLoaded = false;
        StorageStatusMessage = StorageSlotDisplay.Message(result.Error);
    }

    private void ApplySlotOwnership(IEnumerable<int> ownedSlots)
    {
        // Slot 1 counts as owned whatever the server lists. Duplicate slot numbers collapse in the
        // set.
        var owned = ownedSlots.ToHashSet();
        foreach (var slot in StorageSlots)
            slot.IsOwned = slot.Number == 1 || owned.Contains(slot.Number);
    }

    /// <summary>
    /// The draft is trimmed before sending. An empty name clears the label; otherwise the name the
    /// server returns is shown. On failure IsRenaming stays true, so the edit remains open for a
    /// retry.
    /// </summary>
    private async Task HandleSlotRenameAsync(DinoStorageSlotViewModel slot)
    {
        var requestedName = slot.NameDraft.Trim();
        var result = await _api.RenameDinoStorageSlotAsync(slot.Number, requestedName, _lifetime.Token);
        if (!result.Succeeded || result.Value is null)
        {
            StorageStatusMessage = StorageSlotDisplay.Message(result.Error);
            return;
        }

        slot.CustomName = requestedName.Length == 0 ? string.Empty : result.Value.Name;
        slot.IsRenaming = false;
        StorageStatusMessage = $"Slot {slot.DisplayNumber} name saved.";
    }

    /// <summary>
    /// Each slot takes the first dinosaur whose SlotNumber matches, or null if none does.
    /// </summary>
    private void PopulateStorageSlots()
    {
        foreach (var slot in StorageSlots)
            slot.StoredDino = StoredDinosaurs.FirstOrDefault(dino => dino.SlotNumber == slot.Number);
    }

    private void NotifyStorageCommands()
    {
        StoreDinosaurCommand.NotifyCanExecuteChanged();
        ApplyStoredDinoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Apply depends on SelectedStoredDino, so each change re-evaluates it.
    /// </summary>
    partial void OnSelectedStoredDinoChanged(StoredDino? value)
        => ApplyStoredDinoCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Selecting an empty slot sets SelectedStoredDino to null, which disables Apply.
    /// </summary>
    partial void OnSelectedSlotChanged(DinoStorageSlotViewModel? value)
    {
        SelectedStoredDino = value?.StoredDino;
        ApplyStoredDinoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The cooldown is compared against the current clock. RefreshDisplay re-notifies every second,
    /// so the button enables once the time passes without needing a fresh status.
    /// </summary>
    private bool CanSlay() =>
        !IsBusy &&
        _integrationReady &&
        _spawned &&
        (!_nextAvailableUtc.HasValue || _nextAvailableUtc.Value <= DateTimeOffset.UtcNow);

    [RelayCommand(CanExecute = nameof(CanSlay))]
    private async Task SlayAsync()
    {
        // The first press only arms the confirmation, and nothing is sent to the server.
        if (!_confirmationPending)
        {
            _confirmationPending = true;
            SlayButtonText = "Confirm Slay";
            SlayStatusMessage = "Press Confirm Slay to permanently kill your current dinosaur.";
            return;
        }

        IsBusy = true;
        SlayCommand.NotifyCanExecuteChanged();
        try
        {
            var result = await _api.SlayMyDinosaurAsync(_lifetime.Token);
            if (_disposed)
                return;
            if (result.Succeeded && result.Value is not null)
            {
                ApplyStatus(result.Value.Status);
                SlayStatusMessage = result.Value.Message;
            }
            else
            {
                SlayStatusMessage = result.Error;
                // On failure the status is re-fetched, so cooldown and spawn state match the
                // server again.
                await RefreshStatusAsync();
            }
        }
        finally
        {
            _confirmationPending = false;
            SlayButtonText = "Slay My Dinosaur";
            IsBusy = false;
            SlayCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private Task RefreshSlayAsync() => RefreshStatusAsync();

    private async Task RefreshStatusAsync()
    {
        var result = await _api.GetSlayStatusAsync(_lifetime.Token);
        if (_disposed)
            return;
        if (result.Succeeded && result.Value is not null)
        {
            ApplyStatus(result.Value);
        }
        else
        {
            SlayAvailabilityText = "Slay status unavailable";
            SlayStatusMessage = result.Error;
        }
    }

    private void ApplyStatus(DinosaurSlayStatus status)
    {
        _integrationReady = status.IsGameIntegrationReady;
        _spawned = status.IsSpawned;
        _nextAvailableUtc = status.NextAvailableUtc;
        SlayStatusMessage = status.Message;
        RefreshDisplay();
    }

    private void RefreshDisplay()
    {
        SlayAvailabilityText = !_integrationReady
            ? "Slay integration is being prepared"
            : !_spawned
                ? "Spawn into the server to use Slay"
                : FormatRemaining(_nextAvailableUtc, DateTimeOffset.UtcNow);
        SlayCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Remaining time is rounded up to whole minutes with a floor of one. Values above five are
    /// rounded up to a multiple of five. For example, 20 seconds becomes 1 minute, 3m10s becomes 4,
    /// exactly 5 stays 5, 5m01s becomes 6 and then 10, and 12 minutes becomes 15.
    /// </summary>
    public static string FormatRemaining(DateTimeOffset? nextAvailableUtc, DateTimeOffset nowUtc)
    {
        if (nextAvailableUtc is null || nextAvailableUtc <= nowUtc) return "Slay is available";
        var minutes = Math.Max(1, (int)Math.Ceiling((nextAvailableUtc.Value - nowUtc).TotalMinutes));
        var rounded = minutes > 5 ? (int)Math.Ceiling(minutes / 5d) * 5 : minutes;
        return $"Slay available in {rounded} {(rounded == 1 ? "minute" : "minutes")}";
    }

    /// <summary>
    /// Each tick redraws the Slay text and the slot countdowns. Every 15th tick, about every 15
    /// seconds, storage is re-fetched unless an operation holds IsBusy.
    /// </summary>
    private async Task RunDisplayTimerAsync()
    {
        try
        {
            var ticks = 0;
            while (await _displayTimer.WaitForNextTickAsync(_lifetime.Token))
            {
                RefreshDisplay();
                foreach (var slot in StorageSlots)
                    slot.RefreshCountdown();
                if (++ticks % 15 == 0 && !IsBusy)
                    await RefreshStoredDinosaursCoreAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the view model is disposed.
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Cancelling the token ends the timer loop and any pending API
    /// calls or delays.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _lifetime.Cancel();
        _displayTimer.Dispose();
    }
}

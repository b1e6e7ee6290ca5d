/*
 * Lists purchases that can still be refunded and refunds a chosen one, either through the API
 * service or, in demo mode, against an in-memory sample list. Demo mode comes from the constructor
 * argument or, when that is null, a "--refund-demo" command-line switch. The constructor then
 * either seeds samples or starts a refresh without awaiting it. RefreshAsync and RefundAsync share
 * IsBusy as a guard, so only one runs at a time, and both pass a token that Dispose cancels. After
 * Dispose, late results are dropped.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;

namespace IsleCompanion.ViewModels;

public partial class SkinRefundsViewModel : ViewModelBase, IDisposable
{
    private readonly IsleCompanion.Services.EvolutionApiService api;
    /// <summary>
    /// Called after each successful live refund, never in demo mode.
    /// </summary>
    private readonly Action refreshed;
    private readonly CancellationTokenSource lifetime = new();
    public SkinRefundsViewModel(IsleCompanion.Services.EvolutionApiService api, Action refreshed, bool? demoMode = null)
    {
        this.api = api;
        this.refreshed = refreshed;
        IsDemoMode = demoMode ?? Array.Exists(Environment.GetCommandLineArgs(), static a => a == "--refund-demo");
        if (IsDemoMode) ResetDemo(); else _ = RefreshAsync();
    }
    public bool IsDemoMode { get; }
    private readonly List<Evolution.Shared.Market.SkinRefundOption> demoPurchases = [];
    [RelayCommand]
    private void ResetDemo()
    {
        if (!IsDemoMode) return;
        demoPurchases.Clear();
        // Seeds one refundable sample and one blocked sample, with expiry times relative to now.
        demoPurchases.Add(new() { PurchaseId = Guid.NewGuid(), ItemId = "demo-ember", Name = "Ember — sample skin", Coins = 500, ExpiresUtc = DateTimeOffset.UtcNow.AddHours(5) });
        demoPurchases.Add(new() { PurchaseId = Guid.NewGuid(), ItemId = "demo-tide", Name = "Ocean Tide — sample skin", Coins = 750, ExpiresUtc = DateTimeOffset.UtcNow.AddHours(3), BlockedReason = "Currently equipped. Equip a different skin first." });
        ShowDemo();
    }
    private void ShowDemo()
    {
        // The list is rebuilt, so the old selection is cleared.
        Selected = null;
        Purchases.Clear(); foreach (var p in demoPurchases) Purchases.Add(p);
        Status = "Preview only — sample purchases. Your real skins and coins are unchanged.";
    }
    public ObservableCollection<Evolution.Shared.Market.SkinRefundOption> Purchases { get; } = [];
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private Evolution.Shared.Market.SkinRefundOption? selected;
    [ObservableProperty] private string status = "Refunds return the price you paid within 6 hours of purchase.";
    /// <summary>
    /// Needs an idle view, a selected purchase whose BlockedReason is non-null and empty, and an
    /// expiry still in the future. The time check is evaluated only on read, so passing the expiry
    /// raises no change.
    /// </summary>
    public bool CanRefund => !IsBusy && Selected is { BlockedReason.Length: 0 } && Selected.ExpiresUtc > DateTimeOffset.UtcNow;
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // The check and the set happen before the first await, so a second call while one is
        // running returns at once.
        if (disposed || IsBusy) return; IsBusy = true;
        try
        {
            if (IsDemoMode) { ShowDemo(); return; }
            var result = await api.GetRefundsAsync(lifetime.Token);
            // After Dispose the result is ignored, and the finally block leaves IsBusy unchanged.
            if (disposed) return;
            if (result.Succeeded && result.Value is not null)
            {
                Purchases.Clear(); foreach (var p in result.Value) Purchases.Add(p);
                Status = Purchases.Count == 0 ? "No purchases are currently within the 6-hour refund window." : "Select a purchase to refund."; return;
            }
            Status = result.Error;
        }
        finally
        {
            if (!disposed) IsBusy = false;
        }
    }
    public async Task RefundAsync(Guid purchase)
    {
        if (disposed || IsBusy) return; IsBusy = true;
        try
        {
            if (IsDemoMode)
            {
                var sample = demoPurchases.FirstOrDefault(p => p.PurchaseId == purchase);
                if (sample is null) { Status = "This sample purchase has already been refunded."; return; }
                // A sample's blocked reason is reported before an expired window.
                if (sample.BlockedReason.Length > 0 || sample.ExpiresUtc <= DateTimeOffset.UtcNow) { Status = sample.BlockedReason.Length > 0 ? sample.BlockedReason : "The refund window has ended."; return; }
                demoPurchases.Remove(sample); ShowDemo(); Status = $"Demo refund complete: {sample.Coins:N0} sample Evo Coins returned. Your real skins and balance are unchanged."; return;
            }
            var result = await api.RefundSkinAsync(purchase, lifetime.Token);
            if (disposed) return;
            Status = result.Succeeded && result.Value is not null ? result.Value.Message : result.Error;
            // Status is set first, so a failure shows its error and leaves the list untouched.
            if (!result.Succeeded) return;
            // Remove only the completed entry; preserve unrelated rows.
            for (var i = Purchases.Count - 1; i >= 0; i--) if (Purchases[i].PurchaseId == purchase) Purchases.RemoveAt(i);
            refreshed();
        }
        finally
        {
            if (!disposed) IsBusy = false;
        }
    }
    private bool disposed;
    public void Dispose()
    {
        // The flag is set before cancelling, so awaits that resume afterwards bail out.
        disposed = true;
        lifetime.Cancel();
        lifetime.Dispose();
    }
    /// <summary>
    /// CanRefund is computed, so its change is raised whenever either input changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanRefund));
    partial void OnSelectedChanged(Evolution.Shared.Market.SkinRefundOption? value) => OnPropertyChanged(nameof(CanRefund));
}

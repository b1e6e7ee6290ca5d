/*
 * Code-behind for a window showing the selected auction of a BlackMarketViewModel held in
 * DataContext, handling close, cancel and bid clicks. Cancel and bid each check the view model's
 * flags, show a modal confirmation dialog and call the async view model method only when the
 * dialog returns true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using IsleCompanion.ViewModels;
using System;

namespace IsleCompanion.Views;

public partial class MarketListingDetailsWindow : Window
{
    public MarketListingDetailsWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void CancelListing_Click(object? sender, RoutedEventArgs e)
    {
        // Returns silently when the DataContext is another type, cancelling is disallowed or no
        // auction is selected.
        if (DataContext is not BlackMarketViewModel vm || !vm.CanCancel || vm.SelectedAuction is not { } auction)
            return;

        var accepted = await new CommerceConfirmWindow(
            vm.IsDemoMode ? "Cancel demo listing?" : "Cancel listing?",
            $"Cancel {auction.DisplayTitle}? Your dinosaur returns to its original storage slot. Any leading bid is refunded and the bidder’s slot is released. No sale payment is taken.").ShowDialog<bool>(this);
        if (accepted)
            await vm.CancelAsync(auction.Id);
    }

    private async void Bid_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BlackMarketViewModel vm || !vm.CanBid)
            return;

        // Rejects text that isn't an integer, or an amount below MinimumNextBid or above
        // 10,000,000; "1500" against a minimum of 2000 sets feedback instead of bidding.
        if (vm.SelectedAuction is not { } auction || !int.TryParse(vm.BidAmount, out var amount)
            || amount < vm.MinimumNextBid || amount > 10_000_000)
        {
            vm.BidFeedback = "Enter a whole-number bid at or above the displayed minimum, up to 10,000,000 Evo Coins.";
            return;
        }

        var accepted = await new CommerceConfirmWindow(
            vm.IsDemoMode ? "Place demo bid? (No real coins)" : "Place bid?",
            $"Bid {amount:N0} Evo Coins on {auction.DisplayTitle}? Coins and an eligible empty storage slot are reserved while you lead. Bids cannot be withdrawn.").ShowDialog<bool>(this);
        // Uses the auction captured before the dialog.
        if (accepted)
            await vm.BidAsync(auction.Id, amount);
    }
}

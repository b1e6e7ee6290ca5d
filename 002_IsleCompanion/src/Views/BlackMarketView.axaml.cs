/*
 * Code-behind that opens modal dialogs sharing this view's BlackMarketViewModel: one for a new
 * listing, guarded by the model's IsListingOpen flag, and one showing a chosen auction card's
 * details.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Evolution.Shared.Market;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class BlackMarketView : UserControl
{
    public BlackMarketView()
    {
        InitializeComponent();
    }

    private async void NewListing_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BlackMarketViewModel vm && !vm.IsListingOpen)
        {
            // ShowDialog needs a Window owner, so without one the click is ignored before the flag
            // is set.
            if (TopLevel.GetTopLevel(this) is not Window window)
                return;

            vm.IsListingOpen = true;
            vm.ListingMessage = "";
            try
            {
                var listingWindow = new NewMarketListingWindow
                {
                    DataContext = vm
                };

                await listingWindow.ShowDialog(window);
            }
            finally
            {
                // Reset in finally so a closed or throwing dialog cannot leave the flag set, which
                // would block every later click.
                vm.IsListingOpen = false;
            }
        }
    }

    private async void Details_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BlackMarketViewModel vm
            && sender is Button button
            && button.DataContext is AuctionCard card
            && TopLevel.GetTopLevel(this) is Window window)
        {
            // Each button's DataContext is its card; storing it on the shared model lets the
            // details window bind to that auction.
            vm.SelectedAuction = card;
            var listingWindow = new MarketListingDetailsWindow
            {
                DataContext = vm,
                Title = vm.IsDemoMode ? "Demo listing - sample data" : "Dinosaur listing"
            };
            await listingWindow.ShowDialog(window);
        }
    }
}

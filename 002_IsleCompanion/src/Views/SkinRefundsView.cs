using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Evolution.Shared.Market;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

/// <summary>
/// Collection tab "Refunds": the purchases still inside their refund window, and a Refund button
/// for the selected one. Data context: the collection's SkinRefundsViewModel.
/// </summary>
public sealed class SkinRefundsView : UserControl
{
    public SkinRefundsView()
    {
        var stack = new StackPanel { Margin = new Thickness(34, 28, 32, 0), Spacing = 12 };
        var title = new TextBlock { Text = "Refunds" };
        title.Classes.Add("pageTitle");
        stack.Children.Add(title);
        stack.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Status"), TextWrapping = TextWrapping.Wrap });

        var purchases = new ListBox
        {
            MaxHeight = 420,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Purchases"),
            [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new Binding("Selected") { Mode = BindingMode.TwoWay },
            ItemTemplate = new FuncDataTemplate<SkinRefundOption>((_, _) =>
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Description"), TextWrapping = TextWrapping.Wrap })
        };
        stack.Children.Add(purchases);

        var refund = new Button { Content = "Refund selected purchase", Padding = new Thickness(18, 8), [!IsEnabledProperty] = new Binding("CanRefund") };
        refund.Classes.Add("emberPrimary");
        // RefundAsync is a method, not a command, so the button calls it with the selected purchase.
        refund.Click += async (_, _) =>
        {
            if (DataContext is SkinRefundsViewModel { Selected: { } selected } viewModel)
                await viewModel.RefundAsync(selected.PurchaseId);
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        buttons.Children.Add(refund);
        buttons.Children.Add(new Button { Content = "Refresh", Padding = new Thickness(18, 8), [!Button.CommandProperty] = new Binding("RefreshCommand") });
        buttons.Children.Add(new Button
        {
            Content = "Reset demo",
            Padding = new Thickness(18, 8),
            [!Button.CommandProperty] = new Binding("ResetDemoCommand"),
            [!IsVisibleProperty] = new Binding("IsDemoMode")
        });
        stack.Children.Add(buttons);
        Content = stack;
        // Each time the tab is shown the list is read again, so purchases and equips made since count.
        AttachedToVisualTree += (_, _) => (DataContext as SkinRefundsViewModel)?.RefreshCommand.Execute(null);
    }
}

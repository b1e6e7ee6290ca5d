/*
 * Code-behind that sends the skin bound to a clicked equip button to the view's view model, which
 * applies it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IsleCompanion.Models;
using IsleCompanion.ViewModels;
 
namespace IsleCompanion.Views;
 
public partial class CollectionView : UserControl
{
    public CollectionView() => InitializeComponent();
 
    private async void EquipSkin_Click(object? sender, RoutedEventArgs e)
    {
        // The click does nothing unless the button carries a skin and the view holds a
        // CollectionViewModel.
        if (sender is Button { DataContext: SkinDefinition skin } &&
            DataContext is CollectionViewModel vm)
            await vm.ApplySkinAsync(skin);
    }
}

/*
 * Avalonia control code-behind that runs its view model's refresh command once the control has
 * loaded.
 */
using Avalonia.Controls;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class OwnerServerView : UserControl
{
    public OwnerServerView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Does nothing if DataContext isn't that view model type or refresh can't currently
            // execute.
            if (DataContext is OwnerServerViewModel vm && vm.RefreshCommand.CanExecute(null))
                await vm.RefreshCommand.ExecuteAsync(null);
        };
    }
}

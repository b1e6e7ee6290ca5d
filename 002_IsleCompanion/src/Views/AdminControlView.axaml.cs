/*
 * On load, refreshes the admin view model's access and seasonal decorations, then selects a
 * starting tab.
 */
using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class AdminControlView : UserControl
{
    public AdminControlView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is not ViewModels.AdminControlViewModel vm) return;
            await vm.RefreshAccessAsync();
            await vm.SeasonalDecorations.RefreshAsync();
            // Uses the just-refreshed access: skin managers get tab 0, server controllers tab 1,
            // others tab 2.
            HubTabs.SelectedIndex = vm.CanManageAllSkins ? 0 : vm.CanControlServer ? 1 : 2;
        };
    }
}

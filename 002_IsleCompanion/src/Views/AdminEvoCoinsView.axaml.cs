using Avalonia.Controls;

namespace IsleCompanion.Views;

/// <summary>
/// The Admin Hub's Evo Coins tab; ViewLocator gives it its AdminEvoCoinsViewModel.
/// </summary>
public partial class AdminEvoCoinsView : UserControl
{
    public AdminEvoCoinsView() => InitializeComponent();
}

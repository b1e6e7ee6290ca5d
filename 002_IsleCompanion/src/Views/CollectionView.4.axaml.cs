using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using IsleCompanion.Controls;
using IsleCompanion.Models;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class CollectionView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; skin cards and the EquipSkin_Click handler are declared in
    /// markup.
    /// </summary>
    public CollectionView()
    {
        InitializeComponent();
    }
}

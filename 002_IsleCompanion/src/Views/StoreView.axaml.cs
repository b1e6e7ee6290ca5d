/*
 * Code-behind for an Avalonia user control whose content is declared in its paired markup.
 */
using Avalonia.Controls;
namespace IsleCompanion.Views;
public partial class StoreView : UserControl
{
    public StoreView()
    {
        // Loads the markup-defined controls; must run before accessing them.
        InitializeComponent();
    }
}

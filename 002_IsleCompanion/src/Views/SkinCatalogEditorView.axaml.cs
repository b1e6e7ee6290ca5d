using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class SkinCatalogEditorView : UserControl
{
    public SkinCatalogEditorView()
    {
        // Loads the AXAML layout; named controls such as SkinFormScroll exist only afterwards.
        InitializeComponent();
    }
}

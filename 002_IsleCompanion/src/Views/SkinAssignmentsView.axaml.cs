/*
 * Avalonia user control that builds its layout from XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IsleCompanion.Services;
using Evolution.Shared.Skins;

namespace IsleCompanion.Views;

public partial class SkinAssignmentsView : UserControl
{
    public SkinAssignmentsView()
    {
        // Without this load, the control shows none of its markup-defined content.
        AvaloniaXamlLoader.Load(this);
    }
}

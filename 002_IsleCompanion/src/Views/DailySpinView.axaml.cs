/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class DailySpinView : UserControl
{
    public DailySpinView()
    {
        InitializeComponent();
    }
}

/*
 * Backs the dashboard view and loads its markup-defined content on construction.
 */
using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class OwnerAuditView : UserControl
{
    /// <summary>
    /// Compiled bindings assume the inherited DataContext is a MainViewModel.
    /// </summary>
    public OwnerAuditView() => InitializeComponent();
}

using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class OwnerAuditView : UserControl
{
    /// <summary>
    /// Compiled bindings assume the inherited DataContext is an OwnerAuditViewModel.
    /// </summary>
    public OwnerAuditView() => InitializeComponent();
}

using Avalonia.Controls;

namespace IsleCompanion.Views;

public partial class MyDinosaursView : UserControl
{
    /// <summary>
    /// Loads the markup; its compiled bindings expect a MyDinosaursViewModel data context.
    /// </summary>
    public MyDinosaursView() => InitializeComponent();
}

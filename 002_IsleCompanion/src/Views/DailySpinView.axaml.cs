using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

namespace IsleCompanion.Views;

public partial class DailySpinView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; wheel angle, prizes, texts and commands all come from
    /// DailySpinViewModel bindings.
    /// </summary>
    public DailySpinView()
    {
        // Required before the bindings resolve; compiled bindings need DataContext to be a
        // DailySpinViewModel.
        InitializeComponent();
    }
}

using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fire-and-forget: the ValueTask is not awaited, so the base unload runs at once while the
    /// view model finishes its bounded cleanup in the background.
    /// </summary>
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        (DataContext as IAsyncDisposable)?.DisposeAsync();
        base.OnUnloaded(e);
    }
}

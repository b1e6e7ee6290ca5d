/*
 * Copies the generated code held by the bound view model to the system clipboard when its click
 * handler runs.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class AdminSkinGrantView : UserControl
{
    public AdminSkinGrantView() => InitializeComponent();

    private async void CopyCode_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the DataContext is an AdminSkinGrantViewModel with non-blank
        // GeneratedCode.
        if (DataContext is not AdminSkinGrantViewModel viewModel || string.IsNullOrWhiteSpace(viewModel.GeneratedCode))
            return;

        var topLevel = TopLevel.GetTopLevel(this);

        // Skips the copy when the control has no TopLevel or that TopLevel has no clipboard.
        if (topLevel?.Clipboard is not null)
            await topLevel.Clipboard.SetTextAsync(viewModel.GeneratedCode);
    }
}

/*
 * Copies the view model's generated code to the system clipboard when the copy handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;

using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class SkinManagementView : UserControl
{
    public SkinManagementView()
    {
        InitializeComponent();
    }

    private async void CopyCode_Click(object? sender, RoutedEventArgs e)
    {
        // Blank or missing code copies nothing.
        if (DataContext is not SkinManagementViewModel vm || string.IsNullOrWhiteSpace(vm.GeneratedCode))
            return;

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        // Detached controls or hosts without a clipboard skip the copy silently.
        if (topLevel?.Clipboard is not IClipboard clipboard)
            return;

        await clipboard.SetTextAsync(vm.GeneratedCode);
    }
}

/*
 * Dialog that names the ready beta version and returns the user's choice as a true or false dialog
 * result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace IsleCompanion.Views;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow()
    {
        InitializeComponent();
    }

    public UpdatePromptWindow(string version) : this()
    {
        VersionMessage.Text = $"Beta v{version} is ready to install.";
    }

    /// <summary>
    /// Passing true to Close completes the caller's ShowDialog task with that value.
    /// </summary>
    private void UpdateNow_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void Later_Click(object? sender, RoutedEventArgs e) => Close(false);
}

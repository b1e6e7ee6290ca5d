/*
 * Builds a fixed-width, non-resizable dialog that shows a heading and a wrapped message above
 * Cancel and Confirm buttons. Each button closes the window with a boolean result, true for
 * Confirm and false for Cancel, which the caller receives as the dialog's result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using IsleCompanion.Services;

namespace IsleCompanion.Views;

public sealed class CommerceConfirmWindow : Window
{
    public CommerceConfirmWindow(string heading, string message)
    {
        Title = heading;
        Width = 480;
        // Width stays at 480 while the height follows the content, so a longer message makes the
        // dialog taller.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brush.Parse("#171A1F");

        Button confirm = new() { Content = "Confirm", Padding = new Thickness(18, 10), Background = AppAccentPreview.BrushFor("#D96616") };
        // IsCancel makes the Escape key press this button, so Escape also closes the dialog with
        // false.
        Button cancel = new() { Content = "Cancel", IsCancel = true, Padding = new Thickness(18, 10) };
        confirm.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);
        StackPanel panel = new() { Margin = new Thickness(24), Spacing = 18 };
        panel.Children.Add(new TextBlock { Text = heading, FontSize = 23, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White });
        // Cancel is added before Confirm, so in this right-aligned row Confirm sits at the right
        // edge.
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 12, Children = { cancel, confirm } });
        Content = panel;
    }
}

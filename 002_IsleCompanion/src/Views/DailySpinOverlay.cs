/*
 * Covers its host with a dimmed backdrop and shows the daily spin view, bound to the given view
 * model, in a fixed-size shell that scales down to fit. The close button and the Escape key both
 * raise CloseRequested, and the overlay does not remove itself. When it leaves the visual tree it
 * disposes its view model, and a flag ensures that happens at most once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using IsleCompanion.ViewModels;
using System;

namespace IsleCompanion.Views;

public sealed class DailySpinOverlay : Grid, IDisposable
{
    private readonly DailySpinViewModel _model;
    private bool _disposed;

    public event EventHandler? CloseRequested;

    public DailySpinOverlay(DailySpinViewModel model)
    {
        _model = model;
        Background = Brush.Parse("#EA090B0C");
        // Lets the overlay take keyboard focus, which OnKeyDown needs in order to see Escape.
        Focusable = true;

        // The shell's fixed 530 by 760 size is the layout that the Viewbox below scales.
        Grid shell = new() { Width = 530, Height = 760 };
        shell.Children.Add(new DailySpinView
        {
            DataContext = model,
            VerticalAlignment = VerticalAlignment.Center
        });
        Button close = new()
        {
            Content = "×",
            FontSize = 26,
            Background = Brushes.Transparent,
            Foreground = Brush.Parse("#F3D2A3"),
            Padding = new Thickness(10, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        ToolTip.SetTip(close, "Close Daily Spin");
        // Only raises the event, so whoever subscribes is responsible for actually removing the
        // overlay.
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        shell.Children.Add(close);
        // DownOnly lets the Viewbox shrink the shell uniformly when the space is smaller than the
        // shell plus its margin, but it never enlarges the shell past its design size.
        Children.Add(new Viewbox
        {
            Child = shell,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(12)
        });
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            // Marks Escape as consumed before the base handler runs.
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Ties the view model's lifetime to the overlay, so removing the overlay releases the
        // model.
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    public void Dispose()
    {
        // Both detaching and an explicit Dispose call can reach this method, so the guard keeps
        // the model from being disposed twice.
        if (_disposed) return;
        _disposed = true;
        _model.Dispose();
    }
}

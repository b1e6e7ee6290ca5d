/*
 * Shows one or more encoded images as pages in a resizable viewer window with a footer page
 * counter and Previous/Next buttons. The constructor builds the whole layout and keeps the current
 * page index in a local captured by the buttons, the arrow-key handler and the ShowPage local
 * function, so all three move through pages the same way. The first page is decoded twice: once as
 * the faint full-bleed backdrop that stays for the window's lifetime, and once as the first
 * foreground image. On close, both live bitmaps are detached from their images and disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace IsleCompanion.Views;

public sealed class BulletinImageWindow : Window
{
    /// <summary>
    /// The bitmap currently on screen; ShowPage replaces and disposes it on each page change, so it
    /// is not readonly.
    /// </summary>
    private Bitmap _bitmap;
    private readonly Bitmap _background;

    public BulletinImageWindow(byte[] bytes, string title)
        : this(new[] { bytes }, title) { }

    /// <summary>
    /// Indexing pages[0] requires at least one page; an empty list throws here before any layout is
    /// built.
    /// </summary>
    public BulletinImageWindow(IReadOnlyList<byte[]> pages, string title)
    {
        Title = title;
        Width = 560;
        Height = 330;
        MinWidth = 360;
        MinHeight = 250;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;

        using var backgroundStream = new MemoryStream(pages[0]);
        _background = new Bitmap(backgroundStream);

        using var foregroundStream = new MemoryStream(pages[0]);
        _bitmap = new Bitmap(foregroundStream);

        // Shared by the button lambdas, the key handler and ShowPage, so it must be declared
        // before them.
        int page = 0;
        var image = new Image
        {
            Source = _bitmap,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // Drawn first in the grid so it sits behind the page; it keeps showing the first page even
        // after paging, and ignores hit testing so clicks reach the controls.
        var background = new Image
        {
            Source = _background,
            Stretch = Stretch.Fill,
            Opacity = 0.18,
            IsHitTestVisible = false,
        };
        var surface = new Grid { Background = new SolidColorBrush(Color.Parse("#2D2418")) };
        surface.Children.Add(background);
        surface.Children.Add(image);

        var count = BulletinVisuals.Text($"Page 1 of {pages.Count}", 13, "#8F6B3F");
        // Declared before assignment because ShowPage, which the button lambdas call, also toggles
        // both buttons' IsEnabled.
        Button previous = null!, next = null!;
        previous = BulletinVisuals.Button("← Previous", () => ShowPage(page - 1));
        next = BulletinVisuals.Button("Next →", () => ShowPage(page + 1));
        previous.IsEnabled = false;
        next.IsEnabled = pages.Count > 1;

        var footer = new DockPanel { LastChildFill = true };
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        controls.Children.Add(previous);
        controls.Children.Add(next);
        footer.Children.Add(count);
        DockPanel.SetDock(controls, Dock.Right);
        footer.Children.Add(controls);

        var panel = new DockPanel { Margin = new Thickness(14) };
        panel.Children.Add(footer);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(surface);
        Content = BulletinVisuals.Backdrop(panel);

        Opened += (_, _) =>
        {
            var screen = Screens.ScreenFromWindow(this)?.WorkingArea;
            if (screen.HasValue)
            {
                // Clamps to the working area in device-independent units, e.g. a 1366x768 area at
                // scaling 2 gives 683-60=623 wide and 384-70=314 high, so Height drops from 330 to
                // 314.
                Width = Math.Min(Width, screen.Value.Width / RenderScaling - 60);
                Height = Math.Min(Height, screen.Value.Height / RenderScaling - 70);
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        void ShowPage(int index)
        {
            // Out-of-range requests, such as Previous on page 0 or the Right key on the last page,
            // are ignored rather than wrapped.
            if (index < 0 || index >= pages.Count)
                return;
            using var stream = new MemoryStream(pages[index]);
            var bitmap = new Bitmap(stream);
            // The new bitmap is put on screen before the old one is disposed, so the image never
            // references a disposed bitmap.
            image.Source = bitmap;
            _bitmap.Dispose();
            _bitmap = bitmap;
            page = index;
            count.Text = $"Page {page + 1} of {pages.Count}";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page < pages.Count - 1;
        }

        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Left)
            {
                ShowPage(page - 1);
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.Right)
            {
                ShowPage(page + 1);
                e.Handled = true;
            }
        };

        Closed += (_, _) =>
        {
            // Sources are cleared first so neither image still points at a bitmap when it is
            // disposed.
            image.Source = null;
            background.Source = null;
            _bitmap.Dispose();
            _background.Dispose();
        };
    }
}

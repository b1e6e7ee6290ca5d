/*
 * Shows a small always-on-top badge that tells whether deafen is on, built never to take focus or
 * mouse input. The constructor places a bold label inside a rounded border. Callers change the
 * text and colours through UpdateStatus. Once the window opens on Windows, extended window styles
 * are added so clicks pass through and the window stays out of task switching.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Runtime.InteropServices;

namespace IsleCompanion.Views;

public sealed class DeafenOverlayWindow : Window
{
    private readonly TextBlock _label;
    private readonly Border _badge;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtrW(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtrW(nint window, int index, nint value);

    public DeafenOverlayWindow()
    {
        _label = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold
        };

        Width = 150;
        Height = 34;
        CanResize = false;
        ShowInTaskbar = false;
        // Keeps the overlay from taking focus away from the user's current window each time it
        // appears.
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Title = "Companion deafen status";

        _badge = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E6101418")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = _label
        };
        _label.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        _label.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        Content = _badge;
        // The native style change waits for Opened so that the platform window exists when its
        // handle is read.
        Opened += (_, _) => MakeWindowToolFlagged();
    }

    /// <summary>
    /// Builds a new brush on every call and gives the same brush to the text and the border, so the
    /// two always match.
    /// </summary>
    public void UpdateStatus(bool deafened)
    {
        _label.Text = deafened ? "●  DEAFENED" : "●  DEAFEN OFF";
        var color = Color.Parse(deafened ? "#FF8585" : "#8BDBAC");
        var brush = new SolidColorBrush(color);
        _label.Foreground = brush;
        _badge.BorderBrush = brush;
    }

    private void MakeWindowToolFlagged()
    {
        // Extended window styles exist only on Win32; on other systems the overlay relies only on
        // the Avalonia properties set in the constructor.
        if (!OperatingSystem.IsWindows()) return;

        var handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
        // Without a native handle there is nothing to restyle, so the method returns without
        // making any change.
        if (handle == nint.Zero) return;

        const int gwlExStyle = -20;
        const long wsExTransparent = 0x00000020L;
        const long wsExNoActivate = 0x08000000L;
        const long wsExLayered = 0x00080000L;
        const long wsExToolWindow = 0x00000080L;

        // Reads the existing extended style and ORs the flags into it, so the styles Avalonia
        // already set are kept. WS_EX_TRANSPARENT together with WS_EX_LAYERED lets mouse input
        // pass through to the windows below.
        var current = GetWindowLongPtrW(handle, gwlExStyle).ToInt64();
        SetWindowLongPtrW(handle, gwlExStyle, new nint(current | wsExLayered | wsExTransparent | wsExNoActivate | wsExToolWindow));
    }
}

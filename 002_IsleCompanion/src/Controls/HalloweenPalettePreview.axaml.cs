/*
 * Holds a list of brushes in the styled Colors property, which starts as six gray brushes until a
 * value is set or styled, and the constructor loads the paired markup.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

public partial class HalloweenPalettePreview : UserControl
{

    /// <summary>
    /// This single static list is the default value shared by every instance.
    /// </summary>
    private static readonly IReadOnlyList<IBrush> DefaultColors = new IBrush[]
    {
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
    };

    public static readonly StyledProperty<IReadOnlyList<IBrush>> ColorsProperty =
        AvaloniaProperty.Register<HalloweenPalettePreview, IReadOnlyList<IBrush>>(
            nameof(Colors), DefaultColors);

    public IReadOnlyList<IBrush> Colors
    {
        get => GetValue(ColorsProperty);
        set => SetValue(ColorsProperty, value);
    }

    public HalloweenPalettePreview() { InitializeComponent(); }
}

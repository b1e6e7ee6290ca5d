/*
 * A user control that holds a list of brushes and an exclusive flag as styled properties, so
 * markup, styles and bindings can set and read them; the constructor loads its XAML.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

public partial class ThanksgivingPalettePreview : UserControl
{
    /// <summary>
    /// Six gray placeholders, one static instance shared by every control until Colors is set.
    /// </summary>
    private static readonly IReadOnlyList<IBrush> DefaultColors =
    [
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray,
        Brushes.Gray
    ];

    /// <summary>
    /// Until a value is set, Colors returns DefaultColors.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<IBrush>> ColorsProperty =
        AvaloniaProperty.Register<ThanksgivingPalettePreview, IReadOnlyList<IBrush>>(
            nameof(Colors),
            DefaultColors);

    /// <summary>
    /// Registered without a default, so IsExclusive starts as false.
    /// </summary>
    public static readonly StyledProperty<bool> IsExclusiveProperty =
        AvaloniaProperty.Register<ThanksgivingPalettePreview, bool>(nameof(IsExclusive));

    public IReadOnlyList<IBrush> Colors
    {
        get => GetValue(ColorsProperty);
        set => SetValue(ColorsProperty, value);
    }

    public bool IsExclusive
    {
        get => GetValue(IsExclusiveProperty);
        set => SetValue(IsExclusiveProperty, value);
    }

    public ThanksgivingPalettePreview()
    {
        InitializeComponent();
    }
}

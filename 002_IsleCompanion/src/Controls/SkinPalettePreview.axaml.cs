/*
 * A user control whose styleable Colors property holds a brush list, defaulting to six grey
 * brushes.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

public partial class SkinPalettePreview : UserControl
{
    /// <summary>
    /// Shared by every instance that leaves Colors unset, as the registered default.
    /// </summary>
    private static readonly IReadOnlyList<IBrush> DefaultColors =
        [CreateDefaultBrush(), CreateDefaultBrush(), CreateDefaultBrush(),
         CreateDefaultBrush(), CreateDefaultBrush(), CreateDefaultBrush()];

    public static readonly StyledProperty<IReadOnlyList<IBrush>> ColorsProperty =
        AvaloniaProperty.Register<SkinPalettePreview, IReadOnlyList<IBrush>>(
            nameof(Colors), DefaultColors);

    public IReadOnlyList<IBrush> Colors
    {
        get => GetValue(ColorsProperty);
        set => SetValue(ColorsProperty, value);
    }

    public SkinPalettePreview()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns a new brush per call, so the six defaults are separate objects.
    /// </summary>
    private static IBrush CreateDefaultBrush() => new SolidColorBrush(Color.Parse("#808080"));
}

/*
 * Looks up IconId in a fixed table of path shapes drawn on a 24 × 24 grid, scales the chosen shape
 * to the control's width and height independently, then fills it with its paired brush and strokes
 * it with a dark translucent outline. IconId is registered with AffectsRender, so changing it
 * redraws the marker. Both a null id and any id missing from the table fall back to the dot.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// The player's map marker, drawn in code for each MapIconCatalog id and stretched to the control's
/// size. A null or unknown id draws the default dot.
/// </summary>
public class PlayerMapMarker : Control
{
    /// <summary>
    /// The id is matched against the table keys with the dictionary's default case-sensitive
    /// comparison, so "Star" does not find "star".
    /// </summary>
    public static readonly StyledProperty<string?> IconIdProperty =
        AvaloniaProperty.Register<PlayerMapMarker, string?>(nameof(IconId));

    /// <summary>
    /// Outlines on a 24 × 24 grid with their fill; "F1" paths use even-odd filling so inner shapes
    /// become holes (the skull's eyes).
    /// </summary>
    private static readonly Dictionary<string, (Geometry Shape, IBrush Fill)> Icons = new()
    {
        ["dot"] = (Geometry.Parse("M2,12 A10,10 0 1 1 22,12 A10,10 0 1 1 2,12 Z"), Brush.Parse("#FF4D96FF")),
        ["pumpkin"] = (Geometry.Parse("M12,6 C18,5 22,9 22,14 C22,19 18,22 12,22 C6,22 2,19 2,14 C2,9 6,5 12,6 Z M11,1 L14,2 L13,6 L11,6 Z"), Brush.Parse("#FFFF8A24")),
        ["heart"] = (Geometry.Parse("M12,22 L3,13 C0,10 1,3 7,3 C9,3 11,4 12,6 C13,4 15,3 17,3 C23,3 24,10 21,13 Z"), Brush.Parse("#FFFF6FB5")),
        ["footprint"] = (Geometry.Parse("M12,23 C8,23 8,18 10,15 L12,12 L14,15 C16,18 16,23 12,23 Z M11,11 L12,1 L13,11 Z M9.5,13 L3,5 L10.5,12 Z M14.5,13 L21,5 L13.5,12 Z"), Brush.Parse("#FFC89B6D")),
        ["star"] = (Geometry.Parse("M12,1 L15,8.5 L23,9 L17,14 L19,22 L12,17.5 L5,22 L7,14 L1,9 L9,8.5 Z"), Brush.Parse("#FFFFD24A")),
        ["crystal"] = (Geometry.Parse("M12,1 L19,9 L12,23 L5,9 Z"), Brush.Parse("#FFB983FF")),
        ["skull"] = (Geometry.Parse("F1 M12,2 C18,2 21,6 21,11 C21,14 19,16 17,17 L17,22 L7,22 L7,17 C5,16 3,14 3,11 C3,6 6,2 12,2 Z M7,11 A2,2 0 1 1 11,11 A2,2 0 1 1 7,11 Z M13,11 A2,2 0 1 1 17,11 A2,2 0 1 1 13,11 Z"), Brush.Parse("#FFF0ECE4")),
        ["leaf"] = (Geometry.Parse("M3,21 C3,10 10,3 22,2 C22,14 14,21 3,21 Z"), Brush.Parse("#FF6BCB77")),
        ["moon"] = (Geometry.Parse("M14,2 A10,10 0 1 0 22,16 A8,8 0 0 1 14,2 Z"), Brush.Parse("#FFFFE8A3")),
        ["flower"] = (Geometry.Parse("M9,7 A3,3 0 1 1 15,7 A3,3 0 1 1 9,7 Z M9,17 A3,3 0 1 1 15,17 A3,3 0 1 1 9,17 Z M4,12 A3,3 0 1 1 10,12 A3,3 0 1 1 4,12 Z M14,12 A3,3 0 1 1 20,12 A3,3 0 1 1 14,12 Z M10,12 A2,2 0 1 1 14,12 A2,2 0 1 1 10,12 Z"), Brush.Parse("#FFFF8CC6"))
    };

    /// <summary>
    /// The pen is applied inside the scale transform, so its 1.5 width is in grid units: a 48-unit
    /// marker gets a 3-unit outline.
    /// </summary>
    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.Parse("#E6000000")), 1.5);

    static PlayerMapMarker() => AffectsRender<PlayerMapMarker>(IconIdProperty);

    public string? IconId
    {
        get => GetValue(IconIdProperty);
        set => SetValue(IconIdProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // A zero-sized control would give a zero scale, so nothing is drawn.
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        // A null id becomes "dot", and an id not in the table also falls back to the dot entry.
        var (shape, fill) = Icons.TryGetValue(IconId ?? "dot", out var icon) ? icon : Icons["dot"];
        // The two axes scale separately, so bounds of 48 × 36 give factors of 2 and 1.5, and the
        // shape stretches rather than keeping its aspect ratio.
        using (context.PushTransform(Matrix.CreateScale(Bounds.Width / 24, Bounds.Height / 24)))
            context.DrawGeometry(fill, Outline, shape);
    }
}

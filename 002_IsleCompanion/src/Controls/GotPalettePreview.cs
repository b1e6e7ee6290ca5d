using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// The banner preview of a GoT-themed skin: its colour channels as the stripes of a hanging
/// banner. SkinCode is the skin's comma-separated hex list; a missing or unreadable channel shows
/// gray, as the other palette previews do.
/// </summary>
public sealed class GotPalettePreview : Control
{
    public static readonly StyledProperty<string?> SkinCodeProperty =
        AvaloniaProperty.Register<GotPalettePreview, string?>(nameof(SkinCode));

    private static readonly IPen Edge = new Pen(new SolidColorBrush(Color.Parse("#F2FFFFFF")), 2.5);

    static GotPalettePreview() => AffectsRender<GotPalettePreview>(SkinCodeProperty);

    public GotPalettePreview()
    {
        Width = 291;
        Height = 145.5;
        IsHitTestVisible = false;
    }

    public string? SkinCode
    {
        get => GetValue(SkinCodeProperty);
        set => SetValue(SkinCodeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var codes = (SkinCode ?? "").Split(',', StringSplitOptions.TrimEntries);
        var width = Bounds.Height * 0.8;
        var left = (Bounds.Width - width) / 2;
        var stripe = width / 6;
        // The banner ends in a swallowtail, so each stripe's bottom follows the notch.
        for (var i = 0; i < 6; i++)
        {
            var color = i < codes.Length && Color.TryParse(codes[i], out var parsed) ? parsed : Colors.Gray;
            var x0 = left + i * stripe;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(x0, 4), true);
                g.LineTo(new Point(x0 + stripe, 4));
                g.LineTo(new Point(x0 + stripe, Tail(x0 + stripe - left, width)));
                g.LineTo(new Point(x0, Tail(x0 - left, width)));
                g.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(color), null, geometry);
        }
        var outline = new StreamGeometry();
        using (var g = outline.Open())
        {
            g.BeginFigure(new Point(left, 4), false);
            g.LineTo(new Point(left + width, 4));
            g.LineTo(new Point(left + width, Tail(width, width)));
            g.LineTo(new Point(left + width / 2, Tail(width / 2, width)));
            g.LineTo(new Point(left, Tail(0, width)));
            g.EndFigure(true);
        }
        context.DrawGeometry(null, Edge, outline);
    }

    // Bottom edge of the banner at offset x: lowest at the sides, rising to the notch in the middle.
    private double Tail(double x, double width) => Bounds.Height - 4 - (Bounds.Height * 0.25) * (1 - Math.Abs(x - width / 2) / (width / 2));
}

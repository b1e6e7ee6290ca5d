using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// The Evo Coin glyph shown beside balances and prices: a gold coin with an "E", drawn to fit
/// whatever Width and Height the page gives it (22 × 22 by default).
/// </summary>
public sealed class EvoCoinIcon : Control
{
    private static readonly IBrush Face = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse("#FFFFD36B"), 0), new GradientStop(Color.Parse("#FFD9891C"), 1) }
    };
    private static readonly IPen Rim = new Pen(new SolidColorBrush(Color.Parse("#FF8A4E12")), 1.5);

    public EvoCoinIcon()
    {
        Width = 22;
        Height = 22;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0) return;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        context.DrawEllipse(Face, Rim, center, size / 2 - 1, size / 2 - 1);
        var text = new FormattedText("E", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), size * 0.6, Brushes.SaddleBrown);
        context.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }
}

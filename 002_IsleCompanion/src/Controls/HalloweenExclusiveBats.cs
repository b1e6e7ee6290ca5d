using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// Bats flying across an exclusive Halloween card. Pure decoration: it fills its cell and never
/// takes the pointer.
/// </summary>
public sealed class HalloweenExclusiveBats : Control
{
    private static readonly Geometry Bat = Geometry.Parse(
        "M0,6 C4,2 8,2 10,6 C11,3 13,3 14,6 C16,2 20,2 24,6 C20,5 18,8 17,11 C15,9 13,10 12,12 C11,10 9,9 7,11 C6,8 4,5 0,6 Z");
    private static readonly IBrush Fill = new SolidColorBrush(Color.Parse("#B3140F1A"));
    // Relative positions and scales of the bats on the card.
    private static readonly (double X, double Y, double Scale)[] Flock =
        [(0.08, 0.06, 1.1), (0.72, 0.10, 0.9), (0.84, 0.34, 0.7), (0.12, 0.42, 0.6), (0.60, 0.02, 0.55)];

    public HalloweenExclusiveBats() => IsHitTestVisible = false;

    public override void Render(DrawingContext context)
    {
        foreach (var (x, y, scale) in Flock)
        {
            using (context.PushTransform(Matrix.CreateScale(scale * 1.4, scale * 1.4) * Matrix.CreateTranslation(Bounds.Width * x, Bounds.Height * y)))
                context.DrawGeometry(Fill, null, Bat);
        }
    }
}

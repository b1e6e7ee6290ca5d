using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// A cobweb in the top-right corner of a Halloween card, drawn in code at 84 × 84.
/// </summary>
public sealed class HalloweenCorner : Control
{
    private static readonly IPen Thread = new Pen(new SolidColorBrush(Color.Parse("#8CE8E1D6")), 1);

    public HalloweenCorner()
    {
        Width = 84;
        Height = 84;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        var corner = new Point(Bounds.Width, 0);
        var size = Math.Min(Bounds.Width, Bounds.Height);
        // Spokes fan out from the corner; rings join them at growing distances.
        double[] angles = [90, 112.5, 135, 157.5, 180];
        foreach (var angle in angles) context.DrawLine(Thread, corner, Spoke(corner, angle, size));
        for (var ring = 1; ring <= 3; ring++)
        {
            var radius = size * ring / 3.2;
            for (var i = 0; i < angles.Length - 1; i++)
                context.DrawLine(Thread, Spoke(corner, angles[i], radius), Spoke(corner, angles[i + 1], radius));
        }
    }

    private static Point Spoke(Point corner, double degrees, double length)
    {
        var radians = degrees * Math.PI / 180;
        return new Point(corner.X + Math.Cos(radians) * length, corner.Y + Math.Sin(radians) * length);
    }
}

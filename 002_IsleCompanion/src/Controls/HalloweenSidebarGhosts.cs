using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// Faint ghosts drifting down the sidebar while Halloween decorations are on.
/// </summary>
public sealed class HalloweenSidebarGhosts : Control
{
    private const double SidebarWidth = 270;

    private static readonly Geometry Ghost = Geometry.Parse(
        "M 0,14 C 0,6 6,0 14,0 C 22,0 28,6 28,14 L 28,34 L 23,30 L 18,34 L 14,30 L 10,34 L 5,30 L 0,34 Z");

    private static readonly IBrush GhostBrush = new SolidColorBrush(Color.Parse("#26F3E8D5"));

    public HalloweenSidebarGhosts()
    {
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        // Three ghosts at fixed fractions of the sidebar's height.
        double[] heights = [0.32, 0.55, 0.78];
        for (var i = 0; i < heights.Length; i++)
        {
            var x = i % 2 == 0 ? SidebarWidth - 48 : 14;
            using (context.PushTransform(Matrix.CreateTranslation(x, heights[i] * Bounds.Height)))
                context.DrawGeometry(GhostBrush, null, Ghost);
        }
    }
}

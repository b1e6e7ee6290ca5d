using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// Scatters the twelve Thanksgiving leaves over the shell; purely visual, so clicks pass through.
/// </summary>
public sealed class ThanksgivingLeaves : Control
{
    private const double LeafSize = 34;

    public ThanksgivingLeaves()
    {
        IsHitTestVisible = false;
        Opacity = 0.55;
    }

    public override void Render(DrawingContext context)
    {
        var leaves = ThanksgivingArt.Leaves;
        for (var i = 0; i < leaves.Length; i++)
        {
            // Fixed fractions of the shell keep every leaf in the same place on each render.
            var x = (0.05 + 0.9 * ((i * 7) % leaves.Length) / (leaves.Length - 1)) * (Bounds.Width - LeafSize);
            var y = (i % 2 == 0 ? 0.02 : 0.9) * (Bounds.Height - LeafSize);
            context.DrawImage(leaves[i], new Rect(x, y, LeafSize, LeafSize));
        }
    }
}

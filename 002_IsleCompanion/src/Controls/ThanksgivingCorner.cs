using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace IsleCompanion.Controls;

/// <summary>
/// A small pile of Thanksgiving leaves for the page's bottom-right corner.
/// </summary>
public sealed class ThanksgivingCorner : Control
{
    public ThanksgivingCorner()
    {
        Width = 150;
        Height = 110;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        var leaves = ThanksgivingArt.Leaves;
        // Five leaves fanned from the corner outwards, largest nearest the corner.
        for (var i = 0; i < 5; i++)
        {
            var size = 56 - i * 6;
            context.DrawImage(leaves[i], new Rect(Width - size - i * 22, Height - size - (i % 2) * 18, size, size));
        }
    }
}

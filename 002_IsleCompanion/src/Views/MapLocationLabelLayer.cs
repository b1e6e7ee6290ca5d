/*
 * Places fixed location-name labels on a 1920×1923 canvas matching the map and keeps them out of
 * hit testing so input reaches the map underneath. SetZoomScale scales every label by the inverse
 * of the map zoom so the text keeps its on-screen size while its position follows the map.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace IsleCompanion.Views;

/// <summary>Location names above the map.</summary>
public sealed class MapLocationLabelLayer : Canvas
{
    /// <summary>
    /// Coordinates are in map canvas units and set each label's top-left corner.
    /// </summary>
    private static readonly (string Name, double X, double Y)[] Locations =
    {
        ("North Lake", 1400, 375), ("Volcano", 1300, 510), ("Water Access", 905, 590),
        ("East Lake", 1600, 790), ("Highlands", 655, 780), ("Jungle Sector", 1060, 945),
        ("West Rail", 390, 1030), ("Dome", 750, 1195), ("South Plains", 540, 1340),
        ("Swamp", 920, 1480), ("Mangroves", 650, 1640), ("Southern Beach", 970, 1740)
    };

    public MapLocationLabelLayer()
    {
        Width = 1920;
        Height = 1923;
        IsHitTestVisible = false;
        foreach (var place in Locations)
        {
            var label = CreateLabel(place.Name);
            Children.Add(label);
            SetLeft(label, place.X);
            SetTop(label, place.Y);
        }
    }

    public void SetZoomScale(double zoom)
    {
        // Rejects NaN, infinity, zero and negatives, which would give an infinite or mirrored
        // scale.
        if (!double.IsFinite(zoom) || zoom <= 0)
            return;

        foreach (var child in Children)
        {
            // Scaling around the centre keeps each label's middle in place; e.g. zoom 2 gives
            // scale 0.5, halving the label in canvas units so it looks normal-sized once the map
            // is zoomed.
            child.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            child.RenderTransform = new ScaleTransform(1 / zoom, 1 / zoom);
        }
    }

    private static Border CreateLabel(string name) => new()
    {
        Background = new SolidColorBrush(Color.Parse("#C4101318")),
        BorderBrush = new SolidColorBrush(Color.Parse("#B0000000")),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(4, 1),
        Child = new TextBlock
        {
            Text = name,
            Foreground = new SolidColorBrush(Color.Parse("#FF8A1F")),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        }
    };
}

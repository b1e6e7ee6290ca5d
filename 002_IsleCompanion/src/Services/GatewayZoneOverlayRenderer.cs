/*
 * Draws the map's zone overlays from a bundled JSON asset, placing each of three named shape
 * groups on its own canvas with its own fill and stroke colours. Shapes are given in a 1000 by
 * 1003 source space and scaled per axis to the requested size, and they are added to each canvas's
 * existing children. Circles and polygons are drawn; other shape types are skipped.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Platform;

namespace IsleCompanion.Services;

public static class GatewayZoneOverlayRenderer
{
    private const double SourceWidth = 1000;
    private const double SourceHeight = 1003;

    public static void Render(
        Canvas migrationCanvas,
        Canvas patrolCanvas,
        Canvas sanctuaryCanvas,
        double targetWidth,
        double targetHeight)
    {
        using var stream = AssetLoader.Open(
            new Uri("avares://IsleCompanion/Assets/Maps/GatewayZones.json"));
        using var document = JsonDocument.Parse(stream);

        RenderGroup(
            document.RootElement.GetProperty("migration"),
            migrationCanvas,
            targetWidth,
            targetHeight,
            "#5272D653",
            "#E672D653");
        RenderGroup(
            document.RootElement.GetProperty("patrol"),
            patrolCanvas,
            targetWidth,
            targetHeight,
            "#38EF6F6C",
            "#DDEF6F6C");
        RenderGroup(
            document.RootElement.GetProperty("sanctuary"),
            sanctuaryCanvas,
            targetWidth,
            targetHeight,
            "#47A855F7",
            "#E6A855F7");
    }

    private static void RenderGroup(
        JsonElement shapes,
        Canvas target,
        double targetWidth,
        double targetHeight,
        string fillColor,
        string strokeColor)
    {
        // One fill brush and one stroke brush are shared by every shape in the group.
        var fill = new SolidColorBrush(Color.Parse(fillColor));
        var stroke = new SolidColorBrush(Color.Parse(strokeColor));
        // Each axis has its own factor: a 500 by 1003 target gives scaleX 0.5 and scaleY 1, so
        // circles become ellipses when the aspect ratio differs.
        var scaleX = targetWidth / SourceWidth;
        var scaleY = targetHeight / SourceHeight;

        foreach (var shape in shapes.EnumerateArray())
        {
            var type = shape.GetProperty("t").GetString() ?? string.Empty;
            if (type == "c")
            {
                var centerX = shape.GetProperty("x").GetDouble() * scaleX;
                var centerY = shape.GetProperty("y").GetDouble() * scaleY;
                var radiusX = shape.GetProperty("r").GetDouble() * scaleX;
                // Example with scale 0.5 on both axes: x 100, y 200 and r 10 give a 10 by 10
                // ellipse whose top-left corner sits at 45, 95.
                var radiusY = shape.GetProperty("r").GetDouble() * scaleY;
                var ellipse = new Ellipse
                {
                    Width = radiusX * 2,
                    Height = radiusY * 2,
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = 2,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(ellipse, centerX - radiusX);
                Canvas.SetTop(ellipse, centerY - radiusY);
                target.Children.Add(ellipse);
            }
            else if (type == "p")
            {
                // The points string holds space-separated x,y pairs parsed with the invariant
                // culture; pieces without exactly one comma are dropped, and a non-numeric value
                // throws.
                var points = (shape.GetProperty("p").GetString() ?? string.Empty)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Split(','))
                    .Where(parts => parts.Length == 2)
                    .Select(parts => new Point(
                        double.Parse(parts[0], CultureInfo.InvariantCulture) * scaleX,
                        double.Parse(parts[1], CultureInfo.InvariantCulture) * scaleY))
                    .ToArray();

                // Fewer than three points cannot enclose an area, so the shape is skipped.
                if (points.Length < 3)
                    continue;

                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(points[0], isFilled: true);
                    for (var index = 1; index < points.Length; index++)
                        context.LineTo(points[index]);
                    context.EndFigure(isClosed: true);
                }

                // Hit testing is off for every shape, so the overlay shapes do not take pointer
                // input.
                target.Children.Add(new Avalonia.Controls.Shapes.Path
                {
                    Data = geometry,
                    Fill = fill,
                    Stroke = stroke,
                    StrokeThickness = 2,
                    IsHitTestVisible = false
                });
            }
        }
    }
}

/*
 * Draws a wheel whose slices come from DailyWheelLayout.Slices(Prizes), each sweeping Percent ×
 * 3.6 degrees clockwise from the top. Slices are filled from four cycling brushes and labelled
 * with their coin amount. Everything is drawn under a rotation of Angle degrees about the centre.
 * Angle and Prizes are registered with AffectsRender, so setting either one redraws the wheel.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Evolution.Shared.Rewards;
using IsleCompanion.Models;

namespace IsleCompanion.Controls;

/// <summary>
/// The daily wheel: DailyWheelLayout's slices clockwise from the top, the whole wheel turned by
/// Angle degrees, so the slice under the top pointer is DailyWheelLayout.PrizeAtPointer.
/// </summary>
public sealed class DailyPrizeWheel : Control
{
    public static readonly StyledProperty<double> AngleProperty =
        AvaloniaProperty.Register<DailyPrizeWheel, double>(nameof(Angle));

    public static readonly StyledProperty<DailyWheelPrize[]> PrizesProperty =
        AvaloniaProperty.Register<DailyPrizeWheel, DailyWheelPrize[]>(nameof(Prizes), []);

    private static readonly IBrush[] SliceBrushes =
    [
        new SolidColorBrush(Color.Parse("#FFDB681B")), new SolidColorBrush(Color.Parse("#FF3A1A0E")),
        new SolidColorBrush(Color.Parse("#FFA33A07")), new SolidColorBrush(Color.Parse("#FF24130C"))
    ];

    private static readonly IPen SlicePen = new Pen(new SolidColorBrush(Color.Parse("#FFFFB34D")), 1.5);
    private static readonly IPen RimPen = new Pen(new SolidColorBrush(Color.Parse("#FFF68725")), 6);

    static DailyPrizeWheel() => AffectsRender<DailyPrizeWheel>(AngleProperty, PrizesProperty);

    public double Angle
    {
        get => GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    public DailyWheelPrize[] Prizes
    {
        get => GetValue(PrizesProperty);
        set => SetValue(PrizesProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // Pulling the radius in by the rim thickness keeps the 6-unit rim stroke inside the
        // bounds.
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - RimPen.Thickness;
        if (radius <= 0) return;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // The rotation wraps every later draw, including labels and rim, and is popped when the
        // method returns.
        using var turn = context.PushTransform(RotationAbout(center, Angle));
        // Null Prizes draws an empty wheel with only the rim.
        var slices = DailyWheelLayout.Slices(Prizes ?? []);
        var start = 0d;
        for (var i = 0; i < slices.Length; i++)
        {
            // Percent to degrees: 25% sweeps 90°, and slices totalling 100% close the circle.
            var sweep = slices[i].Percent * 3.6;
            // Brushes repeat every four slices.
            var brush = SliceBrushes[i % SliceBrushes.Length];
            // An arc whose start and end points coincide draws nothing, so a slice that is
            // effectively the whole wheel is drawn as a circle. The 359.99 threshold absorbs
            // floating-point error.
            if (sweep >= 359.99)
            {
                context.DrawEllipse(brush, SlicePen, center, radius, radius);
            }
            else
            {
                var geometry = new StreamGeometry();
                using (var figure = geometry.Open())
                {
                    figure.BeginFigure(center, true);
                    figure.LineTo(PointAt(center, radius, start));
                    // Sweeps over 180° need the large-arc flag, or the arc would take the short
                    // way round.
                    figure.ArcTo(PointAt(center, radius, start + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise);
                    figure.EndFigure(true);
                }
                context.DrawGeometry(brush, SlicePen, geometry);
            }

            // The label stands upright along the slice's middle, near the rim, small enough to fit a narrow slice.
            var size = Math.Max(8, Math.Min(radius * 0.86 * sweep * Math.PI / 180 / 2, radius / 11));
            // The coin amount uses the current culture's group separators, so 1000 shows as
            // "1,000" in en-US.
            var label = new FormattedText(slices[i].Coins.ToString("N0", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Typeface.Default, size, Brushes.White);
            // The text is placed straight above the centre at 0.86 × radius, and the rotation to
            // the slice's mid-angle swings it onto that slice's bisector.
            using (context.PushTransform(RotationAbout(center, start + sweep / 2)))
                context.DrawText(label, new Point(center.X - label.Width / 2, center.Y - radius * 0.86));
            // The next slice starts where this one ended.
            start += sweep;
        }
        // The rim is drawn last so it covers the outer ends of the slice borders.
        context.DrawEllipse(null, RimPen, center, radius, radius);
    }

    /// <summary>Degrees run clockwise from the top, as the wheel's percent positions do.</summary>
    private static Point PointAt(Point center, double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        // With y pointing down, 0° lands at (cx, cy − r) and 90° at (cx + r, cy).
        return new Point(center.X + radius * Math.Sin(radians), center.Y - radius * Math.Cos(radians));
    }

    /// <summary>
    /// Moves the centre to the origin, rotates, then moves it back, so the rotation happens about
    /// the centre rather than the control's corner.
    /// </summary>
    private static Matrix RotationAbout(Point center, double degrees) =>
        Matrix.CreateTranslation(-center.X, -center.Y) * Matrix.CreateRotation(degrees * Math.PI / 180) * Matrix.CreateTranslation(center.X, center.Y);
}

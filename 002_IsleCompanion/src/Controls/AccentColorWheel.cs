/*
 * Draws a hue and saturation disc from a bitmap shared by every instance, dims it with a black
 * overlay whose opacity is 1 − Value, and marks the current pick with a dot in the Selected
 * colour. Pointer presses and left-button drags turn a position into polar coordinates (angle as
 * hue, distance as saturation), redraw and raise Changed. SetColor goes the other way, from RGB to
 * hue, saturation and value, and never raises Changed. _hue is in degrees in [0, 360), while
 * _saturation and _value are both in [0, 1].
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace IsleCompanion.Controls;

/// <summary>
/// Hue and saturation wheel of the accent editor. A click or drag picks hue (angle) and saturation
/// (distance from the centre) and raises Changed; Value is the brightness, set by the editor's
/// slider, and Selected is the colour all three give.
/// </summary>
public sealed class AccentColorWheel : Control
{
    private const int WheelPixels = 256;
    /// <summary>
    /// Static, so every wheel uses the same bitmap; the Wheel property builds it on the first
    /// render.
    /// </summary>
    private static WriteableBitmap? _wheel;
    private double _hue;
    private double _saturation;
    private double _value = 1;

    public event Action? Changed;

    public Color Selected => FromHsv(_hue, _saturation, _value);

    public double Value
    {
        get => _value;
        set { _value = Math.Clamp(value, 0, 1); InvalidateVisual(); }
    }

    public void SetColor(Color color)
    {
        double r = color.R / 255d, g = color.G / 255d, b = color.B / 255d;
        // RGB to HSV: for colour (255, 128, 0), max = 1, min = 0 and delta = 1, so the value is 1
        // and the saturation is 1.
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        _value = max;
        _saturation = max == 0 ? 0 : delta / max;
        // A gray colour has delta 0 and keeps the previous hue, so the marker angle does not jump.
        // The +6 and % 6 keep red-led hues non-negative: for the orange above, hue = 60 × 0.502 ≈
        // 30.
        _hue = delta == 0 ? _hue
            : max == r ? 60 * (((g - b) / delta + 6) % 6)
            : max == g ? 60 * ((b - r) / delta + 2)
            : 60 * ((r - g) / delta + 4);
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Pick(e.GetPosition(this));
        // Capturing keeps move events coming while a drag leaves the control; Pick then clamps the
        // distance to the rim.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Only a left-button drag changes the pick; a bare hover does nothing.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Pick(e.GetPosition(this));
    }

    private void Pick(Point point)
    {
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2;
        // A control with no size has no centre to measure from, so nothing changes and Changed is
        // not raised.
        if (radius <= 0) return;
        var dx = point.X - Bounds.Width / 2;
        var dy = point.Y - Bounds.Height / 2;
        // With y pointing down, Atan2 angles grow clockwise from the right. The +360 and % 360 map
        // (−180, 180] into [0, 360), so a point straight above the centre gives −90, which becomes
        // 270.
        _hue = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360;
        // Any distance beyond the radius counts as full saturation.
        _saturation = Math.Min(1, Math.Sqrt(dx * dx + dy * dy) / radius);
        InvalidateVisual();
        Changed?.Invoke();
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0) return;
        var rect = new Rect((Bounds.Width - size) / 2, (Bounds.Height - size) / 2, size, size);
        context.DrawImage(Wheel, rect);
        // The brightness darkens the whole wheel, as the slider beside it does the colour.
        context.DrawEllipse(new SolidColorBrush(Colors.Black, 1 - _value), null, rect.Center, size / 2, size / 2);
        var radians = _hue * Math.PI / 180;
        // The same polar mapping as Pick, run backwards, so the marker sits where the user
        // clicked.
        var marker = new Point(rect.Center.X + Math.Cos(radians) * _saturation * size / 2, rect.Center.Y + Math.Sin(radians) * _saturation * size / 2);
        context.DrawEllipse(new SolidColorBrush(Selected), new Pen(Brushes.White, 2), marker, 6, 6);
    }

    private static WriteableBitmap Wheel => _wheel ??= DrawWheel();

    private static WriteableBitmap DrawWheel()
    {
        var bitmap = new WriteableBitmap(new PixelSize(WheelPixels, WheelPixels), new Vector(96, 96), PixelFormats.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        var pixels = new int[WheelPixels * WheelPixels];
        var half = WheelPixels / 2d;
        for (var y = 0; y < WheelPixels; y++)
        for (var x = 0; x < WheelPixels; x++)
        {
            // The +0.5 samples pixel centres. The distance is scaled so that 1 is the rim, and
            // pixels outside it stay 0, which is transparent.
            double dx = x + 0.5 - half, dy = y + 0.5 - half, distance = Math.Sqrt(dx * dx + dy * dy) / half;
            if (distance > 1) continue;
            var c = FromHsv((Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360, distance, 1);
            // Fully opaque alpha means the premultiplied channels equal the plain ones.
            pixels[y * WheelPixels + x] = unchecked((int)(0xFF000000u | (uint)c.R << 16 | (uint)c.G << 8 | c.B));
        }
        for (var y = 0; y < WheelPixels; y++)
            System.Runtime.InteropServices.Marshal.Copy(pixels, y * WheelPixels, buffer.Address + y * buffer.RowBytes, WheelPixels);
        return bitmap;
    }

    private static Color FromHsv(double hue, double saturation, double value)
    {
        // Chroma, sector ramp and offset: hue 30, s = 1 and v = 1 give c = 1, x = 0.5 and m = 0,
        // so sector 0 yields (1, 0.5, 0), which is (255, 128, 0).
        var c = value * saturation;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = value - c;
        // hue / 60 picks one of six 60° sectors; the default arm covers sector 5 (300° to 359°).
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x),
            3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x)
        };
        return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}

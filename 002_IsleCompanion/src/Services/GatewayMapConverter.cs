/*
 * Maps game coordinates to map pixel positions with a linear scale and offset per axis, with the
 * axes swapped so that game Y sets pixel X and game X sets pixel Y.
 */
using Avalonia;

namespace IsleCompanion.Services;

public sealed class GatewayMapConverter
{
    private const double GameYToPixelX = 0.001726618705035971;
    private const double PixelXOffset = 871.9424460431654;
    private const double GameXToPixelY = 0.001723118279569893;
    private const double PixelYOffset = 1045.932795698925;

    public Point Convert(double gameX, double gameY)
    {
        return new Point(
            x: GameYToPixelX * gameY + PixelXOffset,
            y: GameXToPixelY * gameX + PixelYOffset);
    }
}

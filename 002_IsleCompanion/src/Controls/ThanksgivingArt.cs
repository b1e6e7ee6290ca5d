using System;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace IsleCompanion.Controls;

internal static class ThanksgivingArt
{
    /// <summary>
    /// Loaded once, on first use of the class; a missing asset throws there, and Avalonia wraps it
    /// in a TypeInitializationException.
    /// </summary>
    public static Bitmap[] Leaves { get; } = LoadLeaves();

    private static Bitmap[] LoadLeaves()
    {
        var result = new Bitmap[12];
        for (var i = 0; i < result.Length; i++)
        {
            // Names run from leaf-01 to leaf-12, since the format pads i + 1 to two digits.
            using var stream = AssetLoader.Open(new Uri($"avares://IsleCompanion/Assets/Seasonal/Thanksgiving/leaf-{i + 1:00}.png"));
            result[i] = new Bitmap(stream);
        }

        return result;
    }
}

/*
 * Describes a skin's look: theme, pattern and variation indices, sex, and one color for each body
 * part.
 */
namespace Evolution.Shared.Skins;

public sealed class SkinAppearance
{
    public int ThemeIndex { get; set; }
    public int PatternIndex { get; set; }
    public int SkinVariation { get; set; }
    public bool IsFemale { get; set; }
    /// <summary>
    /// Every part starts with all three channels at 1, and through SkinColor's default, alpha 1.
    /// </summary>
    public SkinColor Body { get; set; } = new(1, 1, 1);
    public SkinColor Flank { get; set; } = new(1, 1, 1);
    public SkinColor Underbelly { get; set; } = new(1, 1, 1);
    public SkinColor Markings { get; set; } = new(1, 1, 1);
    public SkinColor Detail1 { get; set; } = new(1, 1, 1);
    public SkinColor Eyes { get; set; } = new(1, 1, 1);
    public SkinColor Teeth { get; set; } = new(1, 1, 1);
    public SkinColor Mouth { get; set; } = new(1, 1, 1);
    public SkinColor Claws { get; set; } = new(1, 1, 1);
}

/// <summary>
/// Alpha is optional and defaults to 1; as a record, two colors with equal channels compare equal.
/// </summary>
public sealed record SkinColor(double Red, double Green, double Blue, double Alpha = 1);

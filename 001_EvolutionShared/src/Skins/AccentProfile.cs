/*
 * Shared data shapes for accents: a profile with unlock state, balance, price and three
 * slot-numbered preset lists for teeth, mouth and claws, plus a record picking one slot per
 * category.
 */
using System.Collections.Generic;

namespace Evolution.Shared.Skins;

public sealed record AccentCombinationApply(int TeethSlot, int ClawsSlot, int MouthSlot);

public sealed class AccentProfile
{
    public bool Unlocked { get; set; }
    public bool SupportsCombinedApply { get; set; }
    public int Balance { get; set; }
    /// <summary>
    /// Defaults to 2000 when a profile is built without setting a price.
    /// </summary>
    public int Price { get; set; } = 2000;
    public List<AccentPreset> Teeth { get; set; } = new();
    public List<AccentPreset> Mouth { get; set; } = new();
    public List<AccentPreset> Claws { get; set; } = new();
}

public sealed class AccentPreset
{
    public int Slot { get; set; }
    public string Name { get; set; } = "";
    public string Hex { get; set; }
}

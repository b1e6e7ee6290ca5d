/*
 * Holds one player's position and dinosaur state for an admin map view: game-space X, Y and Z
 * coordinates, species, gender, mutation slot text, growth and vital stats, a prime-elder flag and
 * an update time. Every string defaults to empty rather than null.
 */
namespace Evolution.Shared.Map;

public sealed class AdminPlayerMapPosition
{
    public string PlayerId { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
    public double GameX { get; set; }
    public double GameY { get; set; }
    public double GameZ { get; set; }
    public string DinosaurSpecies { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string MutationSlots { get; set; } = string.Empty;
    public string ParentMutationSlots { get; set; } = string.Empty;
    public string ElderMutationSlotsA { get; set; } = string.Empty;
    public string ElderMutationSlotsB { get; set; } = string.Empty;
    public double Growth { get; set; }
    public double Health { get; set; }
    public double Stamina { get; set; }
    public double Hunger { get; set; }
    public double Thirst { get; set; }
    public bool IsPrimeElder { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

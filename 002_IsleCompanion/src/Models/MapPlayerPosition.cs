/*
 * Mutable snapshot of one player on the map: identity, species, gender, three mutation-slot
 * strings, X/Y/Z game coordinates, growth, health and update time. String properties start empty
 * rather than null, and PrimeTrackerLife.From copies most of them.
 */
using System;

namespace IsleCompanion.Models;

public sealed class MapPlayerPosition
{
    public Guid PlayerId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DinosaurSpecies { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string ParentMutationSlots { get; set; } = string.Empty;
    public string ElderMutationSlotsA { get; set; } = string.Empty;
    public string ElderMutationSlotsB { get; set; } = string.Empty;
    public double GameX { get; set; }
    public double GameY { get; set; }
    public double GameZ { get; set; }
    public double Growth { get; set; }
    public double Health { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

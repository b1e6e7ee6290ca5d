/*
 * Snapshots the fields of a MapPlayerPosition that identify one life of a player's dinosaur, and
 * decides whether a newer snapshot belongs to a different life.
 */
namespace IsleCompanion.Models;

public sealed record PrimeTrackerLife(Guid PlayerId, string Species, string Gender, double Growth, string Parents, string EldersA, string EldersB)
{
    public static PrimeTrackerLife From(MapPlayerPosition position) => new(position.PlayerId, position.DinosaurSpecies, position.Gender, position.Growth, position.ParentMutationSlots, position.ElderMutationSlotsA, position.ElderMutationSlotsB);

    /// <summary>
    /// Growth may dip by up to 0.005 without counting as a new life: 0.50 then 0.496 is the same
    /// life, but 0.494 is a new one. Strings match after trimming and ignore case.
    /// </summary>
    public bool StartsNewLife(PrimeTrackerLife previous) =>
        PlayerId != previous.PlayerId || !Same(Species, previous.Species) || !Same(Gender, previous.Gender)
        || Growth < previous.Growth - 0.005 || !Same(Parents, previous.Parents) || !Same(EldersA, previous.EldersA) || !Same(EldersB, previous.EldersB);
    private static bool Same(string left, string right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}

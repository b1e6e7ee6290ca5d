using System.Text.Json;
using Evolution.Shared.Models;

namespace IsleCompanion.Models;

/// <summary>
/// Texts the storage cards read from a stored dinosaur's record.
/// </summary>
public static class StoredDinoDetails
{
    /// <summary>
    /// The entombment counter saved in the portable game record (a JSON object with an
    /// "Entombments" number). Older records without it show "Unknown".
    /// </summary>
    public static string Entombments(StoredDino? dino)
    {
        if (dino is null) return string.Empty;
        try
        {
            using var record = JsonDocument.Parse(dino.PortableRecord);
            foreach (var property in record.RootElement.EnumerateObject())
                if (property.Name.Equals("Entombments", StringComparison.OrdinalIgnoreCase) && property.Value.TryGetInt32(out var count))
                    return $"Entombments: {count}";
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
        }
        return "Entombments: Unknown";
    }

    /// <summary>
    /// Group 1 is the dinosaur's own mutations, 2 its parents', 3 and 4 the two elder sets;
    /// an empty group gives "".
    /// </summary>
    public static string MutationGroup(StoredDino? dino, int group) => (group switch
    {
        1 => dino?.MutationSlots,
        2 => dino?.ParentMutationSlots,
        3 => dino?.ElderMutationSlotsA,
        4 => dino?.ElderMutationSlotsB,
        _ => null
    })?.Trim() ?? string.Empty;
}

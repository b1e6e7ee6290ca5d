/*
 * One player's map state: game coordinates, species, gender, mutation slot strings, growth and
 * vitals, a prime elder flag and the update time.
 */
using System.Text.Json.Serialization;

namespace Evolution.Shared.Map;

public sealed class PlayerMapPosition
{
    public Guid PlayerId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DinosaurSpecies { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string MutationSlots { get; set; } = string.Empty;
    public string ParentMutationSlots { get; set; } = string.Empty;
    public string ElderMutationSlotsA { get; set; } = string.Empty;
    public string ElderMutationSlotsB { get; set; } = string.Empty;
    public double GameX { get; set; }
    public double GameY { get; set; }
    public double GameZ { get; set; }
    public double Growth { get; set; }
    public double Health { get; set; }
    public double Stamina { get; set; }
    public double Hunger { get; set; }
    public double Thirst { get; set; }
    public bool IsPrimeElder { get; set; }

    /// <summary>
    /// JsonIgnore keeps this id out of System.Text.Json output. It is also not filled in on
    /// deserialization, so clients reading the serialized position never see it.
    /// </summary>
    [JsonIgnore]
    public string GamePlayerId { get; set; } = string.Empty;
    public DateTimeOffset UpdatedUtc { get; set; }
}

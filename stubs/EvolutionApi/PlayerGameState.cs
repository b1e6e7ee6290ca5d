// Stand-in for the game server: what it reports about one player, as the backend keeps it. The map, the dino storage and
// the player count read this record; areas may add members in their own part of this partial class.
using System.Text.Json.Serialization;

namespace EvolutionApi;

public sealed partial class PlayerGameState
{
    public bool Online { get; set; }
    public string GameDinoId { get; set; } = "";
    public string DinosaurSpecies { get; set; } = "";
    public string Gender { get; set; } = "";
    public string MutationSlots { get; set; } = "";
    public string ParentMutationSlots { get; set; } = "";
    public string ElderMutationSlotsA { get; set; } = "";
    public string ElderMutationSlotsB { get; set; } = "";
    public double GameX { get; set; }
    public double GameY { get; set; }
    public double GameZ { get; set; }
    public double Growth { get; set; }
    public double Health { get; set; }
    public double Stamina { get; set; }
    public double Hunger { get; set; }
    public double Thirst { get; set; }
    public bool IsPrimeElder { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }

    /// <summary>
    /// The game server reports an online player continuously, so an online record is current; an offline one is as old as
    /// its last report.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset ReportedUtc => Online ? DateTimeOffset.UtcNow : UpdatedUtc;
}

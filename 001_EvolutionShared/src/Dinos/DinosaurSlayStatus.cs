/*
 * Slay availability: whether slaying is available, spawned and integration-ready, and when it next
 * opens along with the seconds left.
 */
namespace Evolution.Shared.Dinos;

public sealed class DinosaurSlayStatus
{
    public bool IsAvailable { get; set; }
    public bool IsSpawned { get; set; }
    public bool IsGameIntegrationReady { get; set; }
    public DateTimeOffset? NextAvailableUtc { get; set; }
    public int RemainingSeconds { get; set; }
    public string Message { get; set; } = string.Empty;
}

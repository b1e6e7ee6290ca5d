/*
 * Outcome of a slay attempt; Status starts as a new object, not null.
 */
namespace Evolution.Shared.Dinos;

public sealed class DinosaurSlayResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DinosaurSlayStatus Status { get; set; } = new();
}

/*
 * Asks to store the expected game dino in a numbered slot; the slot defaults to 1.
 */
namespace Evolution.Shared.Contracts;

public class StoreDinoRequest
{
    public int SlotNumber { get; set; } = 1;
    public string GamePlayerId { get; set; } = string.Empty;
    public string ExpectedGameDinoId { get; set; } = string.Empty;
}

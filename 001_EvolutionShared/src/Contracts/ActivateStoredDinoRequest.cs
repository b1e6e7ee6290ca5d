/*
 * Asks to activate a stored dino, naming the game player and the game dino id expected to be
 * active.
 */
namespace Evolution.Shared.Contracts;

public class ActivateStoredDinoRequest
{
    public Guid StoredDinoId { get; set; }
    public string GamePlayerId { get; set; } = string.Empty;
    public string ExpectedActiveGameDinoId { get; set; } = string.Empty;
}

/*
 * Result of deleting a stored dino: a success flag and a message.
 */
namespace Evolution.Shared.Contracts;

public sealed class DeleteStoredDinoResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

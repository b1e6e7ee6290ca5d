namespace IsleCompanion.Models;

/// <summary>
/// How dino storage slots and server replies appear on the storage page and the market form.
/// </summary>
public static class StorageSlotDisplay
{
    /// <summary>
    /// Slots show under their own number; the display order is the slot order.
    /// </summary>
    public static int Number(int slotNumber) => slotNumber;

    /// <summary>
    /// A server message or error as shown to the player; an empty reply gets a plain notice
    /// instead of a blank line.
    /// </summary>
    public static string Message(string? serverTextOrError) => string.IsNullOrWhiteSpace(serverTextOrError)
        ? "Dino storage did not answer. Please try again in a moment."
        : serverTextOrError.Trim();
}

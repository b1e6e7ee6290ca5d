/*
 * Shapes for dino storage slots: access, renaming and buying. Slots are named by int number, both
 * in the arrays and as keys of the name map.
 */
namespace Evolution.Shared.Contracts;

public sealed class DinoStorageAccessResponse
{
    public int Balance { get; set; }
    public int[] PendingBidSlotNumbers { get; set; } = [];
    public int[] PendingSaleSlotNumbers { get; set; } = [];
    /// <summary>
    /// Defaults to { 1 }, so a response built fresh reports slot 1 as owned.
    /// </summary>
    public int[] OwnedSlotNumbers { get; set; } = [1];
    public Dictionary<int, string> SlotNames { get; set; } = new();
}

public sealed class RenameDinoStorageSlotRequest
{
    public string Name { get; set; } = string.Empty;
}

public sealed class PurchaseDinoStorageSlotResponse
{
    public bool Success { get; set; }
    public int SlotNumber { get; set; }
    public int PricePaid { get; set; }
    public int Balance { get; set; }
    public string Message { get; set; } = string.Empty;
    public int[] OwnedSlotNumbers { get; set; } = [1];
}

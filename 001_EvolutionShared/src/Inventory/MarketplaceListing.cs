/*
 * A skin design offered for a price; each new instance gets a fresh id, starts available and is
 * stamped with UTC now.
 */
namespace Evolution.Shared.Inventory;

public sealed class MarketplaceListing
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SkinDesignId { get; set; }
    public int Price { get; set; }
    public bool IsAvailable { get; set; } = true;
    public DateTime ListedUtc { get; set; } = DateTime.UtcNow;
}

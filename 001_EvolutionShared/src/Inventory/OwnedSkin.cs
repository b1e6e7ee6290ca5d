/*
 * One skin design owned by the holder of OwnerSteamId, with how it was acquired; each new instance
 * gets a fresh id and UTC now.
 */
using Evolution.Shared.Enums;

namespace Evolution.Shared.Inventory;

public sealed class OwnedSkin
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string OwnerSteamId { get; set; } = string.Empty;

    public Guid SkinDesignId { get; set; }

    public SkinAcquisitionMethod AcquisitionMethod { get; set; }

    public DateTime AcquiredUtc { get; set; } = DateTime.UtcNow;
}

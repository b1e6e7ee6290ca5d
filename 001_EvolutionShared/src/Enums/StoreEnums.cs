/*
 * Declares the shared enumerations for user roles, catalog item kinds, wallet transactions,
 * purchase status, inventory sources, skin acquisition, stored dino status, dino operations and
 * redeem codes.
 */
namespace Evolution.Shared.Enums;

/// <summary>
/// Members take implicit values from declaration order, so Player is 0 and Owner is 4; inserting or
/// reordering members shifts every later value.
/// </summary>
public enum Role
{
    Player,
    Staff,
    Moderator,
    Admin,
    Owner
}

public enum CatalogItemType
{
    Skin,
    StoredDino,
    Other
}

public enum WalletTransactionType
{
    PlaytimeReward,
    StorePurchase,
    Refund,
    StaffAdjustment
}

public enum StorePurchaseStatus
{
    Completed,
    Refunded
}

public enum InventorySource
{
    StorePurchase,
    RedeemCode,
    StaffReward,
    Promotion
}

public enum SkinAcquisitionMethod
{
    Marketplace,
    RedemptionCode,
    AdminGrant,
    EventReward
}

public enum StoredDinoStatus
{
    Stored,
    ActivationPending,
    Active,
    Unavailable
}

public enum DinoOperationType
{
    Store,
    Activate,
    Apply
}

public enum DinoOperationStatus
{
    Pending,
    Countdown,
    Processing,
    Completed,
    Cancelled,
    Failed,
    RecoveryRequired,
    Spawning,
    Storing,
    Finishing,
    RolledBack
}

public enum RedeemCodeStatus
{
    Active,
    Redeemed,
    Disabled
}

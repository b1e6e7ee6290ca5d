/*
 * Skin economy rules and the payloads exchanged for the skin store, wallet, code redemption,
 * equipping, admin catalog editing and the owner audit view. SkinEconomyRules turns free-form
 * release status and rarity strings into canonical statuses and fixed prices, treating unknown
 * input as Live status or price 0 rather than failing. The audit and assignee types add read-only
 * display properties computed from their stored fields, so views can bind to text without
 * formatting it themselves.
 */
namespace Evolution.Shared.Skins;

public static class SkinEconomyRules
{
    public const int EvoCoinsPerGameHour = 50;
    public const string UpcomingStatus = "Upcoming";
    public const string LiveStatus = "Live";
    public const string RetiredStatus = "Retired";

    /// <summary>
    /// NormalizeReleaseStatus returns the matching entry from this array, so callers always get one
    /// of these exact spellings back.
    /// </summary>
    public static readonly string[] ReleaseStatuses = [
        UpcomingStatus,
        LiveStatus,
        RetiredStatus
    ];

    /// <summary>
    /// Trims and matches case-insensitively, returning the canonical form: " retired " gives
    /// "Retired". Null, empty or unknown input such as "Draft" finds no match and falls back to
    /// "Live".
    /// </summary>
    public static string NormalizeReleaseStatus(string status)
        => ReleaseStatuses.FirstOrDefault(value => string.Equals(value, status?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? LiveStatus;

    /// <summary>
    /// Because of that fallback, an unrecognised or missing status counts as live here and as not
    /// retired in IsRetired.
    /// </summary>
    public static bool IsLive(string status)
        => string.Equals(NormalizeReleaseStatus(status), LiveStatus, StringComparison.OrdinalIgnoreCase);

    public static bool IsRetired(string status)
        => string.Equals(NormalizeReleaseStatus(status), RetiredStatus, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims and upper-cases before matching: "legendary " gives 1200, "Common" or null (null flows
    /// through ?. into the default arm) gives 0.
    /// </summary>
    public static int GetPrice(string rarity) => rarity?.Trim().ToUpperInvariant() switch
    {
        "UNCOMMON" => 250,
        "RARE" => 500,
        "EPIC" => 750,
        "LEGENDARY" => 1200,
        _ => 0
    };

    /// <summary>
    /// A store rarity is exactly one of the four priced rarities, since every other input prices at
    /// 0.
    /// </summary>
    public static bool IsStoreRarity(string rarity)
        => GetPrice(rarity) > 0;

    /// <summary>
    /// Independent of price: null, empty and "Common" all return true, and only "Founder" and
    /// "Secret" (trimmed, any case) are excluded.
    /// </summary>
    public static bool CanAppearInStore(string rarity)
        => !string.Equals(rarity?.Trim(), "Founder", StringComparison.OrdinalIgnoreCase) &&
           !string.Equals(rarity?.Trim(), "Secret", StringComparison.OrdinalIgnoreCase);
}

public sealed record MapIconPurchase(string IconId, int ExpectedPrice);

public sealed class OwnerAuditSnapshot
{
    public DateTimeOffset GeneratedUtc { get; set; }
    public OwnerAuditSummary Summary { get; set; } = new();
    public OwnerAuditAccount[] Accounts { get; set; } = Array.Empty<OwnerAuditAccount>();
    public OwnerAuditEvent[] Events { get; set; } = Array.Empty<OwnerAuditEvent>();
}

public sealed class OwnerAuditSummary
{
    public int RegisteredPlayers { get; set; }
    public int TotalEvoCoins { get; set; }
    public int OwnedSkins { get; set; }
    public int Purchases { get; set; }
    public int ActiveCodes { get; set; }
    public int RedeemedCodes { get; set; }
}

public sealed class OwnerAuditAccount
{
    public Guid PlayerId { get; set; }
    public string SteamId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public int Balance { get; set; }
    public int PlaytimeSecondsTowardReward { get; set; }
    public string[] OwnedSkinIds { get; set; } = Array.Empty<string>();
    public string EquippedSkinId { get; set; } = string.Empty;
    /// <summary>
    /// Reads OwnedSkinIds.Length, so the array must not be null; two IDs "a" and "b" render as
    /// "Owned skins (2): a, b".
    /// </summary>
    public string OwnedSkinsDisplay => OwnedSkinIds.Length == 0
        ? "No owned skins"
        : $"Owned skins ({OwnedSkinIds.Length}): {string.Join(", ", OwnedSkinIds)}";
    /// <summary>
    /// Returns a one-row placeholder in place of an empty array, so a bound list always shows at
    /// least one row.
    /// </summary>
    public string[] OwnedSkinRows => OwnedSkinIds.Length == 0
        ? ["No owned skins"]
        : OwnedSkinIds;
    public string OwnedSkinsHeading => $"Owned Skins ({OwnedSkinIds.Length})";
    public string EquippedSkinDisplay => string.IsNullOrWhiteSpace(EquippedSkinId) ? "None equipped" : EquippedSkinId;
    /// <summary>
    /// Integer division truncates to whole minutes: 3599 seconds shows 59, 120 shows 2; nothing
    /// caps the value at 60.
    /// </summary>
    public string RewardProgressDisplay => $"{PlaytimeSecondsTowardReward / 60} of 60 minutes toward the next hourly reward";
}

public sealed class OwnerAuditEvent
{
    public Guid Id { get; set; }
    public DateTimeOffset OccurredUtc { get; set; }
    /// <summary>
    /// LocalDateTime uses the time zone of the machine evaluating this property, not the zone the
    /// event was recorded in.
    /// </summary>
    public string OccurredDisplay => OccurredUtc.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
    public string ActorSteamId { get; set; } = string.Empty;
    public string ActorUsername { get; set; } = string.Empty;
    /// <summary>
    /// Chooses the text from ActorSteamId alone; an ID with an empty ActorUsername still takes the
    /// second form with a blank name.
    /// </summary>
    public string PerformedByDisplay => string.IsNullOrWhiteSpace(ActorSteamId)
        ? "Performed by: system / not recorded"
        : $"Performed by: {ActorUsername} ({ActorSteamId})";
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Inserts a space only where a lowercase letter is followed by an uppercase one: "GrantSkin"
    /// becomes "Grant Skin", while "SKUUpdate" is left unchanged; Regex.Replace throws if Action is
    /// null.
    /// </summary>
    public string ActionDisplay => System.Text.RegularExpressions.Regex.Replace(Action, "(?<=[a-z])(?=[A-Z])", " ");
    public string Username { get; set; } = string.Empty;
    public string SteamId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public int? Amount { get; set; }
    public int? BalanceAfter { get; set; }
    public string Details { get; set; } = string.Empty;
}

public sealed record SkinAdminAssignee
{
    public string SteamId { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string DisplayName => Username + " (" + SteamId + ")";
}

public sealed class AdminSkinCatalogEntry
{
    public SkinCatalogEntry Skin { get; set; } = new();

    public string GameSkinCode { get; set; } = string.Empty;
}

public sealed class SaveSkinCatalogEntryRequest
{
    public string ItemId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Creator { get; set; } = string.Empty;
    public string Rarity { get; set; } = string.Empty;
    public string? EventTheme { get; set; }
    public string StreamerName { get; set; } = string.Empty;
    public string[] Colors { get; set; } = Array.Empty<string>();
    /// <summary>
    /// New requests default to visible and in store with IsPurchasable false, whereas a new
    /// SkinCatalogEntry defaults IsVisible to false.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    public bool IsInStore { get; set; } = true;
    /// <summary>
    /// Holds the raw string as sent; SkinEconomyRules.NormalizeReleaseStatus maps any value to one
    /// of the three canonical statuses.
    /// </summary>
    public string ReleaseStatus { get; set; } = SkinEconomyRules.LiveStatus;
    public bool IsPurchasable { get; set; }
    public string GameSkinCode { get; set; } = string.Empty;
}

public sealed class AdminEvoCoinAccount
{
    public int Balance { get; set; }
    public string SteamId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}

public sealed class GrantEvoCoinsRequest
{
    public string SteamId { get; set; } = string.Empty;
    public int Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class GrantEvoCoinsResult
{
    public string SteamId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public int Amount { get; set; }
    public int Balance { get; set; }
}

public sealed class DeductEvoCoinsRequest
{
    public string SteamId { get; set; } = string.Empty;
    public int Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class DeductEvoCoinsResult
{
    public string SteamId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public int Amount { get; set; }
    public int Balance { get; set; }
}

public sealed class GrantSkinToPlayerRequest
{
    public string SteamId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
}

public sealed class GrantSkinToPlayerResult
{
    public string SteamId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string SkinName { get; set; } = string.Empty;
    public DateTimeOffset AcquiredUtc { get; set; }
}

public sealed class RemoveSkinFromPlayerRequest
{
    public string SteamId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
}

public sealed class RemoveSkinFromPlayerResult
{
    public string SteamId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string SkinName { get; set; } = string.Empty;
    public DateTimeOffset RemovedUtc { get; set; }
}

public sealed class OwnerAdminSkinRecord
{
    public SkinCatalogEntry Skin { get; set; } = new();
    public string AssignedAdminSteamId { get; set; } = string.Empty;
    public string AssignedAdminUsername { get; set; } = string.Empty;
}

public sealed class AssignAdminSkinRequest
{
    public string SteamId { get; set; } = string.Empty;
}

public sealed class SkinCatalogEntry
{
    public string ItemId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Creator { get; set; } = string.Empty;
    public string Rarity { get; set; } = string.Empty;
    public int Price { get; set; }
    /// <summary>
    /// Defaults to the literal "None" here, while the save request carries a nullable EventTheme.
    /// </summary>
    public string EventTheme { get; set; } = "None";
    public string StreamerName { get; set; } = string.Empty;
    public string[] Colors { get; set; } = Array.Empty<string>();
    public bool IsPurchasable { get; set; }
    public bool IsInStore { get; set; } = true;
    public bool IsVisible { get; set; }
    public string ReleaseStatus { get; set; } = SkinEconomyRules.LiveStatus;
    public bool IsAnimated { get; set; }
    public string AnimationProfile { get; set; } = string.Empty;
    public string[] GameColors { get; set; } = Array.Empty<string>();
    public string[] AnimationLowColors { get; set; } = Array.Empty<string>();
    public string[] AnimationHighColors { get; set; } = Array.Empty<string>();
    public int AnimationCycleMilliseconds { get; set; }
    /// <summary>
    /// Unlike the animation and game color fields, nothing in SaveSkinCatalogEntryRequest sets this
    /// flag.
    /// </summary>
    public bool IsOwnerExclusive { get; set; }
}

public sealed class PreviewSkinRequest
{
    public string Name { get; set; } = "Live Preview";
    public string[] Colors { get; set; } = Array.Empty<string>();
}

public sealed class SkinCommerceProfile
{
    public int Balance { get; set; }
    public string[] OwnedSkinIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Null means no skin is equipped; NextEquipUtc is likewise nullable and carries no time when
    /// unset.
    /// </summary>
    public string? EquippedSkinId { get; set; }
    public DateTimeOffset? NextEquipUtc { get; set; }
    public SkinWalletTransactionRecord[] RecentTransactions { get; set; } = Array.Empty<SkinWalletTransactionRecord>();
}

public sealed class SkinWalletTransactionRecord
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public int Amount { get; set; }
    public int BalanceAfter { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string Description { get; set; } = string.Empty;
}

public sealed class SkinPurchaseResult
{
    public string ItemId { get; set; } = string.Empty;
    public int PricePaid { get; set; }
    public int Balance { get; set; }
    public DateTimeOffset AcquiredUtc { get; set; }
}

public sealed class RedeemSkinCodeRequest
{
    public string Code { get; set; } = string.Empty;
}

public sealed class GenerateSkinCodesRequest
{
    public string ItemId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a single code, and a null ExpiresUtc carries no expiry time.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public DateTimeOffset? ExpiresUtc { get; set; }
}

public sealed class GeneratedSkinCodes
{
    public string ItemId { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresUtc { get; set; }
    /// <summary>
    /// Holds the issued code strings for the ItemId above, alongside the same optional expiry.
    /// </summary>
    public string[] Codes { get; set; } = Array.Empty<string>();
}

public sealed class EquipSkinRequest
{
    public string ItemId { get; set; } = string.Empty;
}

public sealed class SkinEquipResult
{
    /// <summary>
    /// Success is reported in the body, with Status and Message alongside; AppliedUtc and
    /// NextEquipUtc are nullable and carry no time when unset.
    /// </summary>
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public DateTimeOffset? AppliedUtc { get; set; }
    public DateTimeOffset? NextEquipUtc { get; set; }
}

/*
 * Lists skin rarity tiers with explicit integer values; Common is 10, numbered after Owner.
 */
namespace IsleCompanion.Models;

public enum SkinRarity
{
    Uncommon = 0,
    Rare = 1,
    Epic = 2,
    Legendary = 3,
    Exclusive = 4,
    Admin = 5,
    Streamer = 6,
    Founder = 7,
    Secret = 8,
    Owner = 9,
    Common = 10
}

using System;

namespace Evolution.Shared.Auth;

/// <summary>
/// Explicit values leave gaps of ten, so roles compare by rank and stored numbers stay fixed if a
/// role is added between them.
/// </summary>
public enum UserRole
{
    Player = 0,
    Moderator = 10,
    Admin = 20,
    Owner = 30
}

public static class SkinManagementAccess
{
    public const string BraterixSteamId = "76561190000000001";
    public const string OwnerSteamId = "76561190000000002";

    /// <summary>
    /// Ordinal match only; a null or differently padded id returns false.
    /// </summary>
    public static bool IsAllowedSteamId(string steamId)
    {
        return string.Equals(steamId, BraterixSteamId, StringComparison.Ordinal)
            || string.Equals(steamId, OwnerSteamId, StringComparison.Ordinal);
    }

    /// <summary>
    /// True only when both the Admin role and the exact id match; a Moderator or Owner with this id
    /// gets false.
    /// </summary>
    public static bool IsDelegatedAdmin(string steamId, UserRole role)
    {
        return role == UserRole.Admin
            && string.Equals(steamId, BraterixSteamId, StringComparison.Ordinal);
    }

    public static bool IsSkinOwner(string steamId, UserRole role)
    {
        return role == UserRole.Owner
            && string.Equals(steamId, OwnerSteamId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Either path grants full access; each needs its role and id to match together.
    /// </summary>
    public static bool HasFullSkinAccess(string steamId, UserRole role)
    {
        return IsSkinOwner(steamId, role) || IsDelegatedAdmin(steamId, role);
    }
}

public static class StreamerSkinAccess
{
    public static bool IsDelegatedAdmin(string steamId, UserRole role)
    {
        return role == UserRole.Admin
            && string.Equals(steamId, SkinManagementAccess.BraterixSteamId, StringComparison.Ordinal);
    }
}

public sealed class UpdateSteamUserRoleRequest
{
    public UserRole Role { get; init; }
}

public sealed record ServerControlAccess(bool Allowed);

public sealed record UpdateServerControlAccess(bool Allowed);

public sealed record RefreshSessionRequest
{
    public required string RefreshToken { get; init; }
}

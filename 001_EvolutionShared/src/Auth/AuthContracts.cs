/*
 * Shared authentication contracts: authorization policy names and the role-name lists behind them,
 * login and refresh payloads, per-user role and server-control records, and the Steam-ID checks
 * that gate skin management. The policy constants and role arrays are plain strings, so they match
 * by text and not by type. The skin access helpers combine a fixed Steam ID with a required role,
 * so the same ID with a different role gets no access.
 */
namespace Evolution.Shared.Auth;

public static class AuthorizationPolicies
{
    /// <summary>
    /// Each policy name equals its own identifier through nameof, so renaming a constant also
    /// changes the string that policies are registered and looked up by.
    /// </summary>
    public const string StaffOnly = nameof(StaffOnly);
    public const string AdminOnly = nameof(AdminOnly);
    public const string ServerControls = nameof(ServerControls);
    public const string ManageServerControls = nameof(ManageServerControls);
    public const string SkinManagement = nameof(SkinManagement);
    public const string OwnerOnly = nameof(OwnerOnly);

    /// <summary>
    /// Roles are stored as enum member names via nameof, so they follow renames of UserRole; each
    /// wider list contains the narrower ones (Owner appears in all three, Admin in staff and
    /// admin).
    /// </summary>
    public static readonly string[] StaffRoles =
    [
        nameof(UserRole.Moderator),
        nameof(UserRole.Admin),
        nameof(UserRole.Owner)
    ];

    public static readonly string[] AdminRoles =
    [
        nameof(UserRole.Admin),
        nameof(UserRole.Owner)
    ];

    public static readonly string[] OwnerRoles = [nameof(UserRole.Owner)];
}

public sealed record LoginRequest
{
    public required string Username { get; init; }
    public required string Password { get; init; }
}

public sealed record LoginResponse
{
    public required string AccessToken { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset RefreshTokenExpiresAtUtc { get; init; }
    public required string Username { get; init; }
    public string? SteamId { get; init; }
    public required UserRole Role { get; init; }
}

public sealed class OwnerSteamUserRecord
{
    public required string SteamId { get; init; }
    public required string Username { get; init; }
    public bool IsPrimaryOwner { get; init; }
    public bool CanAssignOwner { get; init; }
    public bool CanChangeRole { get; init; }
    public UserRole Role { get; init; }
    public bool CanControlServer { get; set; }
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset LastLoginUtc { get; init; }
}

/// <summary>
/// Numeric values rise with rank, so Player &lt; Moderator &lt; Admin &lt; Owner when compared as
/// numbers; changing them changes any stored or serialized numeric role.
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
    /// Exact ordinal, case-sensitive match against either constant; the role is not considered
    /// here, so any role with one of these IDs passes.
    /// </summary>
    public static bool IsAllowedSteamId(string steamId)
    {
        return string.Equals(steamId, BraterixSteamId, StringComparison.Ordinal)
            || string.Equals(steamId, OwnerSteamId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both conditions must hold: the same Steam ID with the Owner role returns false.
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
    /// Union of the two role-bound checks; for example the second constant with the Admin role
    /// fails both, since IsSkinOwner needs Owner and IsDelegatedAdmin needs the first ID.
    /// </summary>
    public static bool HasFullSkinAccess(string steamId, UserRole role)
    {
        return IsSkinOwner(steamId, role) || IsDelegatedAdmin(steamId, role);
    }
}

public static class StreamerSkinAccess
{
    /// <summary>
    /// Same test as SkinManagementAccess.IsDelegatedAdmin, and it reads that class's constant, so
    /// both checks follow one Steam ID.
    /// </summary>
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

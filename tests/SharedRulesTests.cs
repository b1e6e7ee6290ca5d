/*
 * Checks rules from the shared Evolution library on plain values: which decoration season names
 * are valid and what the default is on each side of a fixed cut-off, which role and Steam ID pairs
 * grant full skin access, which role names each authorization policy lists, and how
 * GatewayMapConverter turns game coordinates into map positions.
 */
using Evolution.Shared.Auth;
using Evolution.Shared.Seasons;
using IsleCompanion.Services;

namespace IsleCompanion.Tests;

public class SharedRulesTests
{
    [Fact]
    public void DecorationSeasonsAcceptOnlyExactNamesAndDefaultToHalloweenUntilTheCutOff()
    {
        // Names must match exactly, case included, so the lower-case form of an accepted name is
        // refused.
        Assert.True(DecorationSeasons.IsValid("Thanksgiving"));
        Assert.False(DecorationSeasons.IsValid("halloween"));
        var cutOff = new DateTimeOffset(2026, 11, 15, 5, 0, 0, TimeSpan.Zero);
        // One tick before the cut-off still yields Halloween, and the cut-off instant itself
        // yields None, so the cut-off is exclusive.
        Assert.Equal(DecorationSeasons.Halloween, DecorationSeasons.LegacyDefault(cutOff.AddTicks(-1)));
        Assert.Equal(DecorationSeasons.None, DecorationSeasons.LegacyDefault(cutOff));
        // Ties the legacy default to HalloweenDecorationSchedule, so the two are expected to agree
        // at the boundary.
        Assert.Equal(HalloweenDecorationSchedule.IsActiveAt(cutOff), DecorationSeasons.LegacyDefault(cutOff) == DecorationSeasons.Halloween);
    }

    [Fact]
    public void FullSkinAccessNeedsTheRoleAndTheSteamIdTogether()
    {
        Assert.True(SkinManagementAccess.HasFullSkinAccess(SkinManagementAccess.OwnerSteamId, UserRole.Owner));
        Assert.True(SkinManagementAccess.HasFullSkinAccess(SkinManagementAccess.BraterixSteamId, UserRole.Admin));
        // Each known ID passes only with its own role; swapped roles are refused, and so is an
        // unknown ID even as Owner.
        Assert.False(SkinManagementAccess.HasFullSkinAccess(SkinManagementAccess.OwnerSteamId, UserRole.Admin));
        Assert.False(SkinManagementAccess.HasFullSkinAccess(SkinManagementAccess.BraterixSteamId, UserRole.Owner));
        Assert.False(SkinManagementAccess.HasFullSkinAccess("76561190000000099", UserRole.Owner));
        Assert.True(StreamerSkinAccess.IsDelegatedAdmin(SkinManagementAccess.BraterixSteamId, UserRole.Admin));
        Assert.False(StreamerSkinAccess.IsDelegatedAdmin(SkinManagementAccess.OwnerSteamId, UserRole.Owner));
    }

    [Fact]
    public void AuthorizationRolesNestOwnerInEveryList()
    {
        Assert.Contains("Owner", AuthorizationPolicies.StaffRoles);
        Assert.Contains("Owner", AuthorizationPolicies.AdminRoles);
        Assert.DoesNotContain("Moderator", AuthorizationPolicies.AdminRoles);
        Assert.Equal(["Owner"], AuthorizationPolicies.OwnerRoles);
    }

    [Fact]
    public void GatewayMapConverterSwapsTheGameAxes()
    {
        var converter = new GatewayMapConverter();
        var origin = converter.Convert(0, 0);
        Assert.Equal(871.9424460431654, origin.X, 6);
        Assert.Equal(1045.932795698925, origin.Y, 6);
        // Moving the first coordinate by 100,000 leaves X unchanged and raises Y by about 172.31,
        // which shows that the first game axis drives the map's Y.
        var moved = converter.Convert(100_000, 0);
        Assert.Equal(origin.X, moved.X, 6);
        Assert.Equal(1045.932795698925 + 172.3118279569893, moved.Y, 6);
    }
}

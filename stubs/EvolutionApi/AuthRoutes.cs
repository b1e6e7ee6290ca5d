// Stand-in for the Evolution Companion backend: health, staff sign-in, refresh, and the Steam sign-in stand-in.
using Evolution.Shared.Auth;

namespace EvolutionApi;

public sealed partial class StandInState
{
    /// <summary>
    /// One-time Steam sign-in codes: code → Steam id. Runtime only.
    /// </summary>
    public readonly Dictionary<string, string> SteamCodes = [];
}

public static class AuthRoutes
{
    public static void MapAuthRoutes(this WebApplication app)
    {
        app.MapGet("api/health", () => Results.Ok(new { status = "ok" })).AllowAnonymous();

        app.MapPost("api/auth/login", (LoginRequest request, StandInState state) =>
        {
            var account = state.Accounts.FirstOrDefault(a => string.Equals(a.Username, request.Username, StringComparison.OrdinalIgnoreCase));
            if (account is not null && !AuthorizationPolicies.StaffRoles.Contains(account.Role.ToString()))
            {
                return StandInJson.Refuse(StatusCodes.Status403Forbidden, "This is not a staff account. Players sign in with Steam.");
            }
            if (account?.Password is null || !string.Equals(account.Password, request.Password, StringComparison.Ordinal))
            {
                return StandInJson.Refuse(StatusCodes.Status401Unauthorized, "Wrong user name or password.");
            }
            return Results.Ok(state.IssueSession(account));
        }).AllowAnonymous();

        app.MapPost("api/auth/refresh", (RefreshSessionRequest request, StandInState state) =>
        {
            StandInAccount? account;
            lock (state.Sync)
            {
                // A refresh token works once: it is replaced by the new session's.
                account = state.RefreshTokens.Remove(request.RefreshToken, out var token) && token.ExpiresAtUtc > DateTimeOffset.UtcNow
                    ? state.FindAccount(token.SteamId)
                    : null;
            }
            return account is null
                ? StandInJson.Refuse(StatusCodes.Status401Unauthorized, "The session has expired. Please sign in again.")
                : Results.Ok(state.IssueSession(account));
        }).AllowAnonymous();

        // Stands in for the Steam OpenID round trip: the browser comes back at once with a one-time code for the seeded
        // player (or, in the stand-in only, for the seeded account named by ?steamId=).
        app.MapGet("api/auth/steam/login", (string? steamId, StandInState state) =>
        {
            var account = steamId is null ? state.Accounts.FirstOrDefault(a => a.Role == UserRole.Player) : state.FindAccount(steamId);
            if (account is null)
            {
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "No such Steam account.");
            }
            string code = StandInState.NewToken();
            lock (state.Sync)
            {
                state.SteamCodes[code] = account.SteamId;
            }
            return Results.Redirect("evolutioncompanion://auth?code=" + code);
        }).AllowAnonymous();

        app.MapGet("api/auth/steam/exchange/{code}", (string code, StandInState state) =>
        {
            StandInAccount? account;
            lock (state.Sync)
            {
                account = state.SteamCodes.Remove(code, out var steamId) ? state.FindAccount(steamId) : null;
            }
            return account is null
                ? StandInJson.Refuse(StatusCodes.Status401Unauthorized, "The Steam sign-in code is unknown or already used.")
                : Results.Ok(state.IssueSession(account));
        }).AllowAnonymous();
    }
}

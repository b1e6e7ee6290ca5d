// Stand-in for the Evolution Companion backend: the shell's server player count and seasonal decorations.
using Evolution.Shared.Auth;
using Evolution.Shared.Models;
using Evolution.Shared.Seasons;

namespace EvolutionApi;

public sealed partial class StandInState
{
    public SeasonalDecorationSettings SeasonalDecorations { get; set; } = new(DecorationSeasons.None, 1);
}

public static class ShellRoutes
{
    public static void MapShellRoutes(this WebApplication app)
    {
        app.MapGet("api/server/player-count", (StandInState state) =>
        {
            lock (state.Sync)
            {
                return Results.Ok(new OwnerServerStatus
                {
                    CheckedUtc = DateTimeOffset.UtcNow,
                    LastPlayerUpdateUtc = state.GameState.Count == 0 ? null : state.GameState.Values.Max(game => game.ReportedUtc),
                    PlayerCount = state.GameState.Values.Count(game => game.Online),
                    GameFeedAvailable = true
                });
            }
        });

        app.MapGet("api/seasonal-decorations", (StandInState state) => Results.Ok(state.SeasonalDecorations));

        app.MapPut("api/seasonal-decorations", (SetSeasonalDecorationsRequest request, HttpContext http, StandInState state) =>
        {
            if (!DecorationSeasons.IsValid(request.Season))
            {
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Unknown season: " + request.Season);
            }
            lock (state.Sync)
            {
                if (request.ExpectedRevision != state.SeasonalDecorations.Revision)
                {
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "The decorations were changed by someone else. Reload and try again.");
                }
                state.SeasonalDecorations = new SeasonalDecorationSettings(request.Season, state.SeasonalDecorations.Revision + 1);
                state.Audit(http.Caller(), "Seasonal", "SetSeasonalDecorations", null, request.Season);
                return Results.Ok(state.SeasonalDecorations);
            }
        }).RequireAuthorization(AuthorizationPolicies.AdminOnly);
    }
}

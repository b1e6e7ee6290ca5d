// Stand-in for the Evolution Companion backend and the game server: the caller's position, and the stand-in-only route
// through which the game server's report for a player is set.
using Evolution.Shared.Map;

namespace EvolutionApi;

public static class GameStateRoutes
{
    public static void MapGameStateRoutes(this WebApplication app)
    {
        app.MapGet("api/map/me", (HttpContext http, StandInState state) =>
        {
            var account = http.Caller();
            PlayerGameState? game;
            lock (state.Sync)
            {
                game = state.GameState.GetValueOrDefault(account.SteamId);
            }
            if (game is null)
            {
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "The game server has not reported this player.");
            }
            return Results.Ok(new PlayerMapPosition
            {
                PlayerId = account.Id,
                Username = account.Username,
                GamePlayerId = account.SteamId,
                DinosaurSpecies = game.DinosaurSpecies,
                Gender = game.Gender,
                MutationSlots = game.MutationSlots,
                ParentMutationSlots = game.ParentMutationSlots,
                ElderMutationSlotsA = game.ElderMutationSlotsA,
                ElderMutationSlotsB = game.ElderMutationSlotsB,
                GameX = game.GameX,
                GameY = game.GameY,
                GameZ = game.GameZ,
                Growth = game.Growth,
                Health = game.Health,
                Stamina = game.Stamina,
                Hunger = game.Hunger,
                Thirst = game.Thirst,
                IsPrimeElder = game.IsPrimeElder,
                UpdatedUtc = game.ReportedUtc
            });
        });

        // Stand-in only (the game server's feed): replaces the report for a seeded player.
        app.MapPut("api/stand-in/players/{steamId}/game-state", (string steamId, PlayerGameState game, StandInState state) =>
        {
            if (state.FindAccount(steamId) is null)
            {
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "No such player.");
            }
            lock (state.Sync)
            {
                game.UpdatedUtc = DateTimeOffset.UtcNow;
                state.GameState[steamId] = game;
            }
            return Results.Ok(game);
        }).AllowAnonymous();
    }
}

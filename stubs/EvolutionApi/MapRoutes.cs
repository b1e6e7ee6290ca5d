// Stand-in for the Evolution Companion backend: the admin map of every player, the caller's prime conditions (as the game
// server reports them), and the map icon shop paid from the caller's Evo Coin wallet.
using Evolution.Shared.Auth;
using Evolution.Shared.Map;
using Evolution.Shared.Skins;

namespace EvolutionApi;

public sealed partial class StandInState
{
    /// <summary>
    /// Evo Coin balance per Steam id; an account without an entry has none.
    /// </summary>
    public Dictionary<string, int> Wallets { get; set; } = [];

    /// <summary>
    /// Map icons bought per Steam id (the free "dot" is everyone's).
    /// </summary>
    public Dictionary<string, HashSet<string>> MapIcons { get; set; } = [];
}

public sealed partial class PlayerGameState
{
    /// <summary>
    /// The ten prime conditions in PrimeConditionStatus order, and the game's verdict on them.
    /// </summary>
    public bool[] PrimeConditions { get; set; } = new bool[10];
    public bool IsEligiblePrime { get; set; }
}

public static class MapRoutes
{
    public static void MapMapRoutes(this WebApplication app)
    {
        app.MapGet("api/map/admin/players", (StandInState state) =>
        {
            lock (state.Sync)
            {
                return Results.Ok(state.GameState.Where(entry => entry.Value.Online).Select(entry => new AdminPlayerMapPosition
                {
                    PlayerId = entry.Key,
                    PlayerName = state.FindAccount(entry.Key)?.Username ?? entry.Key,
                    GameX = entry.Value.GameX,
                    GameY = entry.Value.GameY,
                    GameZ = entry.Value.GameZ,
                    DinosaurSpecies = entry.Value.DinosaurSpecies,
                    Gender = entry.Value.Gender,
                    MutationSlots = entry.Value.MutationSlots,
                    ParentMutationSlots = entry.Value.ParentMutationSlots,
                    ElderMutationSlotsA = entry.Value.ElderMutationSlotsA,
                    ElderMutationSlotsB = entry.Value.ElderMutationSlotsB,
                    Growth = entry.Value.Growth,
                    Health = entry.Value.Health,
                    Stamina = entry.Value.Stamina,
                    Hunger = entry.Value.Hunger,
                    Thirst = entry.Value.Thirst,
                    IsPrimeElder = entry.Value.IsPrimeElder,
                    UpdatedUtc = entry.Value.ReportedUtc
                }).ToList());
            }
        }).RequireAuthorization(AuthorizationPolicies.AdminOnly);

        app.MapGet("api/map/prime-conditions", (HttpContext http, StandInState state) =>
        {
            lock (state.Sync)
            {
                if (state.GameState.GetValueOrDefault(http.Caller().SteamId) is not { } game)
                {
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "The game server has not reported this player.");
                }
                return Results.Ok(new PrimeConditionStatus
                {
                    Conditions = [.. game.PrimeConditions],
                    CompletedCount = game.PrimeConditions.Count(met => met),
                    IsEligiblePrime = game.IsEligiblePrime,
                    UpdatedUtc = game.ReportedUtc
                });
            }
        });

        app.MapGet("api/map-icons", (HttpContext http, StandInState state) =>
        {
            lock (state.Sync)
            {
                return Results.Ok(IconProfile(state, http.Caller().SteamId));
            }
        });

        app.MapPost("api/map-icons/purchase", (MapIconPurchase request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            string steamId = caller.SteamId;
            if (!MapIconCatalog.IsKnown(request.IconId))
            {
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "Unknown map icon.");
            }
            int price = MapIconCatalog.PriceFor(request.IconId);
            if (request.ExpectedPrice != price)
            {
                return StandInJson.Refuse(StatusCodes.Status409Conflict, $"The price is now {price:N0} Evo Coins.");
            }
            lock (state.Sync)
            {
                var owned = state.MapIcons.TryGetValue(steamId, out var icons) ? icons : state.MapIcons[steamId] = [];
                if (request.IconId != "dot" && !owned.Contains(request.IconId))
                {
                    int balance = state.Balance(caller);
                    if (balance < price)
                    {
                        return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"Not enough Evo Coins: {balance:N0} of {price:N0}.");
                    }
                    balance = state.Credit(caller, -price);
                    owned.Add(request.IconId);
                    state.Audit(caller, "Evo Coins", "PurchaseMapIcon", caller, "Map icon " + request.IconId, request.IconId, -price, balance);
                }
                return Results.Ok(IconProfile(state, steamId));
            }
        });
    }

    private static MapIconProfile IconProfile(StandInState state, string steamId)
    {
        var owned = state.MapIcons.GetValueOrDefault(steamId) ?? [];
        return new MapIconProfile
        {
            Balance = state.Wallets.GetValueOrDefault(steamId),
            Icons = MapIconCatalog.Icons.Select(icon => new MapIconStatus
            {
                Id = icon.Id,
                Name = icon.Name,
                Price = icon.Price,
                Seasonal = icon.Seasonal,
                Owned = icon.Id == "dot" || owned.Contains(icon.Id)
            }).ToList()
        };
    }
}

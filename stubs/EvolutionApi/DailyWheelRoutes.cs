// Stand-in for the Evolution Companion backend: the daily wheel, one spin per player a day, paid out by weighted prizes.
using Evolution.Shared.Rewards;

namespace EvolutionApi;

public sealed partial class StandInState
{
    /// <summary>
    /// The published prizes; Percent is each prize's chance.
    /// </summary>
    public DailyWheelPrize[] DailyWheelPrizes { get; set; } = [new(10, 40), new(25, 30), new(50, 15), new(100, 10), new(250, 5)];

    /// <summary>
    /// Every spin paid out. Runtime only.
    /// </summary>
    public readonly List<DailySpinReceipt> DailySpinReceipts = [];

    /// <summary>
    /// The wheel as the player sees it today (days run on UTC). Call inside lock (Sync).
    /// </summary>
    public DailyWheelStatus DailyWheel(StandInAccount account)
    {
        var today = DateTimeOffset.UtcNow.UtcDateTime.Date;
        var day = today.ToString("yyyy-MM-dd");
        var receipt = DailySpinReceipts.FirstOrDefault(r => r.SteamId == account.SteamId && r.Day == day);
        // A player who has never joined the game has no game-state record yet.
        var joined = GameState.ContainsKey(account.SteamId);
        return new DailyWheelStatus
        {
            Day = day,
            ResetsUtc = new DateTimeOffset(today.AddDays(1), TimeSpan.Zero),
            CanSpin = receipt is null && joined,
            Balance = Balance(account),
            Message = receipt is not null ? $"You won {receipt.Coins:N0} Evo Coins today." : joined ? "Your free spin is ready." : "Join the game to unlock your free spin.",
            Prizes = DailyWheelPrizes,
            Receipt = receipt
        };
    }
}

public static class DailyWheelRoutes
{
    public static void MapDailyWheelRoutes(this WebApplication app)
    {
        app.MapGet("api/rewards/daily-wheel", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync) return Results.Ok(state.DailyWheel(caller));
        });

        app.MapPost("api/rewards/daily-wheel/spin", (DailySpinRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                // A repeated request gets the spin it already made, credited once.
                if (state.DailySpinReceipts.Any(r => r.RequestId == request.RequestId && r.SteamId == caller.SteamId))
                    return Results.Ok(state.DailyWheel(caller));
                var wheel = state.DailyWheel(caller);
                if (request.Day != wheel.Day)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "That day's spin is over. Refresh for today's wheel.");
                if (!wheel.CanSpin)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, wheel.Message);
                var roll = Random.Shared.Next(state.DailyWheelPrizes.Sum(p => p.Percent));
                var prize = state.DailyWheelPrizes.First(p => (roll -= p.Percent) < 0);
                var balance = state.Credit(caller, prize.Coins);
                state.DailySpinReceipts.Add(new DailySpinReceipt
                {
                    Id = Guid.NewGuid(), RequestId = request.RequestId, PlayerId = caller.Id, SteamId = caller.SteamId,
                    Day = wheel.Day, Coins = prize.Coins, AwardedUtc = DateTimeOffset.UtcNow
                });
                state.Audit(caller, "Evo Coins", "DailySpin", caller, "Daily wheel prize", amount: prize.Coins, balanceAfter: balance);
                return Results.Ok(state.DailyWheel(caller));
            }
        });
    }
}

// Stand-in for the Evolution Companion backend (and the game server's control agent): Evo Coin wallets, server control,
// the hourly coin rate, staff roles, server-control access and the owner's audit ledger.
using Evolution.Shared.Auth;
using Evolution.Shared.Models;
using Evolution.Shared.Skins;

namespace EvolutionApi;

public sealed partial class StandInState
{
    /// <summary>
    /// The owner who alone appoints and removes co-owners.
    /// </summary>
    public string PrimaryOwnerSteamId { get; set; } = "";

    public HourlyCoinRate CoinRate { get; set; } = new(SkinEconomyRules.EvoCoinsPerGameHour, 1, "", null);

    /// <summary>
    /// The game server as its control agent reports it, with the game config.
    /// </summary>
    public OwnerServerControlSnapshot ServerControl { get; set; } = new()
    {
        State = "running",
        Revision = "1",
        Settings = new OwnerServerSettings
        {
            ServerDayLengthMinutes = 45, ServerNightLengthMinutes = 20, AISpawnInterval = 40,
            GrowthMultiplier = 1, AIDensity = 1, PlantSpawnMultiplier = 1
        }
    };

    /// <summary>
    /// How long a restart takes before the server reports "running" again.
    /// </summary>
    public TimeSpan RestartDuration { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The append-only audit ledger. Runtime only.
    /// </summary>
    public readonly List<OwnerAuditEvent> AuditLog = [];

    /// <summary>
    /// Answers already given to restart requests, by request id, so a repeated request acts once. Runtime only.
    /// </summary>
    public readonly Dictionary<Guid, OwnerServerControlSnapshot> RestartAnswers = [];

    private DateTimeOffset? _restartEndsUtc;

    public int Balance(StandInAccount account) => Wallets.GetValueOrDefault(account.SteamId);

    /// <summary>
    /// Adds a (signed) amount to the account's wallet and returns the new balance. Call inside lock (Sync).
    /// </summary>
    public int Credit(StandInAccount account, int amount) => Wallets[account.SteamId] = Balance(account) + amount;

    /// <summary>
    /// Appends an event to the audit ledger. Call inside lock (Sync).
    /// </summary>
    public void Audit(StandInAccount? actor, string category, string action, StandInAccount? subject, string details,
        string itemId = "", int? amount = null, int? balanceAfter = null) => AuditLog.Add(new OwnerAuditEvent
    {
        Id = Guid.NewGuid(),
        OccurredUtc = DateTimeOffset.UtcNow,
        ActorSteamId = actor?.SteamId ?? "",
        ActorUsername = actor?.Username ?? "",
        Category = category,
        Action = action,
        Username = subject?.Username ?? "",
        SteamId = subject?.SteamId ?? "",
        ItemId = itemId,
        Amount = amount,
        BalanceAfter = balanceAfter,
        Details = details
    });

    /// <summary>
    /// The coin rate as it is now: a timed event that has ended returns to its normal rate. Call inside lock (Sync).
    /// </summary>
    public HourlyCoinRate CurrentCoinRate()
    {
        if (CoinRate is { EventEndsUtc: { } ends, ReturnCoinsPerHour: { } normal } && ends <= DateTimeOffset.UtcNow)
            CoinRate = new HourlyCoinRate(normal, CoinRate.Revision + 1, "event end", ends);
        return CoinRate;
    }

    /// <summary>
    /// The server control as it is now: a restart that has run its time ends with the server running on a new revision.
    /// Call inside lock (Sync).
    /// </summary>
    public OwnerServerControlSnapshot CurrentServerControl()
    {
        if (_restartEndsUtc is { } ends && ends <= DateTimeOffset.UtcNow)
        {
            _restartEndsUtc = null;
            ServerControl.State = "running";
            ServerControl.OperationState = "";
            ServerControl.Revision = (int.Parse(ServerControl.Revision) + 1).ToString();
            ServerControl.Message = "The server is back up.";
        }
        return ServerControl;
    }

    /// <summary>
    /// The game feed's reading of who is online.
    /// </summary>
    public OwnerServerStatus ServerStatus() => new()
    {
        CheckedUtc = DateTimeOffset.UtcNow,
        LastPlayerUpdateUtc = GameState.Count == 0 ? null : GameState.Values.Max(game => game.ReportedUtc),
        PlayerCount = GameState.Values.Count(game => game.Online),
        GameFeedAvailable = true
    };

    /// <summary>
    /// Starts a restart: players are disconnected and the game config is written when settings come with it.
    /// Call inside lock (Sync).
    /// </summary>
    public OwnerServerControlSnapshot Restart(OwnerServerSettings? settings)
    {
        if (settings is not null) ServerControl.Settings = settings;
        foreach (var game in GameState.Values) game.Online = false;
        _restartEndsUtc = DateTimeOffset.UtcNow + RestartDuration;
        ServerControl.State = "restarting";
        ServerControl.OperationState = "working";
        ServerControl.Message = settings is null
            ? "Restart started. All players were disconnected."
            : "Settings saved and restart started. All players were disconnected.";
        return new OwnerServerControlSnapshot
        {
            State = ServerControl.State, Settings = ServerControl.Settings, Revision = ServerControl.Revision,
            OperationState = ServerControl.OperationState, Message = ServerControl.Message
        };
    }

    /// <summary>
    /// The owner rules: only the primary owner appoints or removes co-owners; nobody changes the primary owner or themselves.
    /// </summary>
    public bool CanChangeRole(StandInAccount caller, StandInAccount target) =>
        target.SteamId != caller.SteamId && target.SteamId != PrimaryOwnerSteamId
        && (target.Role != UserRole.Owner || caller.SteamId == PrimaryOwnerSteamId);

    public bool CanAssignOwner(StandInAccount caller, StandInAccount target) =>
        caller.SteamId == PrimaryOwnerSteamId && target.SteamId != caller.SteamId && target.Role != UserRole.Owner;

    /// <summary>
    /// Ends every session of the account, so tokens issued under its old role authorize nothing. Call inside lock (Sync).
    /// </summary>
    public void EndSessions(StandInAccount account)
    {
        foreach (var token in AccessTokens.Where(entry => entry.Value.SteamId == account.SteamId).Select(entry => entry.Key).ToList())
            AccessTokens.Remove(token);
        foreach (var token in RefreshTokens.Where(entry => entry.Value.SteamId == account.SteamId).Select(entry => entry.Key).ToList())
            RefreshTokens.Remove(token);
    }
}

public static class AdminRoutes
{
    public static void MapAdminRoutes(this WebApplication app)
    {
        app.MapGet("api/admin/wallets", (StandInState state) =>
        {
            lock (state.Sync)
            {
                return Results.Ok(state.Accounts.Select(account => new AdminEvoCoinAccount
                {
                    Balance = state.Balance(account), SteamId = account.SteamId, Username = account.Username, Role = account.Role.ToString()
                }).ToArray());
            }
        }).RequireAuthorization(AuthorizationPolicies.AdminOnly);

        app.MapPost("api/admin/wallets/grant", (GrantEvoCoinsRequest request, HttpContext http, StandInState state) =>
            AdjustWallet(http, state, request.SteamId, request.Amount, request.Reason, grant: true))
            .RequireAuthorization(AuthorizationPolicies.AdminOnly);

        app.MapPost("api/admin/wallets/deduct", (DeductEvoCoinsRequest request, HttpContext http, StandInState state) =>
            AdjustWallet(http, state, request.SteamId, request.Amount, request.Reason, grant: false))
            .RequireAuthorization(AuthorizationPolicies.AdminOnly);

        app.MapGet("api/server-control/access", (HttpContext http) =>
        {
            var caller = http.Caller();
            return Results.Ok(new ServerControlAccess(caller.Role == UserRole.Owner || caller.CanControlServer));
        });

        app.MapGet("api/server-control", (StandInState state) =>
        {
            lock (state.Sync) return Results.Ok(state.CurrentServerControl());
        }).RequireAuthorization(AuthorizationPolicies.ServerControls);

        app.MapGet("api/server-control/status", (StandInState state) =>
        {
            lock (state.Sync) return Results.Ok(state.ServerStatus());
        }).RequireAuthorization(AuthorizationPolicies.ServerControls);

        app.MapGet("api/server-control/hourly-coin-rate", (StandInState state) =>
        {
            lock (state.Sync) return Results.Ok(state.CurrentCoinRate());
        }).RequireAuthorization(AuthorizationPolicies.ServerControls);

        app.MapPut("api/server-control/hourly-coin-rate", (UpdateHourlyCoinRate request, HttpContext http, StandInState state) =>
        {
            if (request.CoinsPerHour is < 0 or > 10_000)
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "The hourly rate must be 0 to 10,000 Evo Coins.");
            if (request.DurationHours is < 1 or > 168)
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A coin event lasts 1 to 168 hours.");
            var caller = http.Caller();
            lock (state.Sync)
            {
                var current = state.CurrentCoinRate();
                if (request.ExpectedRevision != current.Revision)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "The hourly rate was changed by someone else. Refresh and try again.");
                var now = DateTimeOffset.UtcNow;
                // An event returns to the normal rate that was in force before any event.
                var normal = current.ReturnCoinsPerHour ?? current.CoinsPerHour;
                state.CoinRate = request.DurationHours is { } hours
                    ? new HourlyCoinRate(request.CoinsPerHour, current.Revision + 1, caller.Username, now, now.AddHours(hours), normal)
                    : new HourlyCoinRate(request.CoinsPerHour, current.Revision + 1, caller.Username, now);
                state.Audit(caller, "Server", nameof(HourlyCoinRateChange), null,
                    $"Hourly Evo Coins {current.CoinsPerHour} → {request.CoinsPerHour}" + (request.DurationHours is { } h ? $" for {h} h, then {normal}" : ""),
                    amount: request.CoinsPerHour);
                return Results.Ok(state.CoinRate);
            }
        }).RequireAuthorization(AuthorizationPolicies.ServerControls);

        app.MapPost("api/server-control/restart", (OwnerServerRestartRequest request, HttpContext http, StandInState state) =>
        {
            if (!request.Confirmed)
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A restart must be confirmed.");
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.RestartAnswers.TryGetValue(request.RequestId, out var earlier))
                    return Results.Ok(earlier);
                var control = state.CurrentServerControl();
                if (control.State != "running" || control.OperationState == "working")
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "The server is busy: " + control.State + ". Refresh and try again.");
                if (request.Revision != control.Revision)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "The server settings changed since you loaded them. Refresh and try again.");
                var answer = state.RestartAnswers[request.RequestId] = state.Restart(request.Settings);
                state.Audit(caller, "Server", request.Settings is null ? "RestartServer" : "SaveSettingsAndRestart", null, answer.Message);
                return Results.Ok(answer);
            }
        }).RequireAuthorization(AuthorizationPolicies.ServerControls);

        app.MapGet("api/owner/users", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                return Results.Ok(state.Accounts.Select(account => new OwnerSteamUserRecord
                {
                    SteamId = account.SteamId,
                    Username = account.Username,
                    IsPrimaryOwner = account.SteamId == state.PrimaryOwnerSteamId,
                    CanAssignOwner = state.CanAssignOwner(caller, account),
                    CanChangeRole = state.CanChangeRole(caller, account),
                    Role = account.Role,
                    CanControlServer = account.CanControlServer
                }).ToArray());
            }
        }).RequireAuthorization(AuthorizationPolicies.OwnerOnly);

        app.MapPut("api/owner/users/{steamId}/role", (string steamId, UpdateSteamUserRoleRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.FindAccount(steamId) is not { } target)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No such Steam user.");
                if (!Enum.IsDefined(request.Role))
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Unknown role.");
                var allowed = request.Role == UserRole.Owner ? state.CanAssignOwner(caller, target) : state.CanChangeRole(caller, target);
                if (!allowed)
                    return StandInJson.Refuse(StatusCodes.Status403Forbidden, "You cannot change this account's role.");
                var previous = target.Role;
                target.Role = request.Role;
                // Server controls are an Admin's grant; Owners have them by role.
                if (request.Role != UserRole.Admin) target.CanControlServer = false;
                state.EndSessions(target);
                state.Audit(caller, "Staff", "ChangeRole", target, $"{previous} → {request.Role}");
                return Results.NoContent();
            }
        }).RequireAuthorization(AuthorizationPolicies.OwnerOnly);

        app.MapPut("api/owner/users/{steamId}/server-control", (string steamId, UpdateServerControlAccess request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.FindAccount(steamId) is not { } target)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No such Steam user.");
                if (target.Role != UserRole.Admin)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Server controls can be granted to Admins only.");
                target.CanControlServer = request.Allowed;
                state.Audit(caller, "Staff", request.Allowed ? "GrantServerControls" : "RevokeServerControls", target,
                    request.Allowed ? "Server controls granted." : "Server controls revoked.");
                return Results.Ok(new ServerControlAccess(target.CanControlServer));
            }
        }).RequireAuthorization(AuthorizationPolicies.ManageServerControls);

        app.MapGet("api/owner/audit", (StandInState state) =>
        {
            lock (state.Sync)
            {
                var skins = state.Skins;
                var accounts = state.Accounts.Select(account => new OwnerAuditAccount
                {
                    PlayerId = account.Id, SteamId = account.SteamId, Username = account.Username,
                    Role = account.Role.ToString(), Balance = state.Balance(account),
                    OwnedSkinIds = [.. skins.Owned.GetValueOrDefault(account.SteamId) ?? []],
                    EquippedSkinId = skins.Equipped.GetValueOrDefault(account.SteamId) ?? ""
                }).ToArray();
                return Results.Ok(new OwnerAuditSnapshot
                {
                    GeneratedUtc = DateTimeOffset.UtcNow,
                    Summary = new OwnerAuditSummary
                    {
                        RegisteredPlayers = accounts.Length,
                        TotalEvoCoins = accounts.Sum(account => account.Balance),
                        OwnedSkins = accounts.Sum(account => account.OwnedSkinIds.Length),
                        Purchases = skins.Purchases.Count,
                        ActiveCodes = skins.Codes.Values.Count(code => code.RedeemedBy == "" && !code.Disabled && !(code.ExpiresUtc <= DateTimeOffset.UtcNow)),
                        RedeemedCodes = skins.Codes.Values.Count(code => code.RedeemedBy != "")
                    },
                    Accounts = accounts,
                    Events = [.. state.AuditLog]
                });
            }
        }).RequireAuthorization(AuthorizationPolicies.OwnerOnly);

        app.MapDinoStorageRoutes();
        app.MapDailyWheelRoutes();
    }

    private static IResult AdjustWallet(HttpContext http, StandInState state, string steamId, int amount, string reason, bool grant)
    {
        if (amount is < 1 or > 1_000_000)
            return StandInJson.Refuse(StatusCodes.Status400BadRequest, "The amount must be 1 to 1,000,000 Evo Coins.");
        if (!grant && string.IsNullOrWhiteSpace(reason))
            return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A deduction needs a reason.");
        var caller = http.Caller();
        lock (state.Sync)
        {
            if (state.FindAccount(steamId) is not { } target)
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "No registered wallet for that Steam id.");
            if (!grant && state.Balance(target) < amount)
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"{target.Username} has only {state.Balance(target):N0} Evo Coins.");
            var balance = state.Credit(target, grant ? amount : -amount);
            state.Audit(caller, "Evo Coins", grant ? "GrantEvoCoins" : "DeductEvoCoins", target, reason, amount: grant ? amount : -amount, balanceAfter: balance);
            return grant
                ? Results.Ok(new GrantEvoCoinsResult { SteamId = target.SteamId, Username = target.Username, Amount = amount, Balance = balance })
                : Results.Ok(new DeductEvoCoinsResult { SteamId = target.SteamId, Username = target.Username, Amount = amount, Balance = balance });
        }
    }
}

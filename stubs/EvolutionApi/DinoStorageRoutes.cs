// Stand-in for the Evolution Companion backend and the game server: dino storage slots, storing and deploying dinosaurs
// as operations that count down and then act on the player's game state, and slay with its cooldown.
using System.Text.Json;
using Evolution.Shared.Contracts;
using Evolution.Shared.Dinos;
using Evolution.Shared.Enums;
using Evolution.Shared.Models;

namespace EvolutionApi;

public sealed partial class StandInState
{
    public DinoStorageSettings DinoStorage { get; set; } = new();

    /// <summary>
    /// Every player's stored dinosaurs (a deployed one leaves storage).
    /// </summary>
    public List<StoredDino> StoredDinos { get; set; } = [];

    public TimeSpan SlayCooldown { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Store and deploy operations. Runtime only.
    /// </summary>
    public readonly List<DinoOperation> DinoOperations = [];

    /// <summary>
    /// Slots 6 and 12 are the flexible ones: dearer, with a lower growth minimum.
    /// </summary>
    public int SlotPrice(int slot) => slot == 1 ? 0 : slot is 6 or 12 ? DinoStorage.FlexibleSlotPriceCoins : DinoStorage.StandardSlotPriceCoins;

    public decimal SlotMinimumGrowth(int slot) => slot is 6 or 12 ? DinoStorage.FlexibleSlotMinimumGrowthPercent : DinoStorage.MinimumGrowthPercent;

    public static bool IsSpawned(PlayerGameState? game) => game is { Online: true } && game.GameDinoId.Length > 0;

    /// <summary>
    /// Runs every operation whose countdown has ended against the game state. Call inside lock (Sync).
    /// </summary>
    public void AdvanceDinoOperations()
    {
        var now = DateTime.UtcNow;
        foreach (var operation in DinoOperations.Where(o => o.Status == DinoOperationStatus.Pending && o.RequestedOn.AddSeconds(o.CountdownSeconds) <= now))
        {
            var account = Accounts.First(a => a.Id == operation.PlayerId);
            var game = GameState.GetValueOrDefault(account.SteamId);
            operation.LastUpdated = now;
            if (operation.Type == DinoOperationType.Store)
                FinishStore(operation, account, game, now);
            else
                FinishDeploy(operation, game, now);
        }
    }

    private void FinishStore(DinoOperation operation, StandInAccount account, PlayerGameState? game, DateTime now)
    {
        if (!IsSpawned(game) || game!.GameDinoId != operation.ExpectedGameDinoId)
        {
            Fail(operation, "Your dinosaur changed before it could be stored. Nothing was stored.");
            return;
        }
        // Turning is allowed; moving away is not.
        if (Math.Abs(game.GameX - operation.StartingWorldX) > 100 || Math.Abs(game.GameY - operation.StartingWorldY) > 100 || Math.Abs(game.GameZ - operation.StartingWorldZ) > 100)
        {
            Fail(operation, "You moved before the 10 seconds were up. Stay in one place and try again.");
            return;
        }
        var stored = new StoredDino
        {
            Id = Guid.NewGuid(), PlayerId = account.Id, GameDinoId = game.GameDinoId, DinosaurType = game.DinosaurSpecies,
            DisplayName = game.DinosaurSpecies, Gender = game.Gender, GrowthPercent = (decimal)Math.Round(game.Growth * 100, 1),
            Health = game.Health, Stamina = game.Stamina, Hunger = game.Hunger, Thirst = game.Thirst,
            MutationSlots = game.MutationSlots, ParentMutationSlots = game.ParentMutationSlots,
            ElderMutationSlotsA = game.ElderMutationSlotsA, ElderMutationSlotsB = game.ElderMutationSlotsB,
            IsPrimeElder = game.IsPrimeElder, PortableRecord = JsonSerializer.Serialize(game, StandInJson.Options),
            Status = StoredDinoStatus.Stored, StoredOn = now, LastUpdated = now, SlotNumber = operation.SlotNumber
        };
        StoredDinos.Add(stored);
        // The game removes the dinosaur from the world.
        game.GameDinoId = "";
        game.DinosaurSpecies = "";
        operation.StoredDinoId = stored.Id;
        operation.RemovalConfirmed = true;
        Complete(operation, now);
    }

    private void FinishDeploy(DinoOperation operation, PlayerGameState? game, DateTime now)
    {
        var stored = StoredDinos.FirstOrDefault(d => d.Id == operation.StoredDinoId);
        if (stored is null || game is not { Online: true } || game.GameDinoId != operation.ExpectedGameDinoId)
        {
            RollBack(operation, stored, "Your in-game dinosaur changed during the countdown. The stored dinosaur stays in its slot.");
            return;
        }
        PlayerGameState record;
        try
        {
            record = JsonSerializer.Deserialize<PlayerGameState>(stored.PortableRecord, StandInJson.Options) ?? new PlayerGameState();
        }
        catch (JsonException)
        {
            RollBack(operation, stored, "The stored dinosaur's record could not be read. It stays in its slot.");
            return;
        }
        game.GameDinoId = "dino-" + Guid.NewGuid().ToString("N")[..8];
        game.DinosaurSpecies = record.DinosaurSpecies;
        game.Gender = record.Gender;
        game.Growth = record.Growth;
        game.Health = record.Health;
        game.Stamina = record.Stamina;
        game.Hunger = record.Hunger;
        game.Thirst = record.Thirst;
        game.MutationSlots = record.MutationSlots;
        game.ParentMutationSlots = record.ParentMutationSlots;
        game.ElderMutationSlotsA = record.ElderMutationSlotsA;
        game.ElderMutationSlotsB = record.ElderMutationSlotsB;
        game.IsPrimeElder = record.IsPrimeElder;
        StoredDinos.Remove(stored);
        operation.RestoreConfirmed = true;
        Complete(operation, now);
    }

    /// <summary>
    /// The game's dinosaur stays as it was and the stored copy stays in its slot.
    /// </summary>
    private static void RollBack(DinoOperation operation, StoredDino? stored, string reason)
    {
        if (stored is not null) stored.Status = StoredDinoStatus.Stored;
        operation.Status = DinoOperationStatus.RolledBack;
        operation.FailureReason = reason;
    }

    private static void Fail(DinoOperation operation, string reason)
    {
        operation.Status = DinoOperationStatus.Failed;
        operation.FailureReason = reason;
    }

    private static void Complete(DinoOperation operation, DateTime now)
    {
        operation.Status = DinoOperationStatus.Completed;
        operation.CompletedOn = now;
    }
}

public sealed partial class StandInAccount
{
    /// <summary>
    /// Bought storage slots (slot 1 is everyone's) and their names.
    /// </summary>
    public List<int> OwnedSlotNumbers { get; set; } = [];
    public Dictionary<int, string> SlotNames { get; set; } = [];

    /// <summary>
    /// Slots reserved on the Black Market: listed for sale, or held for a leading bid.
    /// </summary>
    public HashSet<int> PendingSaleSlotNumbers { get; set; } = [];
    public HashSet<int> PendingBidSlotNumbers { get; set; } = [];
}

public sealed partial class PlayerGameState
{
    /// <summary>
    /// When the player may slay again.
    /// </summary>
    public DateTimeOffset? NextSlayUtc { get; set; }
}

public static class DinoStorageRoutes
{
    public static void MapDinoStorageRoutes(this WebApplication app)
    {
        app.MapGet("api/dinos/storage", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                return Results.Ok(new DinoStorageAccessResponse
                {
                    Balance = state.Balance(caller),
                    OwnedSlotNumbers = [.. caller.OwnedSlotNumbers.Append(1).Distinct().Order()],
                    SlotNames = new Dictionary<int, string>(caller.SlotNames),
                    PendingSaleSlotNumbers = [.. caller.PendingSaleSlotNumbers],
                    PendingBidSlotNumbers = [.. caller.PendingBidSlotNumbers]
                });
            }
        });

        app.MapPost("api/dinos/storage/slots/{slotNumber:int}/purchase", (int slotNumber, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (slotNumber < 1 || slotNumber > state.DinoStorage.MaximumSlots)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No such storage slot.");
                if (slotNumber == 1 || caller.OwnedSlotNumbers.Contains(slotNumber))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"You already own Slot {slotNumber}.");
                var price = state.SlotPrice(slotNumber);
                if (state.Balance(caller) < price)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"Slot {slotNumber} costs {price:N0} Evo Coins; you have {state.Balance(caller):N0}.");
                var balance = state.Credit(caller, -price);
                caller.OwnedSlotNumbers.Add(slotNumber);
                state.Audit(caller, "Dino Storage", "PurchaseStorageSlot", caller, $"Slot {slotNumber}", amount: -price, balanceAfter: balance);
                return Results.Ok(new PurchaseDinoStorageSlotResponse
                {
                    Success = true, SlotNumber = slotNumber, PricePaid = price, Balance = balance,
                    Message = $"Slot {slotNumber} purchased.", OwnedSlotNumbers = [.. caller.OwnedSlotNumbers.Append(1).Distinct().Order()]
                });
            }
        });

        app.MapPut("api/dinos/storage/slots/{slotNumber:int}/name", (int slotNumber, RenameDinoStorageSlotRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            var name = request.Name.Trim();
            if (name.Length > 24)
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A slot name has at most 24 characters.");
            lock (state.Sync)
            {
                if (slotNumber != 1 && !caller.OwnedSlotNumbers.Contains(slotNumber))
                    return StandInJson.Refuse(StatusCodes.Status403Forbidden, $"You do not own Slot {slotNumber}.");
                if (name.Length == 0) caller.SlotNames.Remove(slotNumber);
                else caller.SlotNames[slotNumber] = name;
                return Results.Ok(new { SlotNumber = slotNumber, Name = name });
            }
        });

        app.MapGet("api/dinos/stored", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                return Results.Ok(state.StoredDinos.Where(d => d.PlayerId == caller.Id).ToArray());
            }
        });

        app.MapDelete("api/dinos/stored/{storedDinoId:guid}", (Guid storedDinoId, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                if (state.StoredDinos.FirstOrDefault(d => d.Id == storedDinoId && d.PlayerId == caller.Id) is not { } stored)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "That stored dinosaur was not found.");
                if (stored.Status != StoredDinoStatus.Stored || caller.PendingSaleSlotNumbers.Contains(stored.SlotNumber))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "That dinosaur is in use and cannot be deleted now.");
                state.StoredDinos.Remove(stored);
                state.Audit(caller, "Dino Storage", "DeleteStoredDino", caller, $"{stored.DisplayName} from Slot {stored.SlotNumber}", stored.Id.ToString());
                return Results.Ok(new DeleteStoredDinoResponse { Success = true, Message = "The stored dinosaur was deleted." });
            }
        });

        app.MapPost("api/dinos/store", (StoreDinoRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                var slot = request.SlotNumber;
                if (slot != 1 && !caller.OwnedSlotNumbers.Contains(slot))
                    return StandInJson.Refuse(StatusCodes.Status403Forbidden, $"You do not own Slot {slot}.");
                if (caller.PendingSaleSlotNumbers.Contains(slot) || caller.PendingBidSlotNumbers.Contains(slot))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"Slot {slot} is reserved on the Black Market.");
                if (state.StoredDinos.Any(d => d.PlayerId == caller.Id && d.SlotNumber == slot))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"Slot {slot} already holds a dinosaur.");
                if (state.DinoOperations.Any(o => o.PlayerId == caller.Id && o.Status == DinoOperationStatus.Pending))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "Another dinosaur operation is still running.");
                var game = state.GameState.GetValueOrDefault(caller.SteamId);
                if (!StandInState.IsSpawned(game))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "Spawn into the server with the dinosaur you want to store.");
                if ((decimal)(game!.Growth * 100) < state.SlotMinimumGrowth(slot))
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"Slot {slot} needs at least {state.SlotMinimumGrowth(slot)}% growth.");
                var operation = Start(state, caller, DinoOperationType.Store, slot, state.DinoStorage.StorageCountdownSeconds, game);
                return Results.Ok(new DinoOperationResponse
                {
                    Success = true, OperationId = operation.Id, Status = operation.Status, CountdownSeconds = operation.CountdownSeconds,
                    Message = $"Storing into Slot {slot}. Stay in the same location for {operation.CountdownSeconds} seconds."
                });
            }
        });

        app.MapPost("api/dinos/activate", (ActivateStoredDinoRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                if (state.StoredDinos.FirstOrDefault(d => d.Id == request.StoredDinoId && d.PlayerId == caller.Id) is not { } stored)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "That stored dinosaur was not found.");
                if (stored.Status != StoredDinoStatus.Stored || caller.PendingSaleSlotNumbers.Contains(stored.SlotNumber))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "That dinosaur cannot be deployed now.");
                if (state.DinoOperations.Any(o => o.PlayerId == caller.Id && o.Status == DinoOperationStatus.Pending))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "Another dinosaur operation is still running.");
                var game = state.GameState.GetValueOrDefault(caller.SteamId);
                if (game is not { Online: true })
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "Join the server to deploy a dinosaur.");
                if (request.ExpectedActiveGameDinoId.Length > 0 && request.ExpectedActiveGameDinoId != game.GameDinoId)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "Your in-game dinosaur has changed. Refresh and try again.");
                var operation = Start(state, caller, DinoOperationType.Apply, stored.SlotNumber, state.DinoStorage.ReplacementCountdownSeconds, game);
                operation.StoredDinoId = stored.Id;
                operation.BeforeDeploymentRecord = JsonSerializer.Serialize(game, StandInJson.Options);
                stored.Status = StoredDinoStatus.ActivationPending;
                return Results.Ok(new DinoOperationResponse
                {
                    Success = true, OperationId = operation.Id, Status = operation.Status, CountdownSeconds = operation.CountdownSeconds,
                    Message = $"Deploying {stored.DisplayName} in {operation.CountdownSeconds} seconds."
                });
            }
        });

        app.MapGet("api/dinos/operations", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                return Results.Ok(state.DinoOperations.Where(o => o.PlayerId == caller.Id).ToArray());
            }
        });

        app.MapGet("api/dinos/operations/{operationId:guid}", (Guid operationId, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                state.AdvanceDinoOperations();
                if (state.DinoOperations.FirstOrDefault(o => o.Id == operationId && o.PlayerId == caller.Id) is not { } operation)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No such dinosaur operation.");
                var remaining = operation.RequestedOn.AddSeconds(operation.CountdownSeconds) - DateTime.UtcNow;
                return Results.Ok(new DinoOperationStatusResponse
                {
                    Found = true, OperationId = operation.Id, Type = operation.Type, Status = operation.Status,
                    CountdownSeconds = operation.CountdownSeconds, RemainingSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds)),
                    Message = operation.FailureReason
                });
            }
        });

        app.MapGet("api/dinos/slay", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync) return Results.Ok(SlayStatus(state, caller));
        });

        app.MapPost("api/dinos/slay", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                var status = SlayStatus(state, caller);
                if (!status.IsAvailable)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, status.Message);
                var game = state.GameState[caller.SteamId];
                var species = game.DinosaurSpecies;
                // The game kills the dinosaur; the player goes back to character selection.
                game.GameDinoId = "";
                game.DinosaurSpecies = "";
                game.NextSlayUtc = DateTimeOffset.UtcNow + state.SlayCooldown;
                return Results.Ok(new DinosaurSlayResult { Success = true, Message = $"Your {species} was slain.", Status = SlayStatus(state, caller) });
            }
        });
    }

    private static DinoOperation Start(StandInState state, StandInAccount caller, DinoOperationType type, int slot, int countdown, PlayerGameState game)
    {
        var now = DateTime.UtcNow;
        var operation = new DinoOperation
        {
            Id = Guid.NewGuid(), PlayerId = caller.Id, SlotNumber = slot, GamePlayerId = caller.SteamId, Type = type,
            Status = DinoOperationStatus.Pending, CountdownSeconds = countdown, ExpectedGameDinoId = game.GameDinoId,
            StartingWorldX = game.GameX, StartingWorldY = game.GameY, StartingWorldZ = game.GameZ,
            DispatchStarted = true, RequestedOn = now, CountdownStartedOn = now, LastUpdated = now
        };
        state.DinoOperations.Add(operation);
        return operation;
    }

    private static DinosaurSlayStatus SlayStatus(StandInState state, StandInAccount caller)
    {
        var game = state.GameState.GetValueOrDefault(caller.SteamId);
        var next = game?.NextSlayUtc is { } at && at > DateTimeOffset.UtcNow ? at : (DateTimeOffset?)null;
        var spawned = StandInState.IsSpawned(game);
        return new DinosaurSlayStatus
        {
            IsGameIntegrationReady = true,
            IsSpawned = spawned,
            NextAvailableUtc = next,
            RemainingSeconds = next is { } until ? (int)Math.Ceiling((until - DateTimeOffset.UtcNow).TotalSeconds) : 0,
            IsAvailable = spawned && next is null,
            Message = !spawned ? "Spawn into the server to use Slay." : next is null ? "Slay is ready." : "Slay is cooling down."
        };
    }
}

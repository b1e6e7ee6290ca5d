using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Evolution.Shared.Auth;
using Evolution.Shared.Models;
using Evolution.Shared.Rewards;
using Evolution.Shared.Seasons;
using EvolutionApi;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Tests;

public class AdminTests
{
    /// <summary>
    /// Seeded Steam ids. The tests treat Owner as the owner, Admin as the admin whose actions are
    /// logged as braterix, and Player and Player2 as plain players.
    /// </summary>
    private const string Owner = "76561190000000002", Admin = "76561190000000001", Player = "76561190000000003", Player2 = "76561190000000004";

    /// <summary>
    /// The xUnit test's token, so the waits and API calls stop when the run is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// Waits for what a view model loads on its own.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // Polls every 25 ms. The assertion turns a condition that never comes true into a failure
        // after the given seconds instead of a hang.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the view model.");
            await Task.Delay(25, Ct);
        }
    }

    [Fact]
    public async Task AnAdminGrantsAndDeductsEvoCoinsAndTheLedgerShowsBoth()
    {
        await using var backend = await StandInBackend.StartAsync();
        var coins = new AdminEvoCoinsViewModel(backend.SignIn(Admin).Api);
        // The view model loads its account list by itself. Waiting for five accounts and IsBusy
        // false makes sure that load has finished before the search filter is applied.
        await Until(() => coins.Accounts.Count == 5 && !coins.IsBusy);

        // The search narrows the list to one account, so Assert.Single both checks the filter and
        // picks player2.
        coins.SearchText = "player2";
        coins.SelectedAccount = Assert.Single(coins.Accounts);
        coins.Amount = "250";
        await coins.GrantCommand.ExecuteAsync(null);
        // player2 starts at 50, so 50 + 250 = 300. The deduction below then gives 300 - 100 = 200.
        Assert.Equal("Granted 250 Evo Coins to player2. New balance: 300.", coins.StatusMessage);
        coins.Amount = "100";
        coins.Reason = "Refund reversal";
        await coins.DeductCommand.ExecuteAsync(null);
        Assert.Equal("Subtracted 100 Evo Coins from player2. New balance: 200.", coins.StatusMessage);
        Assert.Equal(200, coins.SelectedAccount!.Balance);

        var audit = new OwnerAuditViewModel(backend.SignIn(Owner).Api);
        // Waiting for the summary count shows the audit view model has finished its own load
        // before a category is chosen.
        await Until(() => audit.Summary.RegisteredPlayers == 5);
        audit.SelectedCategory = "Evo Coins";
        // The newest event comes first: the deduction with its signed -100 and the typed reason,
        // then the grant, which carries "Admin wallet adjustment" even though no Reason was typed
        // before it.
        Assert.Equal(["Deduct Evo Coins:-100:200:Refund reversal", "Grant Evo Coins:250:300:Admin wallet adjustment"],
            audit.Events.Select(e => $"{e.ActionDisplay}:{e.Amount}:{e.BalanceAfter}:{e.Details}"));
        Assert.All(audit.Events, e => Assert.Equal("braterix", e.ActorUsername));
    }

    [Fact]
    public async Task WalletAdjustmentsOutOfRangeOrUnfundedAreRefused()
    {
        await using var backend = await StandInBackend.StartAsync();
        var api = backend.SignIn(Admin).Api;
        var coins = new AdminEvoCoinsViewModel(api);
        await Until(() => coins.Accounts.Count == 5 && !coins.IsBusy);
        coins.SelectedAccount = coins.Accounts.Single(a => a.SteamId == Player2);

        // 1,000,001 is one past the upper bound named in the refusal message.
        coins.Amount = "1000001";
        await coins.GrantCommand.ExecuteAsync(null);
        Assert.Equal("Enter a grant from 1 to 1,000,000 Evo Coins.", coins.StatusMessage);
        coins.Amount = "10";
        // A reason made only of whitespace counts as missing for a deduction.
        coins.Reason = " ";
        await coins.DeductCommand.ExecuteAsync(null);
        Assert.Equal("Enter a reason for the coin deduction.", coins.StatusMessage);

        // The backend keeps the same limits for any client, and never takes more than the wallet holds.
        Assert.False((await api.GrantAdminEvoCoinsAsync(new() { SteamId = Player2, Amount = 0, Reason = "x" }, Ct)).Succeeded);
        // Player2 holds 50, so 51 is more than the wallet has, and the error names the 50
        // available.
        Assert.Contains("only 50", (await api.DeductAdminEvoCoinsAsync(new() { SteamId = Player2, Amount = 51, Reason = "x" }, Ct)).Error);
        // A player-role session is refused the admin account list.
        Assert.False((await backend.SignIn(Player).Api.GetAdminEvoCoinAccountsAsync(Ct)).Succeeded);
        // Read under the lock to confirm that none of the refused calls moved the wallet from its
        // seeded 50.
        lock (backend.State.Sync) Assert.Equal(50, backend.State.Wallets[Player2]);
    }

    [Fact]
    public async Task AnAdminSetsTheSeasonForEveryone()
    {
        await using var backend = await StandInBackend.StartAsync();
        var seasons = new SeasonalDecorationsViewModel(backend.SignIn(Admin).Api);
        // Apply cannot run until RefreshAsync has loaded the current season.
        Assert.False(seasons.ApplyCommand.CanExecute(null));
        await seasons.RefreshAsync();

        seasons.SelectedSeason = DecorationSeasons.Halloween;
        await seasons.ApplyCommand.ExecuteAsync(null);

        Assert.StartsWith("Halloween applied.", seasons.Status);
        // A different account reads the season, showing it is stored for every user rather than
        // for the admin alone.
        var seen = await backend.SignIn(Player).Api.GetSeasonalDecorationsAsync(Ct);
        Assert.Equal(DecorationSeasons.Halloween, seen.Value!.Season);
    }

    [Fact]
    public async Task TheOwnerChangesARoleAndTheOldSessionNoLongerWorks()
    {
        await using var backend = await StandInBackend.StartAsync();
        var owner = backend.SignIn(Owner).Api;
        var player = backend.SignIn(Player).Api;

        Assert.True(await owner.UpdateOwnerUserRoleAsync(Player, UserRole.Admin, Ct));

        Assert.Equal(UserRole.Admin, (await owner.GetOwnerUsersAsync(Ct)).Single(u => u.SteamId == Player).Role);
        // The session opened before the promotion is rejected even on a player route, so a role
        // change ends existing tokens.
        Assert.False((await player.GetDinoStorageAccessAsync(Ct)).Succeeded);
        // A fresh sign-in carries the new Admin role and reaches an admin route.
        Assert.True((await backend.SignIn(Player).Api.GetAdminEvoCoinAccountsAsync(Ct)).Succeeded);
    }

    [Fact]
    public async Task OnlyThePrimaryOwnerAppointsOrRemovesOwners()
    {
        await using var backend = await StandInBackend.StartAsync();
        var owner = backend.SignIn(Owner).Api;
        // From here on Admin is an owner too, but not the primary one.
        Assert.True(await owner.UpdateOwnerUserRoleAsync(Admin, UserRole.Owner, Ct));
        var coOwner = backend.SignIn(Admin).Api;

        var seen = await coOwner.GetOwnerUsersAsync(Ct);
        // The tuples are (CanChangeRole, CanAssignOwner). A co-owner may change nothing about the
        // primary owner, and may change a player's role but not make anyone an owner.
        Assert.Equal((false, false), seen.Where(u => u.SteamId == Owner).Select(u => (u.CanChangeRole, u.CanAssignOwner)).Single());
        Assert.Equal((true, false), seen.Where(u => u.SteamId == Player).Select(u => (u.CanChangeRole, u.CanAssignOwner)).Single());
        Assert.False(await coOwner.UpdateOwnerUserRoleAsync(Owner, UserRole.Player, Ct));
        Assert.False(await coOwner.UpdateOwnerUserRoleAsync(Player, UserRole.Owner, Ct));
        Assert.True(await coOwner.UpdateOwnerUserRoleAsync(Player, UserRole.Admin, Ct));
        // A player reaches no owner route.
        Assert.Empty(await backend.SignIn(Player2).Api.GetOwnerUsersAsync(Ct));
        Assert.False((await backend.SignIn(Player2).Api.GetOwnerAuditAsync(Ct)).Succeeded);
    }

    [Fact]
    public async Task ServerControlsGrantedToAnAdminShowOnTheirNextPermissionCheck()
    {
        await using var backend = await StandInBackend.StartAsync();
        var hub = new AdminControlViewModel(backend.SignIn(Admin).Api);
        await hub.RefreshAccessAsync();
        // The hub reads server-control access on each RefreshAccessAsync, so the grant below shows
        // only after the second refresh.
        Assert.False(hub.CanControlServer);

        var granted = await backend.SignIn(Owner).Api.SetServerControlAccessAsync(Admin, true, Ct);
        Assert.True(granted.Value!.Allowed);
        await hub.RefreshAccessAsync();

        Assert.True(hub.CanControlServer);
        Assert.True((await backend.SignIn(Admin).Api.GetOwnerServerControlAsync(Ct)).Succeeded);
        // Server control can be granted to an admin but is refused for a player account.
        Assert.False((await backend.SignIn(Owner).Api.SetServerControlAccessAsync(Player, true, Ct)).Succeeded);
    }

    [Fact]
    public async Task TheOwnerSavesTheNormalCoinRateAndStartsATimedEvent()
    {
        await using var backend = await StandInBackend.StartAsync();
        var server = new OwnerServerViewModel(backend.SignIn(Owner).Api);
        await server.RefreshCommand.ExecuteAsync(null);
        // The seeded normal rate is 50 coins per verified game hour.
        Assert.Equal("Normal rate: 50 coins per verified game hour.", server.CoinMessage);

        server.HourlyCoins = 80;
        await server.SaveCoinsCommand.ExecuteAsync(null);
        Assert.Equal("Normal rate: 80 coins per verified game hour.", server.CoinMessage);
        server.HourlyCoins = 200;
        server.EventHours = 2;
        // The event runs HourlyCoins 200 for EventHours 2, and its message says the rate falls
        // back to the saved 80 afterwards.
        await server.StartCoinEventCommand.ExecuteAsync(null);

        Assert.StartsWith("Event: 200 coins/hour until", server.CoinMessage);
        Assert.EndsWith("Then returns to 80 coins/hour.", server.CoinMessage);
        // A save built on an old revision is refused.
        Assert.False((await backend.SignIn(Owner).Api.SetHourlyCoinRateAsync(new(10, 1), Ct)).Succeeded);
    }

    [Fact]
    public async Task ARestartWithSettingsWritesThemAndARepeatedRequestActsOnce()
    {
        await using var backend = await StandInBackend.StartAsync();
        lock (backend.State.Sync) backend.State.RestartDuration = TimeSpan.Zero;
        var api = backend.SignIn(Owner).Api;
        var server = new OwnerServerViewModel(api);
        await server.RefreshCommand.ExecuteAsync(null);
        Assert.True(server.CanEdit);

        server.Day = 60;
        // SaveRestart only prepares a confirmation that lists each changed setting, here the day
        // length from the seeded 45 to 60 minutes. ConfirmCommand is what applies it.
        server.SaveRestartCommand.Execute(null);
        Assert.True(server.ShowConfirmation);
        Assert.Contains("Day length: 45 → 60 minutes", server.Confirmation);
        await server.ConfirmCommand.ExecuteAsync(null);

        Assert.Equal("Settings saved and restart started. All players were disconnected.", server.ControlMessage);
        // Editing stays off while the restart is in progress.
        Assert.False(server.CanEdit);
        lock (backend.State.Sync)
        {
            var control = backend.State.ServerControl;
            // The stored settings already hold the new 60-minute day while the restart is still
            // working.
            Assert.Equal(("restarting", "working", 60m), (control.State, control.OperationState, control.Settings!.ServerDayLengthMinutes));
        }

        // RequestId and the current Revision are fixed once, and the same request object is sent
        // twice.
        var request = new OwnerServerRestartRequest { RequestId = Guid.NewGuid(), Confirmed = true, Revision = (await api.GetOwnerServerControlAsync(Ct)).Value!.Revision };
        Assert.True((await api.RestartOwnerServerAsync(request, Ct)).Succeeded);
        Assert.True((await api.RestartOwnerServerAsync(request, Ct)).Succeeded);
        // There are two Server audit entries: one for the confirmed settings restart and one for
        // the repeated request. The duplicate RequestId was therefore acted on once.
        lock (backend.State.Sync) Assert.Equal(2, backend.State.AuditLog.Count(e => e.Category == "Server"));
    }

    [AvaloniaFact]
    public async Task APlayerBuysRenamesStoresDeploysAndDeletes()
    {
        await using var backend = await StandInBackend.StartAsync();
        lock (backend.State.Sync)
        {
            // With both countdowns at zero, store and deploy finish before each command's task
            // completes, so the asserts right after can see the result.
            backend.State.DinoStorage.StorageCountdownSeconds = 0;
            backend.State.DinoStorage.ReplacementCountdownSeconds = 0;
        }
        var (api, session) = backend.SignIn(Player);
        using var storage = new MyDinosaursViewModel(api, session);
        await Until(() => !storage.IsBusy && storage.Balance == 1000);
        var slot3 = storage.StorageSlots.Single(s => s.Number == 3);

        await slot3.PurchaseCommand.ExecuteAsync(null);
        Assert.True(slot3.IsOwned);
        // Player starts with 1000 and the slot takes all of it, which matches the 1,000 price
        // named in the Player2 test.
        Assert.Equal(0, storage.Balance);
        slot3.RenameCommand.Execute(null);
        slot3.NameDraft = " Night shift ";
        await slot3.SaveRenameCommand.ExecuteAsync(null);
        // The title shows the name with its surrounding spaces trimmed.
        Assert.Equal("Slot 3 · Night shift", slot3.Title);

        // ActionCommand alternates. The first press stores the live dinosaur and clears its game
        // id, and the second deploys it back and restores the species in the game state.
        await slot3.ActionCommand.ExecuteAsync(null);
        Assert.Equal("Carnotaurus", slot3.StoredDino?.DinosaurType);
        lock (backend.State.Sync) Assert.Equal("", backend.State.GameState[Player].GameDinoId);
        await slot3.ActionCommand.ExecuteAsync(null);
        Assert.Null(slot3.StoredDino);
        lock (backend.State.Sync) Assert.Equal("Carnotaurus", backend.State.GameState[Player].DinosaurSpecies);

        // The dinosaur is stored again. Delete then needs two presses: after the first the
        // dinosaur is still there, and the second removes it, which the backend list confirms.
        await slot3.ActionCommand.ExecuteAsync(null);
        await slot3.DeleteCommand.ExecuteAsync(null);
        Assert.NotNull(slot3.StoredDino);
        await slot3.DeleteCommand.ExecuteAsync(null);
        Assert.Null(slot3.StoredDino);
        Assert.Empty((await api.GetStoredDinosAsync(Ct)).Value!.Where(d => d.SlotNumber == 3));
    }

    [AvaloniaFact]
    public async Task AnUnfinishedStoreIsResumedWhenTheStoragePageOpens()
    {
        await using var backend = await StandInBackend.StartAsync();
        // A 2-second countdown leaves the store unfinished when the page opens.
        lock (backend.State.Sync) backend.State.DinoStorage.StorageCountdownSeconds = 2;
        var (api, session) = backend.SignIn(Player);
        // The store is started through the API alone, with no view model open.
        Assert.True((await api.StoreDinoAsync(1, Player, Ct)).Succeeded);

        using var storage = new MyDinosaursViewModel(api, session);
        // No command runs here; the page finishes the pending store on its own once it loads.
        await Until(() => storage.StorageSlots.Single(s => s.Number == 1).StoredDino is not null);
        Assert.Equal("Deploy Dinosaur", storage.StorageSlots.Single(s => s.Number == 1).ActionButtonText);
    }

    [AvaloniaFact]
    public async Task StorageRefusesASlotWithoutCoinsAndAStoreWhileNotSpawned()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player2);
        using var storage = new MyDinosaursViewModel(api, session);
        // Player2's seeded 50 coins.
        await Until(() => !storage.IsBusy && storage.Balance == 50);
        var slot2 = storage.StorageSlots.Single(s => s.Number == 2);
        // Slot 2 is removed from Player2 directly in the state, then the view model reloads so the
        // slot shows as not owned.
        lock (backend.State.Sync) backend.State.FindAccount(Player2)!.OwnedSlotNumbers.Remove(2);
        await storage.RefreshStoredDinosaursCommand.ExecuteAsync(null);

        await slot2.PurchaseCommand.ExecuteAsync(null);
        Assert.False(slot2.IsOwned);
        Assert.Contains("costs 1,000 Evo Coins; you have 50", storage.StorageStatusMessage);

        // Player2 is a player the game has not seen, so a store from slot 1 is refused with a
        // prompt to spawn.
        await storage.StorageSlots.Single(s => s.Number == 1).ActionCommand.ExecuteAsync(null);
        Assert.Contains("Spawn into the server", storage.StorageStatusMessage);
    }

    [AvaloniaFact]
    public async Task SlayKillsTheDinosaurOnceAndStartsTheCooldown()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player);
        using var storage = new MyDinosaursViewModel(api, session);
        // Slay becomes usable once the view model has loaded the player's game state.
        await Until(() => storage.SlayCommand.CanExecute(null));

        // The first press only arms a confirmation; the second performs the slay.
        await storage.SlayCommand.ExecuteAsync(null);
        Assert.Equal("Confirm Slay", storage.SlayButtonText);
        await storage.SlayCommand.ExecuteAsync(null);

        // After the slay, the page asks the player to spawn again and Slay is disabled.
        Assert.Equal("Spawn into the server to use Slay", storage.SlayAvailabilityText);
        Assert.False(storage.SlayCommand.CanExecute(null));
        // The cooldown end lies about 30 minutes ahead; comparing against 29 leaves room for the
        // time the test itself takes.
        lock (backend.State.Sync) Assert.True(backend.State.GameState[Player].NextSlayUtc > DateTimeOffset.UtcNow.AddMinutes(29));
        // FormatRemaining is static and takes both times, so the cooldown text can be checked
        // without the view model.
        Assert.Equal("Slay available in 30 minutes", MyDinosaursViewModel.FormatRemaining(backend.State.GameState[Player].NextSlayUtc, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task TheDailySpinPaysOnceADay()
    {
        await using var backend = await StandInBackend.StartAsync();
        // With one prize in the list, the spin has a single outcome, the +100 checked below.
        lock (backend.State.Sync) backend.State.DailyWheelPrizes = [new DailyWheelPrize(100, 100)];
        var api = backend.SignIn(Player).Api;
        using var spin = new DailySpinViewModel(api);
        await Until(() => spin.CanSpin);

        await spin.SpinCommand.ExecuteAsync(null);

        Assert.Equal("+100 Evo Coins", spin.PrizeText);
        // 1000 + 100 = 1,100.
        Assert.Equal("1,100 Evo Coins", spin.BalanceText);
        Assert.False(spin.CanSpin);
        var wheel = (await api.GetDailyWheelAsync(Ct)).Value!;
        // A new RequestId for the same day is refused.
        Assert.False((await api.SpinDailyWheelAsync(new DailySpinRequest { RequestId = Guid.NewGuid(), Day = wheel.Day }, Ct)).Succeeded);
        // A retried request gets the same receipt and is not paid twice.
        var retried = await api.SpinDailyWheelAsync(new DailySpinRequest { RequestId = wheel.Receipt!.RequestId, Day = wheel.Day }, Ct);
        // The retry returns the first receipt's id, and the balance is still 1,100.
        Assert.Equal((wheel.Receipt.Id, 1100), (retried.Value!.Receipt!.Id, retried.Value.Balance));
        // A player the game has never seen cannot spin yet.
        Assert.False((await backend.SignIn(Player2).Api.GetDailyWheelAsync(Ct)).Value!.CanSpin);
    }

    /// <summary>
    /// A log sink installed while the views are open. It keeps binding warnings and errors as text
    /// for the final assertion.
    /// </summary>
    private sealed class BindingErrors : ILogSink
    {
        public readonly List<string> Messages = [];
        /// <summary>
        /// Only messages at Warning or above from the Binding area are collected.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // The skin admin pages these hubs host are the skin area's, with their own test.
            if (source is ILogical control && control.GetSelfAndLogicalAncestors().Any(c => c is AdminSkinGrantView or SkinManagementView or SkinCatalogEditorView or SkinVaultView or SkinAssignmentsView))
                return;
            // The same IsEnabled filter applies here, so other areas and lower levels are dropped
            // even if they are passed in.
            if (IsEnabled(level, area)) Messages.Add($"{source}: {messageTemplate} {string.Join(" | ", propertyValues)}");
        }
    }

    [AvaloniaFact]
    public async Task EveryAdminOwnerStorageAndSpinPageOpensWithoutABindingError()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (owner, ownerSession) = backend.SignIn(Owner);
        var (player, playerSession) = backend.SignIn(Player);
        // Player gets a ledger entry before the pages open.
        Assert.True((await owner.GrantAdminEvoCoinsAsync(new() { SteamId = Player, Amount = 5, Reason = "Welcome" }, Ct)).Succeeded);
        var errors = new BindingErrors();
        // The process-wide sink is swapped for this test and put back in finally, so later tests
        // log as before.
        var previous = Logger.Sink;
        Logger.Sink = errors;
        try
        {
            // Each page gets the view model it is built for: the owner pages use the owner's
            // client and session, and storage and spin use the player's.
            Control[] pages =
            [
                new AdminControlView { DataContext = new AdminControlViewModel(owner) },
                new OwnerManagementView { DataContext = new OwnerManagementViewModel(owner, ownerSession) },
                new MyDinosaursView { DataContext = new MyDinosaursViewModel(player, playerSession) },
                new DailySpinOverlay(new DailySpinViewModel(player))
            ];
            foreach (var page in pages)
            {
                // Showing the page in a window attaches it, so its bindings are evaluated.
                var window = new Window { Content = page, Width = 1400, Height = 1000 };
                window.Show();
                await Settle();
                // Every tab the account sees, so each nested page and its loaded rows are realized.
                foreach (var tabs in page.GetLogicalDescendants().OfType<TabControl>().ToList())
                    foreach (var tab in tabs.Items.OfType<TabItem>().Where(tab => tab.IsVisible).ToList())
                    {
                        // Selecting each visible tab in turn builds that tab's content, which
                        // brings in bindings on pages that are not shown first.
                        tabs.SelectedItem = tab;
                        await Settle();
                    }
                // The window is closed and the view model disposed, where it is IDisposable,
                // before the next page opens.
                window.Close();
                (page.DataContext as IDisposable)?.Dispose();
            }
        }
        finally
        {
            Logger.Sink = previous;
        }
        Assert.Empty(errors.Messages);

        static async Task Settle()
        {
            // Ten rounds of a 40 ms delay and a dispatcher run, about 400 ms per call, let async
            // loads finish and their UI updates apply.
            for (var i = 0; i < 10; i++)
            {
                await Task.Delay(40, Ct);
                Dispatcher.UIThread.RunJobs();
            }
        }
    }
}

/*
 * Exercises skin purchases, codes, refunds, accents, app themes, catalog editing and grants
 * against a fresh in-process backend for each test. Each test signs in a seeded account through
 * StandInBackend.SignIn and drives view models or EvolutionApiService calls. It checks the results
 * both on the view model and by reading the profile back from the backend. Many view models start
 * loading in their constructors, so tests poll with Until before acting. SkinPagesTests then opens
 * each skin page with its view model in a headless window and fails on any binding warning logged
 * while the pages and their tabs are shown.
 */
using Evolution.Shared.Skins;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Tests;

public class SkinsTests
{
    /// <summary>
    /// These are Steam IDs of seeded accounts that FindAccount resolves, and each test signs in the
    /// one whose role it needs.
    /// </summary>
    private const string Owner = "76561190000000002", Admin = "76561190000000001", Player = "76561190000000003", Player2 = "76561190000000004";

    /// <summary>
    /// xUnit's per-test token, so pending delays and calls stop when the test is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// View models load in the background from their constructors; this waits for what the page would show.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        // The condition is checked before each 20 ms pause, so a state that is already reached
        // returns at once; the assert fails after about 10 seconds of pauses.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "The view model did not reach the expected state.");
            await Task.Delay(20, Ct);
        }
    }

    /// <summary>
    /// Reads the signed-in account's profile fresh from the backend; Value is taken with the
    /// null-forgiving operator, so the call is assumed to succeed.
    /// </summary>
    private static async Task<SkinCommerceProfile> Profile(EvolutionApiService api) => (await api.GetSkinProfileAsync(Ct)).Value!;

    [Fact]
    public async Task APlayerBuysASkinWithCoinsAndCannotBuyWhatTheyCannotAfford()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Player);
        var store = new StoreViewModel(api);
        // The store loads in the background, so the test waits for items before picking one.
        await Until(() => store.Skins.Count > 0);

        var ember = store.Skins.Single(item => item.CatalogEntry.ItemId == "ember-wyrm");
        await ember.PurchaseCommand.ExecuteAsync(null);

        Assert.True(ember.IsOwned);
        // After buying ember-wyrm, the store's balance is expected to read 500.
        Assert.Equal(500, store.Balance);
        // A new collection view model sees the purchase, which shows that it reached the backend
        // and not only the store's own state.
        var collection = new CollectionViewModel(api);
        await Until(() => collection.Skins.Any(skin => skin.ItemId == "ember-wyrm"));

        var frost = store.Skins.Single(item => item.CatalogEntry.ItemId == "frost-fang");
        await frost.PurchaseCommand.ExecuteAsync(null);
        // With 500 left, buying frost-fang fails with a not-enough-coins message, and the balance
        // on the backend stays unchanged.
        Assert.False(frost.IsOwned);
        Assert.Contains("Not enough Evo Coins", store.StatusMessage);
        Assert.Equal(500, (await Profile(api)).Balance);
    }

    [Fact]
    public async Task APlayerEquipsAnOwnedSkin()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Player);
        var collection = new CollectionViewModel(api);
        await Until(() => collection.Skins.Count > 0);

        // ApplySkinAsync is awaited directly, and then both the message and the equipped ID stored
        // on the backend are checked.
        await collection.ApplySkinAsync(collection.Skins.Single(skin => skin.ItemId == "moss-back"));

        Assert.Equal("Moss Back is equipped on your dinosaur.", collection.StatusMessage);
        Assert.Equal("moss-back", (await Profile(api)).EquippedSkinId);
    }

    [Fact]
    public async Task ACodeGivesItsSkinOnceAndAnUnknownOrUsedCodeIsRefused()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Player);
        var redeem = new RedeemViewModel(api);
        var redeemed = 0;
        redeem.Redeemed += (_, _) => redeemed++;

        // The code is entered in lower case here and in upper case below, and the backend is
        // expected to treat both as the same code.
        redeem.Code = "evo-pump-king";
        await redeem.RedeemCommand.ExecuteAsync(null);
        // The Redeemed event is expected to fire exactly once on success.
        Assert.Equal(1, redeemed);
        Assert.Contains("pumpkin-king", (await Profile(api)).OwnedSkinIds);

        var (otherApi, _) = backend.SignIn(Player2);
        // A second account is refused for the used code as already used, and for an unknown code
        // as not valid, and no skin is given.
        Assert.Contains("already been used", (await otherApi.RedeemSkinCodeAsync("EVO-PUMP-KING", Ct)).Error);
        Assert.Contains("not valid", (await otherApi.RedeemSkinCodeAsync("EVO-NOPE-0000", Ct)).Error);
        Assert.DoesNotContain("pumpkin-king", (await Profile(otherApi)).OwnedSkinIds);
    }

    [Fact]
    public async Task ARecentPurchaseIsRefundedUnlessItIsEquipped()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Player);
        Assert.True((await api.PurchaseSkinAsync("ocean-tide", Ct)).Succeeded);
        // Equipping the purchase is expected to block its refund until another skin is equipped.
        await api.EquipSkinAsync("ocean-tide", Ct);
        var reloads = 0;
        // The callback counts reloads, so the test can check that a refund triggers exactly one
        // reload.
        var refunds = new SkinRefundsViewModel(api, () => reloads++, demoMode: false);
        await Until(() => refunds.Purchases.Count == 1);
        Assert.False(refunds.CanRefund);
        Assert.Contains("Currently equipped", refunds.Purchases[0].BlockedReason);

        // RefreshAsync reloads the list so that it reflects the newly equipped skin before the
        // refund is made.
        await api.EquipSkinAsync("moss-back", Ct);
        await refunds.RefreshAsync();
        await refunds.RefundAsync(refunds.Purchases[0].PurchaseId);

        Assert.Empty(refunds.Purchases);
        Assert.Equal(1, reloads);
        var profile = await Profile(api);
        // The refund is expected to bring the balance back to 1000 and to remove the skin from the
        // owned list.
        Assert.Equal(1000, profile.Balance);
        Assert.DoesNotContain("ocean-tide", profile.OwnedSkinIds);
    }

    [Fact]
    public async Task AccentsUnlockOnceForTheirPriceThenPresetsApplyTogether()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Owner);
        // Saving an accent before accents are unlocked is refused.
        var locked = await api.SaveAccentAsync("teeth", 1, "Bone", "#EEE8D5", Ct);
        Assert.False(locked.Succeeded);

        // After paying 2000 to unlock, the owner's balance is expected to be 8000, and a second
        // unlock is refused.
        var unlocked = await api.PurchaseAccentsAsync(2000, Ct);
        Assert.True(unlocked.Value!.Unlocked);
        Assert.Equal(8000, unlocked.Value.Balance);
        Assert.False((await api.PurchaseAccentsAsync(2000, Ct)).Succeeded);

        // Slot 2 is saved for all three channels, so the preset (2, 2, 2) applies. The preset (2,
        // 2, 3) names a slot that was never saved in this test and is expected to be refused.
        foreach (var channel in new[] { "teeth", "claws", "mouth" })
            await api.SaveAccentAsync(channel, 2, "Ember", "#D96616", Ct);
        var applied = await api.ApplyAccentCombinationAsync(2, 2, 2, Ct);
        Assert.True(applied.Value!.Succeeded);
        Assert.False((await api.ApplyAccentCombinationAsync(2, 2, 3, Ct)).Succeeded);
    }

    [Fact]
    public async Task AnAppThemeIsBoughtOnlyAfterConfirmingAndThenShowsAsOwned()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player);
        var themes = new AppThemesViewModel(api, session, new AppThemePreferences(Path.Combine(Directory.CreateTempSubdirectory().FullName, "app-themes.json")));
        await themes.ReloadAsync();

        // The first choice only marks the theme as awaiting confirmation, and the balance stays at
        // 1000, so nothing is charged yet.
        await themes.ChooseAsync("ice-blue");
        Assert.Equal("ice-blue", themes.Confirming);
        Assert.Equal(1000, (await Profile(api)).Balance);

        // The confirmed purchase itself (the second click) applies the theme, which needs the app's UI thread.
        var bought = await api.PurchaseAppThemeAsync("ice-blue", themes.Themes.Single(theme => theme.Id == "ice-blue").Price, Ct);
        Assert.True(bought.Value!.Themes.Single(theme => theme.Id == "ice-blue").Owned);
        // After a reload, the view model shows the theme as owned and the balance after paying as
        // 500.
        await themes.ReloadAsync();
        Assert.True(themes.Themes.Single(theme => theme.Id == "ice-blue").Owned);
        Assert.Equal("500 Evo Coins", themes.BalanceText);
        // Buying a theme that is already owned is refused.
        Assert.False((await api.PurchaseAppThemeAsync("ice-blue", 500, Ct)).Succeeded);
    }

    [Fact]
    public async Task AnAdminCreatesACatalogSkinThatTheStoreThenSells()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Admin);
        var editor = new SkinCatalogEditorViewModel(api);
        await Until(() => editor.Skins.Count > 0);

        // NewSkinCommand starts a blank entry, and the fields set below are then saved.
        editor.NewSkinCommand.Execute(null);
        editor.Name = "Dune Runner";
        editor.Rarity = "Rare";
        editor.ReleaseStatus = "Live";
        editor.Colors = "#3B2A14, #5C4321, #8A6A3A, #B8925A, #DDBB85, #F5E1B8";
        await editor.SaveCommand.ExecuteAsync(null);

        // The item ID is expected to come from the name, so "Dune Runner" becomes dune-runner, and
        // the saved skin ends up selected.
        Assert.Equal("dune-runner", editor.SelectedSkin?.Entry.Skin.ItemId);
        var (playerApi, _) = backend.SignIn(Player);
        // A player's catalog then lists the new live skin as purchasable for 500.
        var sold = (await playerApi.GetSkinCatalogAsync(Ct)).Value!.Single(skin => skin.ItemId == "dune-runner");
        Assert.Equal((500, true), (sold.Price, sold.IsPurchasable));
    }

    [Fact]
    public async Task AnAdminGrantsASkinAndRemovesItAfterConfirming()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Admin);
        var (playerApi, _) = backend.SignIn(Player);
        var grant = new AdminSkinGrantViewModel(api);
        // Both lists load in the background, so the test waits until skins and recipients are both
        // present.
        await Until(() => grant.Skins.Count > 0 && grant.Recipients.Count > 0);
        grant.SelectedSkin = grant.Skins.Single(skin => skin.ItemId == "founders-flame");
        grant.SelectedRecipient = grant.Recipients.Single(account => account.SteamId == Player);

        await grant.GrantCommand.ExecuteAsync(null);
        Assert.Contains("founders-flame", (await Profile(playerApi)).OwnedSkinIds);

        // The first remove only arms a confirmation and leaves the skin owned; the second remove
        // takes it away.
        await grant.RemoveGrantCommand.ExecuteAsync(null);
        Assert.Contains("founders-flame", (await Profile(playerApi)).OwnedSkinIds);
        await grant.RemoveGrantCommand.ExecuteAsync(null);
        Assert.DoesNotContain("founders-flame", (await Profile(playerApi)).OwnedSkinIds);
    }

    [Fact]
    public async Task TheCodeGeneratorMakesTheChosenNumberOfCodesThatPlayersRedeem()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Admin);
        var generator = new SkinManagementViewModel(api);
        await Until(() => generator.VisibleSkins.Count > 0);
        generator.SelectedSkin = generator.VisibleSkins.Single(skin => skin.CatalogEntry.ItemId == "ember-wyrm");
        // With a quantity of 3, the codes come back in one string with one code per line.
        generator.CodeQuantity = 3;

        await generator.GenerateCodeCommand.ExecuteAsync(null);

        var codes = generator.GeneratedCode.Split(Environment.NewLine);
        // Three distinct values show that no code was repeated.
        Assert.Equal(3, codes.Distinct().Count());
        var (playerApi, _) = backend.SignIn(Player);
        // Redeeming one of the codes as a player gives that player the chosen skin.
        Assert.True((await playerApi.RedeemSkinCodeAsync(codes[1], Ct)).Succeeded);
        Assert.Contains("ember-wyrm", (await Profile(playerApi)).OwnedSkinIds);
    }

    [Fact]
    public async Task TheOwnerGivesAnAnimatedSkinToAnAdmin()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Owner);
        // The page is created with ownerPrismaticOnly, and its recipients load in the background.
        var animated = new SkinManagementViewModel(api, ownerPrismaticOnly: true);
        await Until(() => animated.Recipients.Count > 0);
        animated.SelectedSkin = animated.VisibleSkins.Single(skin => skin.CatalogEntry.ItemId == "omar-animated");
        animated.SelectedRecipient = animated.Recipients.Single(account => account.SteamId == Admin);

        await animated.GrantToCollectionCommand.ExecuteAsync(null);

        // The status is expected to name the skin's display name and the recipient's account name.
        Assert.Equal("Abyssal Tide was added to braterix's Collection.", animated.StatusMessage);
        Assert.Contains("omar-animated", (await Profile(backend.SignIn(Admin).Api)).OwnedSkinIds);

        // The local preview changes no live data, so it makes no code.
        Environment.SetEnvironmentVariable("EVOLUTION_PRISMATIC_CARD_PREVIEW", "1");
        // The variable is process-wide, so finally clears it even when an assert fails, which
        // keeps it from reaching other tests.
        try
        {
            var preview = new SkinManagementViewModel(api, ownerPrismaticOnly: true);
            await Until(() => preview.Recipients.Count > 0);
            await preview.GenerateCodeCommand.ExecuteAsync(null);
            // In preview mode, GeneratedCode stays empty and the status reports that no code was
            // made.
            Assert.Equal(("", "Local review only — no code was generated."), (preview.GeneratedCode, preview.StatusMessage));
        }
        finally
        {
            Environment.SetEnvironmentVariable("EVOLUTION_PRISMATIC_CARD_PREVIEW", null);
        }
    }

    [Fact]
    public async Task TheAdminHubsStreamerCatalogListsTheAdminSkinsTheAccountManages()
    {
        await using var backend = await StandInBackend.StartAsync();
        const string curator = "76561190000000000";
        // The backend's state is changed under State.Sync, as StandInBackend requires; the entry
        // makes the new account the one that manages this admin skin.
        lock (backend.State.Sync) backend.State.Skins.AdminSkinAssignees["braterix-forge"] = curator;
        var catalog = new AdminControlViewModel(backend.SignIn(curator).Api).StreamerCatalog;

        // A status that mentions manageable skins marks the end of loading, and then exactly one
        // skin is expected in the list.
        await Until(() => catalog.StatusMessage.Contains("manageable"));
        Assert.Equal("braterix-forge", Assert.Single(catalog.Skins).Entry.Skin.ItemId);
    }

    [Fact]
    public async Task TheOwnerAssignsAnAdminSkinToAnAdmin()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Owner);
        var assignments = new SkinAssignmentsViewModel(api);
        // LoadAsync is awaited directly instead of being polled with Until.
        await assignments.LoadAsync();
        assignments.SelectedSkin = assignments.Skins.Single(record => record.Skin.ItemId == "braterix-forge");
        // Clearing first means the assignment below starts from an unassigned skin, which shows as
        // an empty assignee.
        await assignments.ClearCommand.ExecuteAsync(null);
        Assert.Equal("", assignments.Skins.Single(record => record.Skin.ItemId == "braterix-forge").AssignedAdminSteamId);

        assignments.SelectedSkin = assignments.Skins.Single(record => record.Skin.ItemId == "braterix-forge");
        assignments.SelectedAdmin = assignments.Admins.Single(admin => admin.SteamId == Admin);
        await assignments.AssignCommand.ExecuteAsync(null);

        // Both the status and the record's assignee are expected to reflect the new admin.
        Assert.Equal("Forge Warden assigned to braterix.", assignments.Status);
        Assert.Equal(Admin, assignments.Skins.Single(record => record.Skin.ItemId == "braterix-forge").AssignedAdminSteamId);
    }

    [Fact]
    public async Task APlayerIsRefusedOnTheStaffAndOwnerSkinRoutes()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, _) = backend.SignIn(Player);

        // Each staff or owner route answers a player with an error that contains 403, and the
        // refused grant leaves the player without the skin.
        Assert.Contains("403", (await api.GetAdminSkinCatalogAsync(Ct)).Error);
        Assert.Contains("403", (await api.GrantSkinToPlayerAsync("frost-fang", Player, Ct)).Error);
        Assert.Contains("403", (await api.GetOwnerAdminSkinsAsync(Ct)).Error);
        Assert.DoesNotContain("frost-fang", (await Profile(api)).OwnedSkinIds);
    }
}

public class SkinPagesTests
{
    private const string Owner = "76561190000000002";

    /// <summary>
    /// Collects what Avalonia logs about bindings while a page is open.
    /// </summary>
    private sealed class BindingLog : Avalonia.Logging.ILogSink
    {
        public List<string> Errors { get; } = [];
        /// <summary>
        /// Only warnings or worse from the binding area are recorded, and everything else is
        /// dropped before any formatting.
        /// </summary>
        public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area) =>
            level >= Avalonia.Logging.LogEventLevel.Warning && area == Avalonia.Logging.LogArea.Binding;
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);
        /// <summary>
        /// Each kept entry names the source, the template and the values, so the final assertion
        /// message shows what went wrong.
        /// </summary>
        public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // A path that meets a null on its way (nothing selected yet) is a state, not an error.
            if (IsEnabled(level, area) && propertyValues.LastOrDefault() is not "Value is null.")
                lock (Errors) Errors.Add($"{source}: {messageTemplate} [{string.Join(", ", propertyValues)}]");
        }
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task EachSkinPageOpensWithItsViewModelWithoutBindingErrors()
    {
        await using var backend = await StandInBackend.StartAsync();
        // These are the same steps as StandInBackend.SignIn: issue a session for the owner, store
        // it in AuthSession, and send its token as a bearer header.
        var http = backend.CreateClient();
        var session = new AuthSession();
        var login = backend.State.IssueSession(backend.State.FindAccount(Owner)!);
        session.SetSession(login);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", login.AccessToken);
        var api = new EvolutionApiService(http, session, new SessionStorageService(Directory.CreateTempSubdirectory().FullName));
        // There are two editor view models: one stays idle and one is put into edit mode below, so
        // the editor view is bound in both states.
        var editing = new SkinCatalogEditorViewModel(api);
        var assignments = new SkinAssignmentsViewModel(api);
        var pages = new (Avalonia.Controls.Control View, object ViewModel)[]
        {
            (new Views.StoreView(), new StoreViewModel(api)),
            (new Views.CollectionView(), new CollectionViewModel(api)),
            (new Views.AdminSkinGrantView(), new AdminSkinGrantViewModel(api)),
            (new Views.SkinAssignmentsView(), assignments),
            (new Views.SkinManagementView(), new SkinManagementViewModel(api)),
            (new Views.SkinManagementView(), new SkinManagementViewModel(api, ownerPrismaticOnly: true)),
            (new Views.SkinCatalogEditorView(), new SkinCatalogEditorViewModel(api)),
            (new Views.SkinCatalogEditorView(), editing),
            (new Views.SkinVaultView(), new SkinVaultViewModel(api)),
            (new Views.AppThemeShopView(), new AppThemesViewModel(api, session, new AppThemePreferences(Path.Combine(Directory.CreateTempSubdirectory().FullName, "themes.json"))))
        };
        // The assignments page is loaded up front, and the wait covers the editor and store lists,
        // so the pages open with data.
        await assignments.LoadAsync();
        await SkinsTests.Until(() => editing.Skins.Count > 0 && pages.All(page => page.ViewModel is not StoreViewModel store || store.Skins.Count > 0));
        // Editing the first skin brings the editor's form bindings into play.
        editing.SelectedSkin = editing.Skins.First();
        editing.EditSelectedCommand.Execute(null);

        var log = new BindingLog();
        // The global log sink is swapped for the collector and restored in finally, so later tests
        // keep the usual logging.
        var previous = Avalonia.Logging.Logger.Sink;
        Avalonia.Logging.Logger.Sink = log;
        try
        {
            foreach (var (view, viewModel) in pages)
            {
                var window = new Avalonia.Controls.Window { Width = 1400, Height = 1000, Content = view, DataContext = viewModel };
                window.Show();
                // The 200 ms pause lets layout and bindings settle before the tabs are visited.
                await Task.Delay(200, TestContext.Current.CancellationToken);
                // Every tab of the page gets shown once (the collection's accents and refunds).
                foreach (var tabs in Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<Avalonia.Controls.TabControl>().ToList())
                {
                    for (var tab = 0; tab < tabs.ItemCount; tab++)
                    {
                        tabs.SelectedIndex = tab;
                        await Task.Delay(200, TestContext.Current.CancellationToken);
                    }
                }
                // Pending UI jobs are run before closing, so warnings raised late still reach the
                // log.
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                window.Close();
            }
        }
        finally
        {
            Avalonia.Logging.Logger.Sink = previous;
        }

        // The failure message lists each distinct binding error once.
        Assert.True(log.Errors.Count == 0, string.Join(Environment.NewLine, log.Errors.Distinct()));
    }
}

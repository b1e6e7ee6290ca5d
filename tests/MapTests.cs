using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using EvolutionApi;
using IsleCompanion.Configuration;
using IsleCompanion.Controls;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Tests;

public class MapTests
{
    private const string Player = "76561190000000003", Player2 = "76561190000000004", Admin = "76561190000000001";

    private static string TempDir() => Directory.CreateTempSubdirectory("map-tests-").FullName;

    private static MapViewModel MapFor(EvolutionApiService api, AuthSession session) =>
        new(api, new CurrentPlayerPositionCoordinator(api), new SettingsService(Path.Combine(TempDir(), "settings.json")), session.IsAdmin, session, new MapIconPreferences(TempDir()));

    /// <summary>
    /// Replaces the player's whole game state under the backend's lock. Without prime, all ten
    /// conditions are reported as unmet.
    /// </summary>
    private static void Report(StandInBackend backend, string steamId, string species, double gameX, double gameY, bool[]? prime = null)
    {
        lock (backend.State.Sync)
        {
            backend.State.GameState[steamId] = new PlayerGameState
            {
                Online = true, DinosaurSpecies = species, GameX = gameX, GameY = gameY, Growth = 0.5, Health = 1,
                PrimeConditions = prime ?? new bool[10], UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
    }

    [Fact]
    public async Task ThePlayersPositionComesFromTheGameServersReport()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player);
        Report(backend, Player, "Tenontosaurus", 1000, -2000);

        var position = await MapFor(api, session).LoadCurrentPlayerAsync();

        Assert.NotNull(position);
        Assert.Equal(("Tenontosaurus", 1000d, -2000d), (position.DinosaurSpecies, position.GameX, position.GameY));
    }

    [Fact]
    public async Task OnlyAnAdminWithTheOverlayOnSeesTheOtherPlayers()
    {
        await using var backend = await StandInBackend.StartAsync();
        Report(backend, Player2, "Stegosaurus", 500, 500);
        var (adminApi, adminSession) = backend.SignIn(Admin);
        var map = MapFor(adminApi, adminSession);

        // The overlay is off by default, so even an admin gets no players until it is enabled.
        Assert.Empty(await map.LoadAdminPlayersAsync());
        map.IsAdminOverlayEnabled = true;
        var players = await map.LoadAdminPlayersAsync();
        // The names are sorted before comparing, so the backend's list order does not matter.
        Assert.Equal(["player:Carnotaurus", "player2:Stegosaurus"], players.Select(p => p.PlayerName + ":" + p.DinosaurSpecies).Order());

        // Losing the admin role switches the overlay off; the backend refuses a player the list anyway.
        map.UpdatePermissions(false);
        Assert.False(map.IsAdminOverlayEnabled);
        Assert.Empty(await map.LoadAdminPlayersAsync());
        var (playerApi, _) = backend.SignIn(Player);
        Assert.Empty(await playerApi.GetAdminPlayersAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task BuyingAnIconTakesItsPriceAfterConfirmationAndSelectsIt()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player);
        var folder = TempDir();
        var icons = new MapIconsViewModel(api, session, new MapIconPreferences(folder));
        await icons.ReloadAsync();
        Assert.True(icons.IsReady);

        // The first choice only asks for confirmation and charges nothing; the wallet is still
        // 1000. The second choice buys the icon, taking the price: 1000 becomes 900.
        await icons.ChooseAsync("star");
        Assert.Equal("star", icons.Confirming);
        Assert.Equal(1000, backend.State.Wallets[Player]);
        await icons.ChooseAsync("star");

        Assert.Equal("star", icons.Selected);
        Assert.Equal(900, backend.State.Wallets[Player]);
        Assert.Contains(icons.Icons, icon => icon.Id == "star" && icon.Owned);
        // The choice is restored for the account on the next load.
        var again = new MapIconsViewModel(api, session, new MapIconPreferences(folder));
        await again.ReloadAsync();
        Assert.Equal("star", again.Selected);

        // Without enough coins the purchase is refused and the marker stays.
        var (poorApi, poorSession) = backend.SignIn(Player2);
        var poor = new MapIconsViewModel(poorApi, poorSession, new MapIconPreferences(TempDir()));
        await poor.ReloadAsync();
        // Confirm, then attempt the purchase. The wallet must stay at 50 and the marker at "dot".
        await poor.ChooseAsync("star");
        await poor.ChooseAsync("star");
        Assert.Equal("dot", poor.Selected);
        Assert.Contains("Not enough Evo Coins", poor.Status);
        Assert.Equal(50, backend.State.Wallets[Player2]);
    }

    /// <summary>
    /// Game coordinates of a point of the zone file's 1000 × 1003 space (GatewayMapConverter reversed).
    /// </summary>
    private static (double X, double Y) GameAt(double zoneX, double zoneY) =>
        ((zoneY * 1923 / 1003 - 1045.932795698925) / 0.001723118279569893, (zoneX * 1.92 - 871.9424460431654) / 0.001726618705035971);

    private static async Task Until(Func<bool> done, int seconds = 15)
    {
        // Polls every 50 ms, so seconds × 20 tries: 15 s gives 300 polls. The final assert checks
        // once more, so a condition met during the last delay still passes.
        for (var i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    private static (Window Window, MapView View) ShowMapPage(MapViewModel map)
    {
        var view = new MapView { DataContext = map };
        var window = new Window { Width = 1200, Height = 800, Content = view };
        // The window must be shown for layout and loading to run, so the markers get positions.
        window.Show();
        return (window, view);
    }

    [AvaloniaFact]
    public async Task TheMarkerSitsAtTheBackendPositionWithTheChosenIcon()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player);
        Report(backend, Player, "Carnotaurus", 120500, -84200);
        var map = MapFor(api, session);
        var (window, view) = ShowMapPage(map);
        var marker = view.FindControl<PlayerMapMarker>("PlayerMarker")!;

        await Until(() => marker.IsVisible);
        var expected = new GatewayMapConverter().Convert(120500, -84200);
        // Canvas Left and Top place the marker's corner. Adding half its size gives the centre,
        // which is compared to three decimal places.
        Assert.Equal(expected.X, Canvas.GetLeft(marker) + marker.Width / 2, 3);
        Assert.Equal(expected.Y, Canvas.GetTop(marker) + marker.Height / 2, 3);

        await Until(() => map.MapIcons!.IsReady);
        await map.MapIcons!.ChooseAsync("heart");
        Assert.Equal("heart", marker.IconId);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AWaypointIsSharedByTheMapPageAndTheOverlayAndCentredOnBoth()
    {
        // No backend is needed: the page and the overlay share this one MapViewModel, and the
        // waypoint lives there.
        var map = MapFor(new EvolutionApiService(new HttpClient(), new AuthSession(), new SessionStorageService(TempDir())), new AuthSession());
        var (window, view) = ShowMapPage(map);
        var overlay = new MapOverlayWindow(map);
        overlay.Show();
        var pageMarker = view.FindControl<Border>("WaypointMarker")!;
        var overlayMarker = overlay.FindControl<Border>("WaypointMarker")!;
        await Until(() => view.IsLoaded);

        map.SetWaypoint(600, 700);
        foreach (var marker in new[] { pageMarker, overlayMarker })
        {
            Assert.True(marker.IsVisible);
            // Both markers must be centred exactly on the waypoint's map coordinates.
            Assert.Equal((600d, 700d), (Canvas.GetLeft(marker) + marker.Width / 2, Canvas.GetTop(marker) + marker.Height / 2));
        }
        map.ClearWaypoint();
        Assert.False(pageMarker.IsVisible || overlayMarker.IsVisible);
        overlay.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void TheShippedZoneFileGivesEveryLayerItsZones()
    {
        Canvas migration = new(), patrol = new(), sanctuary = new();
        // The counts pin the shipped zone file: two migration zones, four patrol zones and one
        // sanctuary zone.
        GatewayZoneOverlayRenderer.Render(migration, patrol, sanctuary, 1920, 1923);
        Assert.Equal((2, 4, 1), (migration.Children.Count, patrol.Children.Count, sanctuary.Children.Count));
    }

    [AvaloniaFact]
    public async Task TheAdminOverlayShowsPlayersAtOnceAndFiltersBySpecies()
    {
        await using var backend = await StandInBackend.StartAsync();
        Report(backend, Player2, "Stegosaurus", 500, 500);
        var (api, session) = backend.SignIn(Admin);
        var (window, view) = ShowMapPage(MapFor(api, session));
        var markers = view.FindControl<Canvas>("AdminMarkerCanvas")!;

        view.FindControl<ToggleSwitch>("AdminOverlayToggle")!.IsChecked = true;
        // At once: well before the page's five-second refresh.
        await Until(() => markers.Children.Count == 2, 3);
        var species = view.FindControl<StackPanel>("SpeciesFilterList")!.Children.OfType<CheckBox>().ToList();
        Assert.Equal(["Carnotaurus", "Stegosaurus"], species.Select(box => (string)box.Tag!));
        // Unchecking the first species, Carnotaurus, must leave only the Stegosaurus marker.
        species[0].IsChecked = false;
        Assert.Equal("player2\nStegosaurus", ToolTip.GetTip(Assert.Single(markers.Children)));
        // Select All, with the last box already checked, selects all again.
        var selectAll = ((Panel)((Panel)species[0].Parent!.Parent!.Parent!).Children[1]).Children[0];
        selectAll.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Species: All", view.FindControl<Button>("SpeciesFilterButton")!.Content);

        view.FindControl<ToggleSwitch>("AdminOverlayToggle")!.IsChecked = false;
        Assert.Empty(markers.Children);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ThePrimeTrackerMergesServerConditionsWithZoneVisits()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Player);
        // The game confirms egg, fertility, no spasms and the patrol zones; the migration zones are counted here.
        bool[] conditions = [false, true, false, false, false, true, true, true, false, false];
        // This point lies outside the migration zones. The later lake point lies in one of them,
        // so the count reaches 1 of 2.
        var outside = GameAt(454, 545);
        Report(backend, Player, "Pteranodon", outside.X, outside.Y, conditions);
        PrimeTrackerOverlayWindow.ResetForDeployment();
        var tracker = new PrimeTrackerOverlayWindow(MapFor(api, session));
        tracker.Show();
        var progress = tracker.FindControl<TextBlock>("ProgressText")!;
        // Four entries of conditions are true, which the tracker shows as 4 / 5 game confirmed.
        await Until(() => progress.Text == "4 / 5 game confirmed");

        var lake = GameAt(750, 209);
        Report(backend, Player, "Pteranodon", lake.X, lake.Y, conditions);
        var migration = tracker.FindControl<TextBlock>("MigrationConditionText")!;
        await Until(() => migration.Text == "Migration Zones 1 / 2");
        Assert.Equal("Patrol Zones 4 / 4 (game confirmed)", tracker.FindControl<TextBlock>("PatrolConditionText")!.Text);
        tracker.Close();
    }

    private static SettingsViewModel SettingsPage(string path, EvolutionApiService api, AuthSession session, out IDisposable services)
    {
        var settings = new SettingsService(path);
        settings.Load();
        var voice = new VoiceControlService(settings);
        var hotkeys = new OverlayHotkeyService(MapFor(api, session), voice);
        var publisher = new MumblePositionPublisher(api, new CurrentPlayerPositionCoordinator(api), session, settings);
        // The page's services are disposed in the order listed when the caller's using block ends.
        services = new CompositeDisposable(hotkeys, voice, publisher);
        return new SettingsViewModel(settings, hotkeys, voice, publisher, api, session);
    }

    private sealed class CompositeDisposable(params IDisposable[] parts) : IDisposable
    {
        public void Dispose() { foreach (var part in parts) part.Dispose(); }
    }

    [AvaloniaFact]
    public void TheSettingsPageSavesHotkeysAndTheVoiceModeForTheNextStart()
    {
        var (api, session) = (new EvolutionApiService(new HttpClient(), new AuthSession(), new SessionStorageService(TempDir())), new AuthSession());
        var path = Path.Combine(TempDir(), "settings.json");
        var page = SettingsPage(path, api, session, out var services);
        using (services)
        {
            // Refused because Ctrl + Alt + P is already the other overlay's key. The status text
            // says so.
            Assert.False(page.AssignHotkey(isMap: true, 0x50, 0x3, "Ctrl + Alt + P"));
            Assert.Equal("That key is already assigned to the other overlay.", page.HotkeyStatus);
            Assert.True(page.AssignHotkey(isMap: true, 0x4B, 0x3, "Ctrl + Alt + K"));
            page.SetVoiceMode(openMic: true);
        }

        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))!;
        Assert.Equal((0x4B, "Ctrl + Alt + K", true, true), (saved.MapOverlayHotkeyVirtualKey, saved.MapOverlayHotkeyDisplay, saved.VoiceOpenMic, saved.VoiceSettingsEnabled));
        // A copy in a fresh folder means the second page reads only what the first one saved.
        var copy = Path.Combine(TempDir(), "settings.json");
        File.Copy(path, copy);
        var next = SettingsPage(copy, api, session, out services);
        using (services)
            Assert.Equal(("Ctrl + Alt + K", true, false), (next.MapHotkeyDisplay, next.IsOpenMic, next.IsPushToTalk));
    }

    private sealed class BindingErrors : ILogSink
    {
        public readonly List<string> Messages = [];
        /// <summary>
        /// Collects only binding messages at warning level or above.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        /// <summary>
        /// Forwards to the overload below with an empty argument list.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area)) Messages.Add($"{source}: {messageTemplate} {string.Join(", ", propertyValues)}");
        }
    }

    [AvaloniaFact]
    public async Task EveryPageAndWindowOfTheMapAreaOpensWithoutBindingErrors()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = backend.SignIn(Admin);
        var map = MapFor(api, session);
        var page = SettingsPage(Path.Combine(TempDir(), "settings.json"), api, session, out var services);
        var errors = new BindingErrors();
        // Logger.Sink is process-wide, so the previous sink is put back in finally even if a
        // window throws.
        var previous = Logger.Sink;
        Logger.Sink = errors;
        try
        {
            Window[] windows =
            [
                new() { Width = 1200, Height = 800, Content = new MapView { DataContext = map } },
                new() { Width = 1200, Height = 800, Content = new SettingsView { DataContext = page } },
                new MapOverlayWindow(map), new PrimeTrackerOverlayWindow(map), new DeafenOverlayWindow()
            ];
            foreach (var window in windows) window.Show();
            // Runs the queued dispatcher work, so bindings set up by Show are evaluated and any
            // errors are logged before the windows close.
            Dispatcher.UIThread.RunJobs();
            foreach (var window in windows) window.Close();
        }
        finally
        {
            Logger.Sink = previous;
            services.Dispose();
        }
        // Asserted only after the sink is restored, so a failure here cannot leave the test sink
        // installed.
        Assert.Empty(errors.Messages);
    }
}

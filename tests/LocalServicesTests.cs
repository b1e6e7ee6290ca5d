/*
 * Checks client services: settings defaults, theme colours and restore, the patch-notes marker,
 * shared position requests and the overlay windows. TempFile puts each file in a new temporary
 * folder, so no test sees another's settings, preferences or markers. Theme tests change the
 * process-wide accent and set it back to orange in finally, because later tests and views read the
 * same resources. The position test counts requests to the map endpoint with a delegating handler
 * placed in front of the real one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Evolution.Shared.Skins;
using EvolutionApi;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Tests;

public class LocalServicesTests
{
    /// <summary>
    /// Each call makes a new folder, so two files from one test end up in different folders.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("local-services-").FullName, name);

    [Fact]
    public void SettingsMissingOrNullInTheFileFallBackToTheirDefaults()
    {
        var path = TempFile("settings.json");
        // Explicit nulls fall back to defaults, and so do missing keys. A value that is present,
        // such as ShowDeafenOverlay false, is kept.
        File.WriteAllText(path, """{ "MapRefreshIntervalSeconds": null, "VoiceInputDeviceName": null, "ShowDeafenOverlay": false }""");
        var service = new SettingsService(path);
        service.Load();

        Assert.Equal(5, service.Settings.MapRefreshIntervalSeconds);
        Assert.Equal("System Default", service.Settings.VoiceInputDeviceName);
        Assert.Equal("Ctrl + Alt + M", service.Settings.MapOverlayHotkeyDisplay);
        Assert.False(service.Settings.ShowDeafenOverlay);
    }

    [AvaloniaFact]
    public void ApplyingAThemeRecoloursTheResourcesTheViewsBindTo()
    {
        var app = new Application();
        AppAccentPreview.Initialize(app);
        var border = new Border();
        // The border binds to the resource observable, so a theme change reaches it without
        // rebinding.
        border.Bind(Border.BackgroundProperty, app.GetResourceObservable("ThemeBrushD96616"));
        Assert.Equal(Color.Parse("#D96616"), ((ISolidColorBrush)border.Background!).Color);

        try
        {
            AppAccentPreview.Apply("ice-blue");
            var blue = ((ISolidColorBrush)border.Background!).Color;
            // Ice blue is checked only loosely, as having more blue than red.
            Assert.True(blue.B > blue.R, $"ice-blue shows {blue}");
            // ColorFor gives the current theme's colour for the orange hex as an 8-digit hex with
            // a leading '#'. Dropping the '#' lets it compare with the brush's ToUInt32 hex.
            Assert.Equal(blue.ToUInt32().ToString("X8"), AppAccentPreview.ColorFor("#D96616")[1..]);
        }
        finally
        {
            AppAccentPreview.Apply("orange");
        }

        Assert.Equal(Color.Parse("#D96616"), ((ISolidColorBrush)border.Background!).Color);
    }

    [AvaloniaFact]
    public async Task TheSavedThemeIsRestoredOnlyWhileTheAccountOwnsIt()
    {
        await using var backend = await StandInBackend.StartAsync();
        var http = backend.CreateClient();
        var session = new AuthSession();
        var storage = new SessionStorageService(Path.GetDirectoryName(TempFile("session.json")));
        Assert.True((await new AuthenticationService(http, session, storage).LoginAsync("braterix", "admin-pass")).Succeeded);
        var api = new EvolutionApiService(http, session, storage);
        var preferences = new AppThemePreferences(TempFile("app-themes.json"));
        // The saved choice is stored per Steam id.
        preferences.Save(session.SteamId, "ice-blue");

        try
        {
            await AppThemeSelection.RestoreAsync(api, session, preferences);
            // Before the purchase the account does not own ice-blue, so restore falls back to
            // orange despite the saved preference.
            Assert.Equal("orange", AppAccentPreview.SelectedThemeId);

            // After buying at the preset price, the same restore applies the saved theme.
            Assert.True((await api.PurchaseAppThemeAsync("ice-blue", AppThemeCatalog.PresetPrice)).Succeeded);
            await AppThemeSelection.RestoreAsync(api, session, preferences);
            Assert.Equal("ice-blue", AppAccentPreview.SelectedThemeId);
        }
        finally
        {
            AppAccentPreview.Apply("orange");
        }
    }

    [Fact]
    public void PatchNotesShowOncePerVersion()
    {
        var path = TempFile("patch-notes-seen.txt");
        Assert.True(new PatchNotesService(path).ShouldShow());
        // A new service instance each time shows that the seen state comes from the file.
        new PatchNotesService(path).MarkSeen();
        Assert.False(new PatchNotesService(path).ShouldShow());

        // An older version in the file makes the notes show again.
        File.WriteAllText(path, "0.0.1");
        Assert.True(new PatchNotesService(path).ShouldShow());
    }

    [Fact]
    public async Task CallersAskingAtTheSameTimeShareOnePositionRequest()
    {
        await using var backend = await StandInBackend.StartAsync();
        var counter = new PositionRequestCounter { InnerHandler = new HttpClientHandler() };
        var http = new HttpClient(counter) { BaseAddress = backend.BaseAddress };
        var session = new AuthSession();
        var storage = new SessionStorageService(Path.GetDirectoryName(TempFile("session.json")));
        Assert.True((await new AuthenticationService(http, session, storage).LoginAsync("braterix", "admin-pass")).Succeeded);
        lock (backend.State.Sync)
        {
            // Game state for the signed-in admin, so the map endpoint has a position to return.
            backend.State.GameState[session.SteamId] = new PlayerGameState { Online = true, DinosaurSpecies = "Utahraptor", GameX = 10, GameY = 20 };
        }

        var coordinator = new CurrentPlayerPositionCoordinator(new EvolutionApiService(http, session, storage));
        var positions = await Task.WhenAll(coordinator.GetForDisplayAsync(default), coordinator.GetForDisplayAsync(default));

        // The two concurrent calls shared one request and got the same result object; the later
        // call sends a new request.
        Assert.Equal(1, counter.Count);
        Assert.Same(positions[0], positions[1]);
        Assert.Equal(("Utahraptor", 20d), (positions[0]!.DinosaurSpecies, positions[0]!.GameY));
        await coordinator.GetForDisplayAsync(default);
        Assert.Equal(2, counter.Count);
    }

    [AvaloniaFact]
    public void AtMostOneLiveMapOverlayAndOnePrimeTrackerAreOpen()
    {
        var settings = new SettingsService(TempFile("settings.json"));
        settings.Load();
        var api = new EvolutionApiService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }, new AuthSession(), new SessionStorageService(Path.GetTempPath()));
        var map = new MapViewModel(api, new CurrentPlayerPositionCoordinator(api), settings, false);
        var open = new List<Window>();
        // Class handlers on every window's open and close events track which windows are on
        // screen. Disposing the handlers at the end removes them.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => open.Add(window));
        using var closed = Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => open.Remove(window));

        OverlayWindowManager.ShowMapOverlay(map);
        // The second ShowMapOverlay adds no window. The tracker is opened, toggled closed, then
        // toggled open again, leaving one of each window type.
        OverlayWindowManager.ShowMapOverlay(map);
        OverlayWindowManager.ShowPrimeTracker(map);
        OverlayWindowManager.TogglePrimeTracker(map);
        OverlayWindowManager.TogglePrimeTracker(map);
        Assert.Equal([typeof(MapOverlayWindow), typeof(PrimeTrackerOverlayWindow)], open.Select(window => window.GetType()));

        OverlayWindowManager.CloseAll();
        Assert.Empty(open);
        // After CloseAll, a toggle opens the map overlay anew.
        OverlayWindowManager.ToggleMapOverlay(map);
        Assert.IsType<MapOverlayWindow>(Assert.Single(open));
        // Closed again so that no overlay outlives the test.
        OverlayWindowManager.CloseAll();
    }

    private sealed class PositionRequestCounter : DelegatingHandler
    {
        public int Count;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only map/me requests are counted; Interlocked keeps the count right if both callers
            // send at once.
            if (request.RequestUri!.AbsolutePath.EndsWith("api/map/me")) Interlocked.Increment(ref Count);
            return base.SendAsync(request, cancellationToken);
        }
    }
}

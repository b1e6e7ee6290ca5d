using System.Net.Http.Headers;
using EvolutionApi;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Tests;

public class MapTests
{
    private const string Player = "76561190000000003", Player2 = "76561190000000004", Admin = "76561190000000001";

    private static string TempDir() => Directory.CreateTempSubdirectory("map-tests-").FullName;

    /// <summary>
    /// The app's client, signed in as the seeded account through a session the stand-in issued.
    /// </summary>
    private static (EvolutionApiService Api, AuthSession Session) SignIn(StandInBackend backend, string steamId)
    {
        var http = backend.CreateClient();
        var session = new AuthSession();
        var login = backend.State.IssueSession(backend.State.FindAccount(steamId)!);
        session.SetSession(login);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        return (new EvolutionApiService(http, session, new SessionStorageService(TempDir())), session);
    }

    private static MapViewModel MapFor(EvolutionApiService api, AuthSession session) =>
        new(api, new CurrentPlayerPositionCoordinator(api), new SettingsService(Path.Combine(TempDir(), "settings.json")), session.IsAdmin, session, new MapIconPreferences(TempDir()));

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
        var (api, session) = SignIn(backend, Player);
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
        var (adminApi, adminSession) = SignIn(backend, Admin);
        var map = MapFor(adminApi, adminSession);

        Assert.Empty(await map.LoadAdminPlayersAsync());
        map.IsAdminOverlayEnabled = true;
        var players = await map.LoadAdminPlayersAsync();
        Assert.Equal(["player:Carnotaurus", "player2:Stegosaurus"], players.Select(p => p.PlayerName + ":" + p.DinosaurSpecies).Order());

        // Losing the admin role switches the overlay off; the backend refuses a player the list anyway.
        map.UpdatePermissions(false);
        Assert.False(map.IsAdminOverlayEnabled);
        Assert.Empty(await map.LoadAdminPlayersAsync());
        var (playerApi, _) = SignIn(backend, Player);
        Assert.Empty(await playerApi.GetAdminPlayersAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task BuyingAnIconTakesItsPriceAfterConfirmationAndSelectsIt()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (api, session) = SignIn(backend, Player);
        var folder = TempDir();
        var icons = new MapIconsViewModel(api, session, new MapIconPreferences(folder));
        await icons.ReloadAsync();
        Assert.True(icons.IsReady);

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
        var (poorApi, poorSession) = SignIn(backend, Player2);
        var poor = new MapIconsViewModel(poorApi, poorSession, new MapIconPreferences(TempDir()));
        await poor.ReloadAsync();
        await poor.ChooseAsync("star");
        await poor.ChooseAsync("star");
        Assert.Equal("dot", poor.Selected);
        Assert.Contains("Not enough Evo Coins", poor.Status);
        Assert.Equal(50, backend.State.Wallets[Player2]);
    }
}

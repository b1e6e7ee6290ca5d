using System.Net;
using System.Text.Json;
using System.Web;
using Evolution.Shared.Auth;
using IsleCompanion.Services;

namespace IsleCompanion.Tests;

public class AuthTests
{
    /// <summary>
    /// A fresh temporary folder on each call means storage starts empty.
    /// </summary>
    private static (HttpClient Http, AuthSession Session, SessionStorageService Storage) Client(StandInBackend backend) =>
        (backend.CreateClient(), new AuthSession(), new SessionStorageService(Directory.CreateTempSubdirectory().FullName));

    [Fact]
    public async Task StaffSignInAppliesTheSessionToTheClientAndStorage()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (http, session, storage) = Client(backend);

        var result = await new AuthenticationService(http, session, storage).LoginAsync("owner", "owner-pass");

        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal(UserRole.Owner, session.Role);
        Assert.True(session.IsAuthenticated);
        // The saved session holds the same access token as the live one.
        Assert.Equal(session.AccessToken, (await storage.LoadAsync())?.AccessToken);
        var playerCount = await new EvolutionApiService(http, session, storage).GetServerPlayerCountAsync(TestContext.Current.CancellationToken);
        Assert.True(playerCount.Succeeded, playerCount.Error);
        Assert.Equal(1, playerCount.Value!.PlayerCount);
    }

    [Fact]
    public async Task AWrongPasswordOrAPlayerAccountIsRefusedWithTheBackendsMessage()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (http, session, storage) = Client(backend);
        var authentication = new AuthenticationService(http, session, storage);

        // The admin's user name with the owner's password.
        var wrongPassword = await authentication.LoginAsync("braterix", "owner-pass");
        var player = await authentication.LoginAsync("player", "");

        Assert.False(wrongPassword.Succeeded);
        Assert.Equal("Wrong user name or password.", wrongPassword.ErrorMessage);
        Assert.False(player.Succeeded);
        Assert.Contains("not a staff account", player.ErrorMessage);
        Assert.False(session.IsAuthenticated);
        // A failed sign-in leaves nothing in storage.
        Assert.Null(await storage.LoadAsync());
    }

    [Fact]
    public async Task ASteamCodeIsExchangedForThePlayersSessionOnce()
    {
        await using var backend = await StandInBackend.StartAsync();
        // Redirects are not followed, so the Location header, a link in the app's own scheme, can
        // be read directly.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = backend.BaseAddress };
        using var http = backend.CreateClient();
        var ct = TestContext.Current.CancellationToken;

        var redirect = await browser.GetAsync("api/auth/steam/login", ct);
        Assert.Equal("evolutioncompanion", redirect.Headers.Location!.Scheme);
        var code = HttpUtility.ParseQueryString(redirect.Headers.Location.Query)["code"];
        var first = await http.GetAsync($"api/auth/steam/exchange/{code}", ct);
        // The same code is sent twice. Only the first exchange yields a session; the second gets
        // 401.
        var second = await http.GetAsync($"api/auth/steam/exchange/{code}", ct);

        var session = new AuthSession();
        session.SetSession(JsonSerializer.Deserialize<LoginResponse>(await first.Content.ReadAsStringAsync(ct), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
        Assert.True(session.IsAuthenticated);
        Assert.Equal(UserRole.Player, session.Role);
        Assert.Equal("76561190000000003", session.SteamId);
        Assert.Equal(HttpStatusCode.Unauthorized, second.StatusCode);
    }

    [Fact]
    public async Task ARefreshRenewsTheSessionAndOneTheBackendRefusesClearsIt()
    {
        await using var backend = await StandInBackend.StartAsync();
        var (http, session, storage) = Client(backend);
        await new AuthenticationService(http, session, storage).LoginAsync("braterix", "admin-pass");
        var api = new EvolutionApiService(http, session, storage);
        var firstToken = session.AccessToken;

        // A refresh replaces the access token and puts the new one into the client's default
        // Authorization header.
        Assert.True(await api.RefreshSessionAsync(true, TestContext.Current.CancellationToken));
        Assert.NotEqual(firstToken, session.AccessToken);
        Assert.Equal(session.AccessToken, http.DefaultRequestHeaders.Authorization?.Parameter);

        lock (backend.State.Sync)
        {
            // Clearing the backend's refresh tokens makes the next refresh be refused.
            backend.State.RefreshTokens.Clear();
        }
        Assert.False(await api.RefreshSessionAsync(true, TestContext.Current.CancellationToken));
        // A refused refresh signs out fully: the session, the header and the stored copy are all
        // cleared.
        Assert.False(session.IsAuthenticated);
        Assert.Null(http.DefaultRequestHeaders.Authorization);
        Assert.Null(await storage.LoadAsync());
    }
}

// Test helper: hosts the backend stand-in (stubs/EvolutionApi) in-process on a free loopback port, with fresh seeded state.
using System.Net.Http.Headers;
using EvolutionApi;
using IsleCompanion.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace IsleCompanion.Tests;

public sealed class StandInBackend : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInBackend(WebApplication app)
    {
        _app = app;
        BaseAddress = new Uri(app.Urls.First().TrimEnd('/') + "/");
    }

    /// <summary>
    /// The address to give the app's HttpClient as its BaseAddress.
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// The stand-in's state, for arranging a test (change it inside lock (State.Sync)).
    /// </summary>
    public StandInState State => _app.Services.GetRequiredService<StandInState>();

    public static async Task<StandInBackend> StartAsync()
    {
        var app = Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandInBackend(app);
    }

    public HttpClient CreateClient() => new() { BaseAddress = BaseAddress };

    /// <summary>
    /// The app's client, signed in as the seeded account through a session the stand-in issued.
    /// </summary>
    public (EvolutionApiService Api, AuthSession Session) SignIn(string steamId)
    {
        var http = CreateClient();
        var session = new AuthSession();
        var login = State.IssueSession(State.FindAccount(steamId)!);
        session.SetSession(login);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        return (new EvolutionApiService(http, session, new SessionStorageService(Directory.CreateTempSubdirectory().FullName)), session);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

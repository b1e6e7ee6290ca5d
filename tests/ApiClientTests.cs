using System.Net;
using System.Net.Sockets;
using IsleCompanion.Services;

namespace IsleCompanion.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task ASecondInstanceHandsItsLinkToTheFirst()
    {
        using var first = new SingleInstanceService("EvolutionCompanion-Tests");
        using var second = new SingleInstanceService("EvolutionCompanion-Tests");
        // The first instance to start owns the name; the second is refused and only forwards the
        // link.
        Assert.True(first.TryStart());
        Assert.False(second.TryStart());

        var received = new TaskCompletionSource<string>();
        first.ListenForCallbacks(link => received.TrySetResult(link));
        second.SendCallback("evolutioncompanion://auth?code=abc123");

        Assert.Equal("evolutioncompanion://auth?code=abc123", await received.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task ABackendThatIsDownGivesFailedResultsNotExceptions()
    {
        // Binding port 0 and stopping again yields a loopback port that nothing listens on, so
        // every request to it fails to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        var session = new AuthSession();
        var storage = new SessionStorageService(Directory.CreateTempSubdirectory().FullName);
        var api = new EvolutionApiService(http, session, storage);

        var profile = await api.GetSkinProfileAsync(TestContext.Current.CancellationToken);
        Assert.False(profile.Succeeded);
        Assert.NotEmpty(profile.Error);
        Assert.False(await api.IsHealthyAsync(TestContext.Current.CancellationToken));
        // The owner users call comes back as an empty list rather than a failed result.
        Assert.Empty(await api.GetOwnerUsersAsync(TestContext.Current.CancellationToken));
        var login = await new AuthenticationService(http, session, storage).LoginAsync("owner", "secret");
        Assert.False(login.Succeeded);
        Assert.False(session.IsAuthenticated);
    }
}

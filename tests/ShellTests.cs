/*
 * Drives the whole desktop app headlessly against an in-process test backend. Each test starts the
 * backend and restarts the App through StartApp with the backend's address and optional start
 * arguments. It then signs in through the login window's view model with LoginAsync and polls with
 * Until until the expected window or text appears. All tests share one static desktop lifetime,
 * and StartApp sets process-wide environment variables, so the collection runs with
 * parallelization off.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion.Tests;

[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
public sealed class ShellTestsCollection;

/// <summary>
/// The real App started as the desktop lifetime starts it, against the backend stand-in; these tests
/// set the process's backend address and data folder, so they run alone.
/// </summary>
[Collection(nameof(ShellTests))]
public sealed class ShellTests
{
    [AvaloniaFact]
    public async Task StaffSignInReachesTheMainWindow()
    {
        await using var backend = await StandInBackend.StartAsync();
        var desktop = StartApp(backend);
        var login = await LoginAsync(desktop, "owner", "owner-pass");

        // Success means the lifetime's MainWindow has become a MainWindow, and the login window is
        // expected to be hidden by then.
        var main = await Until(() => desktop.MainWindow as MainWindow);
        Assert.False(login.IsVisible);
        main.Close();
    }

    [AvaloniaFact]
    public async Task ARefusedStaffSignInStaysOnTheSignInWindowWithItsMessage()
    {
        await using var backend = await StandInBackend.StartAsync();
        var desktop = StartApp(backend);

        var wrongPassword = await LoginAsync(desktop, "owner", "wrong");
        // A wrong password keeps the same login window, which is expected to show this exact
        // message.
        await Until(() => (wrongPassword.DataContext as LoginViewModel)?.StatusMessage == "Wrong user name or password." ? wrongPassword : null);
        // The player account is expected to be refused with a not-a-staff-account message, even
        // through the staff form.
        var player = await LoginAsync(desktop, "player", "");
        await Until(() => (player.DataContext as LoginViewModel)?.StatusMessage.Contains("not a staff account") == true ? player : null);
        Assert.IsType<LoginWindow>(desktop.MainWindow);
        desktop.MainWindow.Close();
    }

    [AvaloniaFact]
    public async Task ASteamLinkAsTheFirstArgumentReachesTheMainWindow()
    {
        await using var backend = await StandInBackend.StartAsync();
        // Redirects are off so that the Location header of the backend's Steam login response can
        // be read and handed to the app as its first argument.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = backend.BaseAddress };
        var link = (await browser.GetAsync("api/auth/steam/login", TestContext.Current.CancellationToken)).Headers.Location!;

        var desktop = StartApp(backend, link.ToString());

        var main = await Until(() => desktop.MainWindow as MainWindow);
        // The account behind the link is expected not to be an admin.
        Assert.False(((MainViewModel)main.DataContext!).IsAdmin);
        main.Close();
    }

    [AvaloniaFact]
    public async Task EachSidebarButtonShowsItsPage()
    {
        await using var backend = await StandInBackend.StartAsync();
        var desktop = StartApp(backend);
        await LoginAsync(desktop, "owner", "owner-pass");
        var main = await Until(() => desktop.MainWindow as MainWindow);
        var shell = (MainViewModel)main.DataContext!;
        // Only buttons with the navigation class that are effectively visible are counted, so the
        // list follows what the signed-in owner sees, in visual order.
        var buttons = main.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("navigation") && b.IsEffectivelyVisible).ToList();

        var pages = new List<Type>();
        foreach (var button in buttons)
        {
            // The page type is read right after each command, so the test expects the switch of
            // CurrentView to happen without waiting.
            button.Command!.Execute(null);
            pages.Add(shell.CurrentView.GetType());
        }

        Assert.Equal(
            [typeof(MapViewModel), typeof(StoreViewModel), typeof(BlackMarketViewModel), typeof(BulletinBoardViewModel),
             typeof(CollectionViewModel), typeof(MyDinosaursViewModel), typeof(SettingsViewModel),
             typeof(AdminControlViewModel), typeof(OwnerManagementViewModel)],
            pages);
        main.Close();
    }

    [AvaloniaFact]
    public async Task TheStatusBarShowsTheBackendsPlayerCountAndConnectedThenReconnectingWhenItIsDown()
    {
        // There is no await using here because the backend is disposed midway, so that the status
        // bar reports the lost connection.
        var backend = await StandInBackend.StartAsync();
        var desktop = StartApp(backend);
        await LoginAsync(desktop, "owner", "owner-pass");
        var main = await Until(() => desktop.MainWindow as MainWindow);
        var texts = () => main.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

        await Until(() => texts().Contains("Companion: Connected") ? main : null);
        // The backend's player count is expected to appear as the bare text 1 in some TextBlock.
        Assert.Contains("1", texts());
        await backend.DisposeAsync();
        // Noticing that the backend is down can take longer than the default wait, so this wait
        // gets 15 seconds.
        await Until(() => texts().Contains("Companion: Reconnecting...") ? main : null, seconds: 15);
        main.Close();
    }

    /// <summary>
    /// One lifetime is shared by every test; explicit shutdown keeps the closing of a window from
    /// ending the app between tests.
    /// </summary>
    private static readonly ClassicDesktopStyleApplicationLifetime Desktop = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    private static ClassicDesktopStyleApplicationLifetime StartApp(StandInBackend backend, params string[] args)
    {
        Environment.SetEnvironmentVariable("EVOLUTION_API_URL", backend.BaseAddress.ToString());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        // The headless session gives the app no lifetime and refuses to set one once it runs, so the
        // desktop lifetime the program would give it is put in place directly.
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Application.Current, Desktop);
        // Windows left by an earlier test are closed and MainWindow is cleared, so Until cannot
        // pick up a stale window.
        foreach (var window in Desktop.Windows.ToList())
            window.Close();
        Desktop.MainWindow = null;
        Desktop.Args = args;
        // Re-runs the app's startup against the lifetime, arguments and environment prepared
        // above.
        Application.Current!.OnFrameworkInitializationCompleted();
        return Desktop;
    }

    private static async Task<LoginWindow> LoginAsync(IClassicDesktopStyleApplicationLifetime desktop, string username, string password)
    {
        var window = await Until(() => desktop.MainWindow as LoginWindow);
        var login = (LoginViewModel)window.DataContext!;
        // Switches to the staff sign-in before filling the fields, and then awaits LoginCommand
        // itself.
        login.ShowStaffLoginCommand.Execute(null);
        login.Username = username;
        login.Password = password;
        await login.LoginCommand.ExecuteAsync(null);
        return window;
    }

    /// <summary>
    /// Polls value until it returns non-null, running pending UI dispatcher jobs between tries so
    /// that bindings and commands progress. It fails the test once the deadline passes; with the
    /// default 10 seconds and 25 ms pauses, that is roughly 400 tries.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> value, int seconds = 10) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T? found;
        while ((found = value()) is null)
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the app.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        return found;
    }
}

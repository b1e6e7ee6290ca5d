/*
 * Starts the desktop companion by creating one HttpClient, AuthSession and session storage, then
 * restoring a saved session or trading a Steam code from the launch URL for a new one. It then
 * opens either the main window or the login window. The local functions inside the desktop case
 * capture those same objects, so a callback forwarded later by another launch can update the
 * session and bearer header and swap windows. Any startup exception is printed, appended to a log
 * under local application data, and shown in a plain error window instead of the normal UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Evolution.Shared.Auth;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using IsleCompanion.Views;

namespace IsleCompanion;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs after AvaloniaXamlLoader.Load, so the application's markup has been loaded before
        // AppAccentPreview receives the application object.
        AppAccentPreview.Initialize(this);
    }

    /// <summary>
    /// Because this is async void, the outer try/catch is what keeps a startup failure from
    /// escaping. The base call at the end runs only after every await has finished, whether startup
    /// succeeded or failed.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        try
        {
            // Only the classic desktop lifetime is handled. Any other lifetime skips straight to
            // the base call.
            switch (ApplicationLifetime)
            {
                case IClassicDesktopStyleApplicationLifetime desktop:
                    desktop.Exit += (_, _) => Program.SingleInstanceService.Dispose();

                    var authSession = new AuthSession();
                    var sessionStorage = new SessionStorageService();

                    // A non-empty EVOLUTION_API_URL is trimmed and given exactly one trailing
                    // slash, so relative paths like "api/auth/..." are appended to its last
                    // segment. For example, ".../v1" becomes ".../v1/api/auth/..." rather than
                    // replacing "v1".
                    var httpClient = new HttpClient
                    {
                        BaseAddress = new Uri(Environment.GetEnvironmentVariable("EVOLUTION_API_URL") is { Length: > 0 } apiUrl
                            ? apiUrl.TrimEnd('/') + "/"
                            : "https://api.companion.example/")
                    };

                    var evolutionApiService = new EvolutionApiService(
                        httpClient,
                        authSession,
                        sessionStorage);

                    // OnCallbackReceived is attached before any await, so it is already hooked up
                    // while the saved session loads below.
                    Program.SingleInstanceService.ListenForCallbacks(callback =>
                        Program.ReceiveCallback(callback));
                    Program.CallbackReceived += OnCallbackReceived;

                    string? steamCode = null;
                    // Args may be null, and only the first argument with this scheme, matched
                    // case-insensitively, is read.
                    var urlArg = desktop.Args?.FirstOrDefault(arg =>
                        arg.StartsWith("evolutioncompanion://",
                            StringComparison.OrdinalIgnoreCase));

                    if (urlArg is not null)
                    {
                        // A malformed URL throws here, which goes to the outer catch and ends in
                        // the error window. A missing "code" parameter leaves steamCode null.
                        var uri = new Uri(urlArg);
                        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                        steamCode = query["code"];
                    }

                    var savedSession = await sessionStorage.LoadAsync();

                    // A saved session takes precedence, so the launch code is exchanged only when
                    // nothing was stored.
                    if (savedSession is null && !string.IsNullOrWhiteSpace(steamCode))
                    {
                        try
                        {
                            // The code is escaped as a single path segment. A non-success status
                            // leaves savedSession null without any message, and network or JSON
                            // errors are only printed, so startup continues to the login window.
                            var response = await httpClient.GetAsync($"api/auth/steam/exchange/{Uri.EscapeDataString(steamCode)}");
                            if (response.IsSuccessStatusCode)
                            {
                                var json = await response.Content.ReadAsStringAsync();
                                // Case-insensitive matching lets camelCase JSON fill the
                                // LoginResponse properties. A JSON literal null gives null, and
                                // nothing is saved.
                                savedSession = JsonSerializer.Deserialize<LoginResponse>(json, new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                });

                                if (savedSession is not null)
                                {
                                    await sessionStorage.SaveAsync(savedSession);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine("Steam login failed: " + exception.Message);
                        }
                    }

                    if (savedSession is not null)
                    {
                        authSession.SetSession(savedSession);
                        // The header goes on the shared client, so the API service and the
                        // authentication service created below both send this token.
                        httpClient.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue(
                                "Bearer",
                                savedSession.AccessToken);
                    }

                    var authenticationService = new AuthenticationService(
                        httpClient,
                        authSession,
                        sessionStorage);

                    // The refresh runs before IsAuthenticated is checked, so a session refreshed
                    // here can still lead to the main window.
                    if (authSession.HasValidRefreshToken)
                    {
                        await evolutionApiService.RefreshSessionAsync(true);
                    }

                    if (authSession.IsAuthenticated)
                    {
                        ShowMainWindow();
                    }
                    else
                    {
                        ShowLoginWindow(authenticationService);
                    }

                    void ShowMainWindow()
                    {
                        var mainWindow = new MainWindow();
                        var mainViewModel = new MainViewModel(
                            evolutionApiService,
                            authSession,
                            mainWindow.ConfirmUpdateAsync);

                        mainWindow.DataContext = mainViewModel;
                        desktop.MainWindow = mainWindow;
                        // On open, patch notes, the update check and the daily spin run one after
                        // another, each awaited before the next starts.
                        mainWindow.Opened += async (_, _) =>
                        {
                            await mainWindow.ShowPatchNotesOnLaunchAsync();
                            await mainViewModel.CheckForUpdatesOnLaunchAsync();
                            await mainWindow.ShowDailySpinOnLaunchAsync();
                        };
                        mainWindow.Show();
                    }

                    void ShowLoginWindow(AuthenticationService loginAuthenticationService)
                    {
                        var loginWindow = new LoginWindow
                        {
                            DataContext = new LoginViewModel(
                                loginAuthenticationService,
                                new SteamAuthenticationService(httpClient.BaseAddress))
                        };

                        // A successful staff login swaps the login window for the main window
                        // through the same path the Steam callback uses.
                        loginWindow.StaffLoginSucceeded += (_, _) => ReplaceWithMainWindow();
                        desktop.MainWindow = loginWindow;
                        loginWindow.Show();
                    }

                    // Does nothing when no main window is set. Otherwise it shows a hidden window
                    // and restores a minimized one before activating it, so the window ends up
                    // visible and in front.
                    void ActivateMainWindow()
                    {
                        var window = desktop.MainWindow;
                        if (window is null)
                        {
                            return;
                        }

                        if (!window.IsVisible)
                        {
                            window.Show();
                        }

                        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                        {
                            window.WindowState = Avalonia.Controls.WindowState.Normal;
                        }

                        window.Activate();
                    }

                    void ReplaceWithMainWindow()
                    {
                        // The old window is captured before ShowMainWindow reassigns
                        // desktop.MainWindow, so the window closed is the previous one, not the
                        // new main window. If a main window is already showing, it is replaced
                        // too.
                        var previousWindow = desktop.MainWindow;
                        ShowMainWindow();
                        previousWindow?.Close();
                    }

                    // This is an async void event handler, so the whole body sits inside try/catch
                    // and failures are only printed.
                    async void OnCallbackReceived(string callback)
                    {
                        try
                        {
                            // Forwarded window work goes through Dispatcher.UIThread.Post, so it
                            // runs on the UI thread whichever thread raised the callback.
                            if (string.Equals(callback, Program.ActivateExistingInstanceMessage,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                Dispatcher.UIThread.Post(ActivateMainWindow);
                                return;
                            }

                            // Any other message is parsed as a URI. A malformed one throws into
                            // the catch below, and one without a "code" parameter is ignored.
                            var callbackUri = new Uri(callback);
                            var callbackCode = System.Web.HttpUtility.ParseQueryString(callbackUri.Query)["code"];
                            if (string.IsNullOrWhiteSpace(callbackCode))
                            {
                                return;
                            }

                            // Unlike the launch path, this exchange runs even when a session
                            // already exists, and the new session replaces it.
                            var exchangeResponse = await httpClient.GetAsync("api/auth/steam/exchange/" + Uri.EscapeDataString(callbackCode));
                            if (!exchangeResponse.IsSuccessStatusCode)
                            {
                                Console.WriteLine("Steam exchange failed.");
                                return;
                            }

                            var callbackJson = await exchangeResponse.Content.ReadAsStringAsync();
                            var steamSession = JsonSerializer.Deserialize<LoginResponse>(callbackJson, new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                            if (steamSession is null)
                            {
                                return;
                            }

                            // The session is saved before it is applied, then the header is
                            // updated, and only then is the window swap posted, so the new main
                            // window sees the authenticated client.
                            await sessionStorage.SaveAsync(steamSession);
                            authSession.SetSession(steamSession);
                            httpClient.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue(
                                    "Bearer",
                                    steamSession.AccessToken);

                            Dispatcher.UIThread.Post(ReplaceWithMainWindow);
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine("Steam callback error: " + exception.Message);
                        }
                    }

                    break;
            }
        }
        catch (Exception exception)
        {
            // Reached when anything in the desktop startup throws, including URI parsing, session
            // loading, the refresh or window creation.
            Console.WriteLine("APPLICATION STARTUP FAILED:");
            Console.WriteLine(exception);

            try
            {
                // The Create option and CreateDirectory both make sure the folder exists before
                // the append. Each entry gets a round-trip "O" timestamp and a blank line after
                // it.
                var folder = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create),
                    "VelsaLio.EvolutionCompanion.Alpha");

                Directory.CreateDirectory(folder);

                File.AppendAllText(
                    Path.Combine(folder, "startup-errors.log"),
                    $"[{DateTimeOffset.Now:O}] {exception}\n\n");
            }
            catch { }

            // The fallback window is built in code rather than XAML and becomes the main window,
            // so the app stays open to show the message.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var errorWindow = new Avalonia.Controls.Window
                {
                    Title = "Evolution Companion",
                    Width = 560,
                    Height = 260,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
                    Content = new Avalonia.Controls.StackPanel
                    {
                        Margin = new Thickness(24),
                        Spacing = 16,
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "Evolution Companion could not finish starting.",
                                FontSize = 22,
                                FontWeight = Avalonia.Media.FontWeight.Bold
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "Please close this message and try opening the app again. If the problem continues, send startup-errors.log from the Evolution Companion installation folder to an owner.",
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            }
                        }
                    }
                };

                desktop.MainWindow = errorWindow;
                errorWindow.Show();
            }
        }
        // Runs after both the normal path and the failure path.
        base.OnFrameworkInitializationCompleted();
    }
}

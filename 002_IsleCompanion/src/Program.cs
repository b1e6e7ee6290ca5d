/*
 * Starts the desktop app as a single instance and routes custom-protocol callback links to
 * whichever instance is running. Main first registers the protocol handler for the current user on
 * Windows, then tries to claim the single-instance slot. A second launch forwards its protocol
 * arguments, or the activation message if it has none, and exits. Only the first instance builds
 * the Avalonia app, and callbacks reach its listeners through ReceiveCallback raising
 * CallbackReceived.
 */
using Avalonia;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using IsleCompanion.Services;

namespace IsleCompanion;

sealed class Program
{
    public const string ActivateExistingInstanceMessage = "evolutioncompanion://activate";

    public static SingleInstanceService SingleInstanceService { get; } = new();
    public static event Action<string>? CallbackReceived;

    public static void ReceiveCallback(string callback) =>
        CallbackReceived?.Invoke(callback);

    [STAThread]
    public static void Main(string[] args)
    {
        Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        RegisterSteamCallbackProtocol();

        if (!SingleInstanceService.TryStart())
        {
            var sentCallback = false;
            foreach (var arg in args)
            {
                if (arg.StartsWith("evolutioncompanion://", StringComparison.OrdinalIgnoreCase))
                {
                    SingleInstanceService.SendCallback(arg);
                    sentCallback = true;
                }
            }

            // A launch with no callback link, such as opening the app again, still sends the
            // activate message so the running instance receives a signal.
            if (!sentCallback)
                SingleInstanceService.SendCallback(ActivateExistingInstanceMessage);
            return;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    private static void RegisterSteamCallbackProtocol()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        try
        {
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
                return;

            using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\evolutioncompanion");
            protocol.SetValue(string.Empty, "URL:Evolution Companion Protocol");
            protocol.SetValue("URL Protocol", string.Empty);

            using var command = protocol.CreateSubKey(@"shell\open\command");
            // Windows substitutes the opened link for %1; both parts are quoted so paths with
            // spaces stay one argument each.
            command.SetValue(string.Empty, $"\"{executable}\" \"%1\"");
        }
        catch
        {
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

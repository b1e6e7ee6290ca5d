/*
 * Checks a Velopack update feed, asks the user before downloading, records the attempt, then hands
 * off to apply the update and restart. A small JSON marker in local application data remembers
 * which target version was last attempted and when, so automatic checks stop prompting for that
 * version for six hours, and a check that finds nothing deletes it. Status text goes out only
 * through the reportStatus callback, and failures become a shortened message instead of an
 * exception. A separate static helper ends processes with one fixed name that run from the
 * application's folder.
 */
using System.Diagnostics;
using System.IO;
using Velopack;

namespace IsleCompanion.Services;

public sealed class EvolutionUpdateService
{
    private const string FeedFileName = "update-feed.txt";
    private const string DefaultFeedUrl = "https://velsalio.com/api/public/updates";
    private const string AttemptFileName = "update-attempt.json";
    private static readonly TimeSpan AutomaticRetryCooldown = TimeSpan.FromHours(6);
    private static string AttemptFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "VelsaLio",
        "EvolutionCompanion",
        AttemptFileName);

    public async Task CheckDownloadAndApplyAsync(
        Action<string> reportStatus,
        Func<string, Task<bool>> confirmUpdateAsync,
        Action prepareForRestart,
        bool automaticCheck)
    {
        var feedPath = Path.Combine(AppContext.BaseDirectory, FeedFileName);
        // A feed file beside the executable overrides the default URL; its text is trimmed, and an
        // empty or whitespace-only file falls back to the default.
        var feedUrl = File.Exists(feedPath) ? (await File.ReadAllTextAsync(feedPath)).Trim() : DefaultFeedUrl;
        if (string.IsNullOrWhiteSpace(feedUrl))
            feedUrl = DefaultFeedUrl;

        try
        {
            reportStatus("Checking for Beta updates...");
            var manager = new UpdateManager(feedUrl);
            // Checks work only for an installed copy; otherwise the method reports this and stops.
            if (!manager.IsInstalled)
            {
                reportStatus("Install Beta with Setup.exe before checking for updates.");
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                // Nothing newer is available, so any earlier attempt marker is deleted.
                ClearCompletedAttempt();
                reportStatus("Evolution Companion Beta is up to date.");
                return;
            }

            var version = update.TargetFullRelease.Version.ToString();
            // Only automatic checks honour the cooldown, and a manual check always reaches the
            // prompt; for example, the same version attempted two hours ago stops here, but seven
            // hours ago does not.
            if (automaticCheck && WasRecentlyAttempted(version))
            {
                reportStatus($"Beta v{version} still needs installation. Click the update button when you are ready to retry.");
                return;
            }

            reportStatus($"Evolution Companion Beta v{version} is available.");
            if (!await confirmUpdateAsync(version))
            {
                reportStatus($"Beta v{version} is available. Click the update button when you are ready.");
                return;
            }

            reportStatus("Downloading update...");
            await manager.DownloadUpdatesAsync(update);
            reportStatus("Download complete. Restarting to install...");
            // The marker is written before the handoff, which is given Environment.Exit(0) as one
            // of its actions, so the attempt is saved even if the process ends there.
            RecordAttempt(version);
            UpdateHandoff.Execute(
                () => manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: false, restart: true),
                prepareForRestart,
                () => Environment.Exit(0));
        }
        catch (Exception exception)
        {
            // Any failure, including feed or download errors, is reported as status text and not
            // rethrown.
            reportStatus($"Update check failed: {GetFriendlyMessage(exception)}");
        }
    }

    private static bool WasRecentlyAttempted(string targetVersion)
    {
        try
        {
            if (!File.Exists(AttemptFilePath))
                return false;

            var attempt = System.Text.Json.JsonSerializer.Deserialize<UpdateAttempt>(
                File.ReadAllText(AttemptFilePath));
            // A match needs the same version, compared ignoring case, and an attempt younger than
            // the cooldown; a missing, unreadable or malformed marker counts as no recent attempt.
            return attempt is not null
                && string.Equals(attempt.TargetVersion, targetVersion, StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.UtcNow - attempt.AttemptedUtc < AutomaticRetryCooldown;
        }
        catch
        {
            return false;
        }
    }

    private static void RecordAttempt(string targetVersion)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AttemptFilePath)!);
            // The source version keeps three components, or is "unknown" when the entry assembly
            // has no version.
            var currentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown";
            File.WriteAllText(
                AttemptFilePath,
                System.Text.Json.JsonSerializer.Serialize(
                    new UpdateAttempt(currentVersion, targetVersion, DateTimeOffset.UtcNow)));
        }
        catch
        {
            // A missing marker only causes a later manual prompt to be shown.
        }
    }

    private static void ClearCompletedAttempt()
    {
        try
        {
            if (File.Exists(AttemptFilePath))
                File.Delete(AttemptFilePath);
        }
        catch
        {
            // Clearing is cosmetic after a normal no-update check.
        }
    }

    public static void CloseBundledVoiceEngine()
    {
        foreach (var process in Process.GetProcessesByName("mumble"))
        {
            try
            {
                var path = string.Empty;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch
                {
                    // Access can be constrained for an already-exiting process.
                }

                // Processes whose path could not be read are ended, as are those running from
                // under the application base directory; others with the same name are left alone.
                if (string.IsNullOrWhiteSpace(path) ||
                    path.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill(entireProcessTree: true);
                    // Waits up to three seconds per process; any failure is ignored, and the
                    // finally disposes each Process handle.
                    process.WaitForExit(3000);
                }
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static string GetFriendlyMessage(Exception exception)
    {
        var message = exception.GetBaseException().Message.Trim();
        // Example: a 200-character base message keeps its first 140 characters plus "...", and
        // shorter messages pass through trimmed.
        return message.Length > 140 ? message[..140] + "..." : message;
    }

    private sealed record UpdateAttempt(string SourceVersion, string TargetVersion, DateTimeOffset AttemptedUtc);
}

using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IsleCompanion.Services;

/// <summary>
/// The voice engine is a Mumble client: on Windows the one shipped beside the app, elsewhere
/// `mumble` on the PATH. It is driven through its command line: a mumble:// link connects the
/// running instance (or starts one), and `mumble rpc ACTION` talks, mutes and deafens it.
/// </summary>
internal static class MumbleVoiceEngine
{
    private static readonly object Gate = new();
    private static Process? _instance;

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public const string NotInstalled = "Not installed";

    /// <summary>
    /// Raised after a connect succeeds, so transmit and deafen state can be sent again.
    /// </summary>
    public static event EventHandler? Connected;

    /// <summary>
    /// Variables the engine is started with (the chosen sound devices); a null value removes one.
    /// </summary>
    public static Dictionary<string, string?> StartEnvironment { get; } = new();

    public static string? Locate()
    {
        if (OperatingSystem.IsWindows())
        {
            var bundled = Path.Combine(AppContext.BaseDirectory, "mumble.exe");
            return File.Exists(bundled) ? bundled : null;
        }

        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(folder, "mumble");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static bool IsRunning
    {
        get { lock (Gate) return _instance is { HasExited: false }; }
    }

    /// <summary>
    /// True when the instance this app started has since closed.
    /// </summary>
    public static bool HasExited
    {
        get { lock (Gate) return _instance is { HasExited: true }; }
    }

    /// <summary>
    /// Hands the link to the running instance, or starts the engine with it. A start that fails
    /// within two seconds is a failed connect; an engine still running then is connecting.
    /// </summary>
    public static async Task<bool> ConnectAsync(string link)
    {
        var connected = await StartOrHandOverAsync(link);
        if (connected) Connected?.Invoke(null, EventArgs.Empty);
        return connected;
    }

    private static async Task<bool> StartOrHandOverAsync(string link)
    {
        var path = Locate();
        if (path is null) return false;
        if (IsRunning) return await RunAsync(path, link);

        var process = Start(path, link);
        if (process is null) return false;
        lock (Gate) _instance = process;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await process.WaitForExitAsync(wait.Token);
        }
        catch (OperationCanceledException)
        {
            return true;
        }
        // It exited at once: it handed the link to an instance the player started, or failed.
        lock (Gate) _instance = null;
        using (process) return process.ExitCode == 0;
    }

    /// <summary>
    /// One remote-control action for the running instance (starttalking, stoptalking, mute,
    /// unmute, deaf, undeaf). False when there is no engine or it refuses.
    /// </summary>
    public static bool Rpc(string action)
    {
        var path = Locate();
        return path is not null && RunAsync(path, "rpc", action).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Opens the engine's own window, starting it when it is not running.
    /// </summary>
    public static bool Open()
    {
        var path = Locate();
        if (path is null) return false;
        if (IsRunning) return true;
        var process = Start(path);
        lock (Gate) _instance = process;
        return process is not null;
    }

    /// <summary>
    /// Closes the instance this app started (asked politely first on Linux so it saves its
    /// settings), then the bundled engine wherever it came from.
    /// </summary>
    public static void Close()
    {
        Process? process;
        lock (Gate)
        {
            process = _instance;
            _instance = null;
        }
        if (process is not null)
        {
            try
            {
                if (!process.HasExited)
                {
                    if (!OperatingSystem.IsWindows()) kill(process.Id, 15);
                    if (!process.WaitForExit(3000)) process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // The engine may already be gone.
            }
            finally
            {
                process.Dispose();
            }
        }
        EvolutionUpdateService.CloseBundledVoiceEngine();
    }

    private static Process? Start(string path, params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            foreach (var (name, value) in StartEnvironment)
            {
                if (value is null) info.Environment.Remove(name);
                else info.Environment[name] = value;
            }
            return Process.Start(info);
        }
        catch (Exception exception)
        {
            Debug.WriteLine($"[Voice] Could not start the voice engine: {exception.Message}");
            return null;
        }
    }

    private static async Task<bool> RunAsync(string path, params string[] arguments)
    {
        using var process = Start(path, arguments);
        if (process is null) return false;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await process.WaitForExitAsync(wait.Token);
            return process.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}

namespace IsleCompanion.Services;

/// <summary>
/// Hands the running app over to the updater: first the app releases its files (timers, voice,
/// hotkeys), then the updater is started to wait for this process, then the process exits.
/// </summary>
public static class UpdateHandoff
{
    public static void Execute(Action applyUpdates, Action prepareForRestart, Action exitProcess)
    {
        prepareForRestart();
        applyUpdates();
        exitProcess();
    }
}

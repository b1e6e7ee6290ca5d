using Avalonia.Platform;

namespace IsleCompanion.Services;

/// <summary>
/// Shows the patch notes once for each new version: the last version whose notes were seen is
/// kept in the app's local data folder.
/// </summary>
public sealed class PatchNotesService
{
    private readonly string _path;

    public PatchNotesService(string? filePath = null) => _path = filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "VelsaLio.EvolutionCompanion.Alpha",
        "patch-notes-seen.txt");

    /// <summary>
    /// Three parts, e.g. 1.4.2, as the version heading shows it.
    /// </summary>
    public string CurrentVersion { get; } = typeof(PatchNotesService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// True on the first start of a version, including the first start after install.
    /// </summary>
    public bool ShouldShow() => !File.Exists(_path) || File.ReadAllText(_path).Trim() != CurrentVersion;

    public void MarkSeen()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, CurrentVersion);
    }

    public static string ReadNotes()
    {
        using var reader = new StreamReader(AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/PatchNotes.txt")));
        return reader.ReadToEnd();
    }
}

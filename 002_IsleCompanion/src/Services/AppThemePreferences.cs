using System.Text.Json;
using Evolution.Shared.Skins;

namespace IsleCompanion.Services;

/// <summary>
/// Stores each account's chosen app theme in one JSON file, next to the map icon preferences.
/// </summary>
public sealed class AppThemePreferences
{
    private static readonly object Sync = new();
    private readonly string _path;

    public AppThemePreferences(string? filePath) => _path = filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "VelsaLio", "EvolutionCompanion",
        "app-themes.json");

    private Dictionary<string, string> Read() => !File.Exists(_path) ? []
        : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? [];

    /// <summary>
    /// Null when the account saved no known theme, or the file cannot be read.
    /// </summary>
    public string? Load(string account) { lock (Sync) {
        try { return Read().TryGetValue(account, out string? value) && AppThemeCatalog.IsKnown(value) ? value : null; }
        catch (IOException) { return null; } catch (JsonException) { return null; } catch (UnauthorizedAccessException) { return null; } } }

    public void Save(string account, string themeId) {
        if (string.IsNullOrEmpty(account) || !AppThemeCatalog.IsKnown(themeId)) throw new ArgumentException("Invalid account or theme.");
        lock (Sync) { var values = Read(); values[account] = themeId; Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written to a temp file and moved, so a crash never leaves a half-written file.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(values)); File.Move(_path + ".tmp", _path, overwrite: true); } }
}

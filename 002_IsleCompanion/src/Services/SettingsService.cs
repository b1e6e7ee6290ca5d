using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using IsleCompanion.Configuration;

namespace IsleCompanion.Services;

/// <summary>
/// Keeps the user's preferences as settings.json in the app's local data folder. Every service
/// for the same file shares one AppSettings instance for the whole process; callers change it in
/// place and then call Save.
/// </summary>
public sealed class SettingsService
{
    private static readonly Dictionary<string, AppSettings> Loaded = new();
    private readonly string _path;

    public SettingsService(string? filePath = null) => _path = filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "VelsaLio.EvolutionCompanion.Alpha",
        "settings.json");

    public AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// A missing, unreadable or corrupt file gives the defaults. Null values are dropped before
    /// reading, so they fall back to the AppSettings initializers just like missing ones.
    /// </summary>
    public void Load()
    {
        lock (Loaded)
        {
            if (!Loaded.TryGetValue(_path, out var settings))
            {
                Loaded[_path] = settings = Read();
            }

            Settings = settings;
        }
    }

    /// <summary>
    /// Never throws: the map and settings pages call it from property setters. The file is
    /// written to a temp file and moved, so a crash never leaves half a settings file.
    /// </summary>
    public void Save()
    {
        lock (Loaded)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(_path + ".tmp", _path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Debug.WriteLine($"[Settings] Could not save settings: {exception.Message}");
            }
        }
    }

    private AppSettings Read()
    {
        try
        {
            if (!File.Exists(_path) || JsonNode.Parse(File.ReadAllText(_path)) is not JsonObject values)
            {
                return new AppSettings();
            }

            foreach (var name in values.Where(value => value.Value is null).Select(value => value.Key).ToList())
            {
                values.Remove(name);
            }

            return values.Deserialize<AppSettings>() ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }
}

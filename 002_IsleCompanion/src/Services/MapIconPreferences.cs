/*
 * Stores each account's map icon choice and icon size in two JSON dictionaries kept side by side,
 * by default under local application data. Save and SaveSize read the whole dictionary, change one
 * entry and write it to a temp file that then replaces the original. A static lock shared by all
 * instances serialises reads and writes. Loads fall back to defaults when the file is missing,
 * unreadable or malformed, or when the stored icon is not a known one.
 */
using System.Text.Json;
using Evolution.Shared.Skins;

namespace IsleCompanion.Services;

public sealed class MapIconPreferences
{
    /// <summary>
    /// Static, so separate instances pointing at the same files still cannot interleave their
    /// writes.
    /// </summary>
    private static readonly object Sync = new();
    private readonly string _path;
    public const double DefaultSize = 15;

    public MapIconPreferences(string? directory = null) => _path = Path.Combine(
        directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "VelsaLio", "EvolutionCompanion"),
        "map-icons.json");

    private Dictionary<string, string> Read() => !File.Exists(_path) ? []
        : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? [];

    public string Load(string account) { lock (Sync) {
        // A stored id that the catalog does not know falls back to "dot".
        try { return Read().TryGetValue(account, out string? value) && MapIconCatalog.IsKnown(value) ? value : "dot"; }
        catch (IOException) { return "dot"; } catch (JsonException) { return "dot"; } catch (UnauthorizedAccessException) { return "dot"; } } }

    /// <summary>
    /// Rounds, then clamps to 15..48: 20.6 becomes 21, 3 becomes 15 and 100 becomes 48, while NaN
    /// or infinity gives 15.
    /// </summary>
    public static double NormalizeSize(double size) => double.IsFinite(size) ? Math.Clamp(Math.Round(size), DefaultSize, 48) : DefaultSize;
    /// <summary>
    /// Placed in the same folder as the icon file.
    /// </summary>
    private string SizePath => Path.Combine(Path.GetDirectoryName(_path)!, "map-icon-sizes.json");

    public double LoadSize(string account) { lock (Sync) {
        try { var sizes = File.Exists(SizePath) ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(SizePath)) : null;
            return sizes != null && sizes.TryGetValue(account, out double value) ? NormalizeSize(value) : DefaultSize; }
        catch (IOException) { return DefaultSize; } catch (JsonException) { return DefaultSize; }
        catch (UnauthorizedAccessException) { return DefaultSize; } } }

    public void SaveSize(string account, double size) {
        if (string.IsNullOrWhiteSpace(account)) throw new ArgumentException("Invalid account.");
        // Parse errors are not caught here, so a malformed sizes file makes the save throw instead
        // of being overwritten.
        lock (Sync) { var sizes = File.Exists(SizePath) ? JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(SizePath)) ?? [] : [];
            sizes[account] = NormalizeSize(size); Directory.CreateDirectory(Path.GetDirectoryName(SizePath)!);
            // Writing a temp file and then moving it over the target means a failed write leaves
            // the previous file in place.
            File.WriteAllText(SizePath + ".tmp", JsonSerializer.Serialize(sizes)); File.Move(SizePath + ".tmp", SizePath, true); } }

    public void Save(string account, string iconId) {
        if (string.IsNullOrEmpty(account) || !MapIconCatalog.IsKnown(iconId)) throw new ArgumentException("Invalid account or icon.");
        lock (Sync) { var values = Read(); values[account] = iconId; Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temp = _path + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(values)); File.Move(temp, _path, overwrite: true);
            // Re-reads the file after the move and throws if the saved value did not persist.
            if (Read().GetValueOrDefault(account) != iconId) throw new IOException("Icon preference verification failed."); } }
}

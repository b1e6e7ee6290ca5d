using System.Text.Json;
using Evolution.Shared.Auth;

namespace IsleCompanion.Services;

/// <summary>
/// Keeps the signed-in session in session.json beside the app's other local files, so the next
/// start can sign in without asking.
/// </summary>
public sealed class SessionStorageService
{
    private readonly string _path;

    public SessionStorageService(string? directory = null) => _path = Path.Combine(
        directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "VelsaLio.EvolutionCompanion.Alpha"),
        "session.json");

    /// <summary>
    /// A missing, unreadable or damaged file means no stored session.
    /// </summary>
    public async Task<LoginResponse?> LoadAsync()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<LoginResponse>(stream, EvolutionApiService.Json);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written to a temp file first and then moved, so a crash never leaves half a session behind.
    /// </summary>
    public async Task SaveAsync(LoginResponse session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path + ".tmp", JsonSerializer.Serialize(session, EvolutionApiService.Json));
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    public Task ClearAsync()
    {
        File.Delete(_path);
        return Task.CompletedTask;
    }
}

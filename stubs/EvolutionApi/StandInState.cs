// Stand-in for the Evolution Companion backend: its whole state, in memory, seeded from seed.json.
using System.Text.Json;
using Evolution.Shared.Auth;

namespace EvolutionApi;

/// <summary>
/// The backend's state. Each area adds its own part of this partial class in its own file; a public settable
/// property is filled from the seed key of the same (camelCase) name. Runtime-only data are fields (not read from the seed).
/// Every change to the state happens inside <c>lock (state.Sync)</c>.
/// </summary>
public sealed partial class StandInState
{
    public readonly Lock Sync = new();

    public List<StandInAccount> Accounts { get; set; } = [];

    /// <summary>
    /// What the game server reports per player, keyed by Steam id.
    /// </summary>
    public Dictionary<string, PlayerGameState> GameState { get; set; } = [];

    public StandInAccount? FindAccount(string? steamId) =>
        Accounts.FirstOrDefault(account => string.Equals(account.SteamId, steamId, StringComparison.Ordinal));

    public static StandInState Load(string seedPath) =>
        JsonSerializer.Deserialize<StandInState>(File.ReadAllText(seedPath), StandInJson.Options)
        ?? throw new InvalidDataException("The seed file is empty: " + seedPath);
}

/// <summary>
/// One account of the community: staff have a password, players sign in through Steam only. Areas may add members in their
/// own part of this partial class.
/// </summary>
public sealed partial class StandInAccount
{
    public Guid Id { get; set; }
    public string SteamId { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    public UserRole Role { get; set; }
    public bool CanControlServer { get; set; }
}

/// <summary>
/// JSON as the app sends and reads it: web defaults (camelCase, case-insensitive), enums as numbers.
/// </summary>
public static class StandInJson
{
    public static readonly JsonSerializerOptions Options = Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));

    public static JsonSerializerOptions Configure(JsonSerializerOptions options)
    {
        options.ReadCommentHandling = JsonCommentHandling.Skip;
        options.AllowTrailingCommas = true;
        return options;
    }

    /// <summary>
    /// A refusal the app shows: ProblemDetails whose <c>detail</c> is the message.
    /// </summary>
    public static IResult Refuse(int statusCode, string message) => Results.Problem(detail: message, statusCode: statusCode);
}

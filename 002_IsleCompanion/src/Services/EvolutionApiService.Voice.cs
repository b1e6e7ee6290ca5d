namespace IsleCompanion.Services;

public sealed partial class EvolutionApiService
{
    /// <summary>
    /// The voice server runs on the backend's host.
    /// </summary>
    public string VoiceHost => httpClient.BaseAddress?.Host ?? "127.0.0.1";
}

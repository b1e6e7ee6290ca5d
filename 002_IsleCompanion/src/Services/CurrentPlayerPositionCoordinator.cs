using IsleCompanion.Models;

namespace IsleCompanion.Services;

/// <summary>
/// The signed-in player's position from the backend, for the map page, both overlays and voice.
/// Callers that ask while a request is running share that request instead of starting another.
/// </summary>
public sealed class CurrentPlayerPositionCoordinator
{
    private readonly EvolutionApiService _api;
    private readonly object _sync = new();
    private Task<MapPlayerPosition?>? _pending;

    public CurrentPlayerPositionCoordinator(EvolutionApiService api) => _api = api;

    /// <summary>
    /// Null when the backend has no position for the player. Cancelling stops only this caller's
    /// wait, not the shared request.
    /// </summary>
    public Task<MapPlayerPosition?> GetForDisplayAsync(CancellationToken cancellationToken)
    {
        Task<MapPlayerPosition?> request;
        lock (_sync)
        {
            if (_pending is not { IsCompleted: false })
            {
                _pending = request = FetchAsync();
            }
            else
            {
                request = _pending;
            }
        }

        return request.WaitAsync(cancellationToken);
    }

    private async Task<MapPlayerPosition?> FetchAsync()
    {
        var result = await _api.GetCurrentPlayerPositionAsync().ConfigureAwait(false);
        if (!result.Succeeded || result.Value is not { } position)
        {
            return null;
        }

        return new MapPlayerPosition
        {
            PlayerId = position.PlayerId,
            Username = position.Username,
            DinosaurSpecies = position.DinosaurSpecies,
            Gender = position.Gender,
            ParentMutationSlots = position.ParentMutationSlots,
            ElderMutationSlotsA = position.ElderMutationSlotsA,
            ElderMutationSlotsB = position.ElderMutationSlotsB,
            GameX = position.GameX,
            GameY = position.GameY,
            GameZ = position.GameZ,
            Growth = position.Growth,
            Health = position.Health,
            UpdatedUtc = position.UpdatedUtc
        };
    }
}

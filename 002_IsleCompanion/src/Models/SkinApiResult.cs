/*
 * Carries the outcome of a skin request and maps raw catalog entries into SkinDefinition objects.
 * Fail leaves Succeeded false and Value at its default, while Ok leaves Error empty.
 */
using System.ComponentModel;
using Evolution.Shared.Skins;

namespace IsleCompanion.Models;

public sealed class SkinApiResult<T>
{
    public bool Succeeded { get; init; }
    public T? Value { get; init; }
    public string Error { get; init; } = string.Empty;
    public static SkinApiResult<T> Ok(T value) => new() { Succeeded = true, Value = value };
    public static SkinApiResult<T> Fail(string error) => new() { Error = error };
}

public static class SkinCatalogMapper
{
    public static SkinDefinition ToSkinDefinition(SkinCatalogEntry entry)
    {
        // Parsing ignores case, and unknown or missing rarities become Common; Enum.TryParse also
        // accepts numeric strings.
        var rarity = Enum.TryParse<SkinRarity>(entry.Rarity, true, out var parsed) ? parsed : SkinRarity.Common;
        // Blank names and creators and null text fields get fixed fallbacks. Colors are joined
        // with commas into SkinCode, the format that SkinDefinition splits back apart.
        return new SkinDefinition
        {
            ItemId = entry.ItemId ?? string.Empty,
            Name = string.IsNullOrWhiteSpace(entry.Name) ? "Unnamed Skin" : entry.Name,
            Description = entry.Description ?? string.Empty,
            Creator = string.IsNullOrWhiteSpace(entry.Creator) ? "Evolution Team" : entry.Creator,
            Rarity = rarity,
            EventTheme = entry.EventTheme ?? "None",
            StreamerName = entry.StreamerName ?? string.Empty,
            ReleaseStatus = entry.ReleaseStatus ?? "Live",
            IsAnimated = entry.IsAnimated,
            IsOwnerExclusive = entry.IsOwnerExclusive,
            SkinCode = string.Join(",", entry.Colors ?? [])
        };
    }
}

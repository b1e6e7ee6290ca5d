/*
 * Fixed list of app theme ids with display names, checks on whether an id is listed and whether a
 * given steamId may use it, and the profile, status and purchase shapes exchanged for themes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evolution.Shared.Skins;

public static class AppThemeCatalog
{
    public static readonly IReadOnlyList<(string Id, string Name)> Themes = new[]
    {
        ("orange", "Evolution Orange"),
        ("void-purple", "Void Purple"),
        ("crimson-red", "Crimson Red"),
        ("ice-blue", "Ice Blue"),
        ("toxic-green", "Toxic Green"),
        ("ocean-teal", "Ocean Teal"),
        ("rose-quartz", "Rose Quartz"),
        ("uni", "Uni"),
        ("digital-witch", "Digital Witch")
    };
    public const int PresetPrice = 500;
    public static bool IsKnown(string id) => Themes.Any(x => x.Id == id);

    /// <summary>
    /// Matches only the two gated ids by value and does not call IsKnown itself.
    /// </summary>
    public static bool IsPrivate(string id) => id is "uni" or "digital-witch";

    /// <summary>
    /// Unknown ids are refused first, then each of the two private ids requires one exact steamId,
    /// and every other listed id is open, e.g. "ice-blue" passes for any steamId.
    /// </summary>
    public static bool CanAccess(string id, string steamId) =>
        IsKnown(id)
        && (
            id switch
            {
                "uni" => steamId == "76500000000000001",
                "digital-witch" => steamId == "76500000000000002",
                _ => true
            }
        );
}

public sealed class AppThemeProfile
{
    public int Balance { get; set; }
    public List<AppThemeStatus> Themes { get; set; } = new();
}

public sealed class AppThemeStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Price { get; set; }
    public bool Owned { get; set; }
}

/// <summary>
/// The purchase names the theme by id and carries the price the caller expects alongside it.
/// </summary>
public sealed record AppThemePurchase(string ThemeId, int ExpectedPrice);

/*
 * Fixed catalogue of map icons with id, name, price and seasonal flag, lookups over it, and the
 * profile and per-icon status shapes built from it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evolution.Shared.Skins;

public static class MapIconCatalog
{
    public static readonly IReadOnlyList<(string Id, string Name, int Price, bool Seasonal)> Icons =
    new[]
    {
        ("dot", "Blue dot", 0, false),
        ("pumpkin", "Pumpkin", 150, true),
        ("heart", "Pink heart", 100, false),
        ("footprint", "Dinosaur footprint", 100, false),
        ("star", "Gold star", 100, false),
        ("crystal", "Purple crystal", 100, false),
        ("skull", "Skull", 100, false),
        ("leaf", "Leaf", 100, false),
        ("moon", "Crescent moon", 100, false),
        ("flower", "Flower", 100, false)
    };
    /// <summary>
    /// Ids compare with ordinal string equality, so case must match exactly.
    /// </summary>
    public static bool IsKnown(string id) => Icons.Any(x => x.Id == id);

    /// <summary>
    /// First throws InvalidOperationException when no icon has the id, so check IsKnown beforehand;
    /// e.g. "heart" gives 100 and "dot" gives 0.
    /// </summary>
    public static int PriceFor(string id) => Icons.First(x => x.Id == id).Price;
}

public sealed class MapIconProfile
{
    public int Balance { get; set; }
    public List<MapIconStatus> Icons { get; set; } = new();
}

public sealed class MapIconStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Price { get; set; }
    public bool Owned { get; set; }
    public bool Seasonal { get; set; }
}

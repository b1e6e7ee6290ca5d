using System.Globalization;
using Avalonia.Data.Converters;
using Evolution.Shared.Skins;
using IsleCompanion.Models;

namespace IsleCompanion.Converters;

/// <summary>
/// A catalog rarity name ("Epic", "Streamer", ...) to the text brush its cards use for it.
/// </summary>
public sealed class SkinRarityBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        SkinCatalogMapper.ToSkinDefinition(new SkinCatalogEntry { Rarity = value as string ?? "" }).RarityTextBrush;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

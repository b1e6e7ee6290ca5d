/*
 * Wraps one catalog entry, mapping its skin to a display definition once at construction and
 * deriving an availability label from its release status.
 */
using IsleCompanion.Models;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

public sealed class SkinCatalogEditorItemViewModel
{
    public SkinCatalogEditorItemViewModel(AdminSkinCatalogEntry entry)
    {
        Entry = entry;
        Skin = SkinCatalogMapper.ToSkinDefinition(entry.Skin);
    }

    public AdminSkinCatalogEntry Entry { get; }
    public SkinDefinition Skin { get; }

    /// <summary>
    /// Release status is matched first, so Upcoming or Retired skins get their label whatever
    /// IsPurchasable says; for example, a live price of 1500 shows as "1,500".
    /// </summary>
    public string Availability => Entry.Skin.ReleaseStatus switch
    {
        "Upcoming" => "Upcoming · Skin Vault",
        "Retired" => "Retired · Legacy",
        _ when !Entry.Skin.IsPurchasable => "Live · Code redemption only",
        _ => $"Live · {Entry.Skin.Price:N0} Evo Coins",
    };
}

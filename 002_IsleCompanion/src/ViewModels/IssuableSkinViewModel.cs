namespace IsleCompanion.ViewModels;

using Evolution.Shared.Skins;

using IsleCompanion.Models;

/// <summary>Skin catalog row containing both client and server issuance identifiers.</summary>
public sealed class IssuableSkinViewModel
{
    public IssuableSkinViewModel(SkinCatalogEntry catalogEntry)
    {
        this.CatalogEntry = catalogEntry;
        // Both views of the same entry stay fixed for the row's lifetime.
        this.Skin = SkinCatalogMapper.ToSkinDefinition(catalogEntry);
    }

    public SkinCatalogEntry CatalogEntry { get; }
    public SkinDefinition Skin { get; }
}

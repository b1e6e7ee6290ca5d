/*
 * Names editor scopes with implicit values, so Admin is 0 and reordering renumbers them.
 */
namespace IsleCompanion.ViewModels;

public enum SkinCatalogEditorScope
{
    Admin,
    OwnerManaged,
    StreamerManaged,
    FullSkinAdmin
}

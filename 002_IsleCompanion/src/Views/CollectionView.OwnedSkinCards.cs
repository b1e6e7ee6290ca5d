/*
 * Supplies the owned-skin list with a three-column, left-aligned UniformGrid panel, and shows each
 * SkinDefinition in a ContentControl drawn by the OwnedSkinCard data template from this view's
 * resources.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using IsleCompanion.Models;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views
{
    public partial class CollectionView : UserControl
    {
        // three-column, left-aligned panel for the collection items
        private static readonly ITemplate<Panel?> CollectionItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid
        {
            Columns = 3,
            HorizontalAlignment = HorizontalAlignment.Left
        });

        /// <summary>
        /// Build runs the template's factory on every call, so each caller gets a new UniformGrid
        /// instead of sharing one panel instance.
        /// </summary>
        private static Panel? CreateOwnedSkinsPanel() => CollectionItemsPanel.Build();

        // one owned-skin card, from the template in the axaml file
        private Control CreateOwnedSkinCard(SkinDefinition skin) =>
            new ContentControl { Content = skin, ContentTemplate = (IDataTemplate)Resources["OwnedSkinCard"]! };

    }

}

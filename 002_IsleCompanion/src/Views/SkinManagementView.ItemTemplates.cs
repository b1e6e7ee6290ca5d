/*
 * Builds in code the item templates and items panels that SkinManagementView's lists use. The
 * recipient row template and the wrap-panel template are static, so every caller shares one
 * instance. The skin factories return a new data template on each call, and each of those
 * templates builds a card for every item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class SkinManagementView : UserControl
{
    /// <summary>
    /// Both inputs are ignored, so every item gets a new row built the same way, bound to its own
    /// "Username" and "SteamId".
    /// </summary>
    private static readonly FuncDataTemplate<object> RecipientRowTemplate = new((_, _) => BuildRecipientRow());

    /// <summary>
    /// Avalonia's FuncTemplate runs this lambda on each Build, so every list still gets its own
    /// WrapPanel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SkinItemsPanelTemplate = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left
    });

    private static Control BuildRecipientRow()
    {
        // The Star column gives the name whatever width is left, and the Auto column fits the
        // Steam id.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            },
            MinWidth = 310,
            Margin = new Thickness(2, 3, 2, 3)
        };

        var name = new TextBlock();
        grid.Children.Add(name);
        // The name stays in column 0, the default, because it never calls SetColumn.
        name.Bind(TextBlock.TextProperty, new Binding("Username"));
        name.FontWeight = FontWeight.SemiBold;

        var detail = new TextBlock();
        grid.Children.Add(detail);
        Grid.SetColumn(detail, 1);
        detail.Margin = new Thickness(16, 0, 0, 0);
        detail.Bind(TextBlock.TextProperty, new Binding("SteamId"));
        // The foreground follows the SecondaryTextBrush resource through an observable, so it
        // picks up a resource once the row is in the tree and changes when that resource changes.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("SecondaryTextBrush"));

        return grid;
    }

    private static ITemplate<Panel?> CreateSkinItemsPanel() => SkinItemsPanelTemplate;

    /// <summary>
    /// This returns the same template as CreateSkinItemsPanel, so editing SkinItemsPanelTemplate
    /// changes both lists.
    /// </summary>
    private static ITemplate<Panel?> CreateIssueSkinItemsPanel() => SkinItemsPanelTemplate;

    /// <summary>
    /// Both lambda arguments are ignored, so the card gets its values from bindings on its
    /// DataContext.
    /// </summary>
    private static IDataTemplate CreateSkinItemTemplate() => new FuncDataTemplate<IssuableSkinViewModel>((_, _) => BuildSkinCard());

    private static IDataTemplate CreateIssueSkinItemTemplate() => new FuncDataTemplate<IssuableSkinViewModel>((_, _) => BuildEditionCards());

    /// <summary>
    /// Recipient rows of the owner's Player Access box: each account's username and Steam id.
    /// </summary>
    private static IDataTemplate CreateRecipientItemTemplate() => RecipientRowTemplate;
}

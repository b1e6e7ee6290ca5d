using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class SkinCatalogEditorView : UserControl
{
    // Row template: title on the left, coloured detail text on the right.
    private static readonly FuncDataTemplate<object> EntryRowTemplate =
        new((_, _) => BuildEntryRow());

    // Items panel: entries flow horizontally and wrap, aligned to the left.
    private static readonly FuncTemplate<Panel?> EntryPanelTemplate =
        new(BuildEntryPanel);

    private static Control BuildEntryRow()
    {
        // "*,Auto" lets the title take the leftover width while the detail column sizes to its
        // text, so a long title is squeezed before the detail is.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinWidth = 260,
            Margin = new Thickness(2, 3, 2, 3),
        };

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Skin.Name"),
            FontWeight = FontWeight.SemiBold,
        });

        // All three bindings go through Skin, so each item's data context must expose a Skin
        // object; without one the texts stay empty.
        var detail = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("Skin.RarityName"),
            [!TextBlock.ForegroundProperty] = new Binding("Skin.RarityTextBrush"),
        };
        // Without this the detail lands in column 0 on top of the title.
        Grid.SetColumn(detail, 1);
        row.Children.Add(detail);

        return row;
    }

    /// <summary>
    /// A new panel per call, so each items host gets its own instance.
    /// </summary>
    private static Panel? BuildEntryPanel() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    private static Control BuildSuggestionItem(SkinCatalogEditorItemViewModel item) => BuildEntryRow();

    private static Panel BuildCatalogItemsPanel() => BuildEntryPanel()!;

    private static Control BuildCatalogItem(SkinCatalogEditorItemViewModel item) => CatalogCardTemplate.Build();
}

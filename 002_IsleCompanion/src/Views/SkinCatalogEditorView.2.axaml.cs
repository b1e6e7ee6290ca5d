using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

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
            [!TextBlock.TextProperty] = new Binding("Entry.Title"),
            FontWeight = FontWeight.SemiBold,
        });

        // All three bindings go through Entry, so each item's data context must expose an Entry
        // object; without one the texts stay empty.
        var detail = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            [!TextBlock.TextProperty] = new Binding("Entry.Detail"),
            [!TextBlock.ForegroundProperty] = new Binding("Entry.DetailBrush"),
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
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

/// <summary>
/// Admin Hub tab "Skin Vault": upcoming and retired skins with search and sort, their release
/// status, and the vault's own skin workshop (a catalog editor limited to vault statuses) below.
/// Data context: SkinVaultViewModel.
/// </summary>
public sealed class SkinVaultView : UserControl
{
    public SkinVaultView()
    {
        var stack = new StackPanel { Margin = new Thickness(18), Spacing = 12 };

        // "*,Auto" keeps Refresh at the right edge, and the titles take the remaining width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var titles = new StackPanel { Spacing = 4 };
        titles.Children.Add(new TextBlock { Text = "Skin Vault", FontSize = 22, FontWeight = FontWeight.Bold });
        titles.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("StatusMessage"), TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#FFF4C542") });
        header.Children.Add(titles);
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(14, 8), [!Button.CommandProperty] = new Binding("RefreshCommand") };
        Grid.SetColumn(refresh, 1);
        header.Children.Add(refresh);
        stack.Children.Add(header);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The PropertyChanged trigger sends every keystroke to SearchText, so the list filters
        // while the user types.
        toolbar.Children.Add(new TextBox
        {
            Width = 280,
            PlaceholderText = "Search the vault...",
            [!TextBox.TextProperty] = new Binding("SearchText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        toolbar.Children.Add(new ComboBox
        {
            Width = 160,
            [!ItemsControl.ItemsSourceProperty] = new Binding("SortOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSortOption")
        });
        stack.Children.Add(toolbar);

        // The page sits in a ScrollViewer, which measures with unbounded height. Without MaxHeight
        // the list would take the height of all its rows and lose its own scrolling. SelectedSkin
        // is two-way so that a choice here reaches the view model.
        stack.Children.Add(new ListBox
        {
            MaxHeight = 320,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Skins"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSkin") { Mode = BindingMode.TwoWay },
            ItemTemplate = new FuncDataTemplate<SkinVaultItemViewModel>((_, _) => BuildVaultRow())
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(new ComboBox
        {
            Width = 160,
            [!ItemsControl.ItemsSourceProperty] = new Binding("VaultStatusOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedVaultStatus")
        });
        actions.Children.Add(new Button { Content = "Save status", Padding = new Thickness(16, 8), [!Button.CommandProperty] = new Binding("SaveStatusCommand") });
        var release = new Button { Content = "Release to Store", Padding = new Thickness(16, 8), [!Button.CommandProperty] = new Binding("ReleaseCommand") };
        release.Classes.Add("emberPrimary");
        actions.Children.Add(release);
        stack.Children.Add(actions);

        // The editor's data context is the vault view model's Editor, not the vault view model
        // itself. Inside the ScrollViewer it gets no height from the window, so MinHeight sets its
        // least size.
        stack.Children.Add(new SkinCatalogEditorView { MinHeight = 420, [!DataContextProperty] = new Binding("Editor") });
        Content = new ScrollViewer { Content = stack };
    }

    /// <summary>
    /// The template calls this once per row, and its bindings resolve against that row's
    /// SkinVaultItemViewModel. Name and the rarity brush are read through its Skin.
    /// </summary>
    private static Control BuildVaultRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 3) };
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Skin.Name") });
        text.Children.Add(new TextBlock { FontSize = 12, Opacity = 0.72, [!TextBlock.TextProperty] = new Binding("AvailabilityText") });
        row.Children.Add(text);
        var status = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            [!TextBlock.ForegroundProperty] = new Binding("Skin.RarityTextBrush")
        };
        Grid.SetColumn(status, 1);
        row.Children.Add(status);
        return row;
    }
}

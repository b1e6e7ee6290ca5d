/*
 * Builds the collection page's three tabs in code, binding the owned-skins toolbar, redemption
 * notice and skin cards to the data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IsleCompanion.Models;

namespace IsleCompanion.Views;

/// <summary>
/// Collection page: owned skins with sorting and skin code redemption, plus accents and refunds tabs.
/// </summary>
public partial class CollectionView : UserControl
{
    /// <summary>
    /// Only the Refunds tab rebinds its data context, to the Refunds property.
    /// </summary>
    private void InitializeComponent()
    {
        // Loads the markup first: it holds the owned-skin card template used below.
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        var tabs = new TabControl { Margin = new Thickness(12, 12, 12, 0) };

        var ownedGrid = new Grid
        {
            Margin = new Thickness(34, 28, 32, 0),
            RowDefinitions = new RowDefinitions("Auto,*")
        };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 22), Spacing = 12 };
        Grid.SetRow(header, 0);

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new TextBlock { Text = "Collection" };
        title.Classes.Add("pageTitle");
        titleRow.Children.Add(title);

        var countBadge = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xE5161716),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            BoxShadow = BoxShadows.Parse("0 5 16 0 #42000000"),
            Child = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new Binding("CollectionCount")
            }
        };
        Grid.SetColumn(countBadge, 1);
        countBadge.Bind(Border.BorderBrushProperty, countBadge.GetResourceObservable("ThemeBrush76502D"));
        titleRow.Children.Add(countBadge);
        header.Children.Add(titleRow);

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,180,*,Auto,260,Auto"),
            ColumnSpacing = 10
        };

        var sortLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Text = "Sort By"
        };
        Grid.SetColumn(sortLabel, 0);
        toolbar.Children.Add(sortLabel);

        var sortBox = new ComboBox
        {
            Height = 42,
            Padding = new Thickness(12, 7, 12, 7),
            Background = new ImmutableSolidColorBrush(0xD9111313),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            [!ItemsControl.ItemsSourceProperty] = new Binding("SortOptions"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSortOption")
        };
        Grid.SetColumn(sortBox, 1);
        sortBox.Bind(TemplatedControl.BorderBrushProperty, sortBox.GetResourceObservable("ThemeBrush65513E"));
        toolbar.Children.Add(sortBox);

        var redeemLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            FontWeight = FontWeight.SemiBold,
            Text = "Redeem Skin Code"
        };
        Grid.SetColumn(redeemLabel, 3);
        toolbar.Children.Add(redeemLabel);

        var codeBox = new TextBox
        {
            Height = 42,
            Padding = new Thickness(13, 8, 13, 8),
            Background = new ImmutableSolidColorBrush(0xD9111313),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            PlaceholderText = "Enter your code...",
            [!TextBox.TextProperty] = new Binding("Redeem.Code")
        };
        codeBox.Classes.Add("petPerchRedeem");
        Grid.SetColumn(codeBox, 4);
        codeBox.Bind(TemplatedControl.BorderBrushProperty, codeBox.GetResourceObservable("ThemeBrush65513E"));
        toolbar.Children.Add(codeBox);

        var redeemButton = new Button
        {
            Height = 42,
            Padding = new Thickness(18, 8, 18, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Redeem",
            [!Button.CommandProperty] = new Binding("Redeem.RedeemCommand")
        };
        redeemButton.Classes.Add("emberPrimary");
        Grid.SetColumn(redeemButton, 5);
        toolbar.Children.Add(redeemButton);
        header.Children.Add(toolbar);

        var statusMessage = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Redeem.NotificationMessage"),
            TextWrapping = TextWrapping.Wrap
        };
        statusMessage.Bind(TextBlock.ForegroundProperty, statusMessage.GetResourceObservable("PrimaryTextBrush"));

        var statusPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        statusPanel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Redeem.NotificationTitle"),
            FontWeight = FontWeight.Bold,
            [!TextBlock.ForegroundProperty] = new Binding("Redeem.NotificationForeground")
        });
        statusPanel.Children.Add(statusMessage);

        header.Children.Add(new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 520,
            [!Border.BackgroundProperty] = new Binding("Redeem.NotificationBackground"),
            [!Border.BorderBrushProperty] = new Binding("Redeem.NotificationBorderBrush"),
            BorderThickness = new Thickness(1),
            [!Visual.IsVisibleProperty] = new Binding("Redeem.HasNotification"),
            Child = statusPanel
        });

        header.Children.Add(new TextBlock
        {
            FontSize = 13,
            Opacity = 0.72,
            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
            TextWrapping = TextWrapping.Wrap
        });
        ownedGrid.Children.Add(header);

        var skinList = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Skins"),
            ItemsPanel = new FuncTemplate<Panel?>(CreateOwnedSkinsPanel),
            ItemTemplate = new FuncDataTemplate<SkinDefinition>((skin, _) => CreateOwnedSkinCard(skin))
        };

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = skinList
        };
        Grid.SetRow(scroller, 1);
        ownedGrid.Children.Add(scroller);

        tabs.Items.Add(new TabItem { Header = "Owned Skins", Content = ownedGrid });
        tabs.Items.Add(new TabItem { Header = "Accents", Content = new AccentsView() });
        tabs.Items.Add(new TabItem
        {
            Header = "Refunds",
            Content = new SkinRefundsView { [!DataContextProperty] = new Binding("Refunds") }
        });

        Content = tabs;
    }
}

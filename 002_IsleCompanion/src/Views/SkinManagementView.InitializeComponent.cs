using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IsleCompanion.Controls;

namespace IsleCompanion.Views;

public partial class SkinManagementView : UserControl
{
    /// <summary>
    /// Two layouts share root; generator rows and the issue grid toggle visibility, bound to
    /// ShowStandardSkinManagement and ShowOwnerPrismaticRemoval.
    /// </summary>
    private void InitializeComponent()
    {
        var panelBackground = new ImmutableSolidColorBrush(0xD9141615);
        var panelBorder = new ImmutableSolidColorBrush(0xFF65472F);
        var white = new ImmutableSolidColorBrush(0xFFFFFFFF);
        var transparent = new ImmutableSolidColorBrush(0x00FFFFFF);

        var root = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*")
        };
        Content = root;

        // Code generator header
        var generatorBorder = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(14),
            Background = panelBackground,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        Grid.SetRow(generatorBorder, 0);
        generatorBorder.Bind(IsVisibleProperty, new Binding("ShowStandardSkinManagement"));
        root.Children.Add(generatorBorder);

        var generatorGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        generatorBorder.Child = generatorGrid;

        var generatorTitle = new TextBlock
        {
            Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Text = "Code Generator"
        };
        Grid.SetRow(generatorTitle, 0);
        Grid.SetColumn(generatorTitle, 0);
        generatorGrid.Children.Add(generatorTitle);

        var selectedSkinPanel = new StackPanel
        {
            Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 9
        };
        Grid.SetRow(selectedSkinPanel, 0);
        Grid.SetColumn(selectedSkinPanel, 1);
        generatorGrid.Children.Add(selectedSkinPanel);

        var selectedSkinName = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Bold
        };
        selectedSkinName.Bind(TextBlock.TextProperty, new Binding("SelectedSkin.Skin.Name"));
        selectedSkinPanel.Children.Add(selectedSkinName);

        var rarityBadge = new Border
        {
            Padding = new Thickness(9, 3, 9, 3),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        rarityBadge.Bind(Border.BackgroundProperty, new Binding("SelectedSkin.Skin.RarityBadgeBackground"));
        rarityBadge.Bind(Border.BorderBrushProperty, new Binding("SelectedSkin.Skin.RarityBrush"));
        selectedSkinPanel.Children.Add(rarityBadge);

        var rarityText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold
        };
        rarityText.Bind(TextBlock.TextProperty, new Binding("SelectedSkin.Skin.RarityName"));
        rarityText.Bind(TextBlock.ForegroundProperty, new Binding("SelectedSkin.Skin.RarityTextBrush"));
        rarityBadge.Child = rarityText;

        var statusText = new TextBlock
        {
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(statusText, 0);
        Grid.SetColumn(statusText, 2);
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("SecondaryTextBrush"));
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        generatorGrid.Children.Add(statusText);

        var codeCount = new NumericUpDown
        {
            Width = 76,
            Margin = new Thickness(0, 0, 10, 0),
            Minimum = 1m,
            Maximum = 25m,
            Increment = 1m,
            FormatString = "0",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(codeCount, 0);
        Grid.SetColumn(codeCount, 3);
        codeCount.Bind(NumericUpDown.ValueProperty, new Binding("CodeQuantity"));
        generatorGrid.Children.Add(codeCount);

        var generateCodesButton = new Button
        {
            Content = "Generate Codes",
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Foreground = white
        };
        Grid.SetRow(generateCodesButton, 0);
        Grid.SetColumn(generateCodesButton, 4);
        generateCodesButton.Bind(Button.CommandProperty, new Binding("GenerateCodeCommand"));
        generateCodesButton.Bind(BackgroundProperty, generateCodesButton.GetResourceObservable("AccentBrush"));
        generatorGrid.Children.Add(generateCodesButton);

        var generatedCodesGrid = new Grid
        {
            Margin = new Thickness(0, 12, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetRow(generatedCodesGrid, 1);
        Grid.SetColumn(generatedCodesGrid, 0);
        Grid.SetColumnSpan(generatedCodesGrid, 5);
        generatedCodesGrid.Bind(IsVisibleProperty, new Binding("HasGeneratedCode"));
        generatorGrid.Children.Add(generatedCodesGrid);

        var generatedCodesText = new TextBox
        {
            Margin = new Thickness(0, 0, 10, 0),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14
        };
        Grid.SetColumn(generatedCodesText, 0);
        generatedCodesText.Bind(TextBox.TextProperty, new Binding("GeneratedCode"));
        generatedCodesGrid.Children.Add(generatedCodesText);

        var copyAllButton = new Button
        {
            Content = "Copy All Codes",
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(copyAllButton, 1);
        copyAllButton.Click += CopyCode_Click;
        generatedCodesGrid.Children.Add(copyAllButton);

        // Skin search
        var searchGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(searchGrid, 1);
        searchGrid.Bind(IsVisibleProperty, new Binding("ShowStandardSkinManagement"));
        root.Children.Add(searchGrid);

        var searchBox = new TextBox
        {
            PlaceholderText = "Search by skin name, rarity, or creator..."
        };
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        searchGrid.Children.Add(searchBox);

        var searchClearButton = new SearchClearButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0)
        };
        searchClearButton.Bind(SearchClearButton.TextProperty, new Binding("SearchText"));
        searchGrid.Children.Add(searchClearButton);

        // Issuing layout
        var issueGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };
        Grid.SetRow(issueGrid, 0);
        Grid.SetRowSpan(issueGrid, 4);
        issueGrid.Bind(IsVisibleProperty, new Binding("ShowOwnerPrismaticRemoval"));
        root.Children.Add(issueGrid);

        var codeGenerationBorder = new Border
        {
            Padding = new Thickness(12),
            Background = panelBackground,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9)
        };
        Grid.SetRow(codeGenerationBorder, 0);
        issueGrid.Children.Add(codeGenerationBorder);

        var codeGenerationGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 12
        };
        codeGenerationBorder.Child = codeGenerationGrid;

        var codeGenerationTitle = new TextBlock
        {
            Text = "Code Generation",
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(codeGenerationTitle, 0);
        codeGenerationGrid.Children.Add(codeGenerationTitle);

        var generateCodeButton = new Button
        {
            Content = "Generate Code",
            Padding = new Thickness(16, 7, 16, 7),
            Foreground = white
        };
        Grid.SetColumn(generateCodeButton, 1);
        generateCodeButton.Bind(Button.CommandProperty, new Binding("GenerateCodeCommand"));
        generateCodeButton.Bind(BackgroundProperty, generateCodeButton.GetResourceObservable("AccentBrush"));
        codeGenerationGrid.Children.Add(generateCodeButton);

        var generatedCodeText = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13
        };
        Grid.SetColumn(generatedCodeText, 2);
        generatedCodeText.Bind(TextBox.TextProperty, new Binding("GeneratedCode"));
        generatedCodeText.Bind(IsVisibleProperty, new Binding("HasGeneratedCode"));
        codeGenerationGrid.Children.Add(generatedCodeText);

        var copyCodeButton = new Button
        {
            Content = "Copy Code",
            Padding = new Thickness(14, 7, 14, 7)
        };
        Grid.SetColumn(copyCodeButton, 3);
        copyCodeButton.Click += CopyCode_Click;
        copyCodeButton.Bind(IsVisibleProperty, new Binding("HasGeneratedCode"));
        codeGenerationGrid.Children.Add(copyCodeButton);

        var playerAccessBorder = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12),
            Background = panelBackground,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9)
        };
        Grid.SetRow(playerAccessBorder, 1);
        issueGrid.Children.Add(playerAccessBorder);

        var playerAccessGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12
        };
        playerAccessBorder.Child = playerAccessGrid;

        var playerAccessTitle = new TextBlock
        {
            Text = "Player Access",
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(playerAccessTitle, 0);
        playerAccessGrid.Children.Add(playerAccessTitle);

        var recipientGrid = new Grid();
        Grid.SetColumn(recipientGrid, 1);
        playerAccessGrid.Children.Add(recipientGrid);

        var recipientSelector = new AutoCompleteBox
        {
            ValueMemberBinding = new Binding("Username"),
            PlaceholderText = "Start typing a name, Steam ID, or role...",
            MinimumPrefixLength = 1,
            MinimumPopulateDelay = TimeSpan.Zero,
            MaxDropDownHeight = 260,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
            IsTextCompletionEnabled = false,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = CreateRecipientItemTemplate()
        };
        recipientSelector.Bind(AutoCompleteBox.TextProperty, new Binding("RecipientSearchText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        recipientSelector.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("Recipients"));
        recipientSelector.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("SelectedRecipient"));
        recipientGrid.Children.Add(recipientSelector);

        var recipientClearButton = new SearchClearButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0)
        };
        recipientClearButton.Bind(SearchClearButton.TextProperty, new Binding("RecipientSearchText"));
        recipientGrid.Children.Add(recipientClearButton);

        var giveSkinButton = new Button
        {
            Content = "Give Skin",
            Padding = new Thickness(16, 7, 16, 7),
            Background = new ImmutableSolidColorBrush(0xFFFF7A18),
            Foreground = white
        };
        Grid.SetColumn(giveSkinButton, 2);
        giveSkinButton.Bind(Button.CommandProperty, new Binding("GrantToCollectionCommand"));
        playerAccessGrid.Children.Add(giveSkinButton);

        var revokeSkinButton = new Button
        {
            Padding = new Thickness(16, 7, 16, 7),
            Background = new ImmutableSolidColorBrush(0xFFA72D3B),
            Foreground = white
        };
        Grid.SetColumn(revokeSkinButton, 3);
        revokeSkinButton.Bind(ContentControl.ContentProperty, new Binding("RemoveButtonText"));
        revokeSkinButton.Bind(Button.CommandProperty, new Binding("RemoveFromCollectionCommand"));
        playerAccessGrid.Children.Add(revokeSkinButton);

        var issueSkinList = new ListBox
        {
            Margin = new Thickness(0, 12, 0, 0),
            Background = transparent,
            BorderThickness = new Thickness(0),
            ItemsPanel = CreateIssueSkinItemsPanel(),
            ItemTemplate = CreateIssueSkinItemTemplate()
        };
        Grid.SetRow(issueSkinList, 2);
        issueSkinList.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleSkins"));
        issueSkinList.Bind(ListBox.SelectedItemProperty, new Binding("SelectedSkin"));
        issueGrid.Children.Add(issueSkinList);

        // Skin list for the code generator
        var skinList = new ListBox
        {
            Background = transparent,
            BorderThickness = new Thickness(0),
            ItemsPanel = CreateSkinItemsPanel(),
            ItemTemplate = CreateSkinItemTemplate()
        };
        Grid.SetRow(skinList, 3);
        skinList.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleSkins"));
        skinList.Bind(ListBox.SelectedItemProperty, new Binding("SelectedSkin"));
        skinList.Bind(IsVisibleProperty, new Binding("ShowStandardSkinManagement"));
        root.Children.Add(skinList);
    }
}

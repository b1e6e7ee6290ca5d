/*
 * Builds the skin catalog editor screen entirely in code, with two modes switched by the view
 * model's IsEditorOpen flag. In browse mode the header bar (title, status, search, delete, edit
 * and new) and the catalog list show; in edit mode only the skin form shows. Every displayed value
 * and command is a binding path resolved against the DataContext the control inherits, so the view
 * itself holds no state. The constructor runs InitializeComponent, which adds the three row
 * builders' results to the root grid; the form builder composes the event theme section and the
 * field grid from the shared label, text box and combo box helpers. The form's scroll viewer is
 * the only named element, registered in a name scope that is attached to the view and completed
 * after all children exist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IsleCompanion.Controls;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class SkinCatalogEditorView : UserControl
{
    /// <summary>
    /// No DataContext is set here, so every binding created below stays unresolved until a parent
    /// supplies a view model with the matching property names.
    /// </summary>
    public SkinCatalogEditorView()
    {
        // All children are created and bound inside this call, so once the constructor returns the
        // whole tree exists and only waits for a DataContext.
        InitializeComponent();
    }

    /// <summary>
    /// Builds the view in code; root has two rows, header in row 0 and both the form and the
    /// catalog list in row 1, where IsEditorOpen shows only one of them at a time.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        Content = root;

        root.Children.Add(BuildCatalogHeader());
        root.Children.Add(BuildSkinForm(nameScope));
        root.Children.Add(BuildCatalogList());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The header and the catalog list both bind IsVisible to the negated IsEditorOpen, so they
    /// appear and disappear together, opposite to the form.
    /// </summary>
    private Border BuildCatalogHeader()
    {
        var header = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(14),
            Background = new ImmutableSolidColorBrush(0xD9141615),
            BorderBrush = new ImmutableSolidColorBrush(0xFF65472F),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        Grid.SetRow(header, 0);
        // The leading '!' negates the bound value, so the header shows only while IsEditorOpen is
        // false.
        header.Bind(Visual.IsVisibleProperty, new Binding("!IsEditorOpen"));

        // Column 0 takes all leftover width for the titles, the search area gets a fixed 280, and
        // the three buttons size to their own content in columns 2 to 4.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,280,Auto,Auto,Auto"),
            ColumnSpacing = 10
        };
        header.Child = layout;

        var titles = new StackPanel { Spacing = 3 };
        Grid.SetColumn(titles, 0);
        var title = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new Binding("CatalogTitle"));
        titles.Children.Add(title);
        var subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // A resource observable, unlike a brush looked up once, re-applies the brush whenever the
        // SecondaryTextBrush resource changes.
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("SecondaryTextBrush"));
        titles.Children.Add(subtitle);
        layout.Children.Add(titles);

        // The search box and the clear button share this grid's single cell, so the right-aligned
        // button is drawn over the right edge of the box.
        var searchHost = new Grid();
        Grid.SetColumn(searchHost, 1);
        // Suggestions are SkinCatalogEditorItemViewModel items matched on their Skin.Name text:
        // ContainsOrdinal keeps any item whose name contains the typed text with exact case, one
        // typed character is enough to open the list, zero delay filters on every keystroke, and
        // with text completion off the box never fills in the rest of a name by itself.
        var searchBox = new AutoCompleteBox
        {
            ValueMemberBinding = new Binding("Skin.Name"),
            PlaceholderText = "Start typing a skin name...",
            MinimumPrefixLength = 1,
            MinimumPopulateDelay = TimeSpan.Zero,
            MaxDropDownHeight = 300,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
            IsTextCompletionEnabled = false,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<SkinCatalogEditorItemViewModel>((item, _) => BuildSuggestionItem(item))
        };
        // PropertyChanged pushes each keystroke into SearchText immediately rather than waiting
        // for focus to leave the box.
        searchBox.Bind(AutoCompleteBox.TextProperty, new Binding("SearchText") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        searchBox.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("SkinSuggestions"));
        // Choosing an entry from the dropdown writes that item to SelectedSearchSuggestion.
        searchBox.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("SelectedSearchSuggestion"));
        searchHost.Children.Add(searchBox);

        var clearButton = new SearchClearButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0)
        };
        // The clear button sees the same SearchText the search box edits, so both follow one
        // source value.
        clearButton.Bind(SearchClearButton.TextProperty, new Binding("SearchText"));
        searchHost.Children.Add(clearButton);
        layout.Children.Add(searchHost);

        var deleteButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 8),
            Background = new ImmutableSolidColorBrush(0xFF9E2A2B),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        Grid.SetColumn(deleteButton, 2);
        // The delete caption comes from DeleteButtonText, so the view model can change the label
        // while the command binding stays the same.
        deleteButton.Bind(ContentControl.ContentProperty, new Binding("DeleteButtonText"));
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteSelectedCommand"));
        layout.Children.Add(deleteButton);

        var editButton = new Button
        {
            Content = "Edit Selected",
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 8)
        };
        Grid.SetColumn(editButton, 3);
        // Edit has a fixed caption, while delete and new take theirs from the view model; all
        // three take their commands from it.
        editButton.Bind(Button.CommandProperty, new Binding("EditSelectedCommand"));
        layout.Children.Add(editButton);

        var newButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(14, 8)
        };
        Grid.SetColumn(newButton, 4);
        newButton.Bind(ContentControl.ContentProperty, new Binding("NewSkinButtonText"));
        newButton.Bind(Button.CommandProperty, new Binding("NewSkinCommand"));
        // The accent background tracks the AccentBrush resource; the white foreground is set once
        // and does not follow resources.
        newButton.Bind(TemplatedControl.BackgroundProperty, newButton.GetResourceObservable("AccentBrush"));
        newButton.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        layout.Children.Add(newButton);

        return header;
    }

    /// <summary>
    /// The editor form shares row 1 with the catalog list and shows only while IsEditorOpen is true.
    /// </summary>
    private Border BuildSkinForm(NameScope nameScope)
    {
        // The form has no BorderBrush of its own; its border color comes from the resource binding
        // further down.
        var form = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12),
            Background = new ImmutableSolidColorBrush(0xD9121413),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        // The form sits in row 1 together with the catalog list, and their opposite IsEditorOpen
        // bindings keep exactly one of them visible.
        Grid.SetRow(form, 1);
        form.Bind(Border.BorderBrushProperty, form.GetResourceObservable("ThemeBrushD97A1D"));
        form.Bind(Visual.IsVisibleProperty, new Binding("IsEditorOpen"));

        // The top bar and the action buttons size to content in rows 0 and 2, so the fields in row
        // 1 take the remaining height and the buttons stay pinned below the scroll area.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 8
        };
        form.Child = layout;

        var topBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12
        };
        Grid.SetRow(topBar, 0);
        var backButton = new Button
        {
            Content = "←  Back to Catalog",
            Padding = new Thickness(13, 7),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(backButton, 0);
        // Back is bound to CancelCommand, so leaving the form goes through the same command as
        // cancelling an edit.
        backButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        topBar.Children.Add(backButton);
        var editorTitle = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(editorTitle, 1);
        editorTitle.Bind(TextBlock.TextProperty, new Binding("EditorTitle"));
        topBar.Children.Add(editorTitle);
        layout.Children.Add(topBar);

        // The vertical bar is always shown and never auto-hides; disabling horizontal scrolling
        // limits the content to the viewport width, which lets the wrapping flavor text wrap
        // instead of scrolling sideways.
        var skinFormScroll = new ScrollViewer
        {
            Name = "SkinFormScroll",
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            AllowAutoHide = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Registering the name is what makes the scroll viewer findable by name in this view;
        // InitializeComponent attaches the scope and completes it after all children are added.
        nameScope.Register("SkinFormScroll", skinFormScroll);
        Grid.SetRow(skinFormScroll, 1);
        var fields = new StackPanel { Spacing = 8 };
        skinFormScroll.Content = fields;
        fields.Children.Add(BuildEventThemeSection());
        fields.Children.Add(BuildFieldGrid());
        layout.Children.Add(skinFormScroll);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(actions, 2);
        var previewButton = new Button
        {
            Content = "Apply Live Preview",
            Padding = new Thickness(16, 8),
            Background = new ImmutableSolidColorBrush(0xFF7A4826),
            BorderBrush = new ImmutableSolidColorBrush(0xFFA96735),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        // Preview and save are separate commands, so applying a live preview does not by itself
        // save the skin.
        previewButton.Bind(Button.CommandProperty, new Binding("PreviewCommand"));
        actions.Children.Add(previewButton);
        var saveButton = new Button
        {
            Content = "Save Skin",
            Padding = new Thickness(18, 8)
        };
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        saveButton.Bind(TemplatedControl.BackgroundProperty, saveButton.GetResourceObservable("AccentBrush"));
        saveButton.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
        actions.Children.Add(saveButton);
        layout.Children.Add(actions);

        return form;
    }

    /// <summary>
    /// This method and the field grid builder are static because they bind only by path and
    /// register no names, so they do not need the name scope.
    /// </summary>
    private static StackPanel BuildEventThemeSection()
    {
        var section = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 0, 10)
        };
        section.Children.Add(FieldLabel("Event Theme"));
        // The combo box takes its choices from EventThemeOptions and writes the chosen one to
        // EventTheme.
        section.Children.Add(BoundComboBox("EventThemeOptions", "EventTheme"));

        var previewFrame = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 8, 0, 0),
            Background = new ImmutableSolidColorBrush(0xE3111413),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11)
        };
        previewFrame.Bind(Border.BorderBrushProperty, previewFrame.GetResourceObservable("ThemeBrush705033"));
        // The whole preview frame hides when ShowSeasonalCardPreview is false, regardless of the
        // individual preview visibilities below.
        previewFrame.Bind(Visual.IsVisibleProperty, new Binding("ShowSeasonalCardPreview"));

        var previews = new StackPanel { Spacing = 6 };
        previewFrame.Child = previews;

        // The two previews are toggled independently by ShowThanksgivingCardPreview and
        // ShowGotCardPreview; both share the same frame and the name line under them.
        var thanksgivingPreview = new ThanksgivingPalettePreview();
        thanksgivingPreview.Bind(ThanksgivingPalettePreview.IsExclusiveProperty, new Binding("IsExclusiveRarity"));
        thanksgivingPreview.Bind(ThanksgivingPalettePreview.ColorsProperty, new Binding("ThanksgivingPreviewColors"));
        thanksgivingPreview.Bind(Visual.IsVisibleProperty, new Binding("ShowThanksgivingCardPreview"));
        previews.Children.Add(thanksgivingPreview);

        var gotPreview = new GotPalettePreview();
        // The palette preview reads the same Colors property that the Six Skin Channels text box
        // edits, so typing into that box updates this preview.
        gotPreview.Bind(GotPalettePreview.SkinCodeProperty, new Binding("Colors"));
        gotPreview.Bind(Visual.IsVisibleProperty, new Binding("ShowGotCardPreview"));
        previews.Children.Add(gotPreview);

        var previewName = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 291
        };
        // The name line under the previews is bound to the same Name property as the Skin Name
        // text box and is cut off with an ellipsis past its width limit.
        previewName.Bind(TextBlock.TextProperty, new Binding("Name"));
        previews.Children.Add(previewName);

        section.Children.Add(previewFrame);
        return section;
    }

    private static Grid BuildFieldGrid()
    {
        // FieldPanel places each field by explicit row and column; rows 3 and 4 span both columns,
        // and the Auto rows size to whatever panels are visible.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnSpacing = 14,
            RowSpacing = 7
        };

        grid.Children.Add(FieldPanel(0, 0, "Skin Name", BoundTextBox("Name")));

        var rarity = BoundComboBox("RarityOptions", "Rarity");
        // The rarity choice stays visible but cannot be changed while CanChooseRarity is false;
        // purchase mode below follows the same rule with CanChoosePurchaseMode.
        rarity.Bind(InputElement.IsEnabledProperty, new Binding("CanChooseRarity"));
        grid.Children.Add(FieldPanel(0, 1, "Rarity", rarity));

        var releaseType = BoundComboBox("PurchaseModeOptions", "PurchaseMode");
        releaseType.Bind(InputElement.IsEnabledProperty, new Binding("CanChoosePurchaseMode"));
        grid.Children.Add(FieldPanel(1, 0, "Release Type", releaseType));

        grid.Children.Add(FieldPanel(1, 1, "Catalog Status", BoundComboBox("ReleaseStatusOptions", "ReleaseStatus")));

        grid.Children.Add(FieldPanel(2, 0, "Creator", BoundTextBox("Creator")));

        var skinCode = BoundTextBox("Colors");
        // The placeholder shows the expected shape of the value: six comma-separated entries, one
        // per channel.
        skinCode.PlaceholderText = "KEEP, #00FFFF, #FFFF00, #FF00FF, #1AFF00, KEEP";
        grid.Children.Add(FieldPanel(2, 1, "Six Skin Channels", skinCode));

        var streamerName = BoundTextBox("StreamerName");
        streamerName.PlaceholderText = "The streamer name shown on the rarity pill";
        var streamerPanel = FieldPanel(3, 0, "Streamer Name", streamerName);
        Grid.SetColumnSpan(streamerPanel, 2);
        // When IsStreamerMode is false this panel is hidden, and its Auto row takes no height.
        streamerPanel.Bind(Visual.IsVisibleProperty, new Binding("IsStreamerMode"));
        grid.Children.Add(streamerPanel);

        var flavorText = BoundTextBox("Description");
        // AcceptsReturn lets Enter insert line breaks, and wrapping plus the minimum height keep
        // the box usable for multi-line flavor text.
        flavorText.AcceptsReturn = true;
        flavorText.TextWrapping = TextWrapping.Wrap;
        flavorText.MinHeight = 44;
        var flavorPanel = FieldPanel(4, 0, "Flavor Text", flavorText);
        Grid.SetColumnSpan(flavorPanel, 2);
        grid.Children.Add(flavorPanel);

        return grid;
    }

    private ListBox BuildCatalogList()
    {
        // The items panel and each entry's visuals come from BuildCatalogItemsPanel and
        // BuildCatalogItem, which run through these templates whenever the list needs a panel or
        // an item container.
        var catalogList = new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildCatalogItemsPanel()),
            ItemTemplate = new FuncDataTemplate<SkinCatalogEditorItemViewModel>((item, _) => BuildCatalogItem(item))
        };
        Grid.SetRow(catalogList, 1);
        catalogList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Skins"));
        // Selecting an entry in the list writes it to SelectedSkin.
        catalogList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSkin"));
        catalogList.Bind(Visual.IsVisibleProperty, new Binding("!IsEditorOpen"));
        return catalogList;
    }

    /// <summary>
    /// The caller's editor goes under a semibold label, and the panel carries the grid row and
    /// column so the caller only has to add it to the grid.
    /// </summary>
    private static StackPanel FieldPanel(int row, int column, string label, Control editor)
    {
        var panel = new StackPanel { Spacing = 2 };
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, column);
        panel.Children.Add(FieldLabel(label));
        panel.Children.Add(editor);
        return panel;
    }

    private static TextBlock FieldLabel(string text)
    {
        return new TextBlock { Text = text, FontWeight = FontWeight.SemiBold };
    }

    /// <summary>
    /// The text box is bound only by path, so its edits update whatever property of that name the
    /// current DataContext exposes.
    /// </summary>
    private static TextBox BoundTextBox(string path)
    {
        var textBox = new TextBox();
        textBox.Bind(TextBox.TextProperty, new Binding(path));
        return textBox;
    }

    /// <summary>
    /// The first path gives the list of choices and the second gives the selected value.
    /// </summary>
    private static ComboBox BoundComboBox(string itemsPath, string selectedPath)
    {
        var comboBox = new ComboBox();
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        return comboBox;
    }
}

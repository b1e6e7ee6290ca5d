/*
 * Builds an Avalonia page for buying permanent accent access and colouring teeth, claws and mouth.
 * It talks to the server through an EvolutionApiService read from a CollectionViewModel data
 * context once the control loads. Each profile the server returns on refresh, purchase or save
 * passes through SetProfile. SetProfile pushes the unlock state and saved presets into three
 * AccentEditor panels and into three combo boxes used to apply saved colours together. A single
 * _busy flag lets only one request run at a time: each network method returns early while it is
 * set, sets it, disables the combined controls, and clears it in a finally block.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Evolution.Shared.Skins;
using IsleCompanion.Services;

namespace IsleCompanion.Views;

public sealed class AccentsView : UserControl
{
    /// <summary>
    /// Stays null until Loaded runs; while it is null, every network method returns without doing
    /// anything.
    /// </summary>
    private EvolutionApiService? _api;
    /// <summary>
    /// Last profile from the server. It is null before the first load and after a failed refresh,
    /// which keeps the combined controls disabled.
    /// </summary>
    private AccentProfile? _profile;
    /// <summary>
    /// Set for the whole of any server call, so a second click cannot start an overlapping request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only while FillCombined swaps a combo's items, so the SelectionChanged events caused by
    /// that swap are not forwarded to the editors.
    /// </summary>
    private bool _fillingCombined;

    private readonly TextBlock _status;
    private readonly Button _unlock;
    private readonly StackPanel _confirm;
    private readonly AccentEditor _teeth;
    private readonly AccentEditor _claws;
    private readonly AccentEditor _mouth;
    private readonly ComboBox _combinedTeeth;
    private readonly ComboBox _combinedClaws;
    private readonly ComboBox _combinedMouth;
    private readonly Button _applyCombined;
    private readonly TextBlock _combinedHint;

    public AccentsView()
    {
        _status = new TextBlock
        {
            Text = "Choose your colors below. Loading account access...",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = Avalonia.Media.Brush.Parse("#FFD17B"),
        };
        // Starts disabled; SetProfile enables it only when the account is still locked and the
        // balance covers the price.
        _unlock = new Button { Content = "Unlock all three • 2,000 EvoCoins", IsEnabled = false };
        _confirm = new StackPanel { Spacing = 10, IsVisible = false };
        _combinedTeeth = new ComboBox { Width = 170, PlaceholderText = "Save a teeth color first" };
        _combinedClaws = new ComboBox { Width = 170, PlaceholderText = "Save a claws color first" };
        _combinedMouth = new ComboBox { Width = 170, PlaceholderText = "Save a mouth color first" };
        _applyCombined = new Button { Content = "Apply all three", IsEnabled = false, Padding = new Thickness(14, 8) };
        _combinedHint = new TextBlock
        {
            Text = "Choose one saved color for each accent, then apply all three at once. No extra coin cost.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
        };
        var root = new StackPanel { Margin = new Thickness(24), Spacing = 16 };
        root.Children.Add(new TextBlock { Text = "Accents", FontFamily = new Avalonia.Media.FontFamily("Georgia"), FontSize = 30 });
        root.Children.Add(new TextBlock { Text = "Your skin. Your finishing touch.", FontSize = 18 });
        root.Children.Add(new TextBlock { Text = "Customize teeth, claws and mouth independently. On Pteranodon, claws color changes the beak. Permanent access covers all three; color changes are free.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var refresh = new Button { Content = "Refresh access" };
        refresh.Click += async (_, _) => await Refresh();
        var purchaseRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        _unlock.Classes.Add("emberPrimary");
        purchaseRow.Children.Add(_unlock);
        purchaseRow.Children.Add(refresh);
        root.Children.Add(purchaseRow);
        _confirm.Children.Add(new TextBlock { Text = "Confirm permanent access at the displayed price?", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var buy = new Button { Content = "Confirm purchase" };
        var cancel = new Button { Content = "Cancel" };
        _confirm.Children.Add(buy);
        _confirm.Children.Add(cancel);
        root.Children.Add(_confirm);
        root.Children.Add(_status);
        // Unlock only reveals the confirmation panel; money is spent only when the buy button is
        // clicked.
        _unlock.Click += (_, _) => _confirm.IsVisible = true;
        cancel.Click += (_, _) => _confirm.IsVisible = false;
        buy.Click += async (_, _) =>
        {
            if (_api is null || _profile is null || _busy) return;
            _busy = true; buy.IsEnabled = false; UpdateCombinedEnabled();
            try
            {
                // Sends the price from the last loaded profile, the same figure shown on the
                // unlock button.
                var result = await _api.PurchaseAccentsAsync(_profile.Price);
                if (result.Succeeded && result.Value is not null) { SetProfile(result.Value); _confirm.IsVisible = false; _status.Text = "Accents unlocked permanently."; }
                else _status.Text = result.Error;
            }
            finally { _busy = false; buy.IsEnabled = true; UpdateCombinedEnabled(); }
        };
        // Each editor gets a save callback that reports success as a bool, an apply callback and a
        // status setter. The channel string must be "teeth", "claws" or "mouth", because Save
        // picks the matching combo by comparing against those strings.
        _teeth = new AccentEditor("Teeth", "teeth", (slot, name, hex) => Save("teeth", slot, name, hex), hex => Apply("teeth", hex), s => _status.Text = s);
        _claws = new AccentEditor("Claws / Beak", "claws", (slot, name, hex) => Save("claws", slot, name, hex), hex => Apply("claws", hex), s => _status.Text = s);
        _mouth = new AccentEditor("Mouth", "mouth", (slot, name, hex) => Save("mouth", slot, name, hex), hex => Apply("mouth", hex), s => _status.Text = s);
        var combinedPanel = new StackPanel { Spacing = 8 };
        combinedPanel.Children.Add(new TextBlock { Text = "Apply saved colors together", FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        combinedPanel.Children.Add(_combinedHint);
        var combinedRow = new WrapPanel();
        foreach (var entry in new[] { ("Teeth", _combinedTeeth), ("Claws / Beak", _combinedClaws), ("Mouth", _combinedMouth) })
        {
            var column = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 12, 8) };
            column.Children.Add(new TextBlock { Text = entry.Item1 });
            column.Children.Add(entry.Item2);
            combinedRow.Children.Add(column);
            // Closing the drop-down also re-syncs the editor with the current choice, even when
            // the selection did not change.
            entry.Item2.SelectionChanged += (_, _) => UpdateCombinedSelection(entry.Item2);
            entry.Item2.DropDownClosed += (_, _) => UpdateCombinedSelection(entry.Item2);
        }
        _applyCombined.Classes.Add("emberPrimary");
        _applyCombined.VerticalAlignment = VerticalAlignment.Bottom;
        _applyCombined.Margin = new Thickness(0, 0, 0, 8);
        _applyCombined.Click += async (_, _) => await ApplyCombined();
        combinedRow.Children.Add(_applyCombined);
        combinedPanel.Children.Add(combinedRow);
        root.Children.Add(new Avalonia.Controls.Border
        {
            Padding = new Thickness(14), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            BorderBrush = AppAccentPreview.BrushFor("#75502C"), Background = Avalonia.Media.Brush.Parse("#141716"),
            Child = combinedPanel,
        });
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnSpacing = 18, RowSpacing = 18 };
        var editors = new[] { _teeth, _claws, _mouth };
        foreach (var editor in editors) grid.Children.Add(editor);
        int previousColumns = 0;
        // Rebuilds the grid only when the column count changes: 3 columns at 1260 or wider, 2 at
        // 820 or wider, otherwise 1. For example, a width of 900 gives 2 columns, so teeth sit at
        // (0,0), claws at (1,0) and mouth wraps to row 1, column 0.
        Action<double> layout = width =>
        {
            int columns = width >= 1260 ? 3 : width >= 820 ? 2 : 1;
            if (previousColumns == columns) return;
            previousColumns = columns;
            grid.ColumnDefinitions = new ColumnDefinitions(columns == 3 ? "*,*,*" : columns == 2 ? "*,*" : "*");
            for (int i = 0; i < editors.Length; i++) { Grid.SetColumn(editors[i], i % columns); Grid.SetRow(editors[i], i / columns); }
        };
        // Starts with the single-column layout (800 is below 820) until the first SizeChanged
        // reports a real width.
        layout(800);
        grid.SizeChanged += (_, e) => layout(e.NewSize.Width);
        root.Children.Add(grid);
        // Disabling horizontal scrolling makes the content width follow the viewport, so wrapping
        // text, the WrapPanel and the column breakpoints react to resizing.
        Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        UpdateCombinedEnabled();
        // If the DataContext is not a CollectionViewModel, _api stays null and Refresh, Save,
        // Apply and purchase all do nothing.
        Loaded += async (_, _) => { _api = (DataContext as ViewModels.CollectionViewModel)?.Api; await Refresh(); };
    }

    private void SetProfile(AccentProfile p)
    {
        _profile = p;
        _teeth.SetAccount(p.Unlocked, p.Teeth);
        _claws.SetAccount(p.Unlocked, p.Claws);
        _mouth.SetAccount(p.Unlocked, p.Mouth);
        FillCombined(_combinedTeeth, p.Teeth);
        FillCombined(_combinedClaws, p.Claws);
        FillCombined(_combinedMouth, p.Mouth);
        UpdateCombinedEnabled();
        _unlock.IsVisible = !p.Unlocked;
        // Example: with a balance of 1,500 and a price of 2,000, the button is visible but
        // disabled.
        _unlock.IsEnabled = !p.Unlocked && p.Balance >= p.Price;
        _unlock.Content = $"Unlock all three • {p.Price:N0} EvoCoins";
        _status.Text = p.Unlocked ? "Permanent access • Use individual colors below, or combine three saved colors above." : $"Balance: {p.Balance:N0} EvoCoins. Explore colors before unlocking.";
    }

    private void FillCombined(ComboBox combo, List<AccentPreset> presets)
    {
        // Remembers the slot number of the current choice, so the same preset can be reselected
        // after the list is rebuilt.
        var previous = (combo.SelectedItem as ComboBoxItem)?.Tag;
        // Keeps only presets whose Hex is seven characters long and parses as a colour, which also
        // keeps Brush.Parse below from receiving invalid text.
        var items = presets.FindAll(x => x.Hex is { Length: 7 } && Avalonia.Media.Color.TryParse(x.Hex, out _)).ConvertAll(x =>
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            content.Children.Add(new Avalonia.Controls.Border { Width = 17, Height = 17, CornerRadius = new CornerRadius(3), Background = Avalonia.Media.Brush.Parse(x.Hex), BorderBrush = Avalonia.Media.Brushes.Gray, BorderThickness = new Thickness(1) });
            content.Children.Add(new TextBlock { Text = x.Name, Foreground = Avalonia.Application.Current?.Resources["PrimaryTextBrush"] as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.White, MaxWidth = 120, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            return new ComboBoxItem { Tag = x.Slot, Content = content };
        });
        _fillingCombined = true;
        // Reselects the previous slot if it still exists; otherwise it picks the first item, or
        // null when no preset is valid.
        try { combo.ItemsSource = items; combo.SelectedItem = items.Find(x => Equals(x.Tag, previous)) ?? items.Find(_ => true); }
        finally { _fillingCombined = false; }
    }

    private void UpdateCombinedSelection(ComboBox selected)
    {
        // Maps the combo to its editor; any combo other than teeth or claws is treated as mouth.
        if (!_fillingCombined && selected.SelectedItem is ComboBoxItem { Tag: int slot })
            (selected == _combinedTeeth ? _teeth : selected == _combinedClaws ? _claws : _mouth).SelectSavedColor(slot);
        UpdateCombinedEnabled();
    }

    private void UpdateCombinedEnabled()
    {
        // The combo boxes need an unlocked profile and no request in flight.
        bool enabled = _profile?.Unlocked == true;
        foreach (var combo in new[] { _combinedTeeth, _combinedClaws, _combinedMouth }) combo.IsEnabled = enabled && !_busy;
        _combinedHint.Text = _profile is not null && !_profile.SupportsCombinedApply
            ? "Apply all three needs the next server update. Individual colors below remain available."
            : "Choose one saved color for each accent, then apply all three at once. No extra coin cost.";
        // Apply all three also needs server support and a selection in every combo.
        _applyCombined.IsEnabled = enabled && _profile?.SupportsCombinedApply == true && !_busy &&
            _combinedTeeth.SelectedItem is ComboBoxItem && _combinedClaws.SelectedItem is ComboBoxItem && _combinedMouth.SelectedItem is ComboBoxItem;
    }

    private async System.Threading.Tasks.Task ApplyCombined()
    {
        // Checks the same conditions as the button state again, since this method runs directly
        // from the click handler.
        if (_api is null || _busy || _profile is not { Unlocked: true, SupportsCombinedApply: true }) return;
        if (_combinedTeeth.SelectedItem is not ComboBoxItem { Tag: int teeth } ||
            _combinedClaws.SelectedItem is not ComboBoxItem { Tag: int claws } ||
            _combinedMouth.SelectedItem is not ComboBoxItem { Tag: int mouth }) return;
        _busy = true; UpdateCombinedEnabled(); _status.Text = "Applying all three accents…";
        // Sends the three saved slot numbers rather than hex values; the profile is not reloaded
        // afterwards.
        try { var result = await _api.ApplyAccentCombinationAsync(teeth, claws, mouth); _status.Text = result.Succeeded && result.Value is not null ? result.Value.Message : result.Error; }
        finally { _busy = false; UpdateCombinedEnabled(); }
    }

    private async System.Threading.Tasks.Task Refresh()
    {
        if (_api is null || _busy) return;
        _busy = true; UpdateCombinedEnabled();
        try
        {
            var result = await _api.GetAccentsAsync();
            if (result.Succeeded && result.Value is not null) SetProfile(result.Value);
            else { _profile = null; _status.Text = result.Error; _unlock.IsEnabled = false; _teeth.SetAccount(false, null); _claws.SetAccount(false, null); _mouth.SetAccount(false, null); }
        }
        finally { _busy = false; UpdateCombinedEnabled(); }
    }

    /// <summary>
    /// Returns true only when the server accepted the preset; it returns false with no API, while
    /// busy, or on a server error.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Save(string channel, int slot, string name, string hex)
    {
        if (_api is null || _busy) return false;
        _busy = true; UpdateCombinedEnabled();
        try
        {
            var result = await _api.SaveAccentAsync(channel, slot, name, hex);
            if (result.Succeeded && result.Value is not null)
            {
                // SetProfile rebuilds every combo first, so the new preset exists as an item
                // before it is selected.
                SetProfile(result.Value);
                var source = channel == "teeth" ? _combinedTeeth : channel == "claws" ? _combinedClaws : _combinedMouth;
                // Selecting the saved slot raises SelectionChanged outside FillCombined, so the
                // editor is told to show that slot. The selection becomes null if the slot was
                // filtered out for an invalid hex.
                source.SelectedItem = (source.ItemsSource as List<ComboBoxItem>)?.Find(x => Equals(x.Tag, slot));
                _status.Text = "Preset saved. It is selected in the dropdown above.";
                return true;
            }
            _status.Text = result.Error;
            return false;
        }
        finally { _busy = false; UpdateCombinedEnabled(); }
    }

    /// <summary>
    /// Applies one hex colour directly to a channel and only reports the server's message; the
    /// profile and combos are left as they are.
    /// </summary>
    private async System.Threading.Tasks.Task Apply(string channel, string hex)
    {
        if (_api is null || _busy) return;
        _busy = true; UpdateCombinedEnabled();
        _status.Text = "Applying accent...";
        try
        {
            var result = await _api.ApplyAccentAsync(channel, hex);
            _status.Text = result.Succeeded && result.Value is not null ? result.Value.Message : result.Error;
        }
        finally { _busy = false; UpdateCombinedEnabled(); }
    }
}

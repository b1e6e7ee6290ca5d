/*
 * Builds a theme-shop control: one button opens a flyout whose contents are rebuilt from an
 * AppThemesViewModel taken from the DataContext. Any PropertyChanged on the model triggers a full
 * redraw, so every label and enabled state follows the model's busy, preview, confirmation,
 * readiness and ownership values. The dropdown pick is kept locally so it survives redraws, and
 * button clicks go to the model's ChooseAsync, Preview, EndPreview, CancelConfirmation and
 * ReloadAsync. Leaving the visual tree unsubscribes from the model and ends any preview.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

/// <summary>Compact app theme shop action that owns its flyout surface.</summary>
public sealed class AppThemeShopView : StackPanel
{
    private AppThemesViewModel? _model;
    /// <summary>
    /// Theme picked in the dropdown, which may differ from the model's Selected; null means fall
    /// back to Selected.
    /// </summary>
    private string? _chosenId;
    private Flyout? _flyout;
    /// <summary>
    /// Created on the first render with a model, together with the flyout and trigger button, and
    /// reused afterwards.
    /// </summary>
    private StackPanel? _popup;

    public AppThemeShopView()
    {
        DataContextChanged += (_, _) => AttachModel();
        // Rebinds first and then reloads, so each time the control re-enters the tree it fetches
        // fresh ownership and balance.
        AttachedToVisualTree += async (_, _) =>
        {
            AttachModel();
            if (_model is not null)
                await _model.ReloadAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (_model is not null)
            {
                _model.PropertyChanged -= ModelChanged;
                _model.EndPreview();
            }
            _model = null;
        };
    }

    private void AttachModel()
    {
        var model = DataContext as AppThemesViewModel;
        // Only a different model instance clears the pick; a repeated DataContextChanged with the
        // same model keeps it.
        if (!ReferenceEquals(_model, model))
            _chosenId = null;
        // Unsubscribing before reassigning stops the handler from being attached twice to the same
        // model.
        if (_model is not null) _model.PropertyChanged -= ModelChanged;
        _model = model;
        if (_model is not null) _model.PropertyChanged += ModelChanged;
        RenderShop();
    }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RenderShop();

    /// <summary>
    /// Uses the application brush for the key, or parses the hex fallback when the key is absent or
    /// not a brush.
    /// </summary>
    private static IBrush Resource(string key, string fallback) =>
        Application.Current?.Resources[key] as IBrush ?? Brush.Parse(fallback);

    private static TextBlock Text(string value, int size = 12) => new()
    {
        Text = value, FontSize = size, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = Resource("PrimaryTextBrush", "#F3E8D5")
    };

    private void RenderShop()
    {
        // Hidden while there is no model; the trigger and popup are kept for reuse.
        IsVisible = _model is not null;
        if (_model is null) return;

        if (_popup is null)
        {
            _popup = new StackPanel { Width = 360, Spacing = 8 };
            _flyout = new Flyout { Content = _popup };
            var trigger = new Button { Content = "App theme ▾", Padding = new Avalonia.Thickness(12, 7), Flyout = _flyout };
            Children.Add(trigger);
        }
        // Every render discards and rebuilds the popup content, so the new handlers capture the
        // current model and chosen theme.
        _popup.Children.Clear();

        var model = _model;
        var themes = model.Themes;
        // A pick that matches no theme falls back to Selected, then to the first theme, which
        // needs Themes to hold at least one entry.
        var chosen = themes.FirstOrDefault(x => x.Id == (_chosenId ?? model.Selected)) ?? themes[0];
        _chosenId = chosen.Id;

        var content = new StackPanel { Spacing = 8 };
        var selector = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        var items = themes.Select(x => new ComboBoxItem
        {
            Content = x.Name + (x.Id == "orange" ? " · Free" : x.Owned ? " · Owned" : " · 500 coins"),
            Tag = x.Id
        }).ToArray();
        var dropdown = new ComboBox
        {
            ItemsSource = items,
            SelectedItem = items.First(x => (string?)x.Tag == chosen.Id),
            MinWidth = 190,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsEnabled = !model.IsBusy
        };
        dropdown.SelectionChanged += (_, _) =>
        {
            // Only a real change updates the pick and cancels any pending purchase confirmation.
            if (dropdown.SelectedItem is ComboBoxItem { Tag: string id } && id != _chosenId)
            {
                _chosenId = id;
                model.CancelConfirmation();
            }
        };
        selector.Children.Add(dropdown);

        // Example: while previewing the theme that is already Selected and owned, this is false,
        // so the button still offers Apply.
        bool selected = !model.IsPreviewing && model.Selected == chosen.Id && chosen.Owned;
        bool awaitingPurchase = model.Confirming == chosen.Id;
        var apply = new Button
        {
            Content = selected ? "Selected" : chosen.Owned ? "Apply" :
                awaitingPurchase ? "Confirm · 500 coins" : "Buy · 500 coins",
            Padding = new Avalonia.Thickness(14, 8),
            IsEnabled = !model.IsBusy && !selected && (chosen.Owned || model.IsReady)
        };
        if (awaitingPurchase)
            apply.Background = Resource("AccentBrush", "#D96616");
        // The one button applies, buys or confirms; the label comes from Owned and Confirming, and
        // ChooseAsync decides what runs.
        apply.Click += async (_, _) => await model.ChooseAsync(chosen.Id);
        var refresh = new Button { Content = "↻", Padding = new Avalonia.Thickness(10, 8), IsEnabled = !model.IsBusy };
        ToolTip.SetTip(refresh, "Refresh theme ownership and balance");
        refresh.Click += async (_, _) => await model.ReloadAsync();
        Grid.SetColumn(refresh, 1);
        selector.Children.Add(refresh);
        content.Children.Add(selector);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var preview = new Button { Content = "Preview", IsEnabled = !model.IsBusy };
        preview.Click += (_, _) => model.Preview(chosen.Id);
        actions.Children.Add(preview);
        actions.Children.Add(apply);
        if (model.IsPreviewing)
        {
            var exit = new Button { Content = "End preview" };
            exit.Click += (_, _) => model.EndPreview();
            actions.Children.Add(exit);
        }
        content.Children.Add(actions);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        // The "orange" id is labelled free whatever its Owned flag says.
        var owned = Text(chosen.Id == "orange" ? "Free default" : chosen.Owned ? "Owned permanently" : "500 Evo Coins · permanent account unlock");
        owned.Foreground = Resource("SecondaryTextBrush", "#C2AD94");
        footer.Children.Add(owned);
        var balance = Text(model.BalanceText);
        balance.Foreground = Resource("SecondaryTextBrush", "#C2AD94");
        Grid.SetColumn(balance, 1);
        footer.Children.Add(balance);
        content.Children.Add(footer);
        // The status line appears only while confirming, when not ready, or when Status contains
        // one of these case-sensitive phrases.
        if (awaitingPurchase || !model.IsReady || model.Status.Contains("could not") ||
            model.Status.Contains("Refresh") || model.Status.Contains("changed"))
            content.Children.Add(Text(model.Status));
        // Shown whenever any theme awaits confirmation, even one other than the chosen theme.
        if (model.Confirming is not null)
        {
            var cancel = new Button { Content = "Cancel purchase", Padding = new Avalonia.Thickness(8, 3) };
            cancel.Click += (_, _) => model.CancelConfirmation();
            content.Children.Add(cancel);
        }
        _popup.Children.Add(content);
    }
}

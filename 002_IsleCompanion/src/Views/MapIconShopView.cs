/*
 * Builds a flyout menu for picking, buying and sizing the player's map marker, driven by a
 * MapIconsViewModel taken from the DataContext. Attach subscribes to the model's PropertyChanged,
 * and RenderMenu then clears and recreates every control from model state whenever any property
 * except IconSize changes. The field _choice carries the dropdown's pick across rebuilds and is
 * cleared only when a different model arrives. Clicks go back to the model through ChooseAsync,
 * ReloadAsync and CancelConfirmation, and leaving the visual tree unsubscribes and drops the
 * model.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
using System;
using System.Linq;

namespace IsleCompanion.Views;

/// <summary>Player map icon selector shown in a flyout.</summary>
public sealed class MapIconShopView : StackPanel
{
    private MapIconsViewModel? _model;
    /// <summary>
    /// Icon id picked in the dropdown but not necessarily applied; the preview and action button
    /// follow it instead of the model's Selected.
    /// </summary>
    private string? _choice;
    private readonly StackPanel _menu;
    public MapIconShopView()
    {
        _menu = new StackPanel { Width = 310, Spacing = 10 };
        Children.Add(new Button
        {
            Content = "Player icon ▾",
            Height = 34,
            Flyout = new Flyout { Content = _menu }
        });
        DataContextChanged += (_, _) =>
        {
            Attach();
        };
        // Besides attaching, triggers the first load when the model is not yet ready.
        AttachedToVisualTree += async (_, _) =>
        {
            Attach();
            if (_model is { IsReady: false })
                await _model.ReloadAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Without unsubscribing, a detached view would keep rebuilding its menu on every model
            // change.
            if (_model != null) _model.PropertyChanged -= Changed;
            _model = null;
        };
    }

    private void Attach()
    {
        // Attach runs from both DataContextChanged and AttachedToVisualTree, so removing first
        // keeps the handler from being added twice for the same model.
        if (_model != null) _model.PropertyChanged -= Changed;
        var model = DataContext as MapIconsViewModel;
        if (!ReferenceEquals(model, _model))
            _choice = null;
        _model = model;
        if (_model != null) _model.PropertyChanged += Changed;
        RenderMenu();
    }
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The slider writes IconSize on every move; rebuilding then would replace the slider while
        // it is being dragged.
        if (e.PropertyName != nameof(MapIconsViewModel.IconSize))
            RenderMenu();
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Avalonia.Application.Current?.Resources["PrimaryTextBrush"] as IBrush ?? Brushes.White,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    private void RenderMenu()
    {
        _menu.Children.Clear();
        IsVisible = _model != null;
        if (_model == null) return;

        var model = _model;
        // Falls back from _choice to the model's Selected to the first icon, so Icons must hold at
        // least one entry; e.g. with _choice null and Selected "dot", the "dot" icon is shown.
        var selected = model.Icons.FirstOrDefault(x => x.Id == (_choice ?? model.Selected)) ?? model.Icons[0];
        _choice = selected.Id;

        var choices = model.Icons.Select(x =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new IsleCompanion.Controls.PlayerMapMarker { IconId = x.Id, Width = 15, Height = 15 });
            row.Children.Add(Label(x.Name + (x.Id == "dot" ? " · Free" : x.Owned ? " · Owned" : $" · {x.Price} coins")));
            return new ComboBoxItem { Tag = x.Id, Content = row };
        }).ToArray();

        var dropdown = new ComboBox
        {
            ItemsSource = choices,
            SelectedItem = choices.First(x => (string?)x.Tag == selected.Id),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = !model.IsBusy
        };
        dropdown.SelectionChanged += (_, _) =>
        {
            // Only records the pick and cancels any pending purchase confirmation; the preview and
            // button show it at the next RenderMenu.
            if (dropdown.SelectedItem is ComboBoxItem { Tag: string id } && id != _choice)
            {
                _choice = id;
                model.CancelConfirmation();
            }
        };
        _menu.Children.Add(dropdown);

        var preview = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        preview.Children.Add(new IsleCompanion.Controls.PlayerMapMarker
        {
            IconId = selected.Id,
            Width = 15,
            Height = 15
        });
        preview.Children.Add(Label(selected.Seasonal ? "Seasonal · 150 Evo Coins" : selected.Id == "dot" ? "Free default marker" : "Permanent account unlock"));
        _menu.Children.Add(preview);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Counts as active only when the shown icon is the model's current one and owned.
        var active = selected.Id == model.Selected && selected.Owned;
        var confirming = model.Confirming == selected.Id;
        // Label order: Selected, then Use for owned icons, then Confirm while the model awaits
        // confirmation for this id, else Buy; buying additionally needs the model to be ready.
        var button = new Button
        {
            Content = active ? "Selected" : selected.Owned ? "Use" : confirming ? $"Confirm · {selected.Price} coins" : $"Buy · {selected.Price} coins",
            IsEnabled = !model.IsBusy && !active && (selected.Owned || model.IsReady)
        };
        // One call serves use, buy and confirm; the model decides which applies to the id.
        button.Click += async (_, _) => await model.ChooseAsync(selected.Id);
        actions.Children.Add(button);

        var refresh = new Button { Content = "↻", IsEnabled = !model.IsBusy };
        ToolTip.SetTip(refresh, "Refresh ownership and balance");
        refresh.Click += async (_, _) => await model.ReloadAsync();
        actions.Children.Add(refresh);

        // Cancel appears whenever any confirmation is pending, even for an icon other than the one
        // shown.
        if (model.Confirming != null)
        {
            var cancel = new Button { Content = "Cancel" };
            cancel.Click += (_, _) => model.CancelConfirmation();
            actions.Children.Add(cancel);
        }

        _menu.Children.Add(actions);
        var sizeLabel = Label($"Icon size · {model.IconSize:0} px");
        var sizeSlider = new Slider
        {
            Minimum = 15,
            Maximum = 48,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Value = model.IconSize
        };
        // Changed ignores IconSize, so the label is updated here in place rather than by a
        // rebuild.
        sizeSlider.ValueChanged += (_, _) =>
        {
            model.IconSize = sizeSlider.Value;
            sizeLabel.Text = $"Icon size · {model.IconSize:0} px";
        };
        _menu.Children.Add(sizeLabel);
        _menu.Children.Add(sizeSlider);

        var reset = new Button { Content = "Reset size" };
        // Setting the slider's value goes through ValueChanged, which updates both the model and
        // the label.
        reset.Click += (_, _) => sizeSlider.Value = MapIconPreferences.DefaultSize;
        _menu.Children.Add(reset);

        _menu.Children.Add(Label(model.BalanceText));
        _menu.Children.Add(Label(model.Status));
        _menu.Children.Add(new TextBlock
        {
            Text = "Changes only your own marker on this computer.",
            Opacity = 0.7,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
    }


}

/*
 * Builds a card for picking an accent color with a hue wheel, a vertical brightness slider and a
 * hex box, then applying it or saving it to one of eight named preset slots. Every input ends in
 * the local Selected routine, which copies the wheel's color into the swatch and hex text.
 * Applying and saving go through delegates passed to the constructor, so the card stores nothing
 * outside itself. SetAccount enables the buttons according to permission and refills the slots,
 * and SelectSavedColor loads a slot back into the picker through _showColor.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Evolution.Shared.Skins;
using IsleCompanion.Controls;
using IsleCompanion.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IsleCompanion.Views;

internal sealed class AccentEditor : Border
{
	/// <summary>
	/// Permission set by SetAccount; the apply handler's finally block and the flyout buttons read
	/// it, so re-enabling respects the current account.
	/// </summary>
	private bool _canUse;
	private Button? _apply;
	/// <summary>
	/// Holds slots 1 to 8 in order after construction and after each SetAccount call that passes a
	/// list; a null Hex marks a free slot.
	/// </summary>
	private readonly List<AccentPreset> _presets = [];
	private readonly Button _savePresetButton = new() { Content = "Save preset", Padding = new(10, 6), IsEnabled = false, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	/// <summary>
	/// Also makes repeated clicks on the flyout's save button return early while a save is awaited.
	/// </summary>
	private bool _saving;
	private bool _applying;

	/// <summary>
	/// save gets the slot, the trimmed name and the hex color and reports success; applyColor gets
	/// the hex color; message shows validation text.
	/// </summary>
	public AccentEditor(string title, string channel, Func<int, string, string, Task<bool>> save,
		Func<string, Task> applyColor, Action<string> message)
	{
		VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
		Background = Brush.Parse("#141716");
		BorderBrush = AppAccentPreview.BrushFor("#75502C");
		BorderThickness = new(1);
		CornerRadius = new(12);
		Padding = new(20);

		var stack = new StackPanel { Spacing = 12 };
		Child = stack;
		var heading = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 10 };
		heading.Children.Add(new TextBlock { Text = title, FontSize = 23, FontWeight = FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
		stack.Children.Add(heading);

		var wheel = new AccentColorWheel { Width = 152, Height = 152, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
		// The slider writes wheel.Value, and loading a color reads wheel.Value back, so the slider
		// follows colors typed or loaded.
		var brightness = new Slider { Minimum = 0, Maximum = 1, Value = 1, Orientation = Avalonia.Layout.Orientation.Vertical, Height = 126, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		var brightnessStack = new StackPanel { Spacing = 4, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		brightnessStack.Children.Add(new TextBlock { Text = "Brightness", FontSize = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
		brightnessStack.Children.Add(brightness);
		var pickerRow = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 10 };
		pickerRow.Children.Add(wheel);
		Grid.SetColumn(brightnessStack, 2);
		pickerRow.Children.Add(brightnessStack);
		stack.Children.Add(pickerRow);
		var selected = new Border { Width = 24, Height = 28, CornerRadius = new(6) };
		var hex = new TextBox { Text = "#FFFFFF", Width = 92, MaxLength = 7 };
		bool updating = false;
		// The updating flag is raised while the hex text is rewritten, so the focus-loss handler
		// skips validation during that rewrite.
		void Selected() { updating = true; selected.Background = new SolidColorBrush(wheel.Selected); hex.Text = Hex(wheel.Selected); updating = false; }
		wheel.Changed += Selected;
		// Values reaching this come from preset slots whose Hex already passed Color.TryParse in
		// SetAccount.
		_showColor = color => { wheel.SetColor(Color.Parse(color)); brightness.Value = wheel.Value; Selected(); };
		// PropertyChanged fires for every property, so only Value changes are acted on.
		brightness.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) { wheel.Value = brightness.Value; Selected(); } };
		hex.LostFocus += (_, _) =>
		{
			if (updating) return;
			string value = hex.Text ?? "";
			// Needs '#' plus six characters; both branches end in Selected, so a rejected entry
			// reverts to the wheel's current hex.
			if (value.Length == 7 && value[0] == '#' && Color.TryParse(value, out var exact)) { wheel.SetColor(exact); brightness.Value = wheel.Value; Selected(); }
			else { message("Enter a six-digit color such as #FFFFFF."); Selected(); }
		};
		_apply = new() { Content = "Apply", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		_apply.Classes.Add("emberPrimary");
		_apply.Click += async (_, _) =>
		{
			// The finally block re-enables from the current _canUse, so permission lost during the
			// await keeps Apply disabled.
			_apply.IsEnabled = false; _applying = true;
			try { await applyColor(Hex(wheel.Selected)); }
			finally { _applying = false; _apply.IsEnabled = _canUse; }
		};
		// Stays disabled until SetAccount grants permission.
		_apply.IsEnabled = false;
		_savePresetButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
		_savePresetButton.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
		var explorerColumn = new StackPanel { Spacing = 10, MaxWidth = 170, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		explorerColumn.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { selected, hex } });
		explorerColumn.Children.Add(_apply);
		explorerColumn.Children.Add(_savePresetButton);
		Grid.SetColumn(explorerColumn, 1);
		pickerRow.Children.Add(explorerColumn);
		// Initial sync so the swatch and hex box match the wheel's starting color.
		Selected();

		// Default slots give the flyout eight entries before SetAccount supplies saved ones.
		for (int i = 1; i <= 8; i++) _presets.Add(new() { Slot = i, Name = $"Color {i}" });
		var popup = new Flyout();
		_savePresetButton.Flyout = popup;
		// The panel is rebuilt on every opening and captures the color at that moment; later wheel
		// moves do not change what gets saved.
		popup.Opening += (_, _) =>
		{
			string color = Hex(wheel.Selected);
			// First free slot in slot order; with slots 1 to 3 saved, target is 4 and the
			// suggested name is "Color 4".
			var free = _presets.Find(x => x.Hex == null);
			var panel = new StackPanel { Width = 280, Spacing = 10 };
			panel.Children.Add(new TextBlock { Text = $"Save {title} preset", FontSize = 17, FontWeight = FontWeight.SemiBold });
			var chip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
			chip.Children.Add(new Border { Width = 24, Height = 24, CornerRadius = new(4), Background = Brush.Parse(color) });
			chip.Children.Add(new TextBlock { Text = color, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
			panel.Children.Add(chip);
			var hint = new TextBlock { Text = free == null ? "All 8 presets are saved. Choose one to replace." : "Give this color a name, or keep the suggested name.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
			panel.Children.Add(hint);
			int? target = free?.Slot;
			bool replacementConfirmed = false;
			var name = new TextBox { Text = free?.Name ?? "", MaxLength = 32, PlaceholderText = "Preset name" };
			var keep = new Button { Content = free == null ? "Replace preset" : "Save", IsEnabled = _canUse && target.HasValue };
			ComboBox? replacementPicker = null;
			if (free == null)
			{
				var choices = new ComboBox
				{
					HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
					PlaceholderText = "Choose a preset to replace",
					ItemsSource = _presets.ConvertAll(x => new ComboBoxItem { Tag = x.Slot, Content = x.Name }),
				};
				replacementPicker = choices;
				choices.SelectionChanged += (_, _) =>
				{
					// Tag carries the boxed slot number, so it unboxes back to int?.
					target = (choices.SelectedItem as ComboBoxItem)?.Tag as int?;
					name.Text = target is { } slot ? _presets.Find(x => x.Slot == slot)?.Name : "";
					replacementConfirmed = false;
					keep.Content = "Replace preset";
					keep.IsEnabled = _canUse && target.HasValue;
				};
				panel.Children.Add(choices);
			}
			panel.Children.Add(new TextBlock { Text = "Preset name", FontSize = 12 });
			panel.Children.Add(name);
			var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
			keep.Classes.Add("emberPrimary");
			Button close = new() { Content = "Cancel" };
			close.Click += (_, _) => popup.Hide();
			keep.Click += async (_, _) =>
			{
				if (!_canUse || _saving || !target.HasValue) return;
				// Replacing takes two clicks: the first arms confirmation, the second saves;
				// choosing another slot disarms it.
				if (free == null && !replacementConfirmed)
				{
					replacementConfirmed = true;
					keep.Content = "Confirm replacement";
					hint.Text = "This replaces the selected saved color. Click Confirm replacement to continue.";
					return;
				}
				// Every input is locked so the slot, name and color cannot change while save runs.
				_saving = true; keep.IsEnabled = false; _savePresetButton.IsEnabled = false; name.IsEnabled = false; if (replacementPicker != null) replacementPicker.IsEnabled = false;
				try
				{
					// The flyout closes only on success; on failure it stays open with its values
					// for a retry.
					if (await save(target.Value, (name.Text ?? "").Trim(), color)) popup.Hide();
					else hint.Text = "Preset was not saved. Check the message on the Accents page and try again.";
				}
				finally { _saving = false; keep.IsEnabled = _canUse; _savePresetButton.IsEnabled = _canUse; name.IsEnabled = true; if (replacementPicker != null) replacementPicker.IsEnabled = true; }
			};
			actions.Children.Add(keep); actions.Children.Add(close); panel.Children.Add(actions);
			popup.Content = panel;
		};
	}

	/// <summary>
	/// Alpha is dropped; R=255, G=128, B=0 gives "#FF8000".
	/// </summary>
	internal static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

	public void SelectSavedColor(int slot)
	{
		// Free slots have a null Hex, so selecting one does nothing.
		if (_presets.Find(x => x.Slot == slot)?.Hex is { } hex) _showColor?.Invoke(hex);
	}

	public void SetAccount(bool canUse, List<AccentPreset>? saved = null)
	{
		_canUse = canUse;
		// An apply or save in progress keeps its button disabled even if permission is granted.
		if (_apply != null) _apply.IsEnabled = canUse && !_applying;
		_savePresetButton.IsEnabled = canUse && !_saving;
		// A null list updates permission only and keeps the current slots.
		if (saved is null) return;
		_presets.Clear();
		for (int slot = 1; slot <= 8; slot++)
		{
			var existing = saved.Find(x => x.Slot == slot);
			// Slots missing from the list or with unparseable hex become free with a default name;
			// entries outside 1 to 8 are ignored, and Find takes the first duplicate.
			_presets.Add(new() { Slot = slot, Name = existing?.Name ?? $"Color {slot}", Hex = existing?.Hex is { } h && Color.TryParse(h, out _) ? h : null });
		}
	}
	/// <summary>
	/// Assigned in the constructor; SelectSavedColor invokes it null-conditionally.
	/// </summary>
	private Action<string>? _showColor;
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace IsleCompanion.Controls;

/// <summary>
/// The small "×" laid over a search box. Text binds two-way to the same value as the box, the
/// button shows only while there is text, and a click empties it.
/// </summary>
public sealed class SearchClearButton : Button
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<SearchClearButton, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    static SearchClearButton() =>
        TextProperty.Changed.AddClassHandler<SearchClearButton>((button, _) => button.IsVisible = !string.IsNullOrEmpty(button.Text));

    public SearchClearButton()
    {
        Content = "×";
        Padding = new Thickness(8, 2);
        Background = Avalonia.Media.Brushes.Transparent;
        BorderThickness = new Thickness(0);
        IsVisible = false;
        ToolTip.SetTip(this, "Clear search");
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(Button);

    protected override void OnClick()
    {
        base.OnClick();
        Text = string.Empty;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using IsleCompanion.Models;

namespace IsleCompanion.Controls;

public partial class SkinPremiumPulse : UserControl
{
    /// <summary>
    /// A null Skin leaves the Skin.HasPremiumPulse binding unresolved, so the pulse border is not
    /// shown.
    /// </summary>
    public static readonly StyledProperty<SkinDefinition?> SkinProperty =
        AvaloniaProperty.Register<SkinPremiumPulse, SkinDefinition?>(nameof(Skin));

    public SkinDefinition? Skin
    {
        get => GetValue(SkinProperty);
        set => SetValue(SkinProperty, value);
    }

    public SkinPremiumPulse()
    {
        InitializeComponent();
    }
}

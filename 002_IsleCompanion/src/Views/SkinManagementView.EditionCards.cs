/*
 * Builds, in code, the two overlapping edition cards (admin and owner) shown for a skin, with
 * every dynamic colour, shadow, text and visibility bound to paths under Skin on the inherited
 * DataContext. BuildEditionCards stacks both cards in one Grid. Each card builder layers
 * CreateCardFrame (outer ring with visibility, background and shadow), CreateCardInner (padded
 * panel) and a StackPanel holding CreateAvatar's circular emblem, a badge built with
 * CreateBadgeText and extra text. Every call creates fresh controls, and nothing here sets a
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace IsleCompanion.Views;

public partial class SkinManagementView : UserControl
{
    /// <summary>
    /// Returns one Grid cell holding both cards, so the caller places a single control whatever the
    /// skin's edition.
    /// </summary>
    private static Control BuildEditionCards()
    {
        // Both cards share one Grid cell and overlap. Only the IsAnimatedAdmin/IsOwnerPrismatic bindings
        // decide which one shows; if both are true, the owner card is added later and draws on
        // top.
        var root = new Grid();
        root.Children.Add(BuildAdminCard());
        root.Children.Add(BuildOwnerCard());
        return root;
    }

    /// <summary>
    /// All colours and visibility of this card come from Skin bindings. Only the avatar rim, the
    /// white name and the badge background are fixed.
    /// </summary>
    private static Border BuildAdminCard()
    {
        var card = CreateCardFrame("Skin.IsAnimatedAdmin", "Skin.AnimatedPaletteBrush", "Skin.AnimatedPaletteShadow");

        var inner = CreateCardInner("Skin.AnimatedCardBackground", "Skin.AnimatedPaletteBrush");
        card.Child = inner;

        var content = new StackPanel
        {
            Spacing = 9,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        inner.Child = content;

        // Width 96 with wrapping and at most two lines keeps long names inside the avatar's
        // 112-wide inner disc, leaving 8 on each side.
        var name = new TextBlock
        {
            Width = 96,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        name.Bind(TextBlock.TextProperty, new Binding("Skin.Name"));
        // The name block is handed to CreateAvatar, which makes it a child of the emblem, so it is
        // not added to content directly.
        content.Children.Add(CreateAvatar("Skin.AnimatedPaletteBrush", "Skin.AnimatedPaletteShadow", name, "ADMIN EDITION"));

        var badge = new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xFF281D3D),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = CreateBadgeText("ANIMATED")
        };
        // The badge outline reuses the frame's palette brush, so it follows the same animated
        // colours.
        badge.Bind(Border.BorderBrushProperty, new Binding("Skin.AnimatedPaletteBrush"));
        content.Children.Add(badge);

        var description = new TextBlock
        {
            FontSize = 12,
            FontStyle = FontStyle.Italic,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        description.Bind(TextBlock.TextProperty, new Binding("Skin.Description"));
        // Visibility is bound on its own. The text stays bound even when HasDescription hides the
        // block.
        description.Bind(Visual.IsVisibleProperty, new Binding("Skin.HasDescription"));
        content.Children.Add(description);

        return card;
    }

    /// <summary>
    /// Unlike the admin card, the name has no width or line limit, the badge border is a fixed
    /// colour and a fixed footnote takes the place of a bound description.
    /// </summary>
    private static Border BuildOwnerCard()
    {
        var card = CreateCardFrame("Skin.IsOwnerPrismatic", "Skin.OwnerPrismaticBrush", "Skin.OwnerPrismaticShadow");

        // The inner border has its own brush path here, while the admin card reuses the frame's
        // palette brush.
        var inner = CreateCardInner("Skin.OwnerPrismaticCardBackground", "Skin.OwnerPrismaticInnerBorderBrush");
        card.Child = inner;

        var content = new StackPanel
        {
            Spacing = 9,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        inner.Child = content;

        var name = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        name.Bind(TextBlock.TextProperty, new Binding("Skin.Name"));
        // The emblem takes an EmblemShadow path that differs from the frame's shadow path.
        content.Children.Add(CreateAvatar("Skin.OwnerPrismaticBrush", "Skin.OwnerPrismaticEmblemShadow", name, "OWNER EDITION"));

        content.Children.Add(new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xFF281D3D),
            BorderBrush = new ImmutableSolidColorBrush(0xFF8075D8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = CreateBadgeText("OWNER EXCLUSIVE • ANIMATED")
        });

        content.Children.Add(new TextBlock
        {
            Text = "Only RiverFox can create codes",
            FontSize = 11,
            Opacity = 0.72,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        return card;
    }

    /// <summary>
    /// Padding 2 leaves a 2-wide strip of the bound background around the inner panel, which shows
    /// as a coloured ring. The inner CornerRadius of 12 (14 − 2) keeps both curves concentric.
    /// </summary>
    private static Border CreateCardFrame(string visiblePath, string backgroundPath, string shadowPath)
    {
        var frame = new Border
        {
            Width = 270,
            MinHeight = 280,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(14)
        };
        // This binding alone decides whether the card is shown.
        frame.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        frame.Bind(Border.BackgroundProperty, new Binding(backgroundPath));
        frame.Bind(Border.BoxShadowProperty, new Binding(shadowPath));
        return frame;
    }

    private static Border CreateCardInner(string backgroundPath, string borderBrushPath)
    {
        var inner = new Border
        {
            Padding = new Thickness(11),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
        inner.Bind(Border.BackgroundProperty, new Binding(backgroundPath));
        inner.Bind(Border.BorderBrushProperty, new Binding(borderBrushPath));
        return inner;
    }

    /// <summary>
    /// A 170 × 170 square with CornerRadius 85 (half the side) draws as a circle. Both card
    /// builders call it with their own brush paths and edition label.
    /// </summary>
    private static Border CreateAvatar(string backgroundPath, string shadowPath, TextBlock name, string editionText)
    {
        var avatar = new Border
        {
            Width = 170,
            Height = 170,
            CornerRadius = new CornerRadius(85),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = new ImmutableSolidColorBrush(0xFFEAF0FA),
            BorderThickness = new Thickness(3)
        };
        avatar.Bind(Border.BackgroundProperty, new Binding(backgroundPath));
        avatar.Bind(Border.BoxShadowProperty, new Binding(shadowPath));

        var layers = new Grid();
        avatar.Child = layers;

        // The 3-wide border leaves 164; Margin 7 shrinks this ring to 150, so CornerRadius 76
        // (above half of 150) still rounds it fully.
        layers.Children.Add(new Border
        {
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(76),
            BorderBrush = new ImmutableSolidColorBrush(0x80FFFFFF),
            BorderThickness = new Thickness(1)
        });

        var labels = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        // The name TextBlock gets its parent here, so it must not already be in another panel when
        // passed in.
        labels.Children.Add(name);
        labels.Children.Add(new TextBlock
        {
            Text = editionText,
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFE8E5FF)
        });

        // Added after the ring, so it draws on top. Its radius of 56 is half of 112, which makes a
        // centred dark disc behind the labels.
        layers.Children.Add(new Border
        {
            Width = 112,
            Height = 112,
            CornerRadius = new CornerRadius(56),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xDB11121A),
            BorderBrush = new ImmutableSolidColorBrush(0x80FFFFFF),
            BorderThickness = new Thickness(1),
            Child = labels
        });

        return avatar;
    }

    /// <summary>
    /// Shared by both badges, so the badge text style is set in one place.
    /// </summary>
    private static TextBlock CreateBadgeText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFE8E5FF)
        };
    }
}

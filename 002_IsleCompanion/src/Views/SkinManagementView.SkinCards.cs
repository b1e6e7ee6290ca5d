/*
 * Builds, in code, the control tree for one skin card, with every changing value bound to the
 * DataContext path "Skin" or one of its members. BuildSkinCard stacks a standard card and a
 * prismatic owner card in one Grid, and bindings on IsNotOwnerPrismatic and IsOwnerPrismatic pick
 * which one is visible. The standard card layers pulse and wave effect controls and faint category
 * glyphs behind a five-row layout: palette, name, rarity badge, description and creator. The
 * prismatic card is a mostly fixed emblem design whose frame, background and shadows come from the
 * OwnerPrismatic members. No state is kept between calls; each call returns a new tree.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IsleCompanion.Controls;
using IsleCompanion.Models;
using IsleCompanion.Services;

namespace IsleCompanion.Views;

public partial class SkinManagementView : UserControl
{
    /// <summary>
    /// Binds to "Skin" when member is null, otherwise to "Skin." plus the member, so "Name" gives
    /// the path "Skin.Name". These bindings resolve only where the inherited DataContext exposes a
    /// Skin member.
    /// </summary>
    private static void BindSkin(AvaloniaObject target, AvaloniaProperty property, string? member)
        => target.Bind(property, new Binding(member is null ? "Skin" : "Skin." + member));

    /// <summary>
    /// Each call builds new controls, so no control instance is shared between two cards.
    /// </summary>
    private static Control BuildSkinCard()
    {
        // Both cards share one Grid cell and overlap; which one shows depends only on the
        // IsNotOwnerPrismatic and IsOwnerPrismatic bindings, so if both are true the prismatic card,
        // added last, draws over the standard one.
        var root = new Grid();
        root.Children.Add(BuildStandardCard());
        root.Children.Add(BuildPrismaticCard());
        return root;
    }

    /// <summary>
    /// The color is a packed ARGB uint and the opacity is kept low, so the symbol reads as a
    /// watermark. IsHitTestVisible false lets pointer input reach the controls underneath.
    /// Visibility follows the bool member named by visibleMember, for example "IsAdmin".
    /// </summary>
    private static TextBlock CreateGlyph(string glyph, double size, uint color, double opacity, string visibleMember)
    {
        var text = new TextBlock
        {
            Text = glyph,
            FontSize = size,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(color),
            Opacity = opacity,
            IsHitTestVisible = false
        };
        // The span of 5 matches the five row definitions in BuildStandardCard, which centres the
        // glyph over the whole card; if that row count changes, this span must change with it.
        Grid.SetRowSpan(text, 5);
        BindSkin(text, Visual.IsVisibleProperty, visibleMember);
        return text;
    }

    private static Border BuildStandardCard()
    {
        var card = new Border
        {
            Width = 270,
            MinHeight = 280,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(16),
            Background = new ImmutableSolidColorBrush(0xE0151716),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12)
        };
        // Border colour and shadow follow the skin's rarity, and the card shows only while
        // IsNotOwnerPrismatic is true.
        BindSkin(card, Visual.IsVisibleProperty, "IsNotOwnerPrismatic");
        BindSkin(card, Border.BorderBrushProperty, "RarityBrush");
        BindSkin(card, Border.BoxShadowProperty, "RarityCardShadow");

        // Row 0 holds the palette, 1 the title, 2 the badge, 3 the description and 4 the creator.
        // The star row takes whatever height the 280 minimum leaves after the Auto rows.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
        card.Child = layout;

        // Passing a null member binds the whole Skin object. The -13 margin pushes the pulse 13
        // units past the content area, into the card's 16-unit padding.
        var pulse = new SkinPremiumPulse { Margin = new Thickness(-13) };
        Grid.SetRowSpan(pulse, 5);
        BindSkin(pulse, SkinPremiumPulse.SkinProperty, null);
        layout.Children.Add(pulse);

        // At -20 the wave extends 4 units beyond the padding. It is added after the pulse, so it
        // paints over it.
        var wave = new SkinPremiumWave { Margin = new Thickness(-20) };
        Grid.SetRowSpan(wave, 5);
        BindSkin(wave, SkinPremiumWave.SkinProperty, null);
        layout.Children.Add(wave);

        // The glyphs are added after the effects and before the content, so they paint above pulse
        // and wave but beneath palette and text. If several flags are true at once, their glyphs
        // overlap.
        layout.Children.Add(CreateGlyph("✦", 108, 0xFFFFFFFF, 0.07, "IsSecret"));
        layout.Children.Add(CreateGlyph("♛", 104, 0xFFFF6B91, 0.09, "IsOwner"));
        layout.Children.Add(CreateGlyph("⚙", 98, 0xFFFF8A2B, 0.1, "IsAdmin"));
        layout.Children.Add(CreateGlyph("◆", 102, 0xFFFF5A5A, 0.08, "IsExclusive"));

        var palette = new SkinPalettePreview { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetRow(palette, 0);
        BindSkin(palette, SkinPalettePreview.ColorsProperty, "Colors");
        layout.Children.Add(palette);

        var title = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2
        };
        Grid.SetRow(title, 1);
        // The font size comes from the skin and MaxLines caps a long name at two wrapped lines, so
        // the title row cannot push the other rows down indefinitely.
        BindSkin(title, TextBlock.FontSizeProperty, "CardNameFontSize");
        BindSkin(title, TextBlock.TextProperty, "Name");
        layout.Children.Add(title);

        // The rarity pill sits in the badge row, with background, outline and text colour all
        // bound per rarity.
        var badge = new Border
        {
            Padding = new Thickness(9, 3, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        Grid.SetRow(badge, 2);
        BindSkin(badge, Border.BackgroundProperty, "RarityBadgeBackground");
        BindSkin(badge, Border.BorderBrushProperty, "RarityBrush");
        // The badge shares RarityBrush with the card border so both outlines always match.
        var badgeText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
        BindSkin(badgeText, TextBlock.TextProperty, "RarityName");
        BindSkin(badgeText, TextBlock.ForegroundProperty, "RarityTextBrush");
        badge.Child = badgeText;
        layout.Children.Add(badge);

        // The description sits in the star row, so it absorbs any extra card height and any
        // wrapped text.
        var description = new TextBlock
        {
            Margin = new Thickness(4, 10, 4, 10),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyle.Italic,
            Opacity = 0.72
        };
        Grid.SetRow(description, 3);
        BindSkin(description, TextBlock.TextProperty, "Description");
        layout.Children.Add(description);

        // The creator line sits in the last Auto row, which keeps it at the bottom of the card.
        var footer = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 11,
            Opacity = 0.6
        };
        Grid.SetRow(footer, 4);
        BindSkin(footer, TextBlock.TextProperty, "Creator");
        layout.Children.Add(footer);

        return card;
    }

    /// <summary>
    /// Apart from the bound frame, background, border and shadow brushes, this card shows only
    /// fixed text and colours. The skin's name, description and rarity do not appear on it.
    /// </summary>
    private static Border BuildPrismaticCard()
    {
        // Same width, minimum height and margin as the standard card so swapping between them does
        // not shift the layout; the 2 padding lets the OwnerPrismaticBrush background show as a thin
        // outer frame around the inner border.
        var card = new Border
        {
            Width = 270,
            MinHeight = 280,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(14)
        };
        // The card is visible only when IsOwnerPrismatic is true. The outer background shows
        // through the 2-unit padding as the frame.
        BindSkin(card, Visual.IsVisibleProperty, "IsOwnerPrismatic");
        BindSkin(card, Border.BackgroundProperty, "OwnerPrismaticBrush");
        BindSkin(card, Border.BoxShadowProperty, "OwnerPrismaticShadow");

        var inner = new Border
        {
            Padding = new Thickness(11),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
        BindSkin(inner, Border.BackgroundProperty, "OwnerPrismaticCardBackground");
        BindSkin(inner, Border.BorderBrushProperty, "OwnerPrismaticInnerBorderBrush");
        card.Child = inner;

        var stack = new StackPanel
        {
            Spacing = 9,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        inner.Child = stack;

        // A 170 square with corner radius 85 (half the side) renders as a circle. Its fill reuses
        // OwnerPrismaticBrush, so it matches the outer frame.
        var emblem = new Border
        {
            Width = 170,
            Height = 170,
            CornerRadius = new CornerRadius(85),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = new ImmutableSolidColorBrush(0xFFEAF0FA),
            BorderThickness = new Thickness(3)
        };
        BindSkin(emblem, Border.BackgroundProperty, "OwnerPrismaticBrush");
        BindSkin(emblem, Border.BoxShadowProperty, "OwnerPrismaticEmblemShadow");
        stack.Children.Add(emblem);

        var emblemGrid = new Grid();
        emblem.Child = emblemGrid;

        // Inside the 3-unit border the emblem's child area is 164 square; the 7 margin leaves 150,
        // and a radius of 76 (at least half of 150) draws this ring as a full circle.
        emblemGrid.Children.Add(new Border
        {
            Margin = new Thickness(7),
            CornerRadius = new CornerRadius(76),
            BorderBrush = new ImmutableSolidColorBrush(0x80FFFFFF),
            BorderThickness = new Thickness(1)
        });

        // A 112 circle (radius 56), centred in the emblem, forms a dark disc behind the two
        // labels.
        var core = new Border
        {
            Width = 112,
            Height = 112,
            CornerRadius = new CornerRadius(56),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xDB11121A),
            BorderBrush = new ImmutableSolidColorBrush(0x80FFFFFF),
            BorderThickness = new Thickness(1)
        };
        emblemGrid.Children.Add(core);

        var coreStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 5
        };
        core.Child = coreStack;

        // Both labels are fixed strings, the same for every owner prismatic skin.
        coreStack.Children.Add(new TextBlock
        {
            Text = "PRISMATIC",
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        });
        coreStack.Children.Add(new TextBlock
        {
            Text = "OWNER EDITION",
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFE8E5FF)
        });

        stack.Children.Add(new Border
        {
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xFF281D3D),
            BorderBrush = new ImmutableSolidColorBrush(0xFF9C8CFF),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = new TextBlock
            {
                Text = "OWNER EXCLUSIVE • ANIMATED",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFE8E5FF)
            }
        });

        // The caption is static and does not depend on the bound skin.
        stack.Children.Add(new TextBlock
        {
            Text = "Only ServerHost can create codes",
            FontSize = 11,
            Opacity = 0.72,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        return card;
    }
}

/*
 * Builds, in code, the control tree for one skin card in the catalog editor: a fixed-width rounded
 * border holding a five-row grid. Overlays that span all five rows are added to the grid first, so
 * the row content added later draws on top of them. These overlays are the seasonal decorations,
 * the premium pulse and wave effects, and large faint glyphs. Row 0 stacks four palette previews,
 * and their visibility bindings decide which one shows. Rows 1 to 4 hold the name, rarity badge,
 * description and availability footer, all filled by bindings to the host-assigned DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IsleCompanion.Controls;

namespace IsleCompanion.Views;

public partial class SkinCatalogEditorView : UserControl
{
    /// <summary>
    /// Holds no state; each Build call returns a fresh, independent control tree, so no two cards
    /// share child controls.
    /// </summary>
    private static class CatalogCardTemplate
    {
        /// <summary>
        /// Builds one catalog card; every binding path is relative to the DataContext the host
        /// sets, so all but "Availability" read through its Skin property.
        /// </summary>
        public static Control Build()
        {
            // The brush takes a packed ARGB value, and the leading E0 byte makes the dark
            // background 224 of 255 opaque. The 12-unit gap is only on the right and bottom, and
            // MinHeight lets the card grow taller for long text.
            var card = new Border
            {
                Width = 250.0,
                MinHeight = 230.0,
                Margin = new Thickness(0.0, 0.0, 12.0, 12.0),
                Padding = new Thickness(14.0),
                Background = new ImmutableSolidColorBrush(0xE0151716),
                BorderThickness = new Thickness(2.0),
                CornerRadius = new CornerRadius(12.0)
            };
            // With BorderThickness 2 set above, the rarity brush shows as a 2-unit outline, and
            // the shadow follows the same rarity.
            card.Bind(Border.BorderBrushProperty, new Binding("Skin.RarityBrush"));
            card.Bind(Border.BoxShadowProperty, new Binding("Skin.RarityCardShadow"));

            // There are three Auto rows, then a star row that takes any leftover height, then a
            // final Auto row. When MinHeight 230 makes the card taller than its content, the
            // footer in row 4 is pushed to the bottom.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto")
            };
            card.Child = grid;

            var bats = new HalloweenExclusiveBats();
            // A span of 5 covers every row, so the overlay fills the whole grid whatever the row
            // heights; it starts at row 0 by default.
            Grid.SetRowSpan(bats, 5);
            bats.Bind(Visual.IsVisibleProperty, new Binding("Skin.IsHalloweenExclusive"));
            grid.Children.Add(bats);

            // The negative top and right margins pull the corner 12 of the 14 padding units
            // outward, toward the card's top-right edge.
            var corner = new HalloweenCorner
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, -12.0, -12.0, 0.0)
            };
            Grid.SetRowSpan(corner, 5);
            corner.Bind(Visual.IsVisibleProperty, new Binding("Skin.IsHalloween"));
            grid.Children.Add(corner);

            // A margin of -11 lets the pulse spread into the padding, beyond the grid's own
            // bounds.
            var pulse = new SkinPremiumPulse
            {
                Margin = new Thickness(-11.0)
            };
            Grid.SetRowSpan(pulse, 5);
            // Both premium effects bind to the whole Skin object rather than a flag, so they
            // receive the full skin data.
            pulse.Bind(SkinPremiumPulse.SkinProperty, new Binding("Skin"));
            grid.Children.Add(pulse);

            // A margin of -18 exceeds the 14 padding plus 2 border, so the wave reaches 2 units
            // past the card's outer edge.
            var wave = new SkinPremiumWave
            {
                Margin = new Thickness(-18.0)
            };
            Grid.SetRowSpan(wave, 5);
            wave.Bind(SkinPremiumWave.SkinProperty, new Binding("Skin"));
            grid.Children.Add(wave);

            // Makes a watermark glyph that spans all rows and is centred. It ignores pointer
            // input, and its low opacity keeps it behind the content visually.
            TextBlock CreateGlyph(string glyph, double fontSize, uint color, double opacity, string visibilityPath)
            {
                var text = new TextBlock
                {
                    Text = glyph,
                    FontSize = fontSize,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new ImmutableSolidColorBrush(color),
                    Opacity = opacity,
                    IsHitTestVisible = false
                };
                Grid.SetRowSpan(text, 5);
                text.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                return text;
            }

            // uint.MaxValue is 0xFFFFFFFF, opaque white. Each glyph has its own flag, so if
            // several flags are true their glyphs overlap in the same spot.
            grid.Children.Add(CreateGlyph("✦", 104.0, uint.MaxValue, 0.07, "Skin.IsSecret"));
            grid.Children.Add(CreateGlyph("♛", 100.0, 0xFFFF6B91, 0.09, "Skin.IsOwner"));
            grid.Children.Add(CreateGlyph("⚙", 94.0, 0xFFFF8A2B, 0.1, "Skin.IsAdmin"));
            grid.Children.Add(CreateGlyph("◆", 98.0, 0xFFFF5A5A, 0.08, "Skin.IsExclusive"));

            // All four previews sit centred in row 0; only their visibility flags keep them apart,
            // and any that are true at once overlap.
            var palette = new SkinPalettePreview
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(palette, 0);
            palette.Bind(SkinPalettePreview.ColorsProperty, new Binding("Skin.Colors"));
            // Shown only while Skin.IsStandardPalette is true, so this default preview stays hidden
            // for owner-prismatic and seasonal skins.
            palette.Bind(Visual.IsVisibleProperty, new Binding("Skin.IsStandardPalette"));
            grid.Children.Add(palette);

            var halloweenPalette = new HalloweenPalettePreview
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(halloweenPalette, 0);
            halloweenPalette.Bind(HalloweenPalettePreview.ColorsProperty, new Binding("Skin.Colors"));
            halloweenPalette.Bind(Visual.IsVisibleProperty, new Binding("Skin.IsHalloween"));
            grid.Children.Add(halloweenPalette);

            // Unlike the other previews, this one also receives Skin.IsThanksgivingExclusive
            // alongside the colours.
            var thanksgivingPalette = new ThanksgivingPalettePreview();
            thanksgivingPalette.Bind(ThanksgivingPalettePreview.IsExclusiveProperty, new Binding("Skin.IsThanksgivingExclusive"));
            thanksgivingPalette.Bind(ThanksgivingPalettePreview.ColorsProperty, new Binding("Skin.Colors"));
            Grid.SetRow(thanksgivingPalette, 0);
            thanksgivingPalette.HorizontalAlignment = HorizontalAlignment.Center;
            thanksgivingPalette.Bind(Visual.IsVisibleProperty, new Binding("Skin.IsThanksgiving"));
            grid.Children.Add(thanksgivingPalette);

            var gotPalette = new GotPalettePreview
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(gotPalette, 0);
            // This preview reads the skin code instead of the colour list.
            gotPalette.Bind(GotPalettePreview.SkinCodeProperty, new Binding("Skin.SkinCode"));
            gotPalette.Bind(Visual.IsVisibleProperty, new Binding("Skin.IsGot"));
            grid.Children.Add(gotPalette);

            // Wrapping plus MaxLines 2 caps long names at two lines, while the font size comes per
            // skin from CardNameFontSize.
            var title = new TextBlock
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 5.0),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2
            };
            Grid.SetRow(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Skin.Name"));
            title.Bind(TextBlock.FontSizeProperty, new Binding("Skin.CardNameFontSize"));
            grid.Children.Add(title);

            // The badge uses the same RarityBrush as the card outline, so the two always match.
            var badge = new Border
            {
                Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(10.0)
            };
            Grid.SetRow(badge, 2);
            badge.Bind(Border.BackgroundProperty, new Binding("Skin.RarityBadgeBackground"));
            badge.Bind(Border.BorderBrushProperty, new Binding("Skin.RarityBrush"));
            var badgeText = new TextBlock
            {
                FontSize = 11.0,
                FontWeight = FontWeight.Bold
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Skin.RarityName"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("Skin.RarityTextBrush"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            // Placed in the star row, so the description gets whatever height remains between the
            // badge and the footer.
            var highlights = new TextBlock
            {
                Margin = new Thickness(2.0, 8.0, 2.0, 8.0),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyle.Italic,
                Opacity = 0.7
            };
            Grid.SetRow(highlights, 3);
            highlights.Bind(TextBlock.TextProperty, new Binding("Skin.Description"));
            grid.Children.Add(highlights);

            // The FF alpha makes the footer's gold text fully opaque.
            var definition = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFF4C542),
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetRow(definition, 4);
            // Bound to "Availability" on the DataContext itself, not through Skin, so the
            // footer text comes from the item that owns Skin.
            definition.Bind(TextBlock.TextProperty, new Binding("Availability"));
            grid.Children.Add(definition);

            // The outer border is the root that the caller receives; the grid is its only child.
            return card;
        }
    }
}

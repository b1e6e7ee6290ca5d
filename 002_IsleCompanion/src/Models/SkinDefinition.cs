/*
 * Describes one skin and derives display values from it: labels, rarity flags, a priority number,
 * and Avalonia brushes and shadows. SkinCode, a comma-separated colour list, feeds two six-entry
 * palettes: Colors turns it straight into brushes, while PaletteColors supplies the striped
 * animated brush, the accent shadow and the dark card gradient. EventTheme, IsAnimated and
 * IsOwnerExclusive combine into the prismatic, animated-admin and standard-card flags, and those
 * flags pick which brush set applies. ItemId, or Name when ItemId is blank, seeds a hash that
 * staggers sheen timing. Each computed getter recomputes its value and builds new objects on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace IsleCompanion.Models
{
    public class SkinDefinition
    {
        public string ItemId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public SkinRarity Rarity { get; set; }

        public string Description { get; set; } = string.Empty;

        public string Creator { get; set; } = "Lantern Studio";

        public string StreamerName { get; set; } = string.Empty;

        public string SkinCode { get; set; } = string.Empty;

        public string ReleaseStatus { get; set; } = "Live";

        public string EventTheme { get; set; } = "None";

        public bool IsAnimated { get; set; }

        public bool IsOwnerExclusive { get; set; }

        public bool IsLocalPreview { get; set; }

        /// <summary>
        /// Local previews report CanEquip as false, and no other property affects it.
        /// </summary>
        public bool CanEquip => !IsLocalPreview;

        /// <summary>
        /// The owner-exclusive flag is read on its own, independent of Rarity. A seasonal theme
        /// removes the prismatic look even from an animated exclusive skin.
        /// </summary>
        public bool IsOwnerPrismatic => IsAnimated && IsOwnerExclusive && !HasSeasonalPreview;

        public bool IsNotOwnerPrismatic => !IsOwnerPrismatic;

        public bool IsHalloween => string.Equals(EventTheme, "Halloween", StringComparison.OrdinalIgnoreCase);

        public bool IsThanksgiving => string.Equals(EventTheme, "Thanksgiving", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Theme checks ignore case, so "halloween" also counts. Any other theme, including the
        /// "None" default, gives false.
        /// </summary>
        public bool HasSeasonalPreview => IsHalloween || IsThanksgiving || IsGot;

        public bool IsGot => string.Equals(EventTheme, "GoT", StringComparison.OrdinalIgnoreCase);

        public bool IsThanksgivingExclusive => IsThanksgiving && Rarity == SkinRarity.Exclusive;

        public bool IsHalloweenExclusive => IsHalloween && Rarity == SkinRarity.Exclusive;

        public bool IsStandardPalette => !IsOwnerPrismatic && !HasSeasonalPreview;

        /// <summary>
        /// Exactly one of IsOwnerPrismatic, IsAnimatedAdmin and IsStandardCard is true for any
        /// skin. Seasonal or non-animated skins are standard cards, and the remaining animated
        /// skins split on IsOwnerExclusive. IsAnimatedAdmin looks only at these flags, not at
        /// Rarity.
        /// </summary>
        public bool IsAnimatedAdmin => IsAnimated && !IsOwnerExclusive && !HasSeasonalPreview;

        public bool IsStandardCard => !IsAnimated || HasSeasonalPreview;

        /// <summary>
        /// The guarded Owner and Admin arms must stay above their unguarded ones, or the animated
        /// cases become unreachable. Animated Owner (120) ranks above animated Admin (110), which
        /// ranks above plain Owner (100); Common and any unlisted rarity get 0.
        /// </summary>
        public int PrestigePriority => Rarity switch
        {
            SkinRarity.Owner when IsAnimated => 120,
            SkinRarity.Owner => 100,
            SkinRarity.Admin when IsAnimated => 110,
            SkinRarity.Admin => 90,
            SkinRarity.Secret => 80,
            SkinRarity.Founder => 70,
            SkinRarity.Exclusive => 60,
            SkinRarity.Streamer => 50,
            SkinRarity.Legendary => 40,
            SkinRarity.Epic => 30,
            SkinRarity.Rare => 20,
            SkinRarity.Uncommon => 10,
            _ => 0
        };

        /// <summary>
        /// The stops from CreatePaletteGradientStops run diagonally, from bottom-left to top-right.
        /// </summary>
        public IBrush AnimatedPaletteBrush => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops = CreatePaletteGradientStops()
        };

        public IBrush AnimatedCardBackground => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = CreateAnimatedCardGradientStops()
        };

        /// <summary>
        /// Glows in the brightest palette colour at alpha 145 of 255, so the shadow follows
        /// SkinCode.
        /// </summary>
        public BoxShadows AnimatedPaletteShadow => new(
            new BoxShadow
            {
                Blur = 16,
                Spread = 1,
                Color = Color.FromArgb(145, AccentPaletteColor.R, AccentPaletteColor.G, AccentPaletteColor.B)
            });

        /// <summary>
        /// Pairs of stops at equal offsets give seven hard-edged bands instead of a blend; the
        /// widths are 0.12, five bands of 0.15, then 0.13.
        /// </summary>
        public IBrush OwnerPrismaticBrush => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#E84268"), 0.00),
                new GradientStop(Color.Parse("#E84268"), 0.12),
                new GradientStop(Color.Parse("#E98935"), 0.12),
                new GradientStop(Color.Parse("#E98935"), 0.27),
                new GradientStop(Color.Parse("#E8C84A"), 0.27),
                new GradientStop(Color.Parse("#E8C84A"), 0.42),
                new GradientStop(Color.Parse("#3BC184"), 0.42),
                new GradientStop(Color.Parse("#3BC184"), 0.57),
                new GradientStop(Color.Parse("#37A6D6"), 0.57),
                new GradientStop(Color.Parse("#37A6D6"), 0.72),
                new GradientStop(Color.Parse("#7166D8"), 0.72),
                new GradientStop(Color.Parse("#7166D8"), 0.87),
                new GradientStop(Color.Parse("#C14BD7"), 0.87),
                new GradientStop(Color.Parse("#C14BD7"), 1.00)
            }
        };

        public IBrush OwnerPrismaticCardBackground => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#17101F"), 0.00),
                new GradientStop(Color.Parse("#23132E"), 0.48),
                new GradientStop(Color.Parse("#101722"), 1.00)
            }
        };

        /// <summary>
        /// Uses the same diagonal as OwnerPrismaticBrush but with five soft stops whose leading
        /// alpha byte makes them semi-transparent, so the inner border blends rather than stripes.
        /// </summary>
        public IBrush OwnerPrismaticInnerBorderBrush => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#66E84268"), 0.00),
                new GradientStop(Color.Parse("#66E8C84A"), 0.34),
                new GradientStop(Color.Parse("#663BC184"), 0.52),
                new GradientStop(Color.Parse("#6637A6D6"), 0.70),
                new GradientStop(Color.Parse("#66C14BD7"), 1.00)
            }
        };

        public BoxShadows OwnerPrismaticShadow => new(
            new BoxShadow
            {
                Blur = 16,
                Spread = 1,
                Color = Color.Parse("#667A5CFF")
            });

        public BoxShadows OwnerPrismaticEmblemShadow => new(
            new BoxShadow
            {
                Blur = 12,
                Spread = 0,
                Color = Color.Parse("#557A5CFF")
            });

        public string RarityName
        {
            get
            {
                // Secret is upper-cased, and Streamer appends StreamerName when one is set, giving
                // "Streamer - Name". Admin and Owner get fixed labels, and every other rarity uses
                // its enum name.
                return Rarity switch
                {
                    SkinRarity.Admin => "Admin Skin",
                    SkinRarity.Streamer => string.IsNullOrWhiteSpace(StreamerName)
                        ? SkinRarity.Streamer.ToString()
                        : $"{SkinRarity.Streamer} - {StreamerName}",
                    SkinRarity.Owner => "Owner Skin",
                    SkinRarity.Secret => "SECRET",
                    _ => Rarity.ToString()
                };
            }
        }

        /// <summary>
        /// Only the store label marks animated owner-exclusive skins; RarityName stays the same for
        /// them.
        /// </summary>
        public string StoreRarityName => IsOwnerPrismatic ? "Owner Skin - Animated" : RarityName;

        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

        public bool IsSecret => Rarity == SkinRarity.Secret;

        public bool IsOwner => Rarity == SkinRarity.Owner;

        public bool IsAdmin => Rarity == SkinRarity.Admin;

        public bool IsExclusive => Rarity == SkinRarity.Exclusive;

        /// <summary>
        /// The pulse applies only to static Owner or Admin skins, so animated skins of those
        /// rarities get none. The sheen also covers owner prismatic skins.
        /// </summary>
        public bool HasPremiumPulse => !IsAnimated && (IsOwner || IsAdmin);

        public bool HasPremiumSheen => HasPremiumPulse || IsOwnerPrismatic;

        public double CardNameFontSize
        {
            get
            {
                // Length is measured after trimming: a 25-character name falls in the >20 arm and
                // gets 18, a 45-character name gets 14, and names of 20 or fewer characters keep
                // 20.
                var length = Name.Trim().Length;
                return length switch
                {
                    > 44 => 14,
                    > 30 => 16,
                    > 20 => 18,
                    _ => 20
                };
            }
        }

        public bool IsLegacy => string.Equals(ReleaseStatus, "Retired", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// PremiumSheenSeed % 24 / 10d evaluates left to right, so durations range from 4.9 s to
        /// 7.2 s in 0.1 s steps. For the id "A" the seed is 17*31+65 = 592, and 592 % 24 = 16 gives
        /// 6.5 s.
        /// </summary>
        public TimeSpan PremiumSheenDuration => TimeSpan.FromSeconds(4.9 + PremiumSheenSeed % 24 / 10d);

        /// <summary>
        /// The delay ranges from 0 to 1.8 s; seed 592 gives 592 % 19 = 3, so 0.3 s, and skins with
        /// different seeds start out of step.
        /// </summary>
        public TimeSpan PremiumSheenDelay => TimeSpan.FromSeconds(PremiumSheenSeed % 19 / 10d);

        /// <summary>
        /// Prismatic is checked first, then Owner, then Admin, and every other skin gets
        /// Brushes.Transparent. The arguments follow CreateSheenBrush's parameter order
        /// (transparent, edge, center, shoulder), not the order of its stops.
        /// </summary>
        public IBrush PremiumSheenBrush => IsOwnerPrismatic
            ? CreateSheenBrush("#00FFFFFF", "#24FFFFFF", "#8CFFFFFF", "#50FFE8A3")
            : IsOwner
                ? CreateSheenBrush("#00FF3B6B", "#28FF3B6B", "#66FFB2C3", "#38FF5A83")
                : IsAdmin
                    ? CreateSheenBrush("#00FF6A00", "#26FF6A00", "#60FFD19A", "#36FF8A2B")
                    : Brushes.Transparent;

        private int PremiumSheenSeed
        {
            get
            {
                // Falling back to Name gives skins without an ItemId a seed that stays the same
                // from read to read.
                var source = string.IsNullOrWhiteSpace(ItemId) ? Name : ItemId;
                // The 17/31 polynomial hash can exceed int range; unchecked makes it wrap instead
                // of throwing, even in a checked build.
                unchecked
                {
                    var hash = 17;
                    foreach (var c in source)
                    {
                        hash = hash * 31 + c;
                    }

                    // Math.Abs(int.MinValue) throws OverflowException, so that one value is mapped
                    // to int.MaxValue first. The seed is therefore never negative, and the modulo
                    // results used for timing are never negative either.
                    return Math.Abs(hash == int.MinValue ? int.MaxValue : hash);
                }
            }
        }

        /// <summary>
        /// Only Rarity picks the pulse colour: IsAnimated and IsOwnerPrismatic are not consulted
        /// here, and HasPremiumPulse is computed separately.
        /// </summary>
        public IBrush PremiumPulseBrush => IsOwner
            ? CreateBrush("#FF5A83")
            : IsAdmin
                ? CreateBrush("#FF7A1A")
                : Brushes.Transparent;

        /// <summary>
        /// Owner and Admin get a wide glow (blur 24, spread 2), and every other rarity returns the
        /// default BoxShadows value.
        /// </summary>
        public BoxShadows PremiumPulseShadow => IsOwner
            ? new(new BoxShadow
            {
                Blur = 24,
                Spread = 2,
                Color = Color.Parse("#AAFF3B6B")
            })
            : IsAdmin
                ? new(new BoxShadow
                {
                    Blur = 24,
                    Spread = 2,
                    Color = Color.Parse("#B3FF6A00")
                })
                : default;

        /// <summary>
        /// Unlisted rarities, Common among them, fall back to the same grey literal that pads
        /// palettes elsewhere in this class.
        /// </summary>
        public IBrush RarityBrush => Rarity switch
        {
            SkinRarity.Uncommon => CreateBrush("#4CCB72"),
            SkinRarity.Rare => CreateBrush("#3B9DFF"),
            SkinRarity.Epic => CreateBrush("#A855F7"),
            SkinRarity.Legendary => CreateBrush("#F4C542"),
            SkinRarity.Exclusive => CreateBrush("#F04444"),
            SkinRarity.Admin => CreateBrush("#FF6A00"),
            SkinRarity.Streamer => CreateBrush("#9146FF"),
            SkinRarity.Founder => CreateBrush("#FFFFFF"),
            SkinRarity.Secret => CreateBrush("#000000"),
            SkinRarity.Owner => CreateBrush("#FF3B6B"),
            _ => CreateBrush("#808080")
        };

        public IBrush RarityBadgeBackground => Rarity switch
        {
            SkinRarity.Uncommon => CreateBrush("#182C20"),
            SkinRarity.Rare => CreateBrush("#14263A"),
            SkinRarity.Epic => CreateBrush("#28183A"),
            SkinRarity.Legendary => CreateBrush("#302915"),
            SkinRarity.Exclusive => CreateBrush("#351719"),
            SkinRarity.Admin => CreateBrush("#351C0C"),
            SkinRarity.Streamer => CreateBrush("#24143D"),
            SkinRarity.Founder => CreateBrush("#252A33"),
            SkinRarity.Secret => CreateBrush("#000000"),
            SkinRarity.Owner => CreateBrush("#3A101B"),
            _ => CreateBrush("#20242C")
        };

        /// <summary>
        /// Secret's RarityBrush uses the same code as its badge background, so Secret text gets its
        /// own literal to stand apart from that background.
        /// </summary>
        public IBrush RarityTextBrush => Rarity == SkinRarity.Secret
            ? CreateBrush("#FFFFFF")
            : RarityBrush;

        /// <summary>
        /// Only Secret, Owner, Admin and Exclusive get diagonal three-stop gradients; all other
        /// rarities share one solid brush.
        /// </summary>
        public IBrush RarityCardBackground => Rarity switch
        {
            SkinRarity.Secret => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#090A0C"), 0.00),
                    new GradientStop(Color.Parse("#303238"), 0.52),
                    new GradientStop(Color.Parse("#101114"), 1.00)
                }
            },
            SkinRarity.Owner => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#12070B"), 0.00),
                    new GradientStop(Color.Parse("#481526"), 0.52),
                    new GradientStop(Color.Parse("#17090F"), 1.00)
                }
            },
            SkinRarity.Admin => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#130B05"), 0.00),
                    new GradientStop(Color.Parse("#4A2108"), 0.52),
                    new GradientStop(Color.Parse("#180D05"), 1.00)
                }
            },
            SkinRarity.Exclusive => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#170607"), 0.00),
                    new GradientStop(Color.Parse("#531319"), 0.50),
                    new GradientStop(Color.Parse("#1B080A"), 1.00)
                }
            },
            _ => CreateBrush("#161B24")
        };

        /// <summary>
        /// Prismatic skins use their own background, Owner and Admin reuse their rarity gradient,
        /// and the rest share a solid code whose leading C8 byte makes it partly transparent.
        /// </summary>
        public IBrush StoreCollectionCardSurface => IsOwnerPrismatic
            ? OwnerPrismaticCardBackground
            : Rarity switch
            {
                SkinRarity.Owner or SkinRarity.Admin => RarityCardBackground,
                _ => CreateBrush("#C8121615")
            };

        public IBrush StoreCardBorderBrush => IsOwnerPrismatic
            ? OwnerPrismaticBrush
            : RarityBrush;

        /// <summary>
        /// Every non-prismatic skin gets the same neutral blur-22 shadow, whatever its rarity.
        /// </summary>
        public BoxShadows StoreCardShadow => IsOwnerPrismatic
            ? OwnerPrismaticShadow
            : new(new BoxShadow
            {
                Blur = 22,
                Color = Color.Parse("#62000000")
            });

        /// <summary>
        /// Only Secret, Owner, Admin and Exclusive glow, and Exclusive's glow is slightly tighter
        /// at blur 17.
        /// </summary>
        public BoxShadows RarityCardShadow => Rarity switch
        {
            SkinRarity.Secret => new(new BoxShadow
            {
                Blur = 18,
                Spread = 1,
                Color = Color.Parse("#66FFFFFF")
            }),
            SkinRarity.Owner => new(new BoxShadow
            {
                Blur = 18,
                Spread = 1,
                Color = Color.Parse("#88FF3B6B")
            }),
            SkinRarity.Admin => new(new BoxShadow
            {
                Blur = 18,
                Spread = 1,
                Color = Color.Parse("#99FF6A00")
            }),
            SkinRarity.Exclusive => new(new BoxShadow
            {
                Blur = 17,
                Spread = 1,
                Color = Color.Parse("#77F04444")
            }),
            _ => default
        };

        public IReadOnlyList<IBrush> Colors
        {
            get
            {
                // Entries are trimmed but not validated here. A blank entry such as " " survives
                // RemoveEmptyEntries, becomes an empty string, and CreateBrush turns it grey.
                var colors = SkinCode
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(color => color.Trim())
                    .ToList();

                // Padding to six before Take(6) makes the count exactly six: "#FF0000, #00FF00"
                // yields those two brushes plus four grey ones, and eight entries keep only the
                // first six.
                while (colors.Count < 6)
                {
                    colors.Add("#808080");
                }

                return colors
                    .Take(6)
                    .Select(CreateBrush)
                    .ToList();
            }
        }

        /// <summary>
        /// Always exactly six colours. Unparseable entries become grey, missing ones are padded
        /// with grey, and anything past the sixth is dropped. Colors above pads the same way but
        /// parses through CreateBrush.
        /// </summary>
        private IReadOnlyList<Color> PaletteColors
        {
            get
            {
                var colors = SkinCode
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => Color.TryParse(value.Trim(), out var color) ? color : Color.Parse("#808080"))
                    .ToList();

                while (colors.Count < 6)
                {
                    colors.Add(Color.Parse("#808080"));
                }

                return colors.Take(6).ToList();
            }
        }

        /// <summary>
        /// PaletteColors always holds six entries, so First cannot throw. If colours tie on the
        /// R+G+B sum, the earliest one wins, because OrderByDescending is stable.
        /// </summary>
        private Color AccentPaletteColor =>
            PaletteColors
                .OrderByDescending(color => color.R + color.G + color.B)
                .First();

        private GradientStops CreatePaletteGradientStops()
        {
            var stops = new GradientStops();
            var colors = PaletteColors;

            // Each colour gets two stops, at the start and end of its sixth of the brush, making
            // six hard-edged bands from twelve stops; for example, colour 1 spans 0.167 to 0.333.
            for (var i = 0; i < colors.Count; i++)
            {
                var start = i / 6d;
                var end = (i + 1) / 6d;
                stops.Add(new GradientStop(colors[i], start));
                stops.Add(new GradientStop(colors[i], end));
            }

            return stops;
        }

        private GradientStops CreateAnimatedCardGradientStops()
        {
            var colors = PaletteColors;
            var accent = AccentPaletteColor;
            // Every copy of the accent is excluded. If all six entries equal it, FirstOrDefault
            // returns default(Color), and the first stop is tinted from zero channels to RGB 9,
            // 10, 10.
            var secondary = colors
                .Where(color => color != accent)
                .OrderByDescending(color => color.R + color.G + color.B)
                .FirstOrDefault();

            // The last stop tints colors[^1], the sixth entry, which is the grey padding whenever
            // SkinCode lists fewer than six colours.
            return
            [
                new GradientStop(CreateDarkPaletteTint(secondary, 0.18), 0.00),
                new GradientStop(CreateDarkPaletteTint(accent, 0.32), 0.52),
                new GradientStop(CreateDarkPaletteTint(colors[^1], 0.16), 1.00)
            ];
        }

        /// <summary>
        /// Scales each channel by strength, adds a small floor and always returns an opaque colour:
        /// red 255 at 0.32 gives 9 + 81 = 90, with green and blue at 10.
        /// </summary>
        private static Color CreateDarkPaletteTint(Color color, double strength)
        {
            return Color.FromRgb(
                (byte)Math.Clamp(9 + (int)(color.R * strength), 0, 255),
                (byte)Math.Clamp(10 + (int)(color.G * strength), 0, 255),
                (byte)Math.Clamp(10 + (int)(color.B * strength), 0, 255));
        }

        /// <summary>
        /// Invalid or empty codes fall back to grey instead of throwing. Color.Parse elsewhere in
        /// this class only receives fixed literals.
        /// </summary>
        private static IBrush CreateBrush(string colorCode)
        {
            if (!Color.TryParse(colorCode, out var color))
            {
                color = Color.Parse("#808080");
            }

            return new SolidColorBrush(color);
        }

        /// <summary>
        /// The center colour sits at offset 0, the shoulder at 0.24 and the edge at 0.52, and the
        /// transparent colour fills from 0.82 to the rim, so the sheen fades outward from the
        /// middle. Color.Parse throws on invalid codes, so every argument must be a valid colour
        /// literal.
        /// </summary>
        private static IBrush CreateSheenBrush(string transparent, string edge, string center, string shoulder)
        {
            return new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse(center), 0.00),
                    new GradientStop(Color.Parse(shoulder), 0.24),
                    new GradientStop(Color.Parse(edge), 0.52),
                    new GradientStop(Color.Parse(transparent), 0.82),
                    new GradientStop(Color.Parse(transparent), 1.00)
                }
            };
        }
    }
}

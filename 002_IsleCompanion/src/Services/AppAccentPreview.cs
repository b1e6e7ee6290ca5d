using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace IsleCompanion.Services;

/// <summary>
/// The app's theme colours. Every ThemeColor&lt;hex&gt; key is a Color and every ThemeBrush&lt;hex&gt;
/// key a brush, whose colour is the hex in the key (RRGGBB or AARRGGBB) as the selected theme
/// shows it; Evolution Orange shows each hex unchanged, the other themes turn its hue.
/// </summary>
public static class AppAccentPreview
{
    private const string DefaultThemeId = "orange";
    private const double OrangeHue = 25;

    /// <summary>
    /// The hue each theme moves the orange palette to, and how much of its saturation it keeps.
    /// </summary>
    private static readonly Dictionary<string, (double Hue, double Saturation)> Palettes = new()
    {
        ["orange"] = (OrangeHue, 1),
        ["void-purple"] = (275, 1),
        ["crimson-red"] = (356, 1),
        ["ice-blue"] = (202, 0.9),
        ["toxic-green"] = (100, 1),
        ["ocean-teal"] = (178, 0.9),
        ["rose-quartz"] = (338, 0.65),
        ["uni"] = (305, 0.8),
        ["digital-witch"] = (150, 0.85)
    };

    private static readonly List<ThemeResources> Hosts = [];

    public static string SelectedThemeId { get; private set; } = DefaultThemeId;

    public static void Initialize(Application app)
    {
        var resources = new ThemeResources();
        lock (Hosts) Hosts.Add(resources);
        app.Resources.MergedDictionaries.Add(resources);
    }

    /// <summary>
    /// Recolours every theme resource at once; an id outside AppThemeCatalog shows Evolution Orange.
    /// </summary>
    public static void Apply(string themeId)
    {
        SelectedThemeId = Palettes.ContainsKey(themeId) ? themeId : DefaultThemeId;
        lock (Hosts) Hosts.ForEach(resources => resources.Refresh());
    }

    public static IBrush BrushFor(string hex) => new ImmutableSolidColorBrush(Recolor(Color.Parse(hex)));

    public static string ColorFor(string hex)
    {
        var color = Recolor(Color.Parse(hex));
        return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private static Color Recolor(Color color)
    {
        if (SelectedThemeId == DefaultThemeId)
        {
            return color;
        }

        var (hue, saturation) = Palettes[SelectedThemeId];
        var hsl = color.ToHsl();
        return new HslColor(hsl.A, (hsl.H + hue - OrangeHue + 360) % 360, Math.Min(1, hsl.S * saturation), hsl.L).ToRgb();
    }

    /// <summary>
    /// Answers the theme keys by reading the hex out of the key, so every key the views use
    /// resolves without a list; values are built once per theme.
    /// </summary>
    private sealed class ThemeResources : ResourceProvider
    {
        private readonly Dictionary<string, object> _values = new();

        public override bool HasResources => true;

        public override bool TryGetResource(object key, ThemeVariant? theme, out object? value)
        {
            value = null;
            if (key is not string name)
            {
                return false;
            }

            lock (_values)
            {
                if (_values.TryGetValue(name, out value))
                {
                    return true;
                }

                value = Create(name);
                if (value is null)
                {
                    return false;
                }

                _values[name] = value;
                return true;
            }
        }

        public void Refresh()
        {
            lock (_values)
            {
                _values.Clear();
            }

            Owner?.NotifyHostedResourcesChanged(ResourcesChangedEventArgs.Create());
        }

        /// <summary>
        /// No backdrop art ships yet, so the shell backdrop is the blank placeholder image.
        /// </summary>
        private static object? Create(string key) => key switch
        {
            "ShellBackdrop" => new Bitmap(AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/Themes/ShellBackdrop.png"))),
            "ShellBackdropTransform" => new ScaleTransform(1, 1),
            "ShellBackdropOpacity" => 1.0,
            "ShellLogoGlow" => new BoxShadows(new BoxShadow { Blur = 42, Spread = 4, Color = Recolor(Color.FromArgb(0x66, 0xD9, 0x66, 0x16)) }),
            _ when TryParseKey(key, "ThemeColor", out var color) => Recolor(color),
            _ when TryParseKey(key, "ThemeBrush", out var color) => new ImmutableSolidColorBrush(Recolor(color)),
            _ => null
        };

        private static bool TryParseKey(string key, string prefix, out Color color)
        {
            color = default;
            var hex = key.StartsWith(prefix, StringComparison.Ordinal) ? key[prefix.Length..] : "";
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            {
                return false;
            }

            color = Color.FromUInt32(hex.Length == 6 ? 0xFF000000 | value : value);
            return true;
        }
    }
}

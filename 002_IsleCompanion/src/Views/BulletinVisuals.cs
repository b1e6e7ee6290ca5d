/*
 * Builds the Avalonia controls for the bulletin screens: a textured backdrop, styled text and
 * buttons, flyer posters and app windows. Poster chooses one of three layouts: the flyer's own
 * image, a drawn wanted bill, or a paper notice. It can then lay a stamp over the result. The two
 * lazily loaded bitmaps are shared by every poster and are never disposed. Bitmaps made per call,
 * such as the backdrop texture and decoded flyer images, are disposed when their control leaves
 * the visual tree. Every call builds new controls, so a result can have only one parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using IsleCompanion.Services;
using System;
using System.IO;

namespace IsleCompanion.Views;

internal static class BulletinVisuals
{
    /// <summary>
    /// Decoded on first use and then shared by every wanted poster, so no single poster may dispose
    /// it.
    /// </summary>
    private static readonly Lazy<Bitmap> WantedSilhouette = new(() =>
        new Bitmap(AssetLoader.Open(
            new Uri("avares://IsleCompanion/Assets/WantedTrexSilhouette.png"))));

    private static readonly Lazy<Bitmap> Paper = new(() =>
        new Bitmap(AssetLoader.Open(
            new Uri("avares://IsleCompanion/Assets/BulletinPaperV1.png"))));

    public static Control Backdrop(Control content)
    {
        // The stream is closed when the method returns, after the bitmap has been built from it.
        using var stream = AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/ObsidianEmberTextureV3.png"));
        Bitmap texture = new(stream);
        Image image = new()
        {
            Source = texture,
            Stretch = Stretch.UniformToFill,
            IsHitTestVisible = false
        };
        // The three children share one grid cell and are drawn in the order they are added: the
        // texture at the bottom, then a dark tint at about 70% opacity (alpha B3 is 179 of 255),
        // then the content on top.
        Grid root = new();
        root.Children.Add(image);
        root.Children.Add(new Border
        {
            Background = Brush.Parse("#B310120F"),
            IsHitTestVisible = false
        });
        root.Children.Add(content);
        // Source is cleared before the texture is disposed, so the image never renders a disposed
        // bitmap.
        root.DetachedFromVisualTree += (_, _) =>
        {
            image.Source = null;
            texture.Dispose();
        };
        return root;
    }
    public static TextBlock Text(string text, double size = 14, string color = "#F4E5CD") =>
        new() { Text = text, FontSize = size, Foreground = Brush.Parse(color), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The action runs on every click. A primary button gets the emberPrimary class, which styles
    /// can target.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        Button button = new() { Content = text, Margin = new Thickness(0, 3, 8, 3), Padding = new Thickness(13, 8) };
        if (primary)
            button.Classes.Add("emberPrimary");
        button.Click += (_, _) => action();
        return button;
    }

    public static Control Poster(BulletinFlyer flyer, double width, double height, string? stamp = null)
    {
        // A removed flyer shows only plain text. If stamp is null, the interpolation gives an
        // empty third line.
        if (flyer.Removed)
            return new Border { Width = width, Height = height, Padding = new Thickness(20),
                Child = Text($"{flyer.Title}\nFlyer removed\n{stamp}", 18) };
        Grid grid = new() { Width = width, Height = height };
        if (flyer.Image is not null)
        {
            using MemoryStream stream = new(flyer.Image);
            // Decodes at twice the layout width so the image stays sharp on high-density screens
            // without decoding at full size. For example, a width of 280 decodes to 560 pixels
            // wide, and the height follows the aspect ratio.
            Bitmap image = Bitmap.DecodeToWidth(stream, (int)Math.Ceiling(width * 2), BitmapInterpolationMode.HighQuality);
            Image imageControl = new() { Source = image, Stretch = Stretch.Uniform, IsHitTestVisible = false };
            // Each poster owns its decoded bitmap, so it is freed when that poster leaves the
            // tree.
            imageControl.DetachedFromVisualTree += (_, _) => image.Dispose();
            grid.Children.Add(imageControl);
        }
        else if (flyer.Kind == "Wanted")
        {
            grid.Children.Add(new Image { Source = Paper.Value, Stretch = Stretch.Fill,
                IsHitTestVisible = false });
            IBrush ink = Brush.Parse("#39291D");
            FontFamily serif = new("Rockwell Extra Bold, Georgia");
            // The rows are the title, the silhouette (which takes all the remaining height), the
            // caption and the reward.
            Grid bill = new()
            {
                Margin = new Thickness(27, 27, 27, 28),
                IsHitTestVisible = false,
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto")
            };
            // Font sizes switch at a width of 300, and only widths strictly above it get the
            // larger sizes. A width of 320 gives 49 and a width of 300 gives 35.
            TextBlock title = Text("WANTED", width > 300 ? 49 : 35, "#842D20");
            title.FontFamily = serif;
            title.FontWeight = FontWeight.Black;
            title.TextAlignment = TextAlignment.Center;
            // A DownOnly Viewbox shrinks the title to fit narrow posters but never enlarges it.
            bill.Children.Add(new Border
            {
                Child = new Viewbox { Child = title, Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly },
                BorderBrush = ink,
                BorderThickness = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(0, 3)
            });
            Grid photoFrame = new() { Background = Brush.Parse("#12604425") };
            photoFrame.Children.Add(new Image
            {
                Source = WantedSilhouette.Value,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(9),
                Opacity = .86
            });
            Border silhouette = new()
            {
                Margin = new Thickness(0, 9, 0, 7),
                BorderBrush = ink,
                BorderThickness = new Thickness(1),
                Child = new Border { BorderBrush = Brush.Parse("#80695037"), BorderThickness = new Thickness(1),
                    Margin = new Thickness(3), Child = photoFrame }
            };
            Grid.SetRow(silhouette, 1);
            bill.Children.Add(silhouette);
            // The caption is capped at two lines, and longer titles end in an ellipsis.
            TextBlock caption = Text(flyer.Title.ToUpperInvariant(), width > 300 ? 25 : 18, "#332315");
            caption.FontFamily = serif;
            caption.FontWeight = FontWeight.Bold;
            caption.TextAlignment = TextAlignment.Center;
            caption.MaxLines = 2;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetRow(caption, 2);
            bill.Children.Add(caption);
            StackPanel reward = new() { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
            TextBlock rewardLabel = Text("★ REWARD ★", width > 300 ? 17 : 13, "#842D20");
            rewardLabel.FontFamily = serif;
            rewardLabel.FontWeight = FontWeight.Bold;
            rewardLabel.TextAlignment = TextAlignment.Center;
            // N0 adds group separators and drops decimals using the current culture, so 12500
            // becomes "12,500" under en-US.
            TextBlock price = Text($"{flyer.Price:N0} Evo Coins",
                width > 300 ? 24 : 19, "#39291D");
            price.FontFamily = new FontFamily("Georgia");
            price.FontWeight = FontWeight.Bold;
            price.TextAlignment = TextAlignment.Center;
            reward.Children.Add(new Border { Height = 1, Background = ink });
            reward.Children.Add(rewardLabel);
            reward.Children.Add(price);
            Grid.SetRow(reward, 3);
            bill.Children.Add(reward);
            grid.Children.Add(bill);
        }
        else
        {
            grid.Children.Add(new Image { Source = Paper.Value, Stretch = Stretch.Fill,
                IsHitTestVisible = false });
            // The notice layout puts the heading at the top, the title and description centred in
            // the middle row, and the price and author at the bottom.
            Grid document = new() { Margin = new Thickness(27, 30, 27, 28),
                IsHitTestVisible = false, RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            TextBlock heading = Text(flyer.Kind.ToUpperInvariant(), 11, "#67452A");
            heading.LetterSpacing = 2;
            heading.TextAlignment = TextAlignment.Center;
            document.Children.Add(heading);
            StackPanel body = new() { Spacing = 15, VerticalAlignment = VerticalAlignment.Center };
            TextBlock title = Text(flyer.Title, width > 300 ? 34 : 25, "#332315");
            title.FontFamily = new FontFamily("Georgia");
            title.FontWeight = FontWeight.Bold;
            title.TextAlignment = TextAlignment.Center;
            TextBlock description = Text(flyer.Description, width > 300 ? 16 : 13, "#4D3826");
            description.TextAlignment = TextAlignment.Center;
            // The description is cut at 12 lines on large posters and 5 on small ones, with an
            // ellipsis, so it cannot push the details row off the paper.
            description.MaxLines = width > 300 ? 12 : 5;
            description.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(title);
            body.Children.Add(description);
            Grid.SetRow(body, 1);
            document.Children.Add(body);
            StackPanel detail = new() { Spacing = 6 };
            detail.Children.Add(new Border { Height = 1, Background = Brush.Parse("#886A49"),
                Margin = new Thickness(12, 0) });
            TextBlock price = Text(flyer.PriceLabel, 15, "#543213");
            price.FontWeight = FontWeight.Bold;
            price.TextAlignment = TextAlignment.Center;
            detail.Children.Add(price);
            TextBlock author = Text(flyer.Author, 12, "#76583C");
            author.TextAlignment = TextAlignment.Center;
            detail.Children.Add(author);
            Grid.SetRow(detail, 2);
            document.Children.Add(detail);
            grid.Children.Add(document);
        }
        // The stamp is added last so it draws over every layout, sits at the bottom, and lets
        // clicks pass through.
        if (stamp is not null)
            grid.Children.Add(new Border
            {
                Background = Brush.Parse("#F0251E15"),
                BorderBrush = Brush.Parse("#E28E3A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 7),
                Margin = new Thickness(15),
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = Text(stamp, 14, "#FFB86B"),
                IsHitTestVisible = false
            });
        return grid;
    }

    /// <summary>
    /// The defaults of 810 by 740 are above the minimum sizes, and a smaller requested size is held
    /// at 650 by 550.
    /// </summary>
    public static Window Window(string title, double width = 810, double height = 740)
    {
        // CenterOwner only centers the window when it is shown with an owner. The icon stream is
        // opened each time a window is created, and closed once the icon has read it.
        using var icon = AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/EvolutionCompanion.ico"));
        return new Window
        {
            Title = title, Width = width, Height = height, MinWidth = 650, MinHeight = 550,
            Background = Brush.Parse("#151712"), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = new WindowIcon(icon)
        };
    }
}

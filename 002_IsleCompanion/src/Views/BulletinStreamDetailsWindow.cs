/*
 * Builds a details window for one bulletin announcement in code. The window shows the kind, title,
 * time range and description, and can also show an image, a link button and a moderation section.
 * The image and link clicks check board.IsVisible(item) again before acting. Closing an ad takes
 * two steps: the first button checks admin rights and the reason, locks the reason and reveals a
 * confirmation. Confirming sends a Remove request through board.ExecuteAsync with a local removal
 * callback, then closes the window. The height is measured from the content once the window opens,
 * and the Expander extension at the bottom of the file lets buttons take parameterless click
 * handlers inline.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Evolution.Shared.Bulletin;
using IsleCompanion.Services;

namespace IsleCompanion.Views;

public sealed partial class BulletinStreamDetailsWindow : Window
{
    /// <summary>
    /// The board serves three purposes: it is the source of visibility checks, admin rights and
    /// removal. moderationMode only matters together with board.CanModerate, because both must be
    /// true for the moderation section to appear.
    /// </summary>
    public BulletinStreamDetailsWindow(LocalBulletinBoardPreview board, BulletinAnnouncement item, bool moderationMode)
    {
        // This is computed once, from the kind at open; it picks the button label and the
        // expand-resize behaviour.
        var isStream = item.Kind == "Stream";
        Width = 560;
        Height = 330;
        MinWidth = 500;
        MinHeight = 330;
        MaxHeight = 440;
        // Manual sizing stops the content from overriding the heights this constructor and its
        // handlers set in code.
        SizeToContent = SizeToContent.Manual;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://IsleCompanion/Assets/EvolutionCompanion.ico")));
        Title = item.Title;
        Background = this.FindResource("WindowBackgroundBrush") as IBrush ?? Brushes.Black;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = item.Kind,
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("SecondaryTextBrush") as IBrush ?? Brushes.Gray
        });
        panel.Children.Add(new TextBlock
        {
            Text = item.Title,
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 19,
            FontWeight = FontWeight.Bold,
            Foreground = this.FindResource("PrimaryTextBrush") as IBrush ?? Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        // With StartsUtc present this shows two local times joined by an en dash, for example a
        // start and an expiry date. Without it, the line becomes "Until" plus the expiry date.
        panel.Children.Add(new TextBlock
        {
            Text = item.StartsUtc is { } starts ? $"{starts.ToLocalTime():g} – {item.ExpiresUtc.ToLocalTime():g}" : $"Until {item.ExpiresUtc.ToLocalTime():g}",
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 11,
            Foreground = this.FindResource("SecondaryTextBrush") as IBrush ?? Brushes.Gray
        });
        panel.Children.Add(new TextBlock
        {
            Text = item.Description,
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 13,
            Foreground = this.FindResource("SecondaryTextBrush") as IBrush ?? Brushes.Silver,
            TextWrapping = TextWrapping.Wrap
        });
        var image = item.Image;
        if (image is { Length: > 0 })
        {
            // The bitmap is built from the announcement's in-memory bytes, so nothing is read from
            // disk.
            var bitmap = new Bitmap(new MemoryStream(image));
            _ = bitmap.PixelSize;
            // DownOnly together with MaxHeight 180 shrinks tall images to fit but never enlarges
            // small ones.
            var box = new Viewbox { StretchDirection = StretchDirection.DownOnly, MaxHeight = 180 };
            box.Child = new Image { Source = bitmap, Stretch = Stretch.Uniform };
            var button = new Button
            {
                Content = box,
                Cursor = new Cursor(StandardCursorType.Hand),
                Padding = new Thickness(0)
            };
            // Visibility is checked at click time, so an ad that closed while this window was open
            // will not open its full image. In that case the click does nothing.
            button.Click += async (_, _) =>
            {
                if (board.IsVisible(item))
                    await new BulletinImageWindow(image, item.Title).ShowDialog(this);
            };
            panel.Children.Add(button);
        }
        TextBlock? status = null;
        Uri? url = null;
        // An ad without a link produces no button and no status line.
        if (item.StreamUrl is { } uri)
        {
            url = uri;
            var visit = new Button
            {
                Content = isStream ? "Open stream" : "Visit link",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            status = new TextBlock
            {
                FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#FFFFA24D")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                IsVisible = false,
                TextWrapping = TextWrapping.Wrap
            };
            // The status line is shown before any checks, and it is hidden again only after the
            // browser launch succeeds.
            visit.Click += async (_, _) =>
            {
                status.IsVisible = true;
                if (!board.IsVisible(item))
                {
                    status.Text = "This advertisement has closed.";
                    return;
                }
                try
                {
                    // url was assigned from StreamUrl in this branch, so it is non-null here. A
                    // false result means the platform launcher declined to open the link.
                    if (!await Launcher.LaunchUriAsync(url!))
                        status.Text = "Could not open the browser.";
                    else
                        status.IsVisible = false;
                }
                catch (Exception)
                {
                    status.Text = "Could not open the browser. Please try again.";
                }
            };
            panel.Children.Add(visit);
            panel.Children.Add(status);
        }
        // The moderation tools stay hidden, along with their expander, unless a moderator opened
        // the ad from the admin tab.
        var moderation = new StackPanel { Spacing = 10, IsVisible = board.CanModerate && moderationMode };
        var reason = new TextBox
        {
            AcceptsReturn = true,
            MaxLength = 500,
            MinHeight = 70,
            Watermark = "Reason for closing this advertisement",
            TextWrapping = TextWrapping.Wrap
        };
        // message and confirm are declared before the handlers that capture them. message is only
        // assigned further down, which is why those handlers use the null-forgiving operator.
        TextBlock? message = null;
        StackPanel? confirm = null;
        moderation.Children.Add(new TextBlock
        {
            Text = "This provides an early review tool only. It is not a user information database, and it does not mean a bad ticket, banned player, or account status.",
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 11,
            Foreground = this.FindResource("SecondaryTextBrush") as IBrush ?? Brushes.Gray,
            TextWrapping = TextWrapping.Wrap
        });
        moderation.Children.Add(reason);
        confirm = new StackPanel
        {
            Spacing = 8,
            IsVisible = false
        };
        confirm.Children.Add(new TextBlock
        {
            Text = "Close this advertisement for all official companion users?",
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 12,
            Foreground = this.FindResource("PrimaryTextBrush") as IBrush ?? Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        var options = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        // ConfirmAsync is a local function, and it converts to the Action that OnClick expects.
        options.Children.Add(new Button { Content = "Yes, close it" }
            .OnClick(ConfirmAsync));
        options.Children.Add(new Button { Content = "No, keep it visible" }
            .OnClick(() =>
            {
                // Choosing "No" hides the confirmation and unlocks the reason so it can be edited
                // again.
                confirm.IsVisible = false;
                reason.IsReadOnly = false;
            }));
        // Because this is async void, every failure has to be caught here and shown in message. If
        // ExecuteAsync fails, the reason stays read-only and the confirmation stays open for
        // another attempt. On success the window closes.
        async void ConfirmAsync()
        {
            try
            {
                // A null reason is sent as an empty string. The callback passes the same text to
                // the board's local removal.
                await board.ExecuteAsync(new() { Action = "Remove", PostId = item.Id, Reason = reason.Text ?? "" },
                    () => board.RemoveAnnouncement(item, reason.Text ?? ""));
                Close();
            }
            catch (Exception ex)
            {
                message!.Text = ex.Message;
                message.IsVisible = true;
            }
        }
        confirm.Children.Add(options);
        message = new TextBlock
        {
            FontFamily = FontFamily.Parse("Consolas, Menlo, Calibri, Arial, sans-serif"),
            FontSize = 11,
            Foreground = this.FindResource("AccentBrush") as IBrush ?? Brushes.Gold,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };
        moderation.Children.Add(confirm);
        moderation.Children.Add(new Button { Content = "Close advertisement", HorizontalAlignment = HorizontalAlignment.Center }
            .OnClick(() =>
            {
                try
                {
                    // Any exception from this block, including one from RequireAdmin, is shown as
                    // text in message rather than escaping the handler.
                    board.RequireAdmin();
                    // The length is counted after trimming. For example, " ab " trims to 2
                    // characters and is rejected, while "abc" passes.
                    if (string.IsNullOrWhiteSpace(reason.Text) || reason.Text.Trim().Length < 3)
                        throw new InvalidOperationException("Enter a reason of at least three characters.");
                    // The reason is locked while the confirmation is pending, so the text that was
                    // checked is the text that gets sent.
                    reason.IsReadOnly = true;
                    confirm.IsVisible = true;
                    message!.IsVisible = false;
                }
                catch (Exception ex)
                {
                    message!.Text = ex.Message;
                    message.IsVisible = true;
                }
            }));
        moderation.Children.Add(message);
        var footer = new Expander
        {
            Header = "Moderation",
            IsVisible = board.CanModerate && moderationMode,
            Content = moderation
        };
        // Only stream items resize here. Collapsing sets 330 and expanding sets 440, which match
        // MinHeight and MaxHeight.
        footer.PropertyChanged += (_, e) =>
        {
            if (isStream && e.Property == Expander.IsExpandedProperty)
                Height = footer.IsExpanded ? 440 : 330;
        };
        panel.Children.Add(footer);

        // This measures the panel at the content width (window width minus 24 padding on each
        // side), then adds 48 for the vertical padding. For example, a desired height of 300 gives
        // 348, while 500 gives 548, which the clamp cuts to 440.
        EventHandler applyHeight = (_, _) =>
        {
            panel.Measure(new Size(Width - 48, double.PositiveInfinity));
            Height = Math.Clamp(panel.DesiredSize.Height + 48, 200, 440);
        };

        Content = new ScrollViewer { Padding = new Thickness(24), Content = panel };
        // The panel's width is fixed to the same width used by the measure in applyHeight, so the
        // wrapped height it computes matches the layout.
        panel.Width = Width - 48;
        // The height is computed only once, when the window opens. Later content changes such as
        // the status line or errors do not resize it.
        Opened += applyHeight;
    }
}

/// <summary>
/// This class is file-scoped, so the OnClick helper is visible only inside this file.
/// </summary>
file static class ButtonClickExtensions
{
    /// <summary>
    /// It returns the same button, so the handler can be attached inline inside Children.Add. The
    /// click event arguments are discarded.
    /// </summary>
    public static Button OnClick(this Button button, Action action)
    {
        button.Click += (_, _) => action();
        return button;
    }
}

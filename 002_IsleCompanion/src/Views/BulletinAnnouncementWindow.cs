/*
 * Builds a window where a moderator composes a poster advertisement, either a scheduled event or a
 * stream link, and submits it to the bulletin board. The constructor wires everything through
 * local closures that share the validated image bytes, the preview control and a loading flag. The
 * file picker and drag and drop both feed one loader, which checks admin rights, file extension,
 * size and content before accepting an image. Posting turns the picker values into exact offsets,
 * then passes the board's ExecuteAsync a command and a delegate that calls PublishAnnouncement.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Evolution.Shared.Bulletin;
using IsleCompanion.Services;

namespace IsleCompanion.Views;

public sealed class BulletinAnnouncementWindow : Window
{
    /// <summary>
    /// All controls and handlers are created here, and board is captured by the closures and
    /// consulted again on every load, drag and post.
    /// </summary>
    public BulletinAnnouncementWindow(LocalBulletinBoardPreview board)
    {
        Title = "Post an event or stream · Local preview";
        Width = 650; Height = 740; MinWidth = 550; MinHeight = 550; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(24) };
        var kind = new ComboBox { ItemsSource = new[] { "Event", "Stream advertisement" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var title = new TextBox { PlaceholderText = "Advertisement title", MaxLength = 80 };
        var description = new TextBox { PlaceholderText = "Describe this event or stream", MaxLength = 1000, AcceptsReturn = true, MinHeight = 90, TextWrapping = TextWrapping.Wrap };
        // Both date pickers default to tomorrow, with a 6 PM start and a 9 PM end, so an untouched
        // form yields a three-hour event.
        var date = new DatePicker { SelectedDate = DateTimeOffset.Now.AddDays(1) };
        var time = new TimePicker { SelectedTime = new TimeSpan(18, 0, 0), ClockIdentifier = "12HourClock" };
        var endDate = new DatePicker { SelectedDate = DateTimeOffset.Now.AddDays(1) };
        var endTime = new TimePicker { SelectedTime = new TimeSpan(21, 0, 0), ClockIdentifier = "12HourClock" };
        var url = new TextBox { PlaceholderText = "https://www.twitch.tv/channel", MaxLength = 2048 };
        var schedule = new StackPanel { Spacing = 8 };
        schedule.Children.Add(BulletinVisuals.Text("Event start time · " + TimeZoneInfo.Local.DisplayName, 14, "#F4E5CD"));
        schedule.Children.Add(date); schedule.Children.Add(time);
        schedule.Children.Add(BulletinVisuals.Text("Event end time", 14, "#F4E5CD"));
        schedule.Children.Add(endDate); schedule.Children.Add(endTime);
        schedule.Children.Add(BulletinVisuals.Text("Times use your local timezone. The poster stays on the board until the event end time.", 12, "#F4E5CD"));
        var status = BulletinVisuals.Text("Drop a PNG/JPG anywhere in this window, or choose a poster · Up to 8 MB", 13, "#F4E5CD");
        // The image field is set only after every check passes, and the loading flag stops the
        // picker and a drop from running overlapping loads.
        byte[]? image = null; var preview = new ContentControl(); var loading = false;
        var streamHint = BulletinVisuals.Text("Clicking this poster opens its description and stream link. Expires 48 hours after posting.", 12, "#F4E5CD");
        async Task LoadImageAsync(IStorageFile file)
        {
            // A second load that starts while one is running returns silently, and the finally
            // block clears the flag so a failed load does not lock the window.
            if (loading) return;
            loading = true;
            try
            {
                board.RequireAdmin();
                string extension = System.IO.Path.GetExtension(file.Name).ToLowerInvariant();
                if (extension is not (".png" or ".jpg" or ".jpeg")) throw new InvalidOperationException("Drop one PNG or JPG poster.");
                await using var source = await file.OpenReadAsync();
                using var data = new System.IO.MemoryStream();
                // The loader reads in 64 KB chunks and tests the running total before each write.
                // It stops as soon as the data would pass 8 MB (8,388,608 bytes) and discards the
                // rest, so a file one byte over fails on its last chunk.
                byte[] chunk = new byte[64 * 1024]; int read;
                while ((read = await source.ReadAsync(chunk)) > 0)
                {
                    if (data.Length + read > 8L * 1024 * 1024) throw new InvalidOperationException("Use an image up to 8 MB.");
                    data.Write(chunk, 0, read);
                }
                byte[] checkedImage = data.ToArray();
                // The full byte array goes to ValidatePage before it is assigned, so if validation
                // throws, the previously accepted poster stays in place.
                IsleCompanion.ViewModels.BulletinBoardViewModel.ValidatePage(checkedImage);
                // Rights are checked again after the awaits, so the image is not accepted if this
                // check fails.
                board.RequireAdmin();
                image = checkedImage;
                // The preview is rendered from a placeholder flyer with an empty id and empty
                // strings, so the normal poster renderer can be reused at 220 by 230.
                preview.Content = BulletinVisuals.Poster(new BulletinFlyer(Guid.Empty, "", "", "", "", 0, "", image, default), 220, 230); status.Text = "Poster ready · " + file.Name;
            }
            catch (Exception error) { status.Text = error.Message; }
            finally { loading = false; }
        }
        async Task ChooseAsync()
        {
            try
            {
                board.RequireAdmin();
                var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Advertisement poster", AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType("PNG/JPG") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
                });
                // Only a single selected file is loaded, and any other count leaves the form
                // unchanged.
                if (result.Count == 1) await LoadImageAsync(result[0]);
            }
            catch (Exception error) { status.Text = error.Message; }
        }
        DragDrop.SetAllowDrop(this, true);
        // The handler is registered with handledEventsToo set to true, so it still runs when a
        // child control has already marked the event handled.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToArray();
            if (files is null) return;
            // Copy is offered only for exactly one file with an allowed extension, while the user
            // can moderate and no load is running. CanModerate is read here because RequireAdmin
            // throws.
            e.DragEffects = board.CanModerate && !loading && files.Length == 1
                && System.IO.Path.GetExtension(files[0].Name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg"
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToArray();
            if (files is null) return;
            e.Handled = true;
            // The drop does not repeat the drag-over checks, because LoadImageAsync enforces them
            // and reports any failure through the status text.
            if (files.Length == 1) await LoadImageAsync(files[0]);
            else status.Text = "Drop one PNG or JPG poster.";
        }, RoutingStrategies.Bubble, true);
        // Visibility is set once here and again on each selection change: index 0 shows the
        // schedule, and index 1 shows the URL and the stream hint.
        schedule.IsVisible = kind.SelectedIndex == 0;
        url.IsVisible = streamHint.IsVisible = kind.SelectedIndex == 1;
        kind.SelectionChanged += (_, _) =>
        {
            schedule.IsVisible = kind.SelectedIndex == 0;
            url.IsVisible = streamHint.IsVisible = kind.SelectedIndex == 1;
        };
        panel.Children.Add(BulletinVisuals.Text("Post an advertisement", 28, "#FFFFFF"));
        panel.Children.Add(BulletinVisuals.Text("Admin and Owner posts · No jobs or coins", 13, "#F4E5CD"));
        panel.Children.Add(kind); panel.Children.Add(title); panel.Children.Add(schedule);
        panel.Children.Add(description); panel.Children.Add(url); panel.Children.Add(streamHint);
        panel.Children.Add(BulletinVisuals.Button("Choose poster", async () => await ChooseAsync(), false));
        panel.Children.Add(preview); panel.Children.Add(status);
        panel.Children.Add(BulletinVisuals.Button(board.IsLive ? "Post advertisement" : "Post sample advertisement", async () =>
        {
            try
            {
                // Posting is refused during a load, so an image that has not finished validating
                // cannot be submitted.
                if (loading) throw new InvalidOperationException("Wait for the poster to finish loading.");
                if (image is null) throw new InvalidOperationException("Choose a poster first.");
                bool isEvent = kind.SelectedIndex == 0;
                // Stream posts carry no times, so Kind is derived from whether startsUtc is null
                // and therefore follows the combo box index.
                DateTimeOffset? startsUtc = isEvent ? ToOffset(date, time) : null;
                DateTimeOffset? endsUtc = isEvent ? ToOffset(endDate, endTime) : null;
                // The command carries the image as Base64, while the delegate passes the raw
                // bytes, and url.Text there may be null instead of an empty string.
                await board.ExecuteAsync(new BulletinCommand
                {
                    Action = "Publish", Kind = startsUtc is null ? "Stream" : "Event",
                    Title = title.Text ?? "", Description = description.Text ?? "", StartsUtc = startsUtc, EndsUtc = endsUtc,
                    Url = url.Text ?? "", ImagesBase64 = new() { Convert.ToBase64String(image) }
                }, () => board.PublishAnnouncement(title.Text ?? "", image, startsUtc, url.Text, description.Text ?? "", endsUtc));
                // Close runs only if the board call completes without throwing; any error keeps
                // the window open and shows the message.
                Close();
            }
            catch (Exception error) { status.Text = error.Message; }
        }, true));
        panel.Children.Add(BulletinVisuals.Button("Close", Close, false));
        Content = BulletinVisuals.Backdrop(new ScrollViewer { Content = panel });
    }

    /// <summary>Interprets a moderator's local clock values and emits one exact instant.</summary>
    internal static DateTimeOffset ToOffset(DatePicker datePicker, TimePicker timePicker)
    {
        var date = datePicker.SelectedDate ?? throw new InvalidOperationException("Choose both start and end dates and times.");
        var time = timePicker.SelectedTime ?? throw new InvalidOperationException("Choose both start and end dates and times.");
        // The picker's date and time are joined with the kind set to Unspecified, so TimeZoneInfo
        // treats the value as local wall-clock time.
        var local = DateTime.SpecifyKind(date.Date + time, DateTimeKind.Unspecified);
        // This rejects wall times skipped when clocks spring forward and times repeated when they
        // fall back, because those have no single local offset.
        if (TimeZoneInfo.Local.IsInvalidTime(local) || TimeZoneInfo.Local.IsAmbiguousTime(local))
            throw new InvalidOperationException("Choose an unambiguous time outside the daylight-saving clock change.");
        // The result keeps the local offset rather than being converted to UTC; for example, 6 PM
        // in a zone at UTC-5 becomes 18:00-05:00, which is 23:00 UTC.
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
}

/*
 * A dialog for composing one bulletin flyer, either on a drawn paper template or as an uploaded
 * PNG/JPG, and sending it to a LocalBulletinBoardPreview. Every field edit calls UpdatePreview,
 * which rebuilds a 290x375 poster from the current inputs. Images arrive by window-wide drag and
 * drop, a file picker or the clipboard, and all of them pass through Read and Accept, which
 * validate the bytes before storing them in _image. In live mode the username box fills itself
 * from SearchPlayers, which caches results in _players while selection writes the player id to the
 * board. Post checks those values, then hands the board a publish command together with a callback
 * that calls the board's Add with the same fields.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using IsleCompanion.Services;
using SkiaSharp;
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using Avalonia.Interactivity;
using System.Threading;
using System.Threading.Tasks;
using Evolution.Shared.Bulletin;

namespace IsleCompanion.Views;

public sealed class NewBulletinFlyerWindow : Window
{
    /// <summary>
    /// Supplies IsLive, the sample target names, the selected target id, player search and command
    /// execution.
    /// </summary>
    private readonly LocalBulletinBoardPreview _board;
    private readonly TextBox _title = new() { PlaceholderText = "Give your flyer a headline", MaxLength = 80 };
    /// <summary>
    /// These settings suit the local sample list of names; the constructor replaces them with
    /// asynchronous population when the board is live.
    /// </summary>
    private readonly AutoCompleteBox _username = new() { Watermark = "Type a player username", ItemsSource = LocalBulletinBoardPreview.TargetUsernames, FilterMode = AutoCompleteFilterMode.ContainsOrdinal, MinimumPrefixLength = 1, IsTextCompletionEnabled = true, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _nameLabel = BulletinVisuals.Text("Headline", 14, "#F4E5CD");
    private readonly TextBox _description = new() { PlaceholderText = "What are you offering or looking for?", MaxLength = 600, MinHeight = 85, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _terms = new() { PlaceholderText = "Example: one 30-minute fighting lesson", MaxLength = 240, MinHeight = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _price = new() { Text = "100", PlaceholderText = "Evo Coins" };
    private readonly ComboBox _kind = new()
    {
        ItemsSource = new[] { "Service offered", "Help wanted", "Lessons", "Wanted" },
        SelectedIndex = 0,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly ComboBox _mode = new()
    {
        ItemsSource = new[] { "Use a weathered template", "Upload my own flyer" },
        SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly ContentControl _preview = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _upload = new() { Spacing = 8 };
    private readonly TextBlock _message = BulletinVisuals.Text("", 13, "#FFB76D");
    /// <summary>
    /// Raw bytes of the accepted flyer image, or null when there is none; only Accept sets it, and
    /// only the Remove button clears it.
    /// </summary>
    private byte[]? _image;
    /// <summary>
    /// Results of the latest completed search; in the Wanted case, Post requires the chosen
    /// username and selected id to match one of these players.
    /// </summary>
    private List<BulletinPlayer> _players = [];
    /// <summary>
    /// Token source of the search in flight, cancelled when a newer search starts or the window
    /// closes.
    /// </summary>
    private CancellationTokenSource? _search;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, the limit used both while reading a file and in Accept.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// For a Wanted post the target username stands in as the title, so the flyer is headed by the
    /// player's name instead of a headline.
    /// </summary>
    private string ChosenTitle => (_kind.SelectedItem as string) == "Wanted"
        ? _username.Text ?? "" : _title.Text ?? "";

    public NewBulletinFlyerWindow(LocalBulletinBoardPreview board)
    {
        _board = board;
        // Live mode searches the server: items are BulletinPlayer objects shown by their Username,
        // and a query starts only after 2 characters and a 250 ms pause.
        if (board.IsLive)
        {
            _username.ItemsSource = Array.Empty<BulletinPlayer>();
            _username.ValueMemberBinding = new Avalonia.Data.Binding("Username");
            _username.IsTextCompletionEnabled = false;
            _username.MinimumPrefixLength = 2;
            _username.MinimumPopulateDelay = TimeSpan.FromMilliseconds(250);
            _username.AsyncPopulator = SearchPlayers;
            // The id is stored only on selection, so retyping afterwards leaves a stale id behind;
            // Post therefore checks that id and username belong to the same player.
            _username.SelectionChanged += (_, _) =>
                _board.SelectedTargetId = (_username.SelectedItem as BulletinPlayer)?.Id;
            Closed += (_, _) => _search?.Cancel();
        }
        Title = board.IsLive ? "Post a flyer" : "Post a flyer · Local preview";
        Width = 920; Height = 820; MinWidth = 780; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#151712");
        // Three rows: header, the scrolling form, and the footer with message and buttons.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Avalonia.Thickness(24) };
        root.Children.Add(new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(0, 0, 0, 18) }
            .Also(p => { p.Children.Add(BulletinVisuals.Text("Post a flyer", 30, "#FFB76D"));
                p.Children.Add(BulletinVisuals.Text("Use our paper layout, or drop a PNG/JPG anywhere in this window to use your own artwork.", 14, "#CFC0A8")); }));
        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*"), ColumnSpacing = 24 };
        var left = new StackPanel { Spacing = 12 };
        left.Children.Add(BulletinVisuals.Text("Flyer style", 16, "#F4E5CD"));
        left.Children.Add(_mode);
        left.Children.Add(_preview);
        _upload.Children.Add(BulletinVisuals.Text("Drop a PNG/JPG anywhere in this window, choose a file, or paste an image. Up to 8 MB.", 13, "#CFC0A8"));
        var actions = new WrapPanel();
        actions.Children.Add(BulletinVisuals.Button("Choose image", async () => await Choose()));
        actions.Children.Add(BulletinVisuals.Button("Paste image", async () => await Paste()));
        actions.Children.Add(BulletinVisuals.Button("Remove image", () => { _image = null; UpdatePreview(); }));
        _upload.Children.Add(actions);
        left.Children.Add(_upload);
        main.Children.Add(left);
        // Make file drops reliable regardless of which control has focus.
        DragDrop.SetAllowDrop(this, true);
        // Registered with handledEventsToo so drags over child controls still reach it; only
        // exactly one file with a .png, .jpg or .jpeg name shows Copy, while two files or a .gif
        // show None.
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            var items = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToArray();
            if (items is null) return;
            e.DragEffects = items.Length == 1 && Path.GetExtension(items[0].Name).ToLowerInvariant()
                is ".png" or ".jpg" or ".jpeg" ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Bubble, true);
        // One file goes through Read, which repeats the extension check and also inspects the
        // content; any other count only sets a message.
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var items = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToArray();
            if (items is null) return;
            e.Handled = true;
            if (items.Length == 1) await Read(items[0]);
            else _message.Text = "Drop one PNG or JPG.";
        }, RoutingStrategies.Bubble, true);
        // Made focusable so the preview can receive Ctrl+V, which pastes only while the upload
        // mode is selected.
        _preview.Focusable = true;
        _preview.KeyDown += async (_, e) =>
        {
            if (_mode.SelectedIndex == 1 && e.Key == Key.V &&
                e.KeyModifiers.HasFlag(KeyModifiers.Control))
            { e.Handled = true; await Paste(); }
        };
        var fields = new StackPanel { Spacing = 8 };
        Grid.SetColumn(fields, 1); main.Children.Add(fields);
        fields.Children.Add(_nameLabel); fields.Children.Add(_title); fields.Children.Add(_username);
        // Adds a styled label followed by its control to the right-hand column.
        void add(string label, Control control) { fields.Children.Add(BulletinVisuals.Text(label, 14, "#F4E5CD")); fields.Children.Add(control); }
        add("Post type", _kind);
        add("Price / reward (Evo Coins)", _price);
        add("Description", _description); add("What counts as completed?", _terms);
        fields.Children.Add(BulletinVisuals.Text("Maximum two active flyers per player. Listed for 48 hours. The price cannot be changed after posting. One active service job per flyer.", 12, "#BFB297"));
        fields.Children.Add(BulletinVisuals.Text("Wanted: maximum five active bounties on the board and five participating hunters per bounty. One active bounty per target; another cannot be posted until 48 hours after the previous posting, even if removed early. The reward is held upfront. A screenshot and completion note are required; one approved claim is paid. Rejections go to admin review.", 12, "#BFB297"));
        var scroll = new ScrollViewer { Content = main, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        var footer = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(0, 14, 0, 0) };
        Grid.SetRow(footer, 2); root.Children.Add(footer);
        footer.Children.Add(_message);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(BulletinVisuals.Button("Cancel", Close));
        buttons.Children.Add(BulletinVisuals.Button(board.IsLive ? "Post flyer" : "Post sample flyer", Post, true));
        footer.Children.Add(buttons);
        if (!board.IsLive) footer.Children.Add(BulletinVisuals.Text(
            "Local preview only · This post stays in this app session. No real coins are reserved.", 12,
            "#BFB297"));
        Content = BulletinVisuals.Backdrop(root);
        _username.PropertyChanged += (_, e) =>
        { if (e.Property == AutoCompleteBox.TextProperty) UpdatePreview(); };
        _title.TextChanged += (_, _) => UpdatePreview();
        _description.TextChanged += (_, _) => UpdatePreview();
        _price.TextChanged += (_, _) => UpdatePreview();
        _kind.SelectionChanged += (_, _) => UpdatePreview();
        _mode.SelectionChanged += (_, _) => UpdatePreview();
        UpdatePreview();
    }

    /// <summary>
    /// Rebuilds the visible form and poster from the current inputs; it runs on every field change,
    /// on mode changes and once at the end of the constructor.
    /// </summary>
    private void UpdatePreview()
    {
        bool wanted = (_kind.SelectedItem as string) == "Wanted";
        _title.IsVisible = !wanted;
        _username.IsVisible = wanted;
        _nameLabel.Text = wanted
            ? (_board.IsLive ? "Username" : "Username · sample players in this preview") : "Headline";
        _upload.IsVisible = _mode.SelectedIndex == 1;
        // In upload mode with no image yet, a drop-target placeholder is shown instead of a
        // poster.
        if (_mode.SelectedIndex == 1 && _image is null)
        {
            _preview.Content = new Border
            {
                Width = 290, Height = 375, Background = Brush.Parse("#1D211A"),
                BorderBrush = AppAccentPreview.BrushFor("#A66A32"), BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(28),
                Child = new TextBlock { Text = "Drop your flyer here\n\nPNG or JPG · Up to 8 MB\n\nYou can also drop it anywhere in this window.",
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Brush.Parse("#E2C8A4") }
            };
            return;
        }
        // Empty fields get placeholder text in the preview only, and the price shows 100 unless
        // the text parses as a positive integer, so "abc" or "0" both display 100.
        var preview = new BulletinFlyer(Guid.Empty, string.IsNullOrWhiteSpace(ChosenTitle) ? (wanted ? "PLAYER USERNAME" : "YOUR NEXT BIG IDEA") : ChosenTitle,
            _kind.SelectedItem as string ?? "Service offered",
            string.IsNullOrWhiteSpace(_description.Text) ? "Your description appears here. Add the details, choose a price, and make it yours." : _description.Text,
            "", int.TryParse(_price.Text, out var p) && p > 0 ? p : 100, "You",
            _mode.SelectedIndex == 1 ? _image : null);
        _preview.Content = BulletinVisuals.Poster(preview, 290, 375);
    }

    /// <summary>
    /// Any failed check or board error is shown in _message and leaves the window open; only a
    /// successful ExecuteAsync reaches Close.
    /// </summary>
    private async void Post()
    {
        try
        {
            if (_mode.SelectedIndex == 1 && _image is null) throw new InvalidOperationException("Choose a flyer image, or switch to the weathered template.");
            // The price must parse as an int here; no further range check is made before it is
            // sent.
            if (!int.TryParse(_price.Text, out var amount))
                throw new InvalidOperationException("Use a whole-number coin amount.");
            if ((_kind.SelectedItem as string) == "Wanted")
            {
                // Live: the selected id and typed username must belong to one player from the
                // latest search. Preview: the name must exactly match a sample name, compared
                // ordinally and so case-sensitively.
                bool picked = _board.IsLive
                    ? _players.Any(p => p.Id == _board.SelectedTargetId && p.Username == ChosenTitle)
                    : LocalBulletinBoardPreview.TargetUsernames.Contains(ChosenTitle, StringComparer.Ordinal);
                if (!picked) throw new InvalidOperationException("Select a username from the suggestions.");
            }
            // The command carries one base64 image in upload mode and an empty list otherwise; the
            // callback passes the same title, kind, text, amount and image to _board.Add.
            await _board.ExecuteAsync(new BulletinCommand
            {
                Action = "Publish", Kind = _kind.SelectedItem as string ?? "",
                Title = ChosenTitle, Description = _description.Text ?? "",
                Terms = _terms.Text ?? "", Price = amount, TargetId = _board.SelectedTargetId,
                ImagesBase64 = _mode.SelectedIndex == 1 && _image is { } img
                    ? [Convert.ToBase64String(img)] : new()
            }, () =>
            {
                _board.Add(ChosenTitle, _kind.SelectedItem as string ?? "", _description.Text ?? "",
                    _terms.Text ?? "", amount, "You", _mode.SelectedIndex == 1 ? _image : null);
            });
            Close();
        }
        catch (Exception ex) { _message.Text = ex.Message; }
    }

    /// <summary>
    /// The linked source lets either the box's own token or a newer search or window close stop
    /// this query.
    /// </summary>
    private async Task<IEnumerable<object>> SearchPlayers(string query, CancellationToken cancellationToken)
    {
        // Cancelling the previous search first ensures only the newest query can publish results.
        _search?.Cancel();
        using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _search = tokenSource;
        try
        {
            var players = await _board.SearchPlayersAsync(query, tokenSource.Token);
            // Rechecked after the await so a result that arrives after cancellation never
            // overwrites _players or the message.
            tokenSource.Token.ThrowIfCancellationRequested();
            _players = players;
            _message.Text = players.Count == 0 ? "No matching players. Try another username." : "";
            return players.Cast<object>().ToArray();
        }
        catch (OperationCanceledException) { return Array.Empty<object>(); }
        catch (Exception ex)
        {
            // Errors from a superseded search are ignored so they cannot wipe results or messages
            // from a newer one.
            if (!tokenSource.IsCancellationRequested)
            {
                _players = [];
                _message.Text = ex.Message;
            }
            return Array.Empty<object>();
        }
        finally { if (_search == tokenSource) _search = null; }
    }

    private async Task Choose()
    {
        try
        {
            // A cancelled picker returns no files, which the Count check treats as nothing to do.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose your flyer", AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("PNG or JPG") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
            });
            if (files.Count == 1) await Read(files[0]);
        }
        catch (Exception ex) { _message.Text = "Could not choose image: " + ex.Message; }
    }

    private async Task Read(IStorageFile file)
    {
        try
        {
            // Checked here too because picked and pasted files skip the drag-over filter.
            string extension = Path.GetExtension(file.Name).ToLowerInvariant();
            if (extension is not (".png" or ".jpg" or ".jpeg")) throw new InvalidDataException("Choose a PNG or JPG.");
            await using var source = await file.OpenReadAsync();
            using var stream = new MemoryStream();
            // Reading in 64 KB chunks stops as soon as the total would pass MaxBytes, so an
            // oversized file is never fully loaded; a file one byte over 8 MB fails on its last
            // chunk.
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                if (stream.Length + read > MaxBytes) throw new InvalidDataException("Flyer must be 8 MB or smaller.");
                stream.Write(buffer, 0, read);
            }
            Accept(stream.ToArray());
        }
        catch (Exception ex) { _message.Text = "Could not use image: " + ex.Message; }
    }

    /// <summary>
    /// Validates in order: size, content signature, pixel count from metadata, then the decoded
    /// display height; _image and the mode change only if every check passes.
    /// </summary>
    private void Accept(byte[] bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Flyer must be 8 MB or smaller.");
        // PNG files start with the standard eight-byte signature, and JPEG files with the bytes FF
        // D8 FF; the extension alone is not trusted.
        bool png = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        bool jpeg = bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!png && !jpeg) throw new InvalidDataException("Choose an actual PNG or JPG image.");
        using var data = SKData.CreateCopy(bytes);
        // Do not reject a valid 1080x1920 phone flyer because the display thumbnail happens to
        // be 640x1138. Inspect metadata first and keep display decoding bounded.
        using var codec = SKCodec.Create(data);
        // The product is taken in long to avoid int overflow; 6000x4000 = 24,000,000 passes, while
        // 6000x4001 fails.
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
            (long)codec.Info.Width * codec.Info.Height > 24_000_000)
            throw new InvalidDataException("Use an image up to 24 megapixels.");
        using var source = new MemoryStream(bytes);
        // Decoding to 640 pixels wide keeps the aspect ratio, so 1080x1920 becomes 640x1138 and
        // passes, but 1000x6000 becomes 640x3840 and fails the 3200 check.
        using var bitmap = Bitmap.DecodeToWidth(source, 640);
        if (bitmap.PixelSize.Height > 3200)
            throw new InvalidDataException("This flyer is too tall. Use a landscape or portrait poster.");
        // Selecting upload mode already raises SelectionChanged, and the explicit UpdatePreview
        // covers the case where upload mode was selected before.
        _image = bytes; _mode.SelectedIndex = 1;
        _message.Text = "Image ready. Your flyer will appear on its own, without a paper backing.";
        UpdatePreview();
    }

    /// <summary>
    /// A single copied file is preferred and goes through Read; otherwise a copied bitmap is
    /// re-encoded as PNG and sent to Accept, so the 8 MB limit applies to that PNG encoding.
    /// </summary>
    private async Task Paste()
    {
        try
        {
            // Without a top-level clipboard the paste silently does nothing.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) return;
            var files = await clipboard.TryGetFilesAsync();
            var items = files?.OfType<IStorageFile>().ToArray();
            if (items is { Length: 1 }) { await Read(items[0]); return; }
            using var bitmap = await clipboard.TryGetBitmapAsync() ??
                throw new InvalidDataException("Copy an image or one PNG/JPG file first.");
            using var stream = new MemoryStream();
            bitmap.Save(stream, PngBitmapEncoderOptions.Default);
            Accept(stream.ToArray());
        }
        catch (Exception ex) { _message.Text = "Could not paste image: " + ex.Message; }
    }
}

internal static class InlineConfigurationExtensions
{
    /// <summary>
    /// Runs the action on the value and returns that same value, letting the header panel be filled
    /// inside the Add call that creates it.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}

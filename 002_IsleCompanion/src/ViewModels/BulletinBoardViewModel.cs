/*
 * Keeps the bulletin board's action badge and the posted newspaper for the view, drawing on a
 * LocalBulletinBoardPreview that can switch to live server data. The constructor subscribes to the
 * preview's Changed event: in live mode it copies the server newspaper into this object, and in
 * every case it re-announces the badge properties. Admins publish or remove a newspaper through
 * the async methods, which pass both a server request and the local method to the preview's
 * ExecuteAsync. Page images are checked by ValidatePage before a publish changes any state.
 */
using Avalonia.Media;
using IsleCompanion.Services;
using SkiaSharp;

namespace IsleCompanion.ViewModels;

public sealed class BulletinBoardViewModel : ViewModelBase
{
    public LocalBulletinBoardPreview Preview { get; } = new(null);
    public int ActionRequiredCount => Preview.ActionRequiredCount;
    public bool HasActionsRequired => ActionRequiredCount > 0;
    /// <summary>
    /// Caps the badge at two digits. For example, 7 shows "7" and 100 shows "99+".
    /// </summary>
    public string BadgeText => ActionRequiredCount <= 99 ? ActionRequiredCount.ToString() : "99+";
    public string BadgeDescription => $"{ActionRequiredCount} bulletin board item(s) need your attention";
    /// <summary>
    /// Starts with page images read from the app folder. Connect clears them so that server pages
    /// can take their place.
    /// </summary>
    public byte[][] NewspaperPages { get; private set; } = LoadNewspaper();
    public DateTimeOffset NewspaperExpiresUtc { get; private set; } = DateTimeOffset.UtcNow.AddDays(4);
    public string NewspaperTitle { get; private set; } = "The Evo Post";
    public string NewspaperIssue { get; private set; } = "005";
    public BulletinBoardViewModel()
    {
        // The badge properties are computed from Preview, so they are raised on every change,
        // whether or not the preview is live.
        Preview.Changed += () =>
        {
            if (Preview.IsLive)
            {
                NewspaperPages = Preview.ServerNewspaperPages;
                NewspaperTitle = Preview.ServerNewspaper?.Title ?? "The Evo Post";
                // A live preview with no server newspaper gives an empty issue and a minimum
                // expiry.
                NewspaperIssue = Preview.ServerNewspaper?.Issue ?? "";
                NewspaperExpiresUtc = Preview.ServerNewspaper?.ExpiresUtc ?? DateTimeOffset.MinValue;
            }
            OnPropertyChanged(nameof(ActionRequiredCount));
            OnPropertyChanged(nameof(HasActionsRequired));
            OnPropertyChanged(nameof(BadgeText));
            OnPropertyChanged(nameof(BadgeDescription));
        };
        Preview.Interest(Preview.Flyers.Single(f => f.Author == "You"), "Fern (sample)", "I can show you the food and water routes. Interested in a tour?");
    }

    public void PublishNewspaper(string title, string issue, byte[][] pages)
    {
        // The admin check runs before validation, so a non-admin gets the admin error even when
        // the input is also invalid.
        Preview.RequireAdmin();
        if (string.IsNullOrWhiteSpace(title) || title.Trim().Length > 60 || string.IsNullOrWhiteSpace(issue) || issue.Trim().Length > 20 || pages.Length is < 1 or > 20)
            throw new InvalidOperationException("Add a title, issue number, and 1 to 20 pages.");
        // Every page is validated before any field is assigned, so one bad page leaves the current
        // newspaper untouched.
        foreach (var page in pages) ValidatePage(page);
        NewspaperTitle = title.Trim();
        NewspaperIssue = issue.Trim();
        // Each page array is copied, so later changes to the caller's buffers don't reach the
        // posted pages.
        NewspaperPages = pages.Select(p => p.ToArray()).ToArray();
        NewspaperExpiresUtc = DateTimeOffset.UtcNow.AddDays(4);
    }

    public void RemoveNewspaper(string reason)
    {
        Preview.RequireAdmin();
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3 || reason.Length > 500)
            throw new InvalidOperationException("Enter a removal reason from 3 to 500 characters.");
        if (NewspaperPages.Length == 0) throw new InvalidOperationException("No newspaper is posted.");
        // The history entry uses the current title and the trimmed reason, and is added before the
        // pages are cleared.
        Preview.ModerationHistory.Add(new(Guid.Empty, NewspaperTitle, "Removed newspaper and images", reason.Trim(), "", 0, DateTimeOffset.UtcNow));
        NewspaperPages = [];
    }

    /// <summary>
    /// Runs the checks from cheapest to most expensive. A failing input throws
    /// InvalidOperationException at the first check it fails.
    /// </summary>
    public static void ValidatePage(byte[] bytes)
    {
        // Decompression-bomb protection: validate compressed size, magic bytes, and declared decoded dimensions before rendering.
        if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Each page must be 8 MB or smaller.");
        // Compares the first eight bytes with the signature the code treats as PNG.
        var png = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var jpg = bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!png && !jpg) throw new InvalidOperationException("Use PNG or JPG pages.");
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // The product is computed in long so large sizes don't overflow int. For example,
        // 6000x4000 gives exactly 24,000,000 and passes, while 6001x4000 fails.
        if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0 || (long)codec.Info.Width * codec.Info.Height > 24_000_000)
            throw new InvalidOperationException("Use pages up to 24 megapixels.");
        using var bitmap = SKBitmap.Decode(bytes);
        if (bitmap == null) throw new InvalidOperationException("The image could not be decoded.");
    }

    private static byte[][] LoadNewspaper()
    {
        // A missing folder or an IOException while reading both give an empty newspaper instead of
        // throwing.
        var folder = Path.Combine(AppContext.BaseDirectory, "newspaper-preview");
        if (!Directory.Exists(folder)) return [];
        // Ordinal order keeps zero-padded names in sequence, so page-01.png comes before
        // page-02.png.
        try { return Directory.GetFiles(folder, "page-*.png").OrderBy(p => p, StringComparer.Ordinal).Select(File.ReadAllBytes).ToArray(); }
        catch (IOException) { return []; }
    }

    public void Connect(EvolutionApiService api)
    {
        NewspaperPages = [];
        Preview.Connect(api);
    }

    /// <summary>
    /// Pages are sent as Base64 strings. Whether the local PublishNewspaper runs is decided inside
    /// ExecuteAsync.
    /// </summary>
    public Task PublishNewspaperAsync(string title, string issue, byte[][] pages) =>
        Preview.ExecuteAsync(new() { Action = "Publish", Kind = "Newspaper", Title = title, Issue = issue, ImagesBase64 = pages.Select(Convert.ToBase64String).ToList() }, () => PublishNewspaper(title, issue, pages));
    public Task RemoveNewspaperAsync(string reason) =>
        Preview.ExecuteAsync(new() { Action = "Remove", PostId = Preview.ServerNewspaper?.Id ?? Guid.Empty, Reason = reason }, () => RemoveNewspaper(reason));
}

/*
 * Collects and checks the inputs for a new black-market listing, then posts it through the
 * BlackMarketViewModel set as DataContext. A photo can come from drag-and-drop, the file picker or
 * the clipboard. File sources go through ReadPhotoAsync, which caps the size while streaming;
 * pasted bitmaps are re-encoded as PNG. Both paths end in AcceptPhoto, which checks the bytes and
 * stores them as Base64 on the view model. Post_Click requires a selected dinosaur, a valid bid
 * and that photo, then asks for confirmation before calling ListAsync.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class NewMarketListingWindow : Window
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes. ReadPhotoAsync applies it while streaming, and
    /// AcceptPhoto checks it again for pasted bitmaps, which skip that loop.
    /// </summary>
    private const int MaxPhotoBytes = 8 * 1024 * 1024;

    public NewMarketListingWindow()
    {
        InitializeComponent();
        // Attaching these handlers in code lets the PhotoDrop control accept dragged files and
        // Ctrl+V directly.
        PhotoDrop.AddHandler(DragDrop.DragOverEvent, Photo_DragOver);
        PhotoDrop.AddHandler(DragDrop.DropEvent, Photo_Drop);
        PhotoDrop.KeyDown += Photo_KeyDown;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    private async void Post_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing while the view model reports busy, so a second click cannot start another
        // post.
        if (DataContext is not BlackMarketViewModel vm || vm.IsBusy) return;
        if (!vm.MarketAvailable)
        {
            vm.ListingMessage = "Black Market is not available on this server yet. Your stored dinosaurs will appear here once it is enabled.";
            return;
        }
        if (vm.SelectedDinosaur is not { } d)
        {
            vm.ListingMessage = "Select the stored dinosaur you want to sell.";
            return;
        }
        // The default integer parse rejects thousands separators, so "10,000,000" fails while
        // "10000000" passes; "0" parses but fails the lower bound.
        if (!int.TryParse(vm.MinimumBid, out var amount) || amount < 1 || amount > 10_000_000)
        {
            vm.ListingMessage = "Starting bid must be a whole number from 1 to 10,000,000 Evo Coins.";
            return;
        }
        if (string.IsNullOrEmpty(vm.PhotoBase64))
        {
            vm.ListingMessage = "Add a photo so buyers can see your dinosaur.";
            return;
        }
        var confirm = new CommerceConfirmWindow(
            vm.IsDemoMode ? "Post demo listing? (No real storage changes)" : "Post this listing?",
            $"{d.ChoiceLabel}\n\nStarting bid: {amount:N0} Evo Coins. Bidding is open for {vm.DurationHours} hours. Your dinosaur and its slot will be reserved. You can cancel before bidding closes, returning your dinosaur and refunding any leading bid.");
        // Any result other than true leaves the window open with the inputs unchanged.
        if (!await confirm.ShowDialog<bool>(this)) return;
        // The window closes only when ListAsync reports success; otherwise it stays open so its
        // message can be read.
        if (await vm.ListAsync(d.Id, amount)) Close();
    }

    private void Photo_DragOver(object? sender, DragEventArgs e)
    {
        var vm = DataContext as BlackMarketViewModel;
        // Offers Copy only when the view model is idle and the drag carries files; the file count
        // and type are checked at drop time.
        e.DragEffects = vm is { IsBusy: false } && e.DataTransfer.TryGetFiles() is not null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Photo_Drop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToArray();
        // Exactly one storage file is accepted; zero or several only set a message.
        if (files is { Length: 1 }) await ReadPhotoAsync(files[0]);
        else if (DataContext is BlackMarketViewModel vm) vm.ListingMessage = "Drop one PNG or JPG photo.";
    }

    private async void ChoosePhoto_Click(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose dinosaur photo",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PNG or JPG") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
        });
        // A cancelled picker returns no files, so nothing changes.
        if (files.Count == 1) await ReadPhotoAsync(files[0]);
    }

    private async System.Threading.Tasks.Task ReadPhotoAsync(IStorageFile file)
    {
        if (DataContext is not BlackMarketViewModel vm || vm.IsBusy) return;
        try
        {
            var ext = Path.GetExtension(file.Name).ToLowerInvariant();
            // The extension is checked before the file is opened, so an unsupported type is never
            // read.
            if (ext is not ".png" and not ".jpg" and not ".jpeg") throw new InvalidDataException("Choose a PNG or JPG photo.");
            await using var input = await file.OpenReadAsync();
            using var output = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                // Reading 64 KB chunks, a file of exactly 8,388,608 bytes passes, but one byte
                // more throws on the final chunk before it is written.
                if (output.Length + read > MaxPhotoBytes) throw new InvalidDataException("Photo must be 8 MB or smaller.");
                await output.WriteAsync(buffer.AsMemory(0, read));
            }
            AcceptPhoto(vm, output.ToArray(), file.Name);
        }
        catch (Exception ex)
        {
            // The InvalidDataException texts above become part of the user-facing message here.
            vm.ListingMessage = "Couldn't use photo: " + ex.Message;
        }
    }


    private static void AcceptPhoto(BlackMarketViewModel vm, byte[] bytes, string name)
    {
        // Checked again because the paste path calls this directly.
        if (vm.IsBusy) return;
        if (bytes.Length > MaxPhotoBytes) throw new InvalidDataException("Photo must be 8 MB or smaller.");
        // Checks the leading bytes against fixed signatures for the two formats, so a renamed file
        // of another type is refused.
        bool png = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        bool jpg = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!png && !jpg) throw new InvalidDataException("Choose an actual PNG or JPG image.");
        using var ms = new MemoryStream(bytes);
        // Any exception from decoding reaches the caller's catch before the view model's photo
        // fields change. The decoded bitmap is then disposed.
        using var bmp = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(ms, 640, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        // The original bytes are stored, not the decoded 640-pixel-wide bitmap.
        vm.PhotoBase64 = Convert.ToBase64String(bytes);
        vm.PhotoLabel = name;
        vm.ListingMessage = "Photo ready. Check the preview before posting.";
    }

    private async System.Threading.Tasks.Task PastePhotoAsync()
    {
        if (DataContext is not BlackMarketViewModel vm || vm.IsBusy) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        try
        {
            var storageItems = await clipboard.TryGetFilesAsync();
            var files = storageItems?.OfType<IStorageFile>().ToArray();
            if (files is { Length: 1 })
            {
                await ReadPhotoAsync(files[0]);
                return;
            }
            // Used only when the clipboard holds no single file.
            using var bitmap = await clipboard.TryGetBitmapAsync();
            if (bitmap is null)
            {
                vm.ListingMessage = "Copy an image or one PNG/JPG file, then choose Paste photo.";
                return;
            }
            using var ms = new MemoryStream();
            // Re-encoding as PNG lets the clipboard image pass AcceptPhoto's signature check.
            bitmap.Save(ms, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
            AcceptPhoto(vm, ms.ToArray(), "Pasted image");
        }
        catch (Exception ex)
        {
            vm.ListingMessage = "Couldn't paste photo: " + ex.Message;
        }
    }

    private async void PastePhoto_Click(object? sender, RoutedEventArgs e) =>
        await PastePhotoAsync();

    private async void Photo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Marking the key handled stops further processing of Ctrl+V.
            e.Handled = true;
            await PastePhotoAsync();
        }
    }

    private void RemovePhoto_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BlackMarketViewModel vm && !vm.IsBusy)
        {
            // An empty string fails the IsNullOrEmpty check in Post_Click, so posting stays
            // blocked until another photo is accepted.
            vm.PhotoBase64 = "";
            vm.PhotoLabel = "Photo required — PNG or JPG, up to 8 MB";
        }
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Dinosaur choices load on every open, but only when the view model was assigned before
        // the window opened.
        if (DataContext is BlackMarketViewModel vm) await vm.LoadListingDinosaursAsync();
    }
}

/*
 * Lets an administrator assemble, reorder, preview, publish or remove a newspaper issue whose
 * pages are image files. Pages live only in the window's _pages list, which the ListBox mirrors as
 * numbered names rebuilt by RefreshList after every change. Adding pages enforces a 20-page total
 * and an 8 MB per-file limit, and runs each file through the view model's page validation before
 * any of that batch is kept. Publish and remove each require two clicks: the first arms a flag and
 * relabels the button, and the second calls the view model. Errors from these steps are shown in
 * the message line instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public sealed class BulletinNewspaperEditorWindow : Window
{
    /// <summary>
    /// Holds file names and raw bytes in reading order; list positions match the ListBox indices.
    /// </summary>
    private readonly List<(string Name, byte[] Bytes)> _pages = new();
    private readonly ListBox _list = new() { MinHeight = 180, MaxHeight = 300 };
    private readonly TextBlock _message = BulletinVisuals.Text("", 13, "#F4E5CD");

    public BulletinNewspaperEditorWindow(BulletinBoardViewModel vm)
    {
        Title = "Newspaper · Admin";
        Width = 760;
        Height = 760;
        MinWidth = 600;
        MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Runs the admin check before the action on every call, including a first confirmation
        // click, and reports any exception in the message line.
        async void Guard(Func<Task> action)
        {
            try
            {
                vm.Preview.RequireAdmin();
                await action();
            }
            catch (Exception ex) { _message.Text = ex.Message; }
        }
        void RefreshList()
        {
            int selected = _list.SelectedIndex;
            _list.ItemsSource = _pages.Select((p, i) => $"{i + 1}. {p.Name}").ToArray();
            // Keeps the previous selection where possible; after the last page is removed Math.Min
            // gives -1, which clears the selection.
            _list.SelectedIndex = Math.Min(selected, _pages.Count - 1);
        }
        void Move(int offset)
        {
            // Swaps with the neighbour in the given direction, e.g. selection 2 with offset -1
            // swaps entries 2 and 1, and selection then follows the moved page to index 1.
            int a = _list.SelectedIndex, b = a + offset;
            if (a < 0 || b < 0 || b >= _pages.Count) return;
            (_pages[a], _pages[b]) = (_pages[b], _pages[a]);
            RefreshList();
            _list.SelectedIndex = b;
        }
        async void AddPages()
        {
            try
            {
                vm.Preview.RequireAdmin();
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Choose newspaper pages",
                    AllowMultiple = true,
                    FileTypeFilter = new[] { new FilePickerFileType("PNG/JPG") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } },
                });
                // Counts existing pages too, so with 15 already added, choosing 6 more is
                // rejected.
                if (files.Count + _pages.Count > 20) throw new InvalidOperationException("Use at most 20 pages.");
                var loaded = new List<(string, byte[])>();
                foreach (var file in files)
                {
                    await using var stream = await file.OpenReadAsync();
                    using var copy = new MemoryStream();
                    var buffer = new byte[64 * 1024]; int read;
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        // Checked before each 64 KB write, so a file is refused as soon as its
                        // total would pass 8 MB (8,388,608 bytes) instead of after it has been
                        // fully read.
                        if (copy.Length + read > 8L * 1024 * 1024) throw new InvalidOperationException("Each page must be 8 MB or smaller.");
                        copy.Write(buffer, 0, read);
                    }
                    var bytes = copy.ToArray(); BulletinBoardViewModel.ValidatePage(bytes);
                    loaded.Add((file.Name, bytes));
                }
                // Files collect in a separate list first, so a failure on any file in the batch
                // leaves _pages unchanged.
                _pages.AddRange(loaded);
                RefreshList();
                _message.Text = "Pages added. Arrange them in reading order.";
            }
            catch (Exception ex) { _message.Text = ex.Message; }
        }
        // Once armed, a flag stays set, so every later click on that button goes straight to the
        // view model call.
        bool publishConfirmed = false, removeConfirmed = false;
        Button publish = null!, remove = null!;
        var title = new TextBox { Text = vm.NewspaperTitle, MaxLength = 60 };
        var issue = new TextBox { Watermark = "Issue number", MaxLength = 20 };
        var reason = new TextBox { Watermark = "Reason for removing the current issue", MaxLength = 500 };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 12 };
        panel.Children.Add(BulletinVisuals.Text("Publish newspaper", 28, "#FFFFFF"));
        panel.Children.Add(BulletinVisuals.Text("One issue stays first on the board for four days. New publishing replaces the current issue. Up to 20 PNG/JPG pages, 8 MB each.", 14, "#F4E5CD"));
        panel.Children.Add(BulletinVisuals.Text("Newspaper title", 14, "#F4E5CD"));
        panel.Children.Add(title);
        panel.Children.Add(BulletinVisuals.Text("Issue number", 14, "#F4E5CD"));
        panel.Children.Add(issue);
        panel.Children.Add(BulletinVisuals.Button("Add pages", AddPages));
        panel.Children.Add(_list);
        var order = new WrapPanel();
        order.Children.Add(BulletinVisuals.Button("Move up", () => Move(-1)));
        order.Children.Add(BulletinVisuals.Button("Move down", () => Move(1)));
        order.Children.Add(BulletinVisuals.Button("Remove page", () => { if (_list.SelectedIndex >= 0) { _pages.RemoveAt(_list.SelectedIndex); RefreshList(); } }));
        order.Children.Add(BulletinVisuals.Button("Preview issue", async () =>
        {
            try
            {
                if (_pages.Count == 0) throw new InvalidOperationException("Add pages first.");
                // Shown modally with the pages in their current order; the empty check above
                // matters because the viewer reads the first page.
                await new BulletinImageWindow(_pages.Select(p => p.Bytes).ToArray(), title.Text ?? "Newspaper").ShowDialog(this);
            }
            catch (Exception ex) { _message.Text = ex.Message; }
        }));
        panel.Children.Add(order);
        // The real handler is attached through Click so that it can change the button's own label.
        publish = BulletinVisuals.Button("Publish issue", () => { }, true);
        publish.Click += (_, _) => Guard(async () =>
        {
            if (!publishConfirmed) { publishConfirmed = true; publish.Content = "Confirm publish & replace current issue"; return; }
            // Sends the page bytes in list order.
            await vm.PublishNewspaperAsync(title.Text ?? "", issue.Text ?? "", _pages.Select(p => p.Bytes).ToArray());
            Close();
        });
        panel.Children.Add(publish);
        panel.Children.Add(reason);
        remove = BulletinVisuals.Button("Remove current issue", () => { });
        remove.Click += (_, _) => Guard(async () =>
        {
            if (!removeConfirmed) { removeConfirmed = true; remove.Content = "Confirm remove current issue and images"; return; }
            await vm.RemoveNewspaperAsync(reason.Text ?? "");
            Close();
        });
        panel.Children.Add(remove);
        panel.Children.Add(_message);
        panel.Children.Add(BulletinVisuals.Button("Close", Close));
        Content = BulletinVisuals.Backdrop(new ScrollViewer { Content = panel });
    }
}

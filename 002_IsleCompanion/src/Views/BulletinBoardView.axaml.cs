/*
 * Shows a bulletin board as a panel of poster buttons, rebuilding every card from the view model's
 * preview board in Refresh. Refresh runs when the tab changes, when a modal dialog closes, on each
 * 30-second timer tick, and when a live board raises Changed. DataContextChanged moves the Changed
 * subscription to the new board. Attaching to the visual tree starts the timer and re-subscribes,
 * and detaching stops the timer and unsubscribes. The current tab is a string, and the admin tab
 * is reachable only while the board allows moderation.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

public partial class BulletinBoardView : UserControl
{
    /// <summary>
    /// The timer only runs between attach and detach, where the handlers start and stop it.
    /// </summary>
    readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Keeps the exact instance subscribed to, because Board already returns the new DataContext's
    /// preview by the time the old one must be unsubscribed.
    /// </summary>
    private LocalBulletinBoardPreview? _observedBoard;
    /// <summary>
    /// Holds one of "board", "posts", "jobs" or "admin", and Refresh compares it by string.
    /// </summary>
    string _tab = "board";
    LocalBulletinBoardPreview? Board => (DataContext as BulletinBoardViewModel)?.Preview;

    public BulletinBoardView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing first stops a previous board from still calling ServerChanged on this
            // view.
            if (_observedBoard is not null) _observedBoard.Changed -= ServerChanged;
            _observedBoard = Board;
            if (_observedBoard is not null) _observedBoard.Changed += ServerChanged;
            Refresh();
        };
        _refreshTimer.Tick += async (_, _) =>
        {
            if (Board is { } board) await board.RefreshServerAsync();
            Refresh();
        };
        AttachedToVisualTree += async (_, _) =>
        {
            if (_observedBoard is not null)
            {
                _observedBoard.Changed -= ServerChanged;
                // Removing and then adding keeps a single subscription even if this runs while the
                // handler is already attached, and it restores the one that detaching removed.
                _observedBoard.Changed += ServerChanged;
            }
            _refreshTimer.Start();
            // The server refresh is awaited before Refresh, so the first render uses fetched data;
            // with no board, Refresh simply returns.
            if (Board is { } board) await board.RefreshServerAsync();
            Refresh();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _refreshTimer.Stop();
            if (_observedBoard is not null) _observedBoard.Changed -= ServerChanged;
        };
    }

    void ServerChanged()
    {
        // Only live boards redraw on Changed; local preview edits show up through the Refresh that
        // follows each dialog.
        if (Board?.IsLive == true) Refresh();
    }

    private void Browse_Click(object? s, RoutedEventArgs e) { _tab = "board"; Refresh(); }

    private void Posts_Click(object? s, RoutedEventArgs e) { _tab = "posts"; Refresh(); }

    private void Jobs_Click(object? s, RoutedEventArgs e) { _tab = "jobs"; Refresh(); }

    private void Admin_Click(object? s, RoutedEventArgs e)
    {
        // Ignores the click when the board cannot moderate, so a non-moderator never reaches the
        // admin tab.
        if (Board?.CanModerate != true) return;
        _tab = "admin"; Refresh();
    }

    private async void Advertisement_Click(object? s, RoutedEventArgs e)
    {
        if (Board is not { CanModerate: true } board) return;
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            await new BulletinAnnouncementWindow(board).ShowDialog(window);
            Refresh();
        }
    }

    /// <summary>
    /// Wraps an announcement in a flyer-shaped poster, building a BulletinFlyer that has only its
    /// id, title, kind and image filled in.
    /// </summary>
    Control AdvertisementCard(BulletinAnnouncement item, bool moderationMode = false)
    {
        var button = new Button {
            Content = BulletinVisuals.Poster(
                new(item.Id, item.Title, item.Kind, "", "", 0, "", item.Image), 258, 338),
            Margin = new(12, 12, 12, 20)
        };
        button.Classes.Add("flyer");
        AutomationProperties.SetName(button, item.Title + " · " + item.Kind + " advertisement");
        ToolTip.SetTip(button, "Open advertisement details");
        button.Click += async (_, _) =>
        {
            // Checks again at click time, because the card may be stale: moderation cards need
            // moderator rights and an unremoved item, and normal cards need IsVisible.
            if (Board is not { } board
                || (moderationMode ? !board.CanModerate || item.Removed : !board.IsVisible(item))) return;
            // If opening the dialog throws, the error is reported through the button's tooltip
            // instead of propagating from the async handler.
            try { if (Board is { } currentBoard && TopLevel.GetTopLevel(this) is Window window) { await new BulletinStreamDetailsWindow(currentBoard, item, moderationMode).ShowDialog(window); Refresh(); } }
            catch (Exception) { ToolTip.SetTip(button, "Could not open. Please try again."); }
        };
        return button;
    }

    private async void Newspaper_Click(object? s, RoutedEventArgs e)
    {
        if (DataContext is not BulletinBoardViewModel { Preview.CanModerate: true } model) return;
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            await new BulletinNewspaperEditorWindow(model).ShowDialog(window);
            Refresh();
        }
    }

    private async void New_Click(object? s, RoutedEventArgs e)
    {
        if (Board is not { } board || TopLevel.GetTopLevel(this) is not Window window) return;
        await new NewBulletinFlyerWindow(board).ShowDialog(window);
        Refresh();
    }

    private async void Open(BulletinFlyer flyer, BulletinAgreement? job = null)
    {
        if (Board is not { } board || TopLevel.GetTopLevel(this) is not Window window) return;
        await new BulletinFlyerDetailsWindow(board, flyer, job).ShowDialog(window);
        Refresh();
    }

    /// <summary>
    /// Clears the panel and rebuilds all cards in order: newspaper, then events on the board tab,
    /// then the tab's entries, then streams mixed in among the entries.
    /// </summary>
    void Refresh()
    {
        if (Board is not { } board) return;
        board.RefreshTime();
        JobsBadge.IsVisible = board.ActionRequiredCount > 0;
        // The badge caps its text, so a count of 150 shows "99+" while the tooltip still gives the
        // full number.
        JobsBadgeText.Text = board.ActionRequiredCount > 99 ? "99+" : board.ActionRequiredCount.ToString();
        ToolTip.SetTip(JobsTab, board.ActionRequiredCount + " job(s) need your response");
        AdminTab.IsVisible = NewspaperButton.IsVisible = AdvertisementButton.IsVisible = board.CanModerate;
        // Falls back to the board tab if moderation rights were lost while the admin tab was open.
        if (_tab == "admin" && !board.CanModerate) _tab = "board";
        AdminTab.Classes.Set("emberPrimary", _tab == "admin");
        BrowseTab.Classes.Set("emberPrimary", _tab == "board");
        PostsTab.Classes.Set("emberPrimary", _tab == "posts");
        JobsTab.Classes.Set("emberPrimary", _tab == "jobs");
        // When live, the line shows only a non-empty connection error; otherwise it describes the
        // local preview with the sample balances for "You".
        PreviewStatus.IsVisible = !board.IsLive || board.ConnectionError.Length > 0;
        PreviewStatus.Text = board.IsLive
            ? board.ConnectionError
            : "LOCAL PREVIEW · Sample coins: " + board.Available("You").ToString("N0") +
                " available / " + board.Held("You").ToString("N0") +
                " held · No real posts, messages or payments. Resets when the app closes.";
        FlyersPanel.Children.Clear();
        // A pinned newspaper is shown first on the board and admin tabs
        if ((_tab == "board" || _tab == "admin")
            && DataContext is BulletinBoardViewModel vm && vm.NewspaperPages.Length > 0
            && (_tab == "admin" || DateTimeOffset.UtcNow < vm.NewspaperExpiresUtc))
        {
            // The poster uses Guid.Empty and the first page as its image, so it is only used for
            // display.
            var front = new BulletinFlyer(Guid.Empty,
                vm.NewspaperTitle, "Newspaper", "", "", 0, "Community newspaper",
                vm.NewspaperPages[0]);
            var stack = new StackPanel { Spacing = 9, Width = 258 };
            var title = BulletinVisuals.Text(vm.NewspaperTitle.ToUpperInvariant(), 17, "#FFD391");
            title.FontWeight = FontWeight.Bold;
            title.TextAlignment = TextAlignment.Center;
            stack.Children.Add(title);
            stack.Children.Add(BulletinVisuals.Poster(front, 258, 300));
            var issue = BulletinVisuals.Text(
                "Issue " + vm.NewspaperIssue + " · " + vm.NewspaperPages.Length + " pages",
                13, "#F4E5CD");
            issue.TextAlignment = TextAlignment.Center;
            stack.Children.Add(issue);
            var frame = new Border {
                Child = stack, Padding = new Thickness(10), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#B78B48"),
                Background = Brush.Parse("#D9161813")
            };
            var card = new Button { Content = frame, Margin = new Thickness(12, 12, 12, 20),
                Cursor = new Cursor(StandardCursorType.Hand) };
            card.Classes.Add("flyer");
            ToolTip.SetTip(card, "Pinned until " + vm.NewspaperExpiresUtc.ToLocalTime().ToString("MMM d, h:mm tt"));
            card.Click += async (_, _) =>
            {
                // Moderators on the admin tab edit the issue; everyone else reads its pages
                if (TopLevel.GetTopLevel(this) is not Window window) return;
                // Reads _tab when the card is clicked, not when it was built, to choose between
                // the editor and the read-only page viewer.
                if (_tab == "admin" && board.CanModerate)
                {
                    await new BulletinNewspaperEditorWindow(vm).ShowDialog(window);
                    Refresh();
                }
                else
                {
                    await new BulletinImageWindow(vm.NewspaperPages,
                        vm.NewspaperTitle + " · Issue " + vm.NewspaperIssue).ShowDialog(window);
                }
            };
            FlyersPanel.Children.Add(card);
        }
        IReadOnlyList<(BulletinFlyer Flyer,
        BulletinAgreement? Job)> entries;
        if (_tab == "board")
        {
            // Event announcements go before the flyer entries, ordered by start time.
            foreach (var item in board.Announcements.Where(a => a.Kind == "Event" && board.IsVisible(a))
                .OrderBy(a => a.StartsUtc))
                FlyersPanel.Children.Add(AdvertisementCard(item));
        }

        if (_tab == "admin")
        {
            // One moderation section containing all posters (flyers, events and streams)
            var all = board.Flyers.Where(f => !f.Removed)
                .OrderByDescending(f => board.Jobs.Any(j => j.Flyer == f
                    && j.Stage == BulletinStage.Disputed)).ToList();
            foreach (var flyer in all)
            {
                var disputed = board.Jobs.Any(j => j.Flyer == flyer
                    && j.Stage == BulletinStage.Disputed);
                // A dispute overlay wins over "Closed", and open flyers get no overlay.
                var overlay = disputed ? "Staff review needed"
                                    : !board.IsOpen(flyer) ? "Closed" : null;
                var button = new Button {
                    Content = BulletinVisuals.Poster(flyer, 258, 338, overlay),
                    Margin = new(12, 12, 12, 20)
                };
                button.Classes.Add("flyer");
                ToolTip.SetTip(button, "Open flyer and admin controls");
                // Admin cards open without a job, so the details window gets a null agreement.
                button.Click += (_, _) => Open(flyer);
                FlyersPanel.Children.Add(button);
            }
            foreach (var item in board.Announcements.Where(a => !a.Removed))
                FlyersPanel.Children.Add(AdvertisementCard(item, true));

            var panel = new StackPanel { Spacing = 12, Width = 750, Margin = new(18) };
            panel.Children.Add(BulletinVisuals.Text("Select a poster above to review its responses or remove it. Closed advertisements remain available here for removal.", 14, "#F4E5CD"));
            panel.Children.Add(BulletinVisuals.Text("Decision history", 19, "#F4E5CD"));
            // Lists history in the reverse of ModerationHistory's stored order.
            foreach (var item in board.ModerationHistory.AsEnumerable().Reverse())
                panel.Children.Add(BulletinVisuals.Text($"{item.Title} · {item.Action}\n{item.Coins:N0} coins · {item.Recipient}\nReason: {item.Reason}", 13, "#F4E5CD"));
            // Returning here skips the entry loop, the stream insertion and the empty-state
            // message, none of which apply to the admin tab.
            FlyersPanel.Children.Add(new Border { Background = Brush.Parse("#EC151712"), CornerRadius = new(8), Child = panel }); return;
        }
        else
        {
            // The jobs tab puts jobs needing action first, the posts tab lists the user's own
            // unremoved flyers, and the board tab lists open flyers.
            entries = _tab == "jobs"
                ? board.Jobs.OrderByDescending(board.NeedsAction).Select(j => (j.Flyer, (BulletinAgreement?)j)).ToArray()
                : board.Flyers.Where(f => _tab == "posts" ? !f.Removed && f.Author == "You" : board.IsOpen(f)).Select(f => (f, (BulletinAgreement?)null)).ToArray();
        }

        // Marks where entry cards start, after the newspaper and event cards, so streams are only
        // mixed in among entries.
        int firstEntryIndex = FlyersPanel.Children.Count;

        for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
        {
            var entry = entries[entryIndex];
            // Overlay priority is the job's status, then "Bounty closed", then "Expired", then
            // "Job in progress"; otherwise no overlay.
            var b = new Button { Content = BulletinVisuals.Poster(
                                     entry.Flyer,
                                     258,
                                     338,
                                     entry.Job?.Status
                                     ?? (entry.Flyer.BountyClosed ? "Bounty closed"
                                         : !board.IsOpen(entry.Flyer) ? "Expired"
                                             : board.HasActiveJob(entry.Flyer)
                                                 ? "Job in progress"
                                                 : null)),
                                 Margin = new(12, 12, 12, 20),
                                 Cursor = new(StandardCursorType.Hand)
            };
            // A job entry checks only its own job, while a flyer entry shows the flag if any job
            // on that flyer needs action.
            if (entry.Job is not null ? board.NeedsAction(entry.Job) : board.Jobs.Any(j => j.Flyer == entry.Flyer && board.NeedsAction(j)))
            {
                if (b.Content is Control poster)
                {
                    b.Content = null;
                    // A Grid stacks the red dot over the poster's top-right corner, and
                    // IsHitTestVisible false lets clicks pass through to the button.
                    var stack = new Grid();
                    stack.Children.Add(poster);
                    var flag = new Border { Width = 15, Height = 15, CornerRadius = new(8),
                        Background = Brush.Parse("#E84545"), BorderBrush = Brushes.White,
                        BorderThickness = new(1), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                        Margin = new(0, 3, 3, 0), IsHitTestVisible = false };
                    stack.Children.Add(flag);
                    b.Content = stack;
                    ToolTip.SetTip(b, "Action required · Open to respond");
                }
            }

            b.Classes.Add("flyer");
            double[] tilts = [-2, 1.5, -1, 1, -1.5, 2];
            // The tilts cycle by position: entry 7 gives 7 % 6 = 1, which is 1.5 degrees.
            double tilt = tilts[entryIndex % tilts.Length];
            var rest = TransformOperations.Parse(
                $"rotate({tilt.ToString(System.Globalization.CultureInfo.InvariantCulture)}deg)");
            b.RenderTransform = rest;
            // The transition animates both the hover lift and the return to rest over 160 ms.
            b.Transitions = [new TransformOperationsTransition {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(160) }];
            b.PointerEntered += (_, _) => b.RenderTransform =
                TransformOperations.Parse("rotate(0deg) translate(0px,-5px)");
            b.PointerExited += (_, _) => b.RenderTransform = rest;
            // entry is declared inside the loop, so each handler captures its own flyer and job.
            b.Click += (_, _) => Open(entry.Flyer, entry.Job);
            FlyersPanel.Children.Add(b);
        }
        if (_tab == "board")
        {
            foreach (var item in board.Announcements.Where(a => a.Kind == "Stream" && board.IsVisible(a))
                .OrderBy(a => a.MixOrder))
                FlyersPanel.Children.Insert(firstEntryIndex + item.MixOrder % (FlyersPanel.Children.Count - firstEntryIndex + 1), AdvertisementCard(item));
        }
        // The message appears only when the panel is completely empty, so a newspaper or
        // announcement card alone suppresses it.
        if (entries.Count == 0 && FlyersPanel.Children.Count == 0)
            FlyersPanel.Children.Add(new Border { Background = Brush.Parse("#ED151712"), Padding = new(24), CornerRadius = new(8), Child = BulletinVisuals.Text("No jobs yet. Open a flyer and show interest to start.", 18, "#F4E5CD") });
    }
}

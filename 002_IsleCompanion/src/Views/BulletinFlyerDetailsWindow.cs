/*
 * Builds a scrollable window for one bulletin flyer: its poster, description and price, plus the
 * controls that fit its current state, the viewer and whether the board is live or a local
 * preview. Refresh clears and rebuilds the action panel and the admin panel from the board's
 * current data. Wanted flyers go through the bounty-claim flow in RenderBounty, and other flyers
 * through the interest, accept, finish and pay flow. Every button routes its work through Act,
 * which blocks overlapping actions, shows any error message and rebuilds the view afterwards. A
 * 30-second timer calls Refresh again while the window is open, but only when that will not
 * discard half-finished input.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using IsleCompanion.Services;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Views;

/// <summary>The focused view for one bulletin-board post and any interest expressed in it.</summary>
public sealed class BulletinFlyerDetailsWindow : Window
{
    private readonly LocalBulletinBoardPreview _board;
    private readonly BulletinFlyer _flyer;
    /// <summary>
    /// Both panels are cleared and refilled on every Refresh, so controls added to them last only
    /// until the next rebuild.
    /// </summary>
    private readonly StackPanel _moderation = new(), _actions = new() { Spacing = 9 };
    /// <summary>
    /// Shared status line. Act and the screenshot picker write error text here, and Act clears it
    /// after a successful action.
    /// </summary>
    private readonly TextBlock _message = BulletinVisuals.Text("", 13, "#FFB76D");
    /// <summary>
    /// Runs only between Opened and Closed, so a hidden window does not keep refreshing.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The agreement the view is showing. It can be null when nobody has responded yet. It changes
    /// through the response picker, preview actions and the fallback in Act.
    /// </summary>
    private BulletinAgreement? _job;
    /// <summary>
    /// Set while an Act call is awaiting, so a second click during that time is ignored.
    /// </summary>
    private bool _working;

    public BulletinFlyerDetailsWindow(LocalBulletinBoardPreview board, BulletinFlyer flyer, BulletinAgreement? job = null)
    {
        // When no agreement is passed in, the board's default for this flyer is used. That can
        // still be null.
        _board = board; _flyer = flyer; _job = job ?? board.DefaultJob(flyer);
        Title = board.IsLive ? "Flyer details" : "Flyer details · Local preview";
        Width = 880; Height = 790; MinWidth = 650; MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brush.Parse("#151712");

        var root = new StackPanel { Margin = new(26), Spacing = 15 };
        var title = new Grid { ColumnDefinitions = new("*,Auto") };
        title.Children.Add(BulletinVisuals.Text(flyer.Title, 28, "#FFB76D"));
        var close = BulletinVisuals.Button("Close", Close, false); Grid.SetColumn(close, 1); title.Children.Add(close);
        root.Children.Add(title);
        root.Children.Add(BulletinVisuals.Text($"{flyer.Kind} · Posted by {flyer.Author}", 13, "#BFB397"));
        root.Children.Add(BulletinVisuals.Text($"Closes {flyer.ExpiresUtc.ToLocalTime():MMM d, h:mm tt} · Price stays fixed", 12, "#BFB397"));
        var poster = BulletinVisuals.Poster(flyer, 355, 440);
        poster.HorizontalAlignment = HorizontalAlignment.Center;
        // Only a flyer that has an image gets the clickable poster and the hint. Otherwise the
        // poster is added as plain content.
        if (flyer.Image is { } original)
        {
            var button = new Button { Content = poster, Padding = new(0), Background = Brushes.Transparent, BorderThickness = new(0), HorizontalAlignment = HorizontalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
            AutomationProperties.SetName(button, "Enlarge flyer image");
            // Opens the full image as a modal dialog owned by this window.
            button.Click += async (_, _) => await new BulletinImageWindow(original, flyer.Title).ShowDialog(this);
            root.Children.Add(button);
            var hint = BulletinVisuals.Text("Click the poster for a closer look", 12, "#CFC0A8");
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            root.Children.Add(hint);
        }
        else root.Children.Add(poster);
        root.Children.Add(BulletinVisuals.Text(flyer.Description, 14, "#F4E5CD"));
        root.Children.Add(BulletinVisuals.Text(flyer.PriceLabel, 22, "#FFB76D"));
        root.Children.Add(BulletinVisuals.Text("The job", 16, "#F4E5CD"));
        root.Children.Add(BulletinVisuals.Text(flyer.Terms, 14, "#CFC0A8"));
        root.Children.Add(new Border { Background = Brush.Parse("#24251C"), Padding = new(18), CornerRadius = new(8), Child = _actions });
        root.Children.Add(_moderation);
        root.Children.Add(_message);
        if (!board.IsLive) root.Children.Add(BulletinVisuals.Text("Local preview · Sample activity only. No real coins or messages.", 12, "#BCAE96"));
        // Keep every completion and payment action reachable at the window's minimum size.
        Content = BulletinVisuals.Backdrop(new ScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        // Builds the action and admin panels once before the window is shown. After that, the
        // timer and each action rebuild them.
        Refresh();
        // The selected job may change when a new person responds or after a completion.
        _timer.Tick += (_, _) =>
        {
            // Skips Wanted flyers, so an open claim form keeps its note and chosen screenshot.
            // Skips while any admin Expander is open, because RefreshModeration would rebuild the
            // typed reason. Skips while the interest note box is shown, meaning no agreement and
            // the flyer still open. For example, a flyer that has just closed with no agreement
            // does refresh, so it can show "This flyer has expired."
            if (_flyer.Kind != "Wanted"
                && !_moderation.Children.OfType<Expander>().Any(e => e.IsExpanded)
                && (_job is not null || !_board.IsOpen(_flyer))) Refresh();
        };
        Opened += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Renders the Wanted flow. A hunter pursues the bounty and submits a claim with a note and a
    /// screenshot. The author or a preview user then approves or rejects it, and a rejection ends
    /// in the disputed stage.
    /// </summary>
    private void RenderBounty()
    {
        // Authorship is decided by comparing the author name with "You". The same check is used
        // throughout the window.
        var author = _flyer.Author == "You";
        _actions.Children.Add(BulletinVisuals.Text($"{_flyer.Price:N0} Evo Coins · {(_flyer.RewardHeld ? "Reward held from author" : "Bounty closed")}", 18, "#FFB76D"));
        if (_job is null)
        {
            _actions.Children.Add(BulletinVisuals.Text("Up to five hunters can pursue this bounty at a time. Withdrawing frees a slot; submitted claims keep their slot until resolved. One approved claim receives the reward. A screenshot and completion note are required.", 14, "#F4E5CD"));
            // The pursue button appears only while the flyer is open, and on a live board never
            // for the author. Live mode calls InterestAsync and leaves picking the new agreement
            // to Act's fallback. Preview mode assigns the created agreement directly, as a sample
            // hunter when the viewer is the author.
            if (_board.IsOpen(_flyer) && (!_board.IsLive || !author)) _actions.Children.Add(BulletinVisuals.Button(author ? "Add sample hunter" : "Pursue bounty", () => Act(() => _board.IsLive ? _board.InterestAsync(_flyer, "I'd like to arrange this job.") : PreviewAction(() => _job = _board.Interest(_flyer, author ? "Hunter (sample)" : "You", "I'd like to arrange this job."))), true));
            return;
        }
        // Copied into a local so the lambdas below keep this agreement even if _job is later
        // switched by the picker.
        var job = _job;
        _actions.Children.Add(BulletinVisuals.Text(job.Respondent + " · " + job.Status, 18, "#F4E5CD"));
        // The claim form exists only while the agreement is in the Hunting stage and the flyer is
        // still open.
        if (job.Stage == BulletinStage.Hunting && _board.IsOpen(_flyer))
        {
            var note = new TextBox { PlaceholderText = "Explain how you completed the bounty", MaxLength = 1000, AcceptsReturn = true, MinHeight = 80 };
            // Captured by the picker, inspect and submit lambdas. It stays null until a file
            // passes both the size check and validation.
            byte[]? evidence = null;
            var status = BulletinVisuals.Text("Screenshot required · PNG/JPG · Up to 8 MB", 12, "#F4E5CD");
            var form = new StackPanel { Spacing = 8 };
            form.Children.Add(note); form.Children.Add(status);
            form.Children.Add(BulletinVisuals.Button("Choose screenshot", async () =>
            {
                try
                {
                    var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                    {
                        Title = "Bounty evidence", AllowMultiple = false,
                        FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("PNG/JPG") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
                    });
                    // Cancelling the picker returns no files and leaves the earlier evidence in
                    // place.
                    if (files.Count > 0)
                    {
                        await using var input = await files[0].OpenReadAsync();
                        using var copy = new MemoryStream();
                        // Copies in 64 KiB chunks so the size limit is checked before each chunk
                        // is added, rather than after the whole file has been loaded.
                        var buffer = new byte[65536]; int read;
                        while ((read = await input.ReadAsync(buffer)) > 0)
                        {
                            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. For example, with
                            // 8,380,000 bytes already copied, a full 65,536-byte chunk would reach
                            // 8,445,536 and throw. The catch below shows that message, and
                            // evidence stays unchanged.
                            if (copy.Length + read > 8 * 1024 * 1024) throw new InvalidOperationException("Screenshot must be 8 MB or smaller.");
                            copy.Write(buffer, 0, read);
                        }
                        // evidence is assigned only after ValidatePage returns. If it throws, the
                        // previous evidence and status text stay as they were.
                        var data = copy.ToArray(); BulletinBoardViewModel.ValidatePage(data); evidence = data; status.Text = $"Screenshot ready: {files[0].Name}";
                    }
                }
                catch (Exception ex) { _message.Text = ex.Message; }
            }));
            // Does nothing until a screenshot has been accepted.
            form.Children.Add(BulletinVisuals.Button("Inspect screenshot", async () => { if (evidence is not null) await new BulletinImageWindow(evidence, "Claim screenshot").ShowDialog(this); }));
            // Sends the command name "SubmitClaim" together with a local SubmitClaim delegate. A
            // null note box text is passed as an empty string.
            form.Children.Add(BulletinVisuals.Button("Submit claim", () => Act(() => _board.JobActionAsync("SubmitClaim", job, () => _board.SubmitClaim(job, note.Text ?? "", evidence), note.Text ?? "", "", evidence)), true));
            // Passes false as the cancel flag for a hunter withdrawing from a bounty.
            form.Children.Add(BulletinVisuals.Button("Withdraw from bounty", () => Act(() => _board.CancelAsync(job, false))));
            // The form goes straight into the panel for the viewer's own hunt. In preview it sits
            // in an Expander so a sample hunter can be simulated. On a live board, another
            // hunter's agreement gets no form.
            if (job.Respondent == "You") _actions.Children.Add(form);
            else if (!_board.IsLive) _actions.Children.Add(new Expander { Header = "Preview controls · Submit as sample hunter", Content = form, HorizontalAlignment = HorizontalAlignment.Stretch });
        }
        if (!string.IsNullOrWhiteSpace(job.CompletionNote)) _actions.Children.Add(BulletinVisuals.Text("Completion note: " + job.CompletionNote, 14, "#F4E5CD"));
        var proof = job.Evidence;
        if (proof is not null)
        {
            _actions.Children.Add(BulletinVisuals.Button("Open submitted screenshot", async () => await new BulletinImageWindow(proof, "Bounty evidence").ShowDialog(this)));
            // Wraps the screenshot bytes in a throwaway flyer so Poster can draw them as a 240×170
            // thumbnail.
            _actions.Children.Add(BulletinVisuals.Poster(new BulletinFlyer(Guid.Empty, "Evidence", "", "", "", 0, "", proof, default), 240, 170));
        }
        if (!string.IsNullOrWhiteSpace(job.RejectionReason)) _actions.Children.Add(BulletinVisuals.Text("Rejection reason: " + job.RejectionReason, 14, "#F4E5CD"));
        // The review panel appears for a pending claim when the viewer is the author, or for
        // anyone in preview. In preview it sits inside an Expander.
        if (job.Stage == BulletinStage.ClaimPending && (author || !_board.IsLive))
        {
            var confirmed = false; var reason = new TextBox { PlaceholderText = "Required reason if rejecting", MaxLength = 500 };
            Button approve = BulletinVisuals.Button($"Approve & pay {job.Respondent} {_flyer.Price:N0} coins", () => { }, true);
            // Approval takes two clicks. The first only changes the label to "Confirm reward
            // payment", and the second runs ApproveClaim. A rebuild creates a new button, so the
            // confirmation starts over.
            approve.Click += (_, _) => { if (!confirmed) { confirmed = true; approve.Content = "Confirm reward payment"; } else Act(() => _board.JobActionAsync("ApproveClaim", job, () => _board.ReviewClaim(job, true, "", _flyer.Author), reason: "")); };
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(approve); panel.Children.Add(reason);
            // The rejection reason is passed as typed, or as an empty string when the box is null.
            // This window does not check its length.
            panel.Children.Add(BulletinVisuals.Button("Reject & send to admin review", () => Act(() => _board.JobActionAsync("RejectClaim", job, () => _board.ReviewClaim(job, false, reason.Text ?? "", _flyer.Author), reason: reason.Text ?? ""))));
            if (author) _actions.Children.Add(panel); else _actions.Children.Add(new Expander { Header = "Preview controls · Review as author", Content = panel, HorizontalAlignment = HorizontalAlignment.Stretch });
        }
        if (job.Stage == BulletinStage.Disputed) _actions.Children.Add(BulletinVisuals.Text("Sent to admin review. The reward stays held while staff inspect the terms, note, screenshot, and rejection reason.", 14, "#F4E5CD"));
    }

    /// <summary>
    /// Rebuilds the "Admin controls" Expander. Each decision needs a reason, and Confirm swaps the
    /// body for a summary before anything runs.
    /// </summary>
    private void RefreshModeration()
    {
        // Nothing is shown to users who cannot moderate, or once the flyer has been removed.
        _moderation.Children.Clear(); if (!_board.CanModerate || _flyer.Removed) return;
        var body = new StackPanel { Spacing = 9 };
        var reason = new TextBox { Watermark = "Required reason for this decision", MaxLength = 500, AcceptsReturn = true, MinHeight = 65 };
        body.Children.Add(reason);
        // Refuses a blank reason, or one shorter than 3 characters after trimming. For example, "
        // ok " trims to 2 characters and is refused. A valid reason replaces the body with the
        // summary, a Confirm button that runs the action through Act, and a Back button that
        // rebuilds the panel.
        void Confirm(string summary, Func<Task> action)
        {
            if (string.IsNullOrWhiteSpace(reason.Text) || reason.Text.Trim().Length < 3) { _message.Text = "Enter a reason first."; return; }
            body.Children.Clear(); body.Children.Add(BulletinVisuals.Text(summary, 14, "#F4E5CD")); body.Children.Add(BulletinVisuals.Text("Reason: " + reason.Text, 14, "#F4E5CD"));
            body.Children.Add(BulletinVisuals.Button("Confirm decision", () => Act(action), true));
            body.Children.Add(BulletinVisuals.Button("Back", RefreshModeration));
        }
        var job = _job;
        // Pay and refund buttons appear only for an agreement that holds coins or has a pending
        // claim.
        if (job is not null && (job.HoldsCoins || job.HasPendingClaim))
        {
            body.Children.Add(BulletinVisuals.Button($"Approve & pay {job.Flyer.Price:N0} coins", () => Confirm($"Pay {job.Worker} {job.Flyer.Price:N0} held coins and complete this job?", () => _board.JobActionAsync("AdminPay", job, () => _board.AdminResolve(job, true, reason.Text ?? ""), reason: reason.Text ?? ""))));
            // The same button rejects a pending claim or cancels and refunds, depending on
            // HasPendingClaim. Both paths use the "AdminRefund" command.
            body.Children.Add(BulletinVisuals.Button(job.HasPendingClaim ? "Reject claim" : "Cancel job & refund", () => Confirm(job.HasPendingClaim ? "Reject this claim? If another claim is pending, the reward stays held. Otherwise the bounty closes and its author is refunded." : $"Cancel this job and return {job.Flyer.Price:N0} held coins to {job.Payer}?", () => _board.JobActionAsync("AdminRefund", job, () => _board.AdminResolve(job, false, reason.Text ?? ""), reason: reason.Text ?? ""))));
        }
        // Each agreement for this flyer that still holds coins adds the flyer's price, and a held
        // bounty reward adds it once more. For example, two holding agreements on a 500-coin flyer
        // with a held reward give 1,500.
        var refund = _board.Jobs.Where(j => j.Flyer == _flyer && j.HoldsCoins).Sum(j => j.Flyer.Price) + (_flyer.RewardHeld ? _flyer.Price : 0);
        var refunds = (_flyer.RewardHeld ? $"{_flyer.Author}: {_flyer.Price:N0} " : "") + string.Join(", ", _board.Jobs.Where(j => j.Flyer == _flyer && j.HoldsCoins).Select(j => $"{j.Payer}: {j.Flyer.Price:N0}"));
        body.Children.Add(BulletinVisuals.Button("Remove flyer & refund unfinished jobs", () => Confirm($"Remove this flyer and its image? Refund {refund:N0} held coins ({refunds}). Completed payments stay unchanged.", async () =>
        {
            // After a successful removal the window closes. If it throws, Act shows the message
            // and the window stays open.
            await _board.ExecuteAsync(LocalBulletinBoardPreview.Command("Remove", _flyer, null, "", reason.Text ?? ""), () => _board.AdminRemove(_flyer, reason.Text ?? ""));
            Close();
        })));
        body.Children.Add(BulletinVisuals.Button("Remove for NSFW content", () =>
        {
            // Fills in the reason first so that it passes Confirm's length check.
            reason.Text = "NSFW content";
            Confirm($"Remove flyer and image, and refund {refund:N0} held coins ({refunds})?", async () =>
            {
                await _board.ExecuteAsync(LocalBulletinBoardPreview.Command("Remove", _flyer, null, "", reason.Text ?? "NSFW content"), () => _board.AdminRemove(_flyer, reason.Text ?? "NSFW content"));
                Close();
            });
        }));
        _moderation.Children.Add(new Expander { Header = "Admin controls", Content = body, HorizontalAlignment = HorizontalAlignment.Stretch });
    }

    /// <summary>
    /// Runs a synchronous preview change and returns a finished task, so it fits the
    /// Func&lt;Task&gt; form that Act and the live calls share.
    /// </summary>
    private static Task PreviewAction(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wraps a synchronous change so it goes through the async Act. It runs only when the board is
    /// not live.
    /// </summary>
    private void Act(Action action)
    {
        if (!_board.IsLive) Act(() => PreviewAction(action));
    }

    private async void Act(Func<Task> action)
    {
        // The guard is set before the first await, so a second click during the await returns at
        // once.
        if (_working) return; _working = true;
        // After success, an empty selection falls back to the board's default agreement. This is
        // how a live InterestAsync call, which does not assign _job, ends up showing the new
        // agreement. Any exception skips the rebuild and only updates the message.
        try { await action(); _job ??= _board.DefaultJob(_flyer); _message.Text = ""; Refresh(); }
        catch (Exception ex) { _message.Text = ex.Message; }
        finally { _working = false; }
    }

    private void Refresh()
    {
        // Removes the " (preview)" and " (sample)" suffixes for display. For example, "Fern
        // (sample)" becomes "Fern".
        static string Name(string name) => name.Replace(" (preview)", "").Replace(" (sample)", "");
        // Updates the board's time first, so open and expired checks and stages are current before
        // both panels are rebuilt.
        _board.RefreshTime(); _actions.Children.Clear(); RefreshModeration();
        // A removed flyer shows only the record of the selected agreement, if there is one, and no
        // controls.
        if (_flyer.Removed)
        {
            _actions.Children.Add(BulletinVisuals.Text("Flyer removed. Past job and payment details are kept.", 14, "#F4E5CD"));
            if (_job is not null) _actions.Children.Add(BulletinVisuals.Text($"{_job.Status} · {_job.Flyer.Price:N0} Evo Coins · {_job.Payer} → {_job.Worker}", 14, "#F4E5CD"));
            return;
        }
        if (_flyer.Author == "You")
        {
            var remove = BulletinVisuals.Button("Remove flyer", () =>
            {
                var confirm = new StackPanel { Spacing = 8 };
                confirm.Children.Add(BulletinVisuals.Text("Remove this flyer and its image? Pending interest will close. Any unclaimed bounty reward returns to you; past payments stay unchanged.", 14, "#F4E5CD"));
                confirm.Children.Add(BulletinVisuals.Button("Yes, remove flyer", async () =>
                {
                    try
                    {
                        // Removes the flyer, passing a "Remove" command and a local RemoveFlyer
                        // fallback. On failure the message is shown and Refresh brings back the
                        // normal controls in place of the confirmation.
                        await _board.ExecuteAsync(LocalBulletinBoardPreview.Command("Remove", _flyer),
                            () => _board.RemoveFlyer(_flyer, "You"));
                        Close();
                    }
                    catch (Exception ex)
                    {
                        _message.Text = ex.Message;
                        Refresh();
                    }
                }, true));
                confirm.Children.Add(BulletinVisuals.Button("Keep flyer", Refresh));
                _actions.Children.Clear(); _actions.Children.Add(confirm);
            });
            // Removal is disabled while the board reports an active agreement for this flyer, and
            // a hint explains why.
            remove.IsEnabled = !_board.HasActiveJob(_flyer);
            _actions.Children.Add(remove);
            if (!remove.IsEnabled) _actions.Children.Add(BulletinVisuals.Text("Finish or cancel the active job before removing this flyer.", 12, "#F4E5CD"));
        }
        if (_flyer.Author == "You" || _board.CanModerate)
        {
            // The picker appears only when there are at least two responses. Its initial index is
            // -1 when the selected agreement is not among them.
            var responses = _board.Jobs.Where(j => j.Flyer == _flyer).ToArray();
            if (responses.Length > 1)
            {
                _actions.Children.Add(BulletinVisuals.Text("Responses", 14, "#F4E5CD"));
                var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = responses.Select(j => j.Respondent + " · " + j.Status).ToArray(), SelectedIndex = Array.IndexOf(responses, _job) };
                // Only a real change of agreement triggers a rebuild. Refresh creates a new picker
                // anyway.
                picker.SelectionChanged += (_, _) => { if (picker.SelectedIndex >= 0 && _job != responses[picker.SelectedIndex]) { _job = responses[picker.SelectedIndex]; Refresh(); } };
                _actions.Children.Add(picker);
            }
            // Sample names count up from the current responses. For example, with 2 responses the
            // next one is "Player 3 (sample)".
            if (!_board.IsLive && _flyer.Author == "You" && _board.IsOpen(_flyer) && responses.Length > 0) _actions.Children.Add(BulletinVisuals.Button("Add another sample response", () => Act(() => _job = _board.Interest(_flyer, $"Player {responses.Length + 1} (sample)", "I'd like to take this job."))));
        }
        // Wanted flyers still get the owner and picker controls above, and then the bounty flow
        // replaces everything below.
        if (_flyer.Kind == "Wanted") { RenderBounty(); return; }

        var job = _job;
        if (job is null)
        {
            // An expired flyer with no agreement shows only the expiry notice.
            if (!_board.IsOpen(_flyer)) { _actions.Children.Add(BulletinVisuals.Text("This flyer has expired.", 17, "#F4E5CD")); return; }
            if (_board.IsLive && _flyer.Author == "You") { _actions.Children.Add(BulletinVisuals.Text("No responses yet.", 14, "#F4E5CD")); return; }
            var note = new TextBox { PlaceholderText = "Introduce yourself or suggest a time…", MaxLength = 300, AcceptsReturn = true, MinHeight = 65 };
            // In live mode this sends the typed note, or a default note when the box text is null.
            // In preview it creates an agreement and selects it directly, as a sample respondent
            // when the viewer is the author.
            void Interest() => Act(() => _board.IsLive
                ? _board.InterestAsync(_flyer, note.Text ?? "I'd like to arrange this job.")
                : PreviewAction(() => _job = _board.Interest(_flyer, _flyer.Author == "You" ? "Fern (sample)" : "You", note.Text ?? "I'd like to arrange this job.")));
            _actions.Children.Add(BulletinVisuals.Text(_flyer.Author == "You" ? "Responses to your flyer" : "Interested? Leave a short note.", 17, "#F4E5CD"));
            if (_flyer.Author != "You") _actions.Children.Add(note);
            _actions.Children.Add(BulletinVisuals.Button(_flyer.Author == "You" ? "Add a sample response" : "Show interest", Interest, true));
            // The hold notice depends on RequestsHelp. Either the poster's reward is held on
            // acceptance, or the respondent agrees to hold the price.
            _actions.Children.Add(BulletinVisuals.Text(_flyer.RequestsHelp ? "The poster's reward goes on hold when they accept. You can withdraw before then." : $"By showing interest, you agree to hold {_flyer.Price:N0} coins if the poster accepts. You can withdraw before then.", 12, "#CFC0A8"));
            return;
        }
        // The two cancel flags are set from the viewer's side. On someone else's post,
        // posterCancelled actually reads RespondentCancelled, so it always means "the viewer asked
        // to cancel" and respondentCancelled means "the other party did".
        bool ownPost = job.Flyer.Author == "You", posterCancelled = ownPost ? job.PosterCancelled : job.RespondentCancelled, respondentCancelled = ownPost ? job.RespondentCancelled : job.PosterCancelled;
        var other = Name(ownPost ? job.Respondent : job.Flyer.Author);
        // Any stage not listed here, such as Disputed or ClaimPending, falls through to the
        // staff-review text.
        var stage = job.Stage switch
        {
            BulletinStage.Interested => ownPost ? other + " is interested" : "Waiting for " + other,
            BulletinStage.InProgress => "Job started",
            BulletinStage.AwaitingCompletion => job.Payer == "You" ? "Is the job done?" : "Waiting for " + Name(job.Payer),
            BulletinStage.Completed => "Job complete",
            BulletinStage.Cancelled => "Job cancelled",
            BulletinStage.Expired => "Flyer expired",
            _ => "Waiting for staff review"
        };
        _actions.Children.Add(BulletinVisuals.Text(stage, 20, "#FFB76D"));
        _actions.Children.Add(BulletinVisuals.Text("Payment from " + Name(job.Payer) + " · Job by " + Name(job.Worker), 13, "#CFC0A8"));
        if (job.Stage == BulletinStage.Interested) _actions.Children.Add(BulletinVisuals.Text(Name(job.Respondent) + ": " + job.Message, 14, "#F4E5CD"));
        // The coin status is checked in order: held coins first, then Completed, then Cancelled,
        // and otherwise "Not held yet".
        _actions.Children.Add(BulletinVisuals.Text($"{job.Flyer.Price:N0} Evo Coins · {(job.HoldsCoins ? "On hold" : job.Stage == BulletinStage.Completed ? "Paid to " + Name(job.Worker) : job.Stage == BulletinStage.Cancelled ? "Nothing on hold" : "Not held yet")}", 16, "#FFB76D"));
        var buttons = new WrapPanel();
        var preview = new StackPanel { Spacing = 6 };
        // Actions for the viewer go into the main WrapPanel. The other party's actions go into the
        // preview list, and only when the board is not live, so on a live board they are dropped.
        void Add(string label, Func<Task> action, bool yours, bool primary = false)
        {
            var button = BulletinVisuals.Button(label, () => Act(action), primary);
            if (yours) buttons.Children.Add(button); else if (!_board.IsLive) preview.Children.Add(button);
        }
        switch (job.Stage)
        {
            case BulletinStage.Interested:
                // A response cannot be accepted while another agreement on the same flyer is
                // active.
                if (_board.HasActiveJob(_flyer)) _actions.Children.Add(BulletinVisuals.Text("Another job is in progress. This response can be accepted once that job ends.", 13, "#CFC0A8"));
                else
                {
                    _actions.Children.Add(BulletinVisuals.Text($"Accepting starts the job and holds {job.Flyer.Price:N0} coins from {Name(job.Payer)}.", 13, "#CFC0A8"));
                    Add(ownPost ? "Accept & start job" : other + ": accept & start job", () => _board.JobActionAsync("Accept", job, () => _board.Accept(job)), ownPost, true);
                }
                break;
            case BulletinStage.InProgress:
                // Marking as done is offered only while neither side has asked to cancel.
                if (!posterCancelled && !respondentCancelled) Add(job.Worker == "You" ? "Mark as done" : Name(job.Worker) + ": mark as done", () => _board.JobActionAsync("Finish", job, () => _board.Finish(job)), job.Worker == "You", true);
                break;
            case BulletinStage.AwaitingCompletion:
                _actions.Children.Add(BulletinVisuals.Text(Name(job.Worker) + " marked the job as done. Payment is sent after " + Name(job.Payer) + " confirms.", 13, "#CFC0A8"));
                // Payment confirmation is also paused by a cancellation request from either side.
                if (!posterCancelled && !respondentCancelled) Add(job.Payer == "You" ? $"Confirm & pay {job.Flyer.Price:N0} coins" : Name(job.Payer) + ": confirm & pay", () => _board.JobActionAsync("Pay", job, () => _board.Pay(job)), job.Payer == "You", true);
                break;
            case BulletinStage.Disputed:
                _actions.Children.Add(BulletinVisuals.Text("Coins stay on hold for an admin or owner to review. Review controls are not connected yet.", 14, "#F4E5CD"));
                break;
        }
        // Daily work has an explicit stop-and-review path while it is still unpaid.
        if (job.Stage is BulletinStage.InProgress or BulletinStage.AwaitingCompletion)
            Add("Ask for help", () => _board.JobActionAsync("Dispute", job, () => _board.Dispute(job)), true);
        // The cancel controls appear only in stages that are not final and not under review.
        if (job.Stage is not (BulletinStage.Completed or BulletinStage.Cancelled or BulletinStage.Expired or BulletinStage.Disputed or BulletinStage.ClaimPending))
        {
            // The viewer's button passes ownPost, and the other party's preview button passes its
            // negation. Each button disappears once its own side has already asked to cancel.
            if (!posterCancelled) Add(job.Stage == BulletinStage.Interested ? ownPost ? "Decline" : "Withdraw interest" : respondentCancelled ? "Agree to cancel" : "Cancel job", () => _board.CancelAsync(job, ownPost), true);
            if (!respondentCancelled) Add(job.Stage == BulletinStage.Interested ? other + ": " + (ownPost ? "withdraw interest" : "decline") : other + ": agree to cancel", () => _board.CancelAsync(job, !ownPost), false);
            if (posterCancelled) _actions.Children.Add(BulletinVisuals.Text("Cancellation requested. Waiting for " + other + ".", 13, "#FFB76D"));
            else if (respondentCancelled) _actions.Children.Add(BulletinVisuals.Text(other + " wants to cancel. Agree to return any held coins.", 13, "#FFB76D"));
            // Shown while either side has asked to cancel. It matches the paused finish and pay
            // buttons above.
            if (posterCancelled || respondentCancelled) _actions.Children.Add(BulletinVisuals.Text("Completion and payment are paused. After 24 hours, staff review is required.", 12, "#CFC0A8"));
        }
        _actions.Children.Add(buttons);
        // The preview Expander is added only when at least one action for the other party was
        // collected, and a hint is put above those actions.
        if (preview.Children.Count > 0)
        {
            preview.Children.Insert(0, BulletinVisuals.Text("Try the other player's actions. These controls are only for this preview.", 12, "#BCAE96"));
            _actions.Children.Add(new Expander { Header = "Preview controls", Content = preview, HorizontalAlignment = HorizontalAlignment.Stretch });
        }
    }
}

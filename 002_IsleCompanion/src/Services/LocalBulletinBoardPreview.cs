/*
 * Keeps an in-memory bulletin board of flyers, jobs, bounties, announcements and moderation
 * records, with coin balances per player name, and can switch to mirroring a server board instead.
 * In offline mode the synchronous methods check each rule, move coins between wallets and held
 * amounts, and raise Changed. After Connect, the same actions go through ExecuteAsync as server
 * commands, and each reply snapshot replaces the local lists in ApplyServer. A session generation
 * counter and a single-slot semaphore stop overlapping server calls, and stop stale replies from
 * overwriting a cleared session. Offline actions run RefreshTime first, so expiries and
 * cancellation timeouts apply before rules are checked.
 */
using Evolution.Shared.Bulletin;
using IsleCompanion.ViewModels;

namespace IsleCompanion.Services;

public sealed class LocalBulletinBoardPreview
{
    /// <summary>
    /// Player name that stands for the local user; it is the default actor for the offline methods
    /// and the name ApplyServer gives the signed-in player.
    /// </summary>
    public const string You = "You";
    /// <summary>
    /// Offline search list for SearchPlayersAsync, which returns matches with an empty Guid because
    /// no server ids exist offline.
    /// </summary>
    public static readonly string[] TargetUsernames = ["ChefSpooky", "RiverKing", "Mavis", "TrailKeeper", "CloudNine", "AmberLens"];
    private readonly TimeProvider _clock;
    public LocalBulletinBoardPreview(TimeProvider? clock = null)
    {
        // The clock is read for every expiry and timeout, so passing a test TimeProvider controls
        // all time-based rules.
        _clock = clock ?? TimeProvider.System;
        // Seed flyers go through Add, so they must pass the same length, price and two-per-author
        // limits. Field initializers have already run, so Flyers and Jobs exist here, and Changed
        // has no subscribers yet.
        Add("STOP BEING LUNCH.", "Lessons", "One-on-one fighting lessons. Footwork, stamina, and the art of not biting your friends.", "One 30-minute practice session at an agreed location.", 150, "RiverKing");
        // The Wanted seed holds its 300-coin reward at once, so its author starts at 4700 of the
        // default 5000.
        Add("ChefSpooky", "Wanted", "Find the wandering courier near South Plains and deliver a friendly message. In-game errands only.", "Deliver the agreed message and share a screenshot with the poster.", 300, "Mavis");
        Add("BIG TEETH. SAFE TRAVELS.", "Service offered", "An experienced escort for very nervous travelers. Get your herd across the island in one piece.", "Travel together from the agreed meeting point to the agreed destination.", 200, "TrailKeeper");
        Add("SHOW ME THE ROPES", "Help wanted", "Looking for a patient guide. I know how to roar. Everything else is a work in progress.", "A 20-minute tour covering food, water and safe routes.", 100, "You");
        Add("FLYING IS EASY. LANDING…", "Lessons", "Pteranodon lessons for anyone currently using their face as landing gear.", "One 20-minute session covering take-off, fishing and landing.", 75, "CloudNine");
        Add("PACK PORTRAITS", "Service offered", "Golden-hour screenshots for your pack. Please do not eat the photographer.", "Three agreed screenshots delivered after a short photo session.", 120, "AmberLens");
    }
    public List<BulletinFlyer> Flyers { get; } = [];
    public List<BulletinAgreement> Jobs { get; } = [];
    /// <summary>
    /// Offline balances by player name; a missing entry reads as 5000 through Available and is
    /// written only when coins move.
    /// </summary>
    private readonly Dictionary<string, int> _wallets = [];
    /// <summary>
    /// Allows one server call at a time; callers use WaitAsync(0), so they are turned away instead
    /// of queued.
    /// </summary>
    private readonly SemaphoreSlim _serverGate = new(1, 1);
    /// <summary>
    /// Downloaded image bytes keyed by server media id, kept across refreshes and capped at 64 MiB
    /// in ApplyServer.
    /// </summary>
    private readonly Dictionary<string, byte[]> _media = [];
    /// <summary>
    /// Maps a serialized command to the request id it was first sent with, so a retry of the same
    /// command reuses that id until a call succeeds.
    /// </summary>
    private readonly Dictionary<string, Guid> _pendingRequests = [];
    public string ConnectionError { get; private set; } = "";
    public byte[][] ServerNewspaperPages { get; private set; } = [];
    /// <summary>
    /// When live, every player name gets the signed-in player's server balance, because the server
    /// only reports that one.
    /// </summary>
    public int Available(string player = You) => _api == null ? _wallets.GetValueOrDefault(player, 5000) : _serverBalance;
    /// <summary>
    /// Coins a player has locked up: prices of jobs where they pay and coins are held, plus rewards
    /// held on bounties they wrote.
    /// </summary>
    public int Held(string player = You) => Jobs.Where(j => j.Payer == player && j.HoldsCoins).Sum(j => j.Flyer.Price)
                                          + Flyers.Where(f => f.Author == player && f.RewardHeld).Sum(f => f.Price);
    /// <summary>
    /// Offline only. Text is trimmed before the length checks, so whitespace-only input fails as
    /// empty. Every flyer expires 48 hours after posting.
    /// </summary>
    public BulletinFlyer Add(string title, string kind, string description, string terms, int price, string author = You, byte[]? image = null)
    {
        RequireLocal();
        title = title.Trim();
        description = description.Trim();
        terms = terms.Trim();
        if (title.Length is < 1 or > 80 || description.Length is < 1 or > 600 || terms.Length is < 1 or > 240 || price is < 1 or > 1_000_000)
            throw new InvalidOperationException("Add a headline, description, completion terms and a whole-number price from 1 to 1,000,000.");
        if (kind is not "Lessons" and not "Service offered" and not "Help wanted" and not "Wanted")
            throw new InvalidOperationException("Choose a post type.");
        // Counts only the author's open flyers, so removed, closed or expired ones free a slot.
        if (Flyers.Count(f => f.Author == author && IsOpen(f)) >= 2)
            throw new InvalidOperationException("You already have two active flyers. Remove one or wait for it to expire before posting another.");
        var posting = new BulletinFlyer(Guid.NewGuid(), title, kind, description, terms, price, author, image, _clock.GetUtcNow().AddHours(48))
        {
            TargetUsername = kind == "Wanted" ? title : null
        };
        if (kind == "Wanted")
        {
            // Blocks a second bounty on the same target while an earlier one is open, still holds
            // its reward, or has a claim waiting, unless it was removed or closed.
            if (Flyers.Any(f => f.Kind == "Wanted" && string.Equals(f.TargetUsername, title, StringComparison.OrdinalIgnoreCase)
                && !f.Removed && !f.BountyClosed && (IsOpen(f) || f.RewardHeld || Jobs.Any(j => j.Flyer == f && j.HasPendingClaim))))
                throw new InvalidOperationException("This player already has an active or unresolved bounty.");
            // Since a flyer expires 48 hours after posting, any earlier Wanted flyer for this
            // target that has not yet expired blocks a new one, even if it was closed or removed.
            if (Flyers.Any(f => f.Kind == "Wanted" && string.Equals(f.TargetUsername, title, StringComparison.OrdinalIgnoreCase) && f.ExpiresUtc > _clock.GetUtcNow()))
                throw new InvalidOperationException("This player cannot receive another bounty until 48 hours after their last bounty was posted.");
            // The board-wide limit counts open Wanted flyers from all authors.
            if (Flyers.Count(f => f.Kind == "Wanted" && IsOpen(f)) >= 5)
                throw new InvalidOperationException("The board already has five active bounties.");
            if (Available(author) < price)
                throw new InvalidOperationException("Not enough coins to hold the bounty reward.");
            // The reward leaves the author's wallet now and is held on the flyer until
            // ResolveBounty pays it or CloseBounty refunds it.
            _wallets[author] = Available(author) - price;
            posting.RewardHeld = true;
        }
        Flyers.Add(posting);
        Changed?.Invoke();
        return posting;
    }
    /// <summary>
    /// Offline only. Calling again for the same flyer and respondent returns the live job already
    /// there instead of adding a duplicate.
    /// </summary>
    public BulletinAgreement Interest(BulletinFlyer flyer, string respondent = You, string message = "I'd like to arrange this job.")
    {
        RequireLocal();
        if (!Flyers.Contains(flyer) || flyer.Author == respondent) throw new InvalidOperationException("Respond to another player's flyer.");
        if (!IsOpen(flyer)) throw new InvalidOperationException("This flyer has expired.");
        var existing = Jobs.FirstOrDefault(j => j.Flyer == flyer && j.Respondent == respondent
            && (j.Stage is BulletinStage.Interested or BulletinStage.Hunting || j.HasPendingClaim || j.HoldsCoins));
        if (existing != null) return existing;
        // Jobs that are finished, cancelled, expired or rejected do not count towards the
        // five-hunter limit, so their places open up again.
        if (flyer.Kind == "Wanted" && Jobs.Count(j => j.Flyer == flyer && j.Stage is not (BulletinStage.Completed or BulletinStage.Cancelled
                                                                                        or BulletinStage.Expired or BulletinStage.Rejected)) >= 5)
            throw new InvalidOperationException("This bounty already has five participating hunters.");
        // Bounty hunters start in Hunting and go straight to claims; other flyers start in
        // Interested and wait for the author to accept.
        var job = new BulletinAgreement(flyer, respondent, message.Trim()) { Stage = flyer.Kind == "Wanted" ? BulletinStage.Hunting : BulletinStage.Interested };
        Jobs.Add(job);
        Changed?.Invoke();
        return job;
    }
    public event Action? Changed;
    /// <summary>
    /// Offline only; only the author may remove, and only while no job holds coins or has a claim
    /// waiting.
    /// </summary>
    public void RemoveFlyer(BulletinFlyer flyer, string actor = You)
    {
        RequireLocal();
        if (!Flyers.Contains(flyer) || flyer.Removed || flyer.Author != actor)
            throw new InvalidOperationException("Only the author can remove this flyer.");
        if (HasActiveJob(flyer))
            throw new InvalidOperationException("Finish or cancel the active job before removing this flyer. Coins held for review must be resolved first.");
        // Waiting responses are cancelled, so they do not later turn into Expired through
        // RefreshTime.
        foreach (var waiting in Jobs.Where(j => j.Flyer == flyer && j.Stage == BulletinStage.Interested))
            waiting.Stage = BulletinStage.Cancelled;
        // For a bounty this refunds a still-held reward to the author and cancels hunters; for
        // other kinds it does nothing.
        CloseBounty(flyer, "Bounty closed");
        flyer.Removed = true;
        // Images and evidence are dropped, but the flyer and its jobs stay in the lists marked
        // removed.
        flyer.Image = null;
        foreach (var job in Jobs.Where(j => j.Flyer == flyer)) job.Evidence = null;
        Changed?.Invoke();
    }
    /// <summary>
    /// Moves an Interested job to InProgress and holds the price from the payer's wallet.
    /// HasActiveJob allows only one held job per flyer, so the other responses stay waiting.
    /// </summary>
    public void Accept(BulletinAgreement job)
    {
        RequireLocal();
        Require(job, BulletinStage.Interested);
        if (!IsOpen(job.Flyer)) throw new InvalidOperationException("This flyer has expired. Existing jobs can still be finished.");
        if (HasActiveJob(job.Flyer)) throw new InvalidOperationException("Finish or cancel the current job before accepting another person.");
        // Checking the balance before any change means a failed accept leaves both the wallet and
        // the stage untouched.
        if (Available(job.Payer) < job.Flyer.Price)
            throw new InvalidOperationException("Not enough preview coins. The job has not started and no coins were held.");
        _wallets[job.Payer] = Available(job.Payer) - job.Flyer.Price;
        job.Stage = BulletinStage.InProgress;
        Changed?.Invoke();
    }
    /// <summary>
    /// A pending cancellation from either side pauses completion, and payment in Pay as well.
    /// </summary>
    public void Finish(BulletinAgreement job)
    {
        RequireLocal();
        Require(job, BulletinStage.InProgress);
        RequireNoCancellation(job);
        job.Stage = BulletinStage.AwaitingCompletion;
        Changed?.Invoke();
    }
    public void Pay(BulletinAgreement job)
    {
        RequireLocal();
        Require(job, BulletinStage.AwaitingCompletion);
        RequireNoCancellation(job);
        // The payer's coins were already taken in Accept, so paying only credits the worker.
        _wallets[job.Worker] = Available(job.Worker) + job.Flyer.Price;
        job.Stage = BulletinStage.Completed;
        Changed?.Invoke();
    }
    /// <summary>
    /// Non-bounty jobs need both sides to cancel once work has started; a job still in Interested
    /// is cancelled at once by either side.
    /// </summary>
    public void Cancel(BulletinAgreement job, bool poster)
    {
        RequireLocal();
        RefreshTime();
        // A hunter leaves a bounty straight away, but only while still Hunting; a job with a
        // submitted claim cannot be cancelled here.
        if (job.Flyer.Kind == "Wanted")
        {
            Require(job, BulletinStage.Hunting);
            job.Stage = BulletinStage.Cancelled;
            Changed?.Invoke();
            return;
        }
        if (!Jobs.Contains(job) || job.Stage is BulletinStage.Completed or BulletinStage.Cancelled
                                                or BulletinStage.Expired or BulletinStage.Disputed)
            throw new InvalidOperationException("This job cannot be cancelled here.");
        if (job.Stage == BulletinStage.Interested)
        {
            job.Stage = BulletinStage.Cancelled;
            Changed?.Invoke();
            return;
        }
        // The first request sets the time, and ??= keeps it on later calls, so RefreshTime's
        // 24-hour timeout counts from the first request.
        job.CancellationRequestedUtc ??= _clock.GetUtcNow();
        if (poster) job.PosterCancelled = true; else job.RespondentCancelled = true;
        // With one side only, the job stays active with its flag set; RefreshTime moves it to
        // Disputed if the other side has not agreed within 24 hours.
        if (!job.PosterCancelled || !job.RespondentCancelled)
        {
            Changed?.Invoke();
            return;
        }
        // When both sides agree, held coins return to the payer, e.g. a 150-coin job puts 150 back
        // into the payer's wallet.
        if (job.HoldsCoins) _wallets[job.Payer] = Available(job.Payer) + job.Flyer.Price;
        job.Stage = BulletinStage.Cancelled;
        Changed?.Invoke();
    }
    /// <summary>
    /// Either active stage can be sent to review; held coins stay held until AdminResolve settles
    /// them.
    /// </summary>
    public void Dispute(BulletinAgreement job)
    {
        RequireLocal();
        if (!Jobs.Contains(job) || job.Stage is not (BulletinStage.InProgress or BulletinStage.AwaitingCompletion))
            throw new InvalidOperationException("Only an active job can be reviewed.");
        job.Stage = BulletinStage.Disputed;
        Changed?.Invoke();
    }
    public List<BulletinModerationRecord> ModerationHistory { get; } = [];
    public List<BulletinAnnouncement> Announcements { get; } = [];
    /// <summary>
    /// Supplied by the host; it defaults to denying access, and CanModerate also needs the server's
    /// flag when live.
    /// </summary>
    public Func<bool> AdminAccess { private get; set; } = () => false;
    /// <summary>
    /// Removed announcements and those past their expiry are hidden; an event expires at its end
    /// time, a stream 48 hours after publishing.
    /// </summary>
    public bool IsVisible(BulletinAnnouncement item) => !item.Removed && _clock.GetUtcNow() < item.ExpiresUtc;
    /// <summary>
    /// With a start time the item is an Event and needs an end time after the start and still in
    /// the future; without one it is a Stream and needs an absolute HTTPS address with a host and
    /// no user info.
    /// </summary>
    public BulletinAnnouncement PublishAnnouncement(
        string title, byte[] image, DateTimeOffset? starts, string streamUrl,
        string description = "", DateTimeOffset? ends = null)
    {
        RequireLocal();
        RequireAdmin();
        title = title.Trim();
        description = description.Trim();
        if (description.Length > 1000) throw new InvalidOperationException("Keep the description to 1,000 characters or fewer.");
        if (title.Length is < 1 or > 80) throw new InvalidOperationException("Enter a title up to 80 characters.");
        // The image goes through the view model's page validation before anything is stored.
        BulletinBoardViewModel.ValidatePage(image);
        Uri? stream = null;
        if (starts != null)
        {
            if (ends == null || ends <= starts) throw new InvalidOperationException("Choose an event end time after its start time.");
            if (ends <= _clock.GetUtcNow()) throw new InvalidOperationException("This event has already ended.");
        }
        else if (!Uri.TryCreate(streamUrl, UriKind.Absolute, out stream) || stream.Scheme != Uri.UriSchemeHttps
                                                                          || string.IsNullOrWhiteSpace(stream.Host) || !string.IsNullOrEmpty(stream.UserInfo))
            throw new InvalidOperationException("Enter a full HTTPS stream address, such as https://www.twitch.tv/channel.");
        var item = new BulletinAnnouncement
        {
            Title = title, Description = description,
            Kind = starts == null ? "Stream" : "Event",
            Image = image.ToArray(), StartsUtc = starts?.ToUniversalTime(),
            ExpiresUtc = starts == null ? _clock.GetUtcNow().AddHours(48) : ends!.Value.ToUniversalTime(), StreamUrl = stream
        };
        Announcements.Add(item);
        Changed?.Invoke();
        return item;
    }
    /// <summary>
    /// Admin only, with a 3 to 500 character reason, through AdminReason; the record carries no
    /// recipient and no coins.
    /// </summary>
    public void RemoveAnnouncement(BulletinAnnouncement item, string reason)
    {
        RequireLocal();
        reason = AdminReason(reason);
        if (!Announcements.Contains(item) || item.Removed) throw new InvalidOperationException("This advertisement has already been removed.");
        item.Removed = true; item.Image = null;
        ModerationHistory.Add(new BulletinModerationRecord(item.Id, item.Title, "Removed advertisement and image", reason, "", 0, _clock.GetUtcNow()));
        Changed?.Invoke();
    }
    /// <summary>
    /// Offline mutators call this first, so a live board is changed only through server commands.
    /// </summary>
    private void RequireLocal()
    {
        if (IsLive) throw new InvalidOperationException("Use the server action for a live board.");
    }
    public bool CanModerate => AdminAccess() && (!IsLive || _serverAdmin);

    public void RequireAdmin()
    {
        if (!CanModerate) throw new InvalidOperationException("Admin or Owner access is required.");
    }
    /// <summary>
    /// Checks admin access before trimming and checking the length of the reason.
    /// </summary>
    private string AdminReason(string reason)
    {
        RequireAdmin();
        reason = reason.Trim();
        if (reason.Length is < 3 or > 500) throw new InvalidOperationException("Enter a reason from 3 to 500 characters.");
        return reason;
    }
    /// <summary>
    /// For a bounty, hands off to ResolveBounty with admin rights, which lets an admin decide even
    /// while competing claims are in review. For other jobs, the held price goes either to the
    /// worker or back to the payer.
    /// </summary>
    public void AdminResolve(BulletinAgreement job, bool payWorker, string reason)
    {
        RequireLocal();
        reason = AdminReason(reason);
        if (job.Flyer.Kind == "Wanted")
        {
            ResolveBounty(job, payWorker, reason, true);
            return;
        }
        // Any job that holds coins qualifies, not only a disputed one, as long as it belongs to
        // this board.
        if (!Jobs.Contains(job) || !job.HoldsCoins) throw new InvalidOperationException("This job has no held coins to resolve.");
        var recipient = payWorker ? job.Worker : job.Payer;
        _wallets[recipient] = Available(recipient) + job.Flyer.Price;
        job.Stage = payWorker ? BulletinStage.Completed : BulletinStage.Cancelled;
        ModerationHistory.Add(new BulletinModerationRecord(job.Flyer.Id, job.Flyer.Title, payWorker ? "Paid worker" : "Cancelled and refunded", reason, recipient, job.Flyer.Price, _clock.GetUtcNow()));
        Changed?.Invoke();
    }
    /// <summary>
    /// Refunds every job that holds coins and logs each refund, then cancels waiting responses
    /// before closing the flyer.
    /// </summary>
    public void AdminRemove(BulletinFlyer flyer, string reason)
    {
        RequireLocal();
        reason = AdminReason(reason);
        if (!Flyers.Contains(flyer) || flyer.Removed) throw new InvalidOperationException("This flyer is already removed.");
        foreach (var job in Jobs.Where(j => j.Flyer == flyer))
        {
            if (job.HoldsCoins)
            {
                _wallets[job.Payer] = Available(job.Payer) + flyer.Price;
                ModerationHistory.Add(new BulletinModerationRecord(flyer.Id, flyer.Title, "Cancelled and refunded", reason, job.Payer, flyer.Price, _clock.GetUtcNow()));
                job.Stage = BulletinStage.Cancelled;
            }
            else if (job.Stage == BulletinStage.Interested) job.Stage = BulletinStage.Cancelled;
        }
        // Refunds a held bounty reward to the author and cancels hunters, before the claim jobs
        // below are cancelled.
        CloseBounty(flyer, reason);
        foreach (var job in Jobs.Where(j => j.Flyer == flyer))
        {
            job.Evidence = null;
            // Claims still pending after the bounty closes are cancelled here, because CloseBounty
            // cancels only Hunting jobs.
            if (job.HasPendingClaim) job.Stage = BulletinStage.Cancelled;
        }
        flyer.Removed = true;
        flyer.Image = null;
        ModerationHistory.Add(new BulletinModerationRecord(flyer.Id, flyer.Title, "Removed flyer and image", reason, "", 0, _clock.GetUtcNow()));
        Changed?.Invoke();
    }
    /// <summary>
    /// Only a Hunting job on an open bounty that still holds its reward can claim. The screenshot
    /// is checked and copied, and the job moves to ClaimPending for the author to review.
    /// </summary>
    public void SubmitClaim(BulletinAgreement job, string note, byte[] screenshot)
    {
        RequireLocal();
        Require(job, BulletinStage.Hunting);
        if (!IsOpen(job.Flyer) || !job.Flyer.RewardHeld) throw new InvalidOperationException("This bounty is no longer open.");
        note = note.Trim();
        if (note.Length is < 3 or > 1000) throw new InvalidOperationException("Add a completion note from 3 to 1,000 characters.");
        if (screenshot == null) throw new InvalidOperationException("A screenshot is required.");
        BulletinBoardViewModel.ValidatePage(screenshot);
        job.CompletionNote = note;
        job.Evidence = screenshot.ToArray();
        job.Stage = BulletinStage.ClaimPending;
        Changed?.Invoke();
    }
    /// <summary>
    /// The author approves through ResolveBounty. A rejection does not end the claim; it moves the
    /// job to Disputed with a logged reason, so an admin decides.
    /// </summary>
    public void ReviewClaim(BulletinAgreement job, bool approve, string reason, string actor)
    {
        RequireLocal();
        Require(job, BulletinStage.ClaimPending);
        if (actor != job.Flyer.Author) throw new InvalidOperationException("Only the flyer author can review this claim.");
        if (approve)
        {
            ResolveBounty(job, true, "Author approved the claim", admin: false);
            return;
        }
        reason = reason.Trim();
        if (reason.Length is < 3 or > 500) throw new InvalidOperationException("Give a rejection reason from 3 to 500 characters.");
        job.RejectionReason = reason;
        job.Stage = BulletinStage.Disputed;
        ModerationHistory.Add(new BulletinModerationRecord(job.Flyer.Id, job.Flyer.Title, "Claim sent to admin review", reason, job.Respondent, 0, _clock.GetUtcNow()));
        Changed?.Invoke();
    }
    /// <summary>
    /// Shared by the author's approval and the admin's decision. The claim must still be pending,
    /// the reward must be held, and evidence must be present.
    /// </summary>
    private void ResolveBounty(BulletinAgreement job, bool approve, string reason, bool admin)
    {
        if (!Jobs.Contains(job) || !job.HasPendingClaim || !job.Flyer.RewardHeld || job.Evidence == null)
            throw new InvalidOperationException("This claim has already been resolved or lacks evidence.");
        // Once any claim on this bounty is in review, only an admin may settle claims, so the
        // author cannot approve a competing one first.
        if (!admin && Jobs.Any(j => j.Flyer == job.Flyer && j.Stage == BulletinStage.Disputed))
            throw new InvalidOperationException("An admin must resolve the competing claims under review.");
        var flyer = job.Flyer;
        if (approve)
        {
            // The reward was taken from the author when the bounty was posted, so this credits the
            // hunter only, e.g. a 300-coin bounty adds 300 to the hunter.
            _wallets[job.Respondent] = Available(job.Respondent) + flyer.Price;
            flyer.RewardHeld = false;
            flyer.BountyClosed = true;
            // The first approved claim wins, and every other hunter or pending claimant on the
            // same bounty is cancelled.
            foreach (var other in Jobs.Where(j => j.Flyer == flyer && j != job && (j.HasPendingClaim || j.Stage == BulletinStage.Hunting)))
                other.Stage = BulletinStage.Cancelled;
            job.Stage = BulletinStage.Completed;
            ModerationHistory.Add(new BulletinModerationRecord(flyer.Id, flyer.Title, "Bounty paid", reason, job.Respondent, flyer.Price, _clock.GetUtcNow()));
        }
        else
        {
            job.Stage = BulletinStage.Rejected;
            job.RejectionReason = reason;
            ModerationHistory.Add(new BulletinModerationRecord(flyer.Id, flyer.Title, "Claim rejected", reason, job.Respondent, 0, _clock.GetUtcNow()));
            // When no pending claims remain after a rejection, the bounty closes and its reward
            // goes back to the author.
            if (!Jobs.Any(j => j.Flyer == flyer && j.HasPendingClaim)) CloseBounty(flyer, reason);
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Does nothing for other kinds. It refunds the reward only if still held, so calling it again
    /// does not refund twice.
    /// </summary>
    private void CloseBounty(BulletinFlyer flyer, string reason = "Bounty closed")
    {
        if (flyer.Kind != "Wanted") return;
        if (flyer.RewardHeld)
        {
            _wallets[flyer.Author] = Available(flyer.Author) + flyer.Price;
            flyer.RewardHeld = false;
            ModerationHistory.Add(new BulletinModerationRecord(flyer.Id, flyer.Title, "Bounty refunded", reason, flyer.Author, flyer.Price, _clock.GetUtcNow()));
        }
        flyer.BountyClosed = true;
        foreach (var job in Jobs.Where(j => j.Flyer == flyer && j.Stage == BulletinStage.Hunting)) job.Stage = BulletinStage.Cancelled;
    }

    /// <summary>
    /// Runs RefreshTime first, so a job that has just expired or timed out fails the stage check
    /// instead of going ahead.
    /// </summary>
    private void Require(BulletinAgreement job, BulletinStage stage)
    {
        RefreshTime();
        if (!Jobs.Contains(job) || job.Stage != stage) throw new InvalidOperationException("This action is no longer available.");
    }

    private static void RequireNoCancellation(BulletinAgreement job)
    {
        if (job.PosterCancelled || job.RespondentCancelled) throw new InvalidOperationException("Cancellation is pending. Completion and payment are paused.");
    }

    /// <summary>
    /// A flyer counts as open only until its expiry instant; at exactly ExpiresUtc it is closed.
    /// </summary>
    public bool IsOpen(BulletinFlyer flyer) => !flyer.Removed && !flyer.BountyClosed && _clock.GetUtcNow() < flyer.ExpiresUtc;
    /// <summary>
    /// A flyer is busy while any of its jobs holds coins or has a claim waiting; this blocks
    /// accepting, removing and, in NeedsAction, waiting responses.
    /// </summary>
    public bool HasActiveJob(BulletinFlyer flyer) => Jobs.Any(j => j.Flyer == flyer && (j.HoldsCoins || j.HasPendingClaim));

    /// <summary>
    /// Offline only, since the server applies its own timing. It raises Changed once, and only if
    /// something changed.
    /// </summary>
    public void RefreshTime()
    {
        if (IsLive) return;
        var changed = false;
        // An expired bounty with a claim still waiting stays funded until that claim is settled.
        foreach (var flyer in Flyers.Where(f => f.RewardHeld && _clock.GetUtcNow() >= f.ExpiresUtc
                                                && !Jobs.Any(j => j.Flyer == f && j.HasPendingClaim)))
        {
            CloseBounty(flyer, "Expired without a pending claim");
            changed = true;
        }
        foreach (var job in Jobs)
        {
            // Waiting responses on flyers that closed, were removed or passed expiry become
            // Expired.
            if (job.Stage == BulletinStage.Interested && !IsOpen(job.Flyer))
            {
                job.Stage = BulletinStage.Expired;
                changed = true;
            }
            // A one-sided cancellation left unanswered for 24 hours sends the job to review; e.g.
            // requested at 10:00, it becomes Disputed from 10:00 the next day.
            if (job.Stage is BulletinStage.InProgress or BulletinStage.AwaitingCompletion
                && job.CancellationRequestedUtc is { } requested && _clock.GetUtcNow() >= requested.AddHours(24))
            {
                job.Stage = BulletinStage.Disputed;
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }
    /// <summary>
    /// The &amp;&amp; binds before ||: the job must need the local player's action, or be Disputed
    /// for a moderator. A waiting response then counts only while its flyer is open and has no busy
    /// job.
    /// </summary>
    public bool NeedsAction(BulletinAgreement job)
        => (job.RequiresAction(You) || CanModerate && job.Stage == BulletinStage.Disputed)
        && (job.Stage != BulletinStage.Interested || IsOpen(job.Flyer) && !HasActiveJob(job.Flyer));

    /// <summary>
    /// Picks the job a flyer view should show: only jobs the local player may see, ranked by
    /// needing action, then holding coins or a claim, then waiting or hunting. Authors and
    /// moderators can get any job; a respondent gets only an active one.
    /// </summary>
    public BulletinAgreement? DefaultJob(BulletinFlyer flyer)
        => Jobs.Where(j => j.Flyer == flyer && (flyer.Author == You || CanModerate || j.Respondent == You))
            .OrderByDescending(NeedsAction).ThenByDescending(j => j.HoldsCoins || j.HasPendingClaim)
            .ThenByDescending(j => j.Stage is BulletinStage.Interested or BulletinStage.Hunting)
            .FirstOrDefault(j => flyer.Author == You || CanModerate || j.HoldsCoins || j.HasPendingClaim
                              || j.Stage is BulletinStage.Interested or BulletinStage.Hunting);
    public int ActionRequiredCount => Jobs.Count(NeedsAction);
    public bool IsLive => _api != null;
    /// <summary>
    /// Null while offline; IsLive and every offline/live branch depend on it.
    /// </summary>
    private EvolutionApiService? _api;
    public BulletinPost? ServerNewspaper { get; private set; }
    private bool _serverAdmin;
    /// <summary>
    /// The generation goes up on each session clear; ApplyServer drops snapshots requested under an
    /// older value.
    /// </summary>
    private int _sessionGeneration, _serverBalance, _serverHeld;
    public Guid? SelectedTargetId { get; set; }
    /// <summary>
    /// Switching to live discards all offline flyers, jobs, announcements, records and wallets; the
    /// lists stay empty until the first server snapshot.
    /// </summary>
    public void Connect(EvolutionApiService api) { _api = api; Flyers.Clear(); Jobs.Clear(); Announcements.Clear(); ModerationHistory.Clear(); _wallets.Clear(); Changed?.Invoke(); }
    /// <summary>
    /// Increments the generation first, so any server reply still in flight is ignored instead of
    /// filling the cleared lists.
    /// </summary>
    public void ClearServerSession()
    {
        if (!IsLive) return;
        _sessionGeneration++;
        _serverAdmin = false;
        _serverBalance = _serverHeld = 0;
        Flyers.Clear(); Jobs.Clear(); Announcements.Clear(); ModerationHistory.Clear();
        _media.Clear(); _pendingRequests.Clear();
        ServerNewspaper = null;
        ServerNewspaperPages = [];
        Changed?.Invoke();
    }
    /// <summary>
    /// Live, sends an Interest command with the note; offline, runs Interest with the note as the
    /// message.
    /// </summary>
    public Task InterestAsync(BulletinFlyer flyer, string note = "I'd like to arrange this job.")
        => ExecuteAsync(Command("Interest", flyer, null, note, ""),
            () => Interest(flyer, message: note));
    /// <summary>
    /// If either side has already asked to cancel, this is sent as a confirmation instead of a new
    /// request.
    /// </summary>
    public Task CancelAsync(BulletinAgreement job, bool poster)
        => JobActionAsync(job.PosterCancelled || job.RespondentCancelled ? "ConfirmCancel" : "Cancel", job,
            () => Cancel(job, poster), reason: "Participant requested cancellation");
    public async Task<List<BulletinPlayer>> SearchPlayersAsync(string query, CancellationToken ct = default)
    {
        // Offline search is a case-insensitive substring match over the fixed username list.
        if (_api == null)
            return TargetUsernames.Where(x => x.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(x => new BulletinPlayer(Guid.Empty, x)).ToList();
        var result = await _api.SearchBulletinPlayersAsync(query, ct);
        if (!result.Succeeded) throw new InvalidOperationException(result.Error);
        // A failed search throws with the server's error; a successful reply with no value becomes
        // an empty list.
        return result.Value ?? [];
    }

    /// <summary>
    /// Returns at once if another server call holds the gate. Failures are stored in
    /// ConnectionError and clear the admin flag instead of throwing, and Changed is raised either
    /// way.
    /// </summary>
    public async Task RefreshServerAsync()
    {
        if (_api == null || !await _serverGate.WaitAsync(0)) return;
        try
        {
            var generation = _sessionGeneration;
            var result = await _api.GetBulletinAsync();
            if (!result.Succeeded || result.Value == null) throw new InvalidOperationException(result.Error);
            await ApplyServer(result.Value, generation);
            ConnectionError = "";
        }
        catch (Exception ex)
        {
            ConnectionError = ex.Message;
            _serverAdmin = false;
        }
        finally { _serverGate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Offline, runs the matching local action. Live, fails at once if another call is running, and
    /// lets server errors reach the caller.
    /// </summary>
    public async Task ExecuteAsync(BulletinCommand command, Action preview)
    {
        if (_api == null) { preview(); return; }
        if (!await _serverGate.WaitAsync(0)) throw new InvalidOperationException("An update is already in progress. Please try again.");
        try
        {
            var generation = _sessionGeneration;
            // The request id is emptied before serializing, so the same command always gives the
            // same key whatever id it carried before.
            command.RequestId = Guid.Empty;
            var key = System.Text.Json.JsonSerializer.Serialize(command);
            if (!_pendingRequests.TryGetValue(key, out var requestId))
                _pendingRequests[key] = requestId = Guid.NewGuid();
            command.RequestId = requestId;
            var result = await _api.SendBulletinAsync(command);
            if (!result.Succeeded || result.Value == null) throw new InvalidOperationException(result.Error);
            await ApplyServer(result.Value, generation);
            // The key is dropped only after the snapshot is applied; after a failure it stays, so
            // a retry is sent with the same request id.
            _pendingRequests.Remove(key);
            ConnectionError = "";
        }
        finally { _serverGate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// A job without a server id, or no job at all, is sent with an empty JobId.
    /// </summary>
    public static BulletinCommand Command(string action, BulletinFlyer flyer, BulletinAgreement? job = null, string note = "", string reason = "")
        => new() { Action = action, PostId = flyer.Id, JobId = job?.ServerId ?? Guid.Empty, Note = note, Reason = reason };
    public Task JobActionAsync(string action, BulletinAgreement job, Action preview, string note = "", string reason = "", byte[]? evidence = null)
    {
        var command = Command(action, job.Flyer, job, note, reason);
        // Evidence bytes go as a single base64 image in the command.
        if (evidence != null) command.ImagesBase64 = [Convert.ToBase64String(evidence)];
        return ExecuteAsync(command, preview);
    }

    /// <summary>
    /// Turns a server snapshot into the local lists. Existing flyer, announcement and job objects
    /// are reused by id, so references the UI holds stay valid. All media is fetched before any
    /// list is replaced.
    /// </summary>
    private async Task ApplyServer(BulletinSnapshot state, int generation)
    {
        const long maxCacheBytes = 64L * 1024 * 1024;
        if (generation != _sessionGeneration) return;
        // The signed-in player becomes You. Another player whose name is literally You is shown as
        // "You (player)" so the two cannot be confused.
        string Resolve(Guid id, string fallback) => id == state.PlayerId ? You : fallback == You ? $"{fallback} (player)" : fallback;
        async Task<byte[]?> MediaAsync(string? id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_media.TryGetValue(id, out var cached)) return cached;
            var result = await _api!.GetBulletinMediaAsync(id);
            if (!result.Succeeded || result.Value == null) throw new InvalidOperationException("Could not load a bulletin image. Refresh to retry.");
            var downloaded = Convert.FromBase64String(result.Value.Base64);
            // Before a download is stored, entries are evicted in the dictionary's enumeration
            // order until the total fits under 64 MiB or the cache is empty.
            while (_media.Count > 0 && _media.Values.Sum(x => (long)x.Length) + downloaded.Length > maxCacheBytes)
                _media.Remove(_media.Keys.First());
            return _media[id] = downloaded;
        }
        var medias = new Dictionary<Guid, byte[]?>();
        // Each non-newspaper post shows only its first image.
        foreach (var p in state.Posts.Where(p => p.Kind != "Newspaper")) medias[p.Id] = await MediaAsync(p.Images.FirstOrDefault());
        var jobMedias = new Dictionary<Guid, byte[]?>();
        foreach (var j in state.Jobs) jobMedias[j.Id] = await MediaAsync(j.Evidence);
        var newspaper = state.Posts.FirstOrDefault(p => p.Kind == "Newspaper" && !p.Removed);
        var newspaperPages = new List<byte[]>();
        // Newspaper pages come from the first newspaper post that is not removed.
        if (newspaper != null) foreach (var id in newspaper.Images) { var page = await MediaAsync(id); if (page != null) newspaperPages.Add(page); }
        // The downloads above awaited, so the session may have been cleared meanwhile; in that
        // case the media cache is also emptied and nothing is applied.
        if (generation != _sessionGeneration) { _media.Clear(); return; }
        var flyers = new List<BulletinFlyer>();
        var announcements = new List<BulletinAnnouncement>();
        foreach (var p in state.Posts)
        {
            if (p.Kind is "Event" or "Stream")
            {
                // A reused announcement keeps its first title, times and address; only its image
                // and removed flag follow the server.
                var item = Announcements.FirstOrDefault(a => a.Id == p.Id) ?? new BulletinAnnouncement
                {
                    Id = p.Id, Title = p.Title, Kind = p.Kind, Description = p.Description, StartsUtc = p.StartsUtc, ExpiresUtc = p.ExpiresUtc,
                    StreamUrl = Uri.TryCreate(p.Url, UriKind.Absolute, out var url) ? url : null
                };
                item.Image = medias.GetValueOrDefault(p.Id);
                item.Removed = p.Removed;
                announcements.Add(item);
                continue;
            }
            if (p.Kind == "Newspaper") continue;
            var flyer = Flyers.FirstOrDefault(f => f.Id == p.Id) ?? new BulletinFlyer(p.Id, p.Title, p.Kind, p.Description, p.Terms,
                p.Price, Resolve(p.AuthorId, p.Author), medias.GetValueOrDefault(p.Id), p.ExpiresUtc) { TargetUsername = p.Kind == "Wanted" ? p.Title : null };
            // Removed, reward-held and closed flags are copied from the server onto reused flyers
            // too, while their text and price keep their first values.
            flyer.Removed = p.Removed; flyer.RewardHeld = p.RewardHeld; flyer.BountyClosed = p.Closed;
            flyer.Image = medias.GetValueOrDefault(p.Id);
            flyers.Add(flyer);
        }
        var jobs = new List<BulletinAgreement>();
        foreach (var j in state.Jobs)
        {
            // A job whose post is missing from the flyer list, such as a newspaper or event post,
            // is skipped so it cannot reject the whole snapshot.
            if (flyers.FirstOrDefault(x => x.Id == j.PostId) is not { } flyer) continue;
            var job = Jobs.FirstOrDefault(x => x.ServerId == j.Id) ?? new BulletinAgreement(flyer, Resolve(j.RespondentId, j.Respondent), j.Message) { ServerId = j.Id };
            // A submitted claim maps to ClaimPending. A cancellation request stays InProgress,
            // with the flags below showing who asked. Any stage name the enum does not know
            // becomes Expired.
            job.Stage = j.Stage switch { "ClaimSubmitted" => BulletinStage.ClaimPending, "CancellationRequested" => BulletinStage.InProgress,
                _ => Enum.TryParse<BulletinStage>(j.Stage, out var stage) ? stage : BulletinStage.Expired };
            // CancellationBy is matched against the post author and the respondent, setting at
            // most one flag; finding the post cannot fail, because jobs without a flyer were
            // skipped above.
            job.PosterCancelled = j.CancellationBy == state.Posts.First(p => p.Id == j.PostId).AuthorId;
            job.RespondentCancelled = j.CancellationBy == j.RespondentId;
            job.CancellationRequestedUtc = j.CancellationUtc;
            job.CompletionNote = j.CompletionNote; job.RejectionReason = j.Reason;
            job.Evidence = jobMedias[j.Id];
            jobs.Add(job);
        }
        // The lists are replaced in place, not swapped for new ones, so holders of the Flyers,
        // Jobs and Announcements references see the new contents.
        Flyers.Clear(); Flyers.AddRange(flyers);
        Jobs.Clear(); Jobs.AddRange(jobs);
        Announcements.Clear(); Announcements.AddRange(announcements);
        ModerationHistory.Clear();
        // The record names the player who was paid or refunded, found among the snapshot's
        // respondents and authors.
        string Recipient(Guid? id) => id is not { } player ? "" : Resolve(player, state.Jobs.FirstOrDefault(j => j.RespondentId == player)?.Respondent
            ?? state.Posts.FirstOrDefault(p => p.AuthorId == player)?.Author ?? "");
        // The moderation history is rebuilt from the server decisions; a decision whose post is
        // not in the snapshot is titled Flyer.
        ModerationHistory.AddRange(state.Decisions.Select(d => new BulletinModerationRecord(d.PostId,
            state.Posts.FirstOrDefault(p => p.Id == d.PostId)?.Title ?? "Flyer", d.Action, d.Reason, Recipient(d.RecipientId), d.Coins, d.At)));
        ServerNewspaper = newspaper;
        ServerNewspaperPages = newspaperPages.ToArray();
        // Admin rights and balances come only from the snapshot, so CanModerate and Available
        // follow the server after every refresh.
        _serverAdmin = state.CanModerate;
        _serverBalance = state.Balance; _serverHeld = state.Held;
        Changed?.Invoke();
    }
}

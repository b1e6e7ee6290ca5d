// Stand-in for the Evolution Companion backend: the Bulletin Board (flyers, jobs with coin holds, bounties, event and
// stream ads, the newspaper, moderation), doing the real work on the stand-in's wallets.
using Evolution.Shared.Auth;
using Evolution.Shared.Bulletin;

namespace EvolutionApi;

public sealed partial class StandInState
{
    public readonly List<BulletinPost> BulletinPosts = [];
    public readonly List<BulletinJob> BulletinJobs = [];
    public readonly List<BulletinDecision> BulletinDecisions = [];
    public readonly Dictionary<string, string> BulletinMedia = [];
    public readonly HashSet<Guid> BulletinRequests = [];
}

public static class BulletinRoutes
{
    private static readonly string[] FlyerKinds = ["Lessons", "Service offered", "Help wanted", "Wanted"];

    public static void MapBulletinRoutes(this WebApplication app)
    {
        app.MapGet("api/bulletin", (HttpContext http, StandInState state) =>
        {
            lock (state.Sync) return Results.Ok(Snapshot(state, http.Caller()));
        });

        app.MapPost("api/bulletin/commands", (HttpContext http, StandInState state, BulletinCommand command) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                // A repeated request id was applied already: it gets the current board, not a second action.
                if (!state.BulletinRequests.Contains(command.RequestId))
                {
                    Tick(state);
                    if (Apply(state, caller, command) is { } refusal) return StandInJson.Refuse(StatusCodes.Status400BadRequest, refusal);
                    state.BulletinRequests.Add(command.RequestId);
                }
                return Results.Ok(Snapshot(state, caller));
            }
        });

        app.MapGet("api/bulletin/media/{mediaId}", (StandInState state, string mediaId) =>
        {
            lock (state.Sync)
            {
                return state.BulletinMedia.TryGetValue(mediaId, out var base64)
                    ? Results.Ok(new BulletinMedia(base64))
                    : StandInJson.Refuse(StatusCodes.Status404NotFound, "No such image.");
            }
        });

        app.MapGet("api/bulletin/players", (StandInState state, string? query) =>
        {
            query = (query ?? "").Trim();
            return Results.Ok(query.Length < 2 ? [] : state.Accounts.Where(a => a.Username.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Username).Take(10).Select(a => new BulletinPlayer(a.Id, a.Username)).ToList());
        });
    }

    private static bool CanModerate(StandInAccount account) => AuthorizationPolicies.AdminRoles.Contains(account.Role.ToString());

    /// <summary>
    /// One player's board: every post (removed ones without images), the jobs the player may see, their wallet.
    /// </summary>
    private static BulletinSnapshot Snapshot(StandInState state, StandInAccount viewer)
    {
        Tick(state);
        var moderator = CanModerate(viewer);
        return new BulletinSnapshot
        {
            PlayerId = viewer.Id,
            Username = viewer.Username,
            CanModerate = moderator,
            Balance = state.Balance(viewer),
            Held = state.BulletinJobs.Where(j => j.Held && j.PayerId == viewer.Id).Sum(j => Post(state, j).Price)
                + state.BulletinPosts.Where(p => p.RewardHeld && p.AuthorId == viewer.Id).Sum(p => p.Price),
            Posts = [.. state.BulletinPosts],
            Jobs = [.. state.BulletinJobs.Where(j => moderator || j.RespondentId == viewer.Id || Post(state, j).AuthorId == viewer.Id)],
            Decisions = moderator ? [.. state.BulletinDecisions] : [],
            ServerUtc = DateTimeOffset.UtcNow
        };
    }

    private static BulletinPost Post(StandInState state, BulletinJob job) => state.BulletinPosts.First(p => p.Id == job.PostId);

    private static bool IsOpen(BulletinPost post) => !post.Removed && !post.Closed && DateTimeOffset.UtcNow < post.ExpiresUtc;

    private static bool PendingClaim(BulletinPost post, BulletinJob job) => post.Kind == "Wanted" && job.Stage is "ClaimSubmitted" or "Disputed";

    private static bool Active(StandInState state, BulletinPost post) => state.BulletinJobs.Any(j => j.PostId == post.Id && (j.Held || PendingClaim(post, j)));

    private static void Log(StandInState state, BulletinPost post, BulletinJob? job, StandInAccount? actor, string action, string reason, Guid? recipient, int coins) =>
        state.BulletinDecisions.Add(new(Guid.NewGuid(), post.Id, job?.Id, actor?.Id ?? Guid.Empty, actor?.Username ?? "Bulletin board", action, reason, recipient, coins, DateTimeOffset.UtcNow));

    /// <summary>
    /// Time rules: an expired flyer's waiting responses expire; an expired bounty with no pending claim refunds its
    /// reward; a cancellation request left unanswered for 24 hours goes to staff review.
    /// </summary>
    private static void Tick(StandInState state)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var post in state.BulletinPosts.Where(p => FlyerKinds.Contains(p.Kind) && now >= p.ExpiresUtc))
        {
            foreach (var job in state.BulletinJobs.Where(j => j.PostId == post.Id && j.Stage == "Interested")) job.Stage = "Expired";
            if (post.RewardHeld && !state.BulletinJobs.Any(j => j.PostId == post.Id && PendingClaim(post, j))) CloseBounty(state, post, null, "Expired without a pending claim");
        }
        foreach (var job in state.BulletinJobs.Where(j => j.Stage is "InProgress" or "AwaitingCompletion" && j.CancellationUtc <= now.AddHours(-24)))
            job.Stage = "Disputed";
    }

    /// <summary>
    /// Refunds a bounty's held reward to its author, closes it and stops its hunters.
    /// </summary>
    private static void CloseBounty(StandInState state, BulletinPost post, StandInAccount? actor, string reason)
    {
        if (post.Kind != "Wanted") return;
        if (post.RewardHeld)
        {
            state.Credit(post.AuthorId, post.Price);
            post.RewardHeld = false;
            Log(state, post, null, actor, "Bounty refunded", reason, post.AuthorId, post.Price);
        }
        post.Closed = true;
        foreach (var job in state.BulletinJobs.Where(j => j.PostId == post.Id && j.Stage == "Hunting")) job.Stage = "Cancelled";
    }

    /// <summary>
    /// Pays a bounty claim: the reward goes to the hunter, the bounty closes, the other hunters and claims end.
    /// </summary>
    private static void PayBounty(StandInState state, BulletinPost post, BulletinJob job, StandInAccount actor, string reason)
    {
        state.Credit(job.RespondentId, post.Price);
        post.RewardHeld = false;
        post.Closed = true;
        foreach (var other in state.BulletinJobs.Where(j => j.PostId == post.Id && j != job && (j.Stage == "Hunting" || PendingClaim(post, j)))) other.Stage = "Cancelled";
        job.Stage = "Completed";
        Log(state, post, job, actor, "Bounty paid", reason, job.RespondentId, post.Price);
    }

    /// <summary>
    /// Stores an uploaded image and gives its media id; null when it is not a PNG or JPG of at most 8 MB.
    /// </summary>
    private static string? Store(StandInState state, string base64)
    {
        if (!MarketRoutes.IsPhoto(base64)) return null;
        var id = Guid.NewGuid().ToString("N");
        state.BulletinMedia[id] = base64;
        return id;
    }

    private static void DropImages(StandInState state, BulletinPost post)
    {
        foreach (var id in post.Images) state.BulletinMedia.Remove(id);
        post.Images = [];
        foreach (var job in state.BulletinJobs.Where(j => j.PostId == post.Id && j.Evidence.Length > 0))
        {
            state.BulletinMedia.Remove(job.Evidence);
            job.Evidence = "";
        }
    }

    private static string? Reason(string reason) => reason.Trim().Length is < 3 or > 500 ? "Enter a reason from 3 to 500 characters." : null;

    /// <summary>
    /// Applies one command for the caller; gives the refusal text, or null when it was done.
    /// </summary>
    private static string? Apply(StandInState state, StandInAccount caller, BulletinCommand c)
    {
        var now = DateTimeOffset.UtcNow;
        if (c.Action == "Publish") return Publish(state, caller, c);
        if (state.BulletinPosts.FirstOrDefault(p => p.Id == c.PostId) is not { } post) return "This post no longer exists.";
        var job = state.BulletinJobs.FirstOrDefault(j => j.Id == c.JobId && j.PostId == post.Id);
        var author = post.AuthorId == caller.Id;
        var reason = c.Reason.Trim();
        switch (c.Action)
        {
            case "Interest":
                if (!FlyerKinds.Contains(post.Kind) || author) return "Respond to another player's flyer.";
                if (!IsOpen(post)) return "This flyer has expired.";
                if (state.BulletinJobs.Any(j => j.PostId == post.Id && j.RespondentId == caller.Id && (j.Stage is "Interested" or "Hunting" || j.Held || PendingClaim(post, j)))) return null;
                if (post.Kind == "Wanted" && state.BulletinJobs.Count(j => j.PostId == post.Id && j.Stage is not ("Completed" or "Cancelled" or "Expired" or "Rejected")) >= 5)
                    return "This bounty already has five participating hunters.";
                var requestsHelp = post.Kind is "Help wanted" or "Wanted";
                state.BulletinJobs.Add(new BulletinJob
                {
                    Id = Guid.NewGuid(), PostId = post.Id, RespondentId = caller.Id, Respondent = caller.Username,
                    PayerId = requestsHelp ? post.AuthorId : caller.Id, WorkerId = requestsHelp ? caller.Id : post.AuthorId,
                    Message = c.Note.Trim().Length > 300 ? c.Note.Trim()[..300] : c.Note.Trim(),
                    Stage = post.Kind == "Wanted" ? "Hunting" : "Interested", CreatedUtc = now
                });
                return null;
            case "Remove":
                if (author && reason.Length == 0 && FlyerKinds.Contains(post.Kind))
                {
                    if (post.Removed) return "This flyer is already removed.";
                    if (Active(state, post)) return "Finish or cancel the active job before removing this flyer. Coins held for review must be resolved first.";
                    foreach (var waiting in state.BulletinJobs.Where(j => j.PostId == post.Id && j.Stage == "Interested")) waiting.Stage = "Cancelled";
                    CloseBounty(state, post, caller, "Bounty closed");
                }
                else
                {
                    if (!CanModerate(caller)) return "Only the author or a moderator can remove this post.";
                    if (Reason(reason) is { } bad) return bad;
                    if (post.Removed) return "This post is already removed.";
                    foreach (var each in state.BulletinJobs.Where(j => j.PostId == post.Id))
                    {
                        if (each.Held)
                        {
                            state.Credit(each.PayerId, post.Price);
                            each.Held = false;
                            each.Stage = "Cancelled";
                            Log(state, post, each, caller, "Cancelled and refunded", reason, each.PayerId, post.Price);
                        }
                        else if (each.Stage == "Interested" || PendingClaim(post, each)) each.Stage = "Cancelled";
                    }
                    CloseBounty(state, post, caller, reason);
                    Log(state, post, null, caller, post.Kind switch { "Newspaper" => "Removed newspaper and images", "Event" or "Stream" => "Removed advertisement and image", _ => "Removed flyer and image" }, reason, null, 0);
                }
                post.Removed = true;
                DropImages(state, post);
                return null;
        }
        if (job is null) return "This job no longer exists.";
        var respondent = job.RespondentId == caller.Id;
        switch (c.Action)
        {
            case "Accept":
                if (!author || job.Stage != "Interested") return "This action is no longer available.";
                if (!IsOpen(post)) return "This flyer has expired. Existing jobs can still be finished.";
                if (Active(state, post)) return "Finish or cancel the current job before accepting another person.";
                if (state.FindAccount(job.PayerId) is not { } payer || state.Balance(payer) < post.Price) return "Not enough coins. The job has not started and no coins were held.";
                state.Credit(payer.Id, -post.Price);
                job.Held = true;
                job.Stage = "InProgress";
                return null;
            case "Finish":
                if (job.WorkerId != caller.Id || job.Stage != "InProgress") return "This action is no longer available.";
                if (job.CancellationBy is not null) return "Cancellation is pending. Completion and payment are paused.";
                job.Stage = "AwaitingCompletion";
                return null;
            case "Pay":
                if (job.PayerId != caller.Id || job.Stage != "AwaitingCompletion") return "This action is no longer available.";
                if (job.CancellationBy is not null) return "Cancellation is pending. Completion and payment are paused.";
                state.Credit(job.WorkerId, post.Price);
                job.Held = false;
                job.Stage = "Completed";
                return null;
            case "Cancel" or "ConfirmCancel":
                if (!author && !respondent) return "This job cannot be cancelled here.";
                if (job.Stage is "Interested" or "Hunting")
                {
                    job.Stage = "Cancelled";
                    return null;
                }
                if (job.Stage is not ("InProgress" or "AwaitingCompletion")) return "This job cannot be cancelled here.";
                if (job.CancellationBy is null)
                {
                    job.CancellationBy = caller.Id;
                    job.CancellationUtc = now;
                    return null;
                }
                if (job.CancellationBy == caller.Id) return "You already asked to cancel. The other side has to agree.";
                state.Credit(job.PayerId, post.Price);
                job.Held = false;
                job.Stage = "Cancelled";
                return null;
            case "Dispute":
                if (!author && !respondent || job.Stage is not ("InProgress" or "AwaitingCompletion")) return "Only an active job can be reviewed.";
                job.Stage = "Disputed";
                return null;
            case "SubmitClaim":
                if (!respondent || job.Stage != "Hunting") return "This action is no longer available.";
                if (!IsOpen(post) || !post.RewardHeld) return "This bounty is no longer open.";
                if (c.Note.Trim().Length is < 3 or > 1000) return "Add a completion note from 3 to 1,000 characters.";
                if (c.ImagesBase64.Count != 1 || Store(state, c.ImagesBase64[0]) is not { } evidence) return "A PNG or JPG screenshot is required.";
                job.CompletionNote = c.Note.Trim();
                job.Evidence = evidence;
                job.Stage = "ClaimSubmitted";
                job.SubmittedUtc = now;
                return null;
            case "ApproveClaim":
                if (!author || job.Stage != "ClaimSubmitted" || job.Evidence.Length == 0 || !post.RewardHeld) return "This claim has already been resolved or lacks evidence.";
                if (state.BulletinJobs.Any(j => j.PostId == post.Id && j.Stage == "Disputed")) return "An admin must resolve the competing claims under review.";
                PayBounty(state, post, job, caller, "Author approved the claim");
                return null;
            case "RejectClaim":
                if (!author || job.Stage != "ClaimSubmitted") return "This action is no longer available.";
                if (Reason(reason) is { } badReason) return badReason;
                job.Reason = reason;
                job.Stage = "Disputed";
                Log(state, post, job, caller, "Claim sent to admin review", reason, job.RespondentId, 0);
                return null;
            case "AdminPay" or "AdminRefund":
                if (!CanModerate(caller)) return "Admin or Owner access is required.";
                if (Reason(reason) is { } badAdminReason) return badAdminReason;
                var pay = c.Action == "AdminPay";
                if (PendingClaim(post, job))
                {
                    if (!post.RewardHeld) return "This claim has already been resolved.";
                    if (pay)
                    {
                        PayBounty(state, post, job, caller, reason);
                        return null;
                    }
                    job.Stage = "Rejected";
                    job.Reason = reason;
                    Log(state, post, job, caller, "Claim rejected", reason, job.RespondentId, 0);
                    if (!state.BulletinJobs.Any(j => j.PostId == post.Id && PendingClaim(post, j))) CloseBounty(state, post, caller, reason);
                    return null;
                }
                if (!job.Held) return "This job has no held coins to resolve.";
                var recipient = pay ? job.WorkerId : job.PayerId;
                state.Credit(recipient, post.Price);
                job.Held = false;
                job.Stage = pay ? "Completed" : "Cancelled";
                Log(state, post, job, caller, pay ? "Paid worker" : "Cancelled and refunded", reason, recipient, post.Price);
                return null;
        }
        return "Unknown bulletin action: " + c.Action;
    }

    private static string? Publish(StandInState state, StandInAccount caller, BulletinCommand c)
    {
        var now = DateTimeOffset.UtcNow;
        var title = c.Title.Trim();
        var description = c.Description.Trim();
        var post = new BulletinPost { Id = Guid.NewGuid(), Kind = c.Kind, AuthorId = caller.Id, Author = caller.Username, Title = title, Description = description };
        if (FlyerKinds.Contains(c.Kind))
        {
            var terms = c.Terms.Trim();
            if (title.Length is < 1 or > 80 || description.Length is < 1 or > 600 || terms.Length is < 1 or > 240 || c.Price is < 1 or > 1_000_000)
                return "Add a headline, description, completion terms and a whole-number price from 1 to 1,000,000.";
            if (state.BulletinPosts.Count(p => p.AuthorId == caller.Id && FlyerKinds.Contains(p.Kind) && IsOpen(p)) >= 2)
                return "You already have two active flyers. Remove one or wait for it to expire before posting another.";
            if (c.ImagesBase64.Count > 1) return "A flyer has at most one image.";
            if (c.Kind == "Wanted")
            {
                var bounties = state.BulletinPosts.Where(p => p.Kind == "Wanted" && string.Equals(p.Title, title, StringComparison.OrdinalIgnoreCase)).ToList();
                if (c.TargetId is not { } targetId || state.FindAccount(targetId)?.Username != title) return "Select a username from the suggestions.";
                if (bounties.Any(p => !p.Removed && !p.Closed && (IsOpen(p) || p.RewardHeld || state.BulletinJobs.Any(j => j.PostId == p.Id && PendingClaim(p, j)))))
                    return "This player already has an active or unresolved bounty.";
                if (bounties.Any(p => p.ExpiresUtc > now)) return "This player cannot receive another bounty until 48 hours after their last bounty was posted.";
                if (state.BulletinPosts.Count(p => p.Kind == "Wanted" && IsOpen(p)) >= 5) return "The board already has five active bounties.";
                if (state.Balance(caller) < c.Price) return "Not enough coins to hold the bounty reward.";
            }
            var images = c.ImagesBase64.Select(image => Store(state, image)).ToList();
            if (images.Any(id => id is null)) return "Use a PNG or JPG image of 8 MB or less.";
            if (c.Kind == "Wanted")
            {
                state.Credit(caller.Id, -c.Price);
                post.RewardHeld = true;
            }
            post.Terms = terms;
            post.Price = c.Price;
            post.Images = [.. images.OfType<string>()];
            post.ExpiresUtc = now.AddHours(48);
        }
        else
        {
            if (!CanModerate(caller)) return "Admin or Owner access is required.";
            if (c.Kind == "Newspaper")
            {
                if (title.Length is < 1 or > 60 || c.Issue.Trim().Length is < 1 or > 20 || c.ImagesBase64.Count is < 1 or > 20) return "Add a title, issue number, and 1 to 20 pages.";
                post.Issue = c.Issue.Trim();
                post.ExpiresUtc = now.AddDays(4);
            }
            else if (c.Kind is "Event" or "Stream")
            {
                if (title.Length is < 1 or > 80) return "Enter a title up to 80 characters.";
                if (description.Length > 1000) return "Keep the description to 1,000 characters or fewer.";
                if (c.ImagesBase64.Count != 1) return "Add one poster image.";
                if (c.Kind == "Event")
                {
                    if (c.StartsUtc is not { } starts || c.EndsUtc is not { } ends || ends <= starts) return "Choose an event end time after its start time.";
                    if (ends <= now) return "This event has already ended.";
                    post.StartsUtc = starts;
                    post.ExpiresUtc = ends;
                }
                else
                {
                    if (!Uri.TryCreate(c.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(url.Host) || url.UserInfo.Length > 0)
                        return "Enter a full HTTPS stream address, such as https://www.twitch.tv/channel.";
                    post.Url = url.ToString();
                    post.ExpiresUtc = now.AddHours(48);
                }
            }
            else return "Choose a post type.";
            var images = c.ImagesBase64.Select(image => Store(state, image)).ToList();
            if (images.Any(id => id is null)) return "Use PNG or JPG images of 8 MB or less.";
            post.Images = [.. images.OfType<string>()];
            if (c.Kind == "Newspaper")
            {
                foreach (var old in state.BulletinPosts.Where(p => p.Kind == "Newspaper" && !p.Removed))
                {
                    old.Removed = true;
                    DropImages(state, old);
                }
            }
        }
        state.BulletinPosts.Add(post);
        return null;
    }
}

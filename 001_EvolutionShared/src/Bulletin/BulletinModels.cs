/*
 * Plain data types for a bulletin board, exchanged whole between sides. A snapshot gives one
 * player's view: their balance, held amount and moderation right, plus lists of posts, jobs and
 * decisions. Jobs and decisions point back to a post through PostId, and a decision may also name
 * a job. A command carries one requested change and sends images as base64 text, while a post
 * keeps image ids.
 */
namespace Evolution.Shared.Bulletin;

public sealed class BulletinSnapshot
{
    public Guid PlayerId { get; set; }
    public string Username { get; set; } = "";
    public bool CanModerate { get; set; }
    public int Balance { get; set; }
    public int Held { get; set; }
    public List<BulletinPost> Posts { get; set; } = [];
    public List<BulletinJob> Jobs { get; set; } = [];
    public List<BulletinDecision> Decisions { get; set; } = [];
    public DateTimeOffset ServerUtc { get; set; }
}

public sealed class BulletinJob
{
    public Guid Id { get; set; }
    public Guid PostId { get; set; }
    public Guid RespondentId { get; set; }
    public Guid PayerId { get; set; }
    public Guid WorkerId { get; set; }
    public string Respondent { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Stage is plain text that starts as "Interested", so the type itself does not limit which
    /// stage names appear.
    /// </summary>
    public string Stage { get; set; } = "Interested";
    public string CompletionNote { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool Held { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// The cancellation time and actor are nullable and stay null until something sets them, the
    /// same as SubmittedUtc.
    /// </summary>
    public DateTimeOffset? CancellationUtc { get; set; }
    public Guid? CancellationBy { get; set; }
    public DateTimeOffset? SubmittedUtc { get; set; }
}

/// <summary>
/// An immutable log entry. JobId and RecipientId are nullable for entries that have no job or
/// recipient. Coins is a plain int, and the type does not fix its sign.
/// </summary>
public sealed record BulletinDecision(Guid Id,
    Guid PostId,
    Guid? JobId,
    Guid ActorId,
    string Actor,
    string Action,
    string Reason,
    Guid? RecipientId,
    int Coins,
    DateTimeOffset At);

public sealed record BulletinPlayer(Guid Id, string Username)
{
    /// <summary>
    /// Formatting a player as text gives only the username, not the record's default listing of
    /// members.
    /// </summary>
    public override string ToString() => Username;
}

public sealed record BulletinMedia(string Base64);

/// <summary>
/// One flyer, announcement, newspaper or bounty on the board; Images holds media ids.
/// </summary>
public sealed class BulletinPost
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = "";
    public Guid AuthorId { get; set; }
    public string Author { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Terms { get; set; } = "";
    public string Issue { get; set; } = "";
    /// <summary>
    /// Url is the only nullable string on a post; the other strings default to empty.
    /// </summary>
    public string? Url { get; set; }
    public int Price { get; set; }
    public List<string> Images { get; set; } = [];
    public DateTimeOffset? StartsUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
    public bool Removed { get; set; }
    public bool RewardHeld { get; set; }
    public bool Closed { get; set; }
}

/// <summary>
/// A player's or moderator's action on the board; JobId is Guid.Empty for post-level actions.
/// </summary>
public sealed class BulletinCommand
{
    public Guid RequestId { get; set; }
    public string Action { get; set; } = "";
    public Guid PostId { get; set; }
    public Guid JobId { get; set; }
    public string Note { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Terms { get; set; } = "";
    public int Price { get; set; }
    public Guid? TargetId { get; set; }
    public string Issue { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTimeOffset? StartsUtc { get; set; }
    public DateTimeOffset? EndsUtc { get; set; }
    /// <summary>
    /// These are base64 image data, while BulletinPost.Images holds media ids, so the two lists
    /// cannot be swapped.
    /// </summary>
    public List<string> ImagesBase64 { get; set; } = [];
}

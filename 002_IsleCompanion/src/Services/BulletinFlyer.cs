namespace IsleCompanion.Services;

/// <summary>
/// A single community notice posted to the village bulletin board to sell an item,
/// give one away, or ask for help.
/// </summary>
/// <param name="Id">Identifier of the flyer.</param>
/// <param name="Title">Short headline shown on the card.</param>
/// <param name="Kind">Sell, Give away, Buying, Help wanted, or Wanted.</param>
/// <param name="Description">Free-text details about the item or job.</param>
/// <param name="Terms">Trade conditions, or the reward offered for help.</param>
/// <param name="Price">Evo Coins asked, offered, or paid for the job.</param>
/// <param name="Author">The in-game username of whoever pinned the flyer.</param>
/// <param name="Image">Optional attached photo of the item.</param>
/// <param name="ExpiresUtc">When the flyer leaves the board.</param>
public sealed record BulletinFlyer(
    Guid Id,
    string Title,
    string Kind,
    string Description,
    string Terms,
    int Price,
    string Author,
    byte[] Image,
    DateTimeOffset ExpiresUtc = default)
{
    /// <summary>True while coins are held in escrow against this flyer's reward.</summary>
    public bool RewardHeld { get; internal set; }

    /// <summary>True once a Wanted bounty has a confirmed claim.</summary>
    public bool BountyClosed { get; internal set; }

    /// <summary>For "Wanted" flyers, the only player allowed to tag the target.</summary>
    public string? TargetUsername { get; init; }

    /// <summary>True once the creator removes this flyer.</summary>
    public bool Removed { get; internal set; }

    /// <summary>Raw image bytes attached to the flyer, if the poster added one.</summary>
    public byte[]? Image { get; internal set; } = Image;

    /// <summary>True when the flyer is a request a player wants someone else to carry out.</summary>
    public bool RequestsHelp => Kind is "Help wanted" or "Wanted";

    /// <summary>Human-readable amount such as "450 Evo Coins".</summary>
    public string PriceLabel => RequestsHelp
        ? $"{Price:N0} Evo Coins reward"
        : $"{Price:N0} Evo Coins";

}

/// <summary>
/// One player's expressed interest in a flyer. The coins are held in escrow until
/// staff or the poster confirms the deal has happened in the game.
/// </summary>
/// <param name="flyer">The flyer that was answered.</param>
/// <param name="respondent">Username of the player who tapped "I'm interested".</param>
/// <param name="message">Optional short note from the respondent.</param>
public sealed class BulletinAgreement(BulletinFlyer flyer, string respondent, string message)
{
    /// <summary>Server-assigned identifier of the agreement.</summary>
    public Guid ServerId { get; init; }

    /// <summary>Flyer this agreement belongs to.</summary>
    public BulletinFlyer Flyer { get; } = flyer;

    /// <summary>Username of the player expressing interest.</summary>
    public string Respondent { get; } = respondent;

    /// <summary>Free-text note attached to the agreement.</summary>
    public string Message { get; } = message;

    /// <summary>Note recorded when the work is reported as done.</summary>
    public string CompletionNote { get; internal set; } = "";

    /// <summary>Staff/system reason for a rejected Wanted-bounty claim.</summary>
    public string RejectionReason { get; internal set; } = "";

    /// <summary>Evidence payload attached to a bounty claim.</summary>
    public byte[]? Evidence { get; internal set; }

    /// <summary>True while a Wanted bounty claim awaits review or is disputed.</summary>
    public bool HasPendingClaim => Flyer.Kind == "Wanted" && Stage is BulletinStage.Disputed or BulletinStage.ClaimPending;

    /// <summary>The party who pays for this specific arrangement: the author of a request or a
    /// "Buying" notice, else the respondent.</summary>
    public string Payer => Flyer.RequestsHelp || Flyer.Kind == "Buying" ? Flyer.Author : Respondent;

    /// <summary>The party who performs or supplies in this specific arrangement.</summary>
    public string Worker => Flyer.RequestsHelp || Flyer.Kind == "Buying" ? Respondent : Flyer.Author;

    /// <summary>Lifecycle stage of the arrangement.</summary>
    public BulletinStage Stage { get; internal set; }

    /// <summary>When the opposite party first recorded intent to cancel.</summary>
    public DateTimeOffset? CancellationRequestedUtc { get; internal set; }

    /// <summary>True when the original poster has recorded formal intent to cancel.</summary>
    public bool PosterCancelled { get; internal set; }

    /// <summary>True when the respondent has recorded formal intent to cancel.</summary>
    public bool RespondentCancelled { get; internal set; }

    /// <summary>True while the coins are held awaiting real-world delivery.</summary>
    public bool HoldsCoins => Flyer.Kind != "Wanted" &&
        Stage is BulletinStage.InProgress or BulletinStage.AwaitingCompletion or BulletinStage.Disputed;

    /// <summary>True if the given player has to act on the agreement next.</summary>
    public bool RequiresAction(string player)
    {
        // Completed, Cancelled and Expired are final, and Disputed is left to staff (Status shows
        // "Staff review needed" for it), so no player is asked to act in these stages.
        if (Stage is BulletinStage.Completed or BulletinStage.Cancelled or BulletinStage.Expired or BulletinStage.Disputed)
            return false;

        // Usernames are compared with exact string equality, so a difference in case counts as a
        // different player. If the author also appears as the respondent, they are treated as the
        // author from here on.
        bool author = Flyer.Author == player;
        // Anyone who is neither the poster nor the respondent never has to act on this agreement.
        if (!author && Respondent != player) return false;
        // A recorded intent to cancel takes priority over the stage rules below. The side that has
        // not yet cancelled must respond, and the side that already has waits. If both sides have
        // cancelled, this returns false for both. For example, if the respondent cancels a Help
        // wanted job in AwaitingCompletion, the poster is asked to act even though the stage alone
        // would not flag them.
        if (PosterCancelled || RespondentCancelled)
            return author ? !PosterCancelled : !RespondentCancelled;

        // Interested waits on the poster to accept. AwaitingCompletion waits on the payer to
        // confirm delivery. For a Help wanted flyer the payer is the poster, and for a Sell flyer
        // it is the respondent. ClaimPending waits on the poster to review the evidence. In
        // Hunting, InProgress, Rejected and any other stage, no one is flagged.
        return Stage switch
        {
            BulletinStage.Interested => author,
            BulletinStage.AwaitingCompletion => Payer == player,
            BulletinStage.ClaimPending => author,
            _ => false
        };
    }

    /// <summary>Readable status for the panel.</summary>
    public string Status => Stage switch
    {
        BulletinStage.Hunting => "Pursuing bounty",
        BulletinStage.ClaimPending => "Evidence awaiting review",
        BulletinStage.Rejected => "Claim rejected",
        BulletinStage.Interested => "Interest sent",
        BulletinStage.InProgress => "Job in progress",
        BulletinStage.AwaitingCompletion => "Awaiting customer confirmation",
        BulletinStage.Completed => "Job done",
        BulletinStage.Cancelled => "Cancelled",
        BulletinStage.Expired => "Flyer expired",
        _ => "Staff review needed"
    };
}

/// <summary>Local copy of a completed report/evidence escrow decision.</summary>
public sealed record BulletinModerationRecord(
    Guid FlyerId,
    string Title,
    string Action,
    string Reason,
    string Recipient,
    int Coins,
    DateTimeOffset At);

/*
 * Names the stages a bulletin can be in, each pinned to an explicit integer from 0 to 9.
 */
namespace IsleCompanion.Services;

public enum BulletinStage
{
    Interested = 0,
    InProgress = 1,
    AwaitingCompletion = 2,
    Completed = 3,
    Cancelled = 4,
    Disputed = 5,
    Expired = 6,
    Hunting = 7,
    ClaimPending = 8,
    Rejected = 9
}

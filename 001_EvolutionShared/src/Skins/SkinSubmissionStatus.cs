/*
 * Defines the review states of a skin submission with fixed integer values.
 */
namespace Evolution.Shared.Skins;

public enum SkinSubmissionStatus
{
    Draft = 0,
    PendingReview = 1,
    Approved = 2,
    Rejected = 3
}

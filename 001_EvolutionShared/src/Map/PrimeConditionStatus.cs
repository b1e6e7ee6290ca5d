/*
 * Progress toward prime: ten condition flags, a completed count and eligibility. The count is its
 * own field and is not computed from the flags.
 */
namespace Evolution.Shared.Map;

public sealed class PrimeConditionStatus
{
    public bool[] Conditions { get; set; } = new bool[10];
    public int CompletedCount { get; set; }
    public bool IsEligiblePrime { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
}

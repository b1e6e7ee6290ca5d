/*
 * IsActiveAt is true for any instant strictly before EndsUtc; there is no start bound.
 */
namespace IsleCompanion.Services;

public static class HalloweenDecorationSchedule
{
    public static readonly DateTimeOffset EndsUtc = new(
        year: 2026,
        month: 11,
        day: 15,
        hour: 5,
        minute: 0,
        second: 0,
        offset: TimeSpan.Zero);

    public static bool IsActiveAt(DateTimeOffset now) => now < EndsUtc;
}

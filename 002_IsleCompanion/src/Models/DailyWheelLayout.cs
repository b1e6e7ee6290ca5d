/*
 * Turns prize odds into an ordered ring of wheel slices and converts between a won prize and a
 * rotation angle, at 3.6 degrees per percent. LandingAngle and PrizeAtPointer both rebuild the
 * layout through Slices, so the two agree on where each slice sits.
 */
using Evolution.Shared.Rewards;

namespace IsleCompanion.Models;

public static class DailyWheelLayout
{
    public static DailyWheelSlice[] Slices(DailyWheelPrize[] prizes) => prizes
        .Where(p => p.Percent > 0)
        .SelectMany(p =>
        {
            // Smaller coin prizes get more pieces: 10 coins at 40% becomes eight 5% pieces with
            // midpoints 1/16 to 15/16, and sorting by midpoint interleaves the prizes around the
            // wheel.
            var count = p.Coins switch { 10 => 8, 25 => 7, 50 => 4, 100 => 3, 250 => 2, _ => 1 };
            return Enumerable.Range(0, count).Select(i => (Slice: new DailyWheelSlice(p.Coins, (double)p.Percent / count), Midpoint: (i + .5) / count));
        })
        .OrderBy(p => p.Midpoint).ThenBy(p => p.Slice.Coins).Select(p => p.Slice).ToArray();

    public static double? LandingAngle(DailyWheelPrize[] prizes, DailySpinReceipt receipt)
    {
        var slices = Slices(prizes);
        var matches = Enumerable.Range(0, slices.Length).Where(i => slices[i].Coins == receipt.Coins).ToArray();
        if (matches.Length == 0) return null;
        // The first byte of the receipt id picks among slices with equal coins, so the same
        // receipt always lands on the same copy.
        var index = matches[receipt.Id.ToByteArray()[0] % matches.Length];
        var center = slices.Take(index).Sum(s => s.Percent) + slices[index].Percent / 2d;
        return (360 - center * 3.6) % 360;
    }

    public static int? PrizeAtPointer(DailyWheelPrize[] prizes, double angle)
    {
        // This inverts LandingAngle: an angle of 324 gives -90, then 10, which is the percent
        // position under the pointer.
        var normalized = ((-angle / 3.6 % 100) + 100) % 100;
        var upper = 0d;
        var slices = Slices(prizes);
        foreach (var slice in slices)
        {
            upper += slice.Percent;
            if (normalized < upper) return slice.Coins;
        }
        return slices.LastOrDefault()?.Coins;
    }
}

/*
 * Declares an immutable prize record pairing a coin amount with a percent.
 */
namespace Evolution.Shared.Rewards
{
    public sealed record DailyWheelPrize(int Coins, int Percent);
}

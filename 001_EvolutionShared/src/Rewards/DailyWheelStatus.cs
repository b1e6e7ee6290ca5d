/*
 * Reports a player's wheel state for a day: reset time, whether a spin is allowed, balance, a
 * message, the prize list and the receipt if one exists.
 */
using System;

namespace Evolution.Shared.Rewards
{
    public sealed class DailyWheelStatus
    {
        public string Day { get; set; } = "";
        public DateTimeOffset ResetsUtc { get; set; }
        public bool CanSpin { get; set; }
        public int Balance { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array, so the list is never null unless assigned.
        /// </summary>
        public DailyWheelPrize[] Prizes { get; set; } = Array.Empty<DailyWheelPrize>();
        public DailySpinReceipt? Receipt { get; set; }
    }
}

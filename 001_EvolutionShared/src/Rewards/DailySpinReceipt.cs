/*
 * Records one daily spin award: the request and player ids, Steam id, the day as a string, coins
 * granted and the award time.
 */
using System;

namespace Evolution.Shared.Rewards
{
    public sealed class DailySpinReceipt
    {
        public Guid Id { get; set; }
        public Guid RequestId { get; set; }
        public Guid PlayerId { get; set; }
        public string SteamId { get; set; } = "";
        public string Day { get; set; } = "";
        public int Coins { get; set; }
        public DateTimeOffset AwardedUtc { get; set; }
    }
}

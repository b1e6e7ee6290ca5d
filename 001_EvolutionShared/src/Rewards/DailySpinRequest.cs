/*
 * Carries a spin request's Guid and the day string it targets.
 */
using System;

namespace Evolution.Shared.Rewards
{
    public sealed class DailySpinRequest
    {
        public Guid RequestId { get; set; }
        public string Day { get; set; } = "";
    }
}

/*
 * Holds storage tuning values whose defaults apply on construction: a 75 percent growth minimum,
 * slot prices in coins, slot counts and countdown lengths in seconds.
 */
using System;

namespace Evolution.Shared.Models
{
    public class DinoStorageSettings
    {
        public Guid Id { get; set; }
        public decimal MinimumGrowthPercent { get; set; } = 75m;
        public int StandardSlotPriceCoins { get; set; } = 1000;
        public int MaximumSlots { get; set; } = 12;
        public int StandardSlotCount { get; set; } = 10;
        /// <summary>
        /// The class enforces no relation between MaximumSlots, StandardSlotCount and
        /// FreeStandardSlots.
        /// </summary>
        public int FreeStandardSlots { get; set; } = 1;
        public decimal FlexibleSlotMinimumGrowthPercent { get; set; } = 50m;
        public int FlexibleSlotPriceCoins { get; set; } = 1500;
        public int StorageCountdownSeconds { get; set; } = 10;
        public int ReplacementCountdownSeconds { get; set; } = 10;
        public DateTime LastUpdated { get; set; }
        public Guid? LastUpdatedByPlayerId { get; set; }
    }
}

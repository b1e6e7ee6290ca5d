/*
 * Records one item a player holds, keyed by the player's Guid and a string item id, with its
 * source and acquisition time.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class InventoryItem
    {
        public Guid Id { get; set; }
        public Guid PlayerId { get; set; }
        public string ItemId { get; set; } = string.Empty;
        public InventorySource Source { get; set; }
        public DateTime AcquiredOn { get; set; }
    }
}

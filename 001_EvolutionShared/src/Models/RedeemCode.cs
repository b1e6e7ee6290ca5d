/*
 * Describes one code that grants an item id; the redeemer id and redemption time are nullable,
 * while the creator id and creation time are non-nullable and always hold a value.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class RedeemCode
    {
        public Guid Id                       { get; set; }
        public string Code                   { get; set; } = string.Empty;
        public string ItemId                 { get; set; } = string.Empty;
        public RedeemCodeStatus Status       { get; set; }
        public Guid? RedeemedByPlayerId      { get; set; }
        public DateTime CreatedOn            { get; set; }
        public DateTime? RedeemedOn          { get; set; }
        public Guid CreatedByPlayerId        { get; set; }
    }
}

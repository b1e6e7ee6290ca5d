/*
 * Records one change to a wallet: an int amount, the balance recorded after it, a type, a
 * description and a time.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class WalletTransaction
    {
        public Guid Id { get; set; }
        public Guid WalletId { get; set; }
        public int Amount { get; set; }
        public int BalanceAfter { get; set; }
        public WalletTransactionType Type { get; set; }
        public string Description { get; set; } = string.Empty;
        public DateTime CreatedOn { get; set; }
    }
}

/*
 * Links a store purchase by Guid to a catalog item, wallet transaction and inventory item, with
 * the int price paid, a status, purchase time and an optional refund time.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class StorePurchase
    {
        public Guid Id { get; set; }
        public Guid PlayerId { get; set; }
        public Guid CatalogItemId { get; set; }
        public Guid WalletTransactionId { get; set; }
        public Guid InventoryItemId { get; set; }
        public int PricePaid { get; set; }
        public StorePurchaseStatus Status { get; set; }
        public DateTime PurchasedOn { get; set; }
        public DateTime? RefundedOn { get; set; }
    }
}

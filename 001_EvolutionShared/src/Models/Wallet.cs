/*
 * Holds a player's coin balance as an int, with its last update time.
 */
using System;

namespace Evolution.Shared.Models
{
    public class Wallet
    {
        public Guid Id { get; set; }
        public Guid PlayerId { get; set; }
        public int Balance { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}

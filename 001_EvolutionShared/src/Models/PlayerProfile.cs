/*
 * Stores a player account: a Guid id, a username, a Steam64 id kept as a string, a role, and
 * creation and last-seen times.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class PlayerProfile
    {
        public Guid Id { get; set; }
        public string Username     { get; set; } = string.Empty;
        public string Steam64Id    { get; set; } = string.Empty;
        public Role Role           { get; set; }
        public DateTime CreatedOn  { get; set; }
        public DateTime LastSeen   { get; set; }
    }
}

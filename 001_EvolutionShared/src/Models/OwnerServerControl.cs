/*
 * Defines the data passed for server control: numeric game settings, a status sample, a snapshot
 * pairing state with optional settings and a revision string, and a restart request carrying a
 * request Guid, confirmation flag, settings and revision.
 */
using System;

namespace Evolution.Shared.Models
{
    public sealed class OwnerServerSettings
    {
        public decimal ServerDayLengthMinutes { get; set; }
        public decimal ServerNightLengthMinutes { get; set; }
        public decimal AISpawnInterval { get; set; }
        public decimal GrowthMultiplier { get; set; }
        public decimal AIDensity { get; set; }
        public decimal PlantSpawnMultiplier { get; set; }
    }

    public sealed class OwnerServerStatus
    {
        public DateTimeOffset CheckedUtc { get; set; }
        public DateTimeOffset? LastPlayerUpdateUtc { get; set; }
        /// <summary>
        /// Null lets a status report an unknown player count separately from zero.
        /// </summary>
        public int? PlayerCount { get; set; }
        public bool GameFeedAvailable { get; set; }
    }

    public sealed class OwnerServerControlSnapshot
    {
        /// <summary>
        /// Starts as "unknown" rather than empty, so an unpopulated snapshot still carries a
        /// readable state.
        /// </summary>
        public string State { get; set; } = "unknown";
        public OwnerServerSettings? Settings { get; set; }
        public string Revision { get; set; } = "";
        public string OperationState { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public sealed class OwnerServerRestartRequest
    {
        public Guid RequestId { get; set; }

        public bool Confirmed { get; set; }

        public OwnerServerSettings? Settings { get; set; }
        public string Revision { get; set; } = "";
    }
}

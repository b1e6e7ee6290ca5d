/*
 * Holds one player's request to move a dinosaur in or out of storage, with its type, status,
 * countdown, outcome flags and timestamps. The class has only auto-properties, so any rule tying
 * these fields together is kept by whatever code sets them.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class DinoOperation
    {
        public Guid Id { get; set; }
        public Guid PlayerId { get; set; }
        public Guid? StoredDinoId { get; set; }
        public int SlotNumber { get; set; } = 1;
        /// <summary>
        /// Strings default to empty rather than null, so readers need no null check unless
        /// something assigns null.
        /// </summary>
        public string RemovalIdentity { get; set; } = string.Empty;
        public double StartingWorldX { get; set; }
        public double StartingWorldY { get; set; }
        public double StartingWorldZ { get; set; }
        public string GamePlayerId { get; set; } = string.Empty;
        public DinoOperationType Type { get; set; }
        public DinoOperationStatus Status { get; set; }
        public int CountdownSeconds { get; set; }
        public string ExpectedGameDinoId { get; set; } = string.Empty;
        public string BeforeDeploymentRecord { get; set; } = string.Empty;
        public bool RetrySafeConfirmed { get; set; }
        public bool DispatchRejected { get; set; }
        public bool DispatchStarted { get; set; }
        public bool RemovalConfirmed { get; set; }
        public bool RestoreConfirmed { get; set; }
        public string FailureReason { get; set; } = string.Empty;
        public DateTime RequestedOn { get; set; }
        /// <summary>
        /// Left null unless set, unlike RequestedOn and LastUpdated, which hold DateTime.MinValue
        /// when never assigned.
        /// </summary>
        public DateTime? CountdownStartedOn { get; set; }
        public DateTime? ProcessingStartedOn { get; set; }
        public DateTime? CompletedOn { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}

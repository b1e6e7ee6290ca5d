/*
 * Holds a dinosaur's saved state for a player: its game id, type, growth and vital stats, mutation
 * and skin data kept as strings, a portable record string, a status, timestamps and a slot number.
 */
using System;
using Evolution.Shared.Enums;

namespace Evolution.Shared.Models
{
    public class StoredDino
    {
        public Guid Id { get; set; }
        public Guid PlayerId { get; set; }
        public string GameDinoId { get; set; } = string.Empty;
        public string DinosaurType { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        /// <summary>
        /// A decimal like the growth minimums in DinoStorageSettings, so comparing against them
        /// needs no conversion from double.
        /// </summary>
        public decimal GrowthPercent { get; set; }
        public double Health { get; set; }
        public double Stamina { get; set; }
        public double Hunger { get; set; }
        public double Thirst { get; set; }
        public string MutationSlots { get; set; } = string.Empty;
        public string ParentMutationSlots { get; set; } = string.Empty;
        public string ElderMutationSlotsA { get; set; } = string.Empty;
        public string ElderMutationSlotsB { get; set; } = string.Empty;
        public bool IsPrimeElder { get; set; }
        public string SkinData { get; set; } = string.Empty;
        public string PortableRecord { get; set; } = string.Empty;
        public StoredDinoStatus Status { get; set; }
        public DateTime StoredOn { get; set; }
        public DateTime? ActivatedOn { get; set; }
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Defaults to slot 1, the same default DinoOperation uses.
        /// </summary>
        public int SlotNumber { get; set; } = 1;
    }
}

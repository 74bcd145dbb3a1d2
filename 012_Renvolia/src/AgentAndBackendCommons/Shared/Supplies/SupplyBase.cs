using AgentAndBackendCommons.Shared.Interfaces;
using Renvolia.Diagnostics.Contracts;
using System;

namespace AgentAndBackendCommons.Shared.Supplies
{
    public class SupplyBase : ISupply
    {
        /// <summary>
        /// Value to determine uniquely the supply.
        /// Used to be able to detect some changes.
        /// </summary>
        public string Id { get; set; }

        /// <summary>Value from 0 to 100 depending of the percentage left on the supply.</summary>
        public double? ValuePercent { get; set; }

        /// <summary>Index of the supply,#1 being the first available.</summary>
        public int Index { get; set; }

        /// <summary>Kind of supply.</summary>
        public SupplyKind Kind { get; set; }

        /// <summary>Type of the supply (Toner, Maintenance kit, ...)</summary>
        public SupplyType Type { get; set; }

        /// <summary>Description of the supply.</summary>
        public string Description { get; set; }

        /// <summary>Unit of the <see cref="Level"/> property.</summary>
        public SupplyUnit Unit { get; set; }

        /// <summary>Maximum capacity of the supply.</summary>
        public int? MaxCapacity { get; set; }

        /// <summary>Value of remaining supplies in <see cref="Unit"/>.</summary>
        public int? Level { get; set; }

        /// <summary>Color of the supply.</summary>
        public MarkerColor Color { get; set; }

        /// <summary>Finish of the supply.</summary>
        public MarkerFinish Finish { get; set; }

        /// <summary>Family of the supply.</summary>
        public SupplyFamily Family { get; set; }

        /// <summary>State of the supply.</summary>
        /// <remarks>
        /// Should be set to MissingState if the supply is incorrectly inserted, or no detected.
        /// Should be set to NearlyState if the supply is near to be empty. (prefer if Unit is percentage)
        /// Should be set to EmptyState if the supply is empty.
        /// Should be set to OkState othewise.
        /// </remarks>
        public SupplyState State { get; set; }

        /// <summary>Flag indicating if the device is not perfectly sure of the state of this supply.</summary>
        public bool MaybeState { get; set; }

        /// <summary>If defined, the serial number of the supply.</summary>
        public string SerialNumber { get; set; }

        /// <summary>If defined, the model of the supply.</summary>
        public string Model { get; set; }

        /// <summary>If defined, the installation date for the supply.</summary>
        public DateTime? InstallDate { get; set; }

        /// <summary>If defined, the PageCount value when the supply was installed.</summary>
        public int? PageCountAtInstall { get; set; }

        /// <summary>Flag indicating if the device cannot detect a supply (if the supply is not supported by the device).</summary>
        public bool IsMissing { get; set; }

        public int? RemainingPages { get; set; }

        public int? Yield { get; set; }

        /// <summary>
        /// Stores the percentage left in ValuePercent and returns it, or null when it cannot be
        /// derived. That happens when Level is missing, or when the unit is not percent and
        /// MaxCapacity is null or not positive.
        /// </summary>
        public double? ComputeRemainingPercent()
        {
            if (!Level.HasValue) return ValuePercent = null;

            Contract.Assert(this.Level >= 0);

            // An empty supply reports 0 whatever its unit or capacity.
            if (Level == 0) return ValuePercent = 0;

            // Level is already a percentage here and is returned as is, without checking
            // MaxCapacity.
            if (Unit == SupplyUnit.Percent) return ValuePercent = Level.Value;

            // Rounds to one decimal with halves away from zero: Level 37 of 150 gives 24.666...,
            // which becomes 24.7. A null MaxCapacity fails the > 0 test and falls through to null.
            if (MaxCapacity > 0) return ValuePercent = Math.Round(Level.Value * 100.0 / MaxCapacity.Value, 1, MidpointRounding.AwayFromZero);

            return ValuePercent = null;
        }
    }
}

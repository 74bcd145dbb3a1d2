using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Devices
{
    /// <summary>
    /// All counters are nullable and null when not reported. LifeCount is a lifetime total, while
    /// PowerOnCount starts again after each power on, so the two differ. Status is the packed
    /// sub-unit value: read its Availability and flag properties instead of comparing the int.
    /// </summary>
    public sealed class Marker
    {

        public int Index { get; set; }

        public PrtMarkerMarkTechTc? MarkTech { get; set; }

        public PrtMarkerCounterUnitTc? CounterUnit { get; set; }

        /// <summary>
        /// That value represents the number of printed pages (by mean of impressions).
        /// <para/>
        /// OID: ...X1.1.4.1.1.5
        /// </summary>
        public int? LifeCount { get; set; }

        /// <summary>
        /// Total Impressions since power on.
        /// </summary>
        public int? PowerOnCount { get; set; }

        /// <summary>
        /// For multi-station printers (copiers, color printers, for example),
        /// this object indicates the maximum number of process colorants this
        /// marker can simultaneously support.
        /// Non-station-based printers will report 1.
        /// This value is the maximum number of bits in the prtMarkerSuppliesLevel
        /// object that are used to report status for this marker.
        /// </summary>
        public int? ProcessColorants { get; set; }

        /// <summary>
        /// If this printer supports spot colors, then this
        /// object indicates the total number of spot colorants which this
        /// marker can simultaneously support; otherwise, this object's value
        /// will be zero (0).
        /// </summary>
        public int? SpotColorants { get; set; }

        /// <summary>
        /// This field shows the Critical State for the Marker.
        /// </summary>
        public PrtSubUnitStatusTc? Status { get; set; }
    }
}

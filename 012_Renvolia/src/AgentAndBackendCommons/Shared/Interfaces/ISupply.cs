using AgentAndBackendCommons.Shared.Supplies;
using System;

namespace AgentAndBackendCommons.Shared.Interfaces
{
    /// <summary>
    /// One consumable of a device. Nullable members stay null when no value was read. Unset enum
    /// members read as 0, which for SupplyType and SupplyUnit is not a named member, while
    /// SupplyKind, MarkerColor, SupplyFamily and SupplyState give Unknown and MarkerFinish gives
    /// Standard.
    /// </summary>
    public interface ISupply
    {
        /// <summary>
        /// Identifier of the supply object; we cant use it as the key in serialized dictionary
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Percent of supplies remaining.
        /// </summary>
        double? ValuePercent { get; set; }

        /// <summary>
        /// Number of pages remaining; useful only for markers
        /// </summary>
        int? RemainingPages { get; set; }
        
        /// <summary>
        /// Number of pages per supply
        /// </summary>
        int? Yield { get; set; }

        int Index { get; set; }

        /// <summary>
        /// unknown, other, consumed, filled
        /// </summary>
        SupplyKind Kind { get; set; }

        /// <summary>
        /// OID : prtMarkerSuppliesType or prtMediaPathType
        /// </summary>
        SupplyType Type { get; set; }

        /// <summary>
        /// Free text. This interface enforces no format.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// OID : PrtMarkerSuppliesSupplyUnitTC or PrtMediaPathMaxSpeedPrintUnitTC, PrtMediaUnitTC, PrtMarkerCounterUnitTC, PrtConsoleColorTC
        /// </summary>
        SupplyUnit Unit { get; set; }

        /// <summary>
        /// OID : prtMarkerSuppliesMaxCapacity or prtMediaPathMaxSpeed
        /// </summary>
        int? MaxCapacity { get; set; }

        /// <summary>
        /// OID : prtMarkerSuppliesLevel
        /// </summary>
        int? Level { get; set; }

        /// <summary>
        /// <para>OID : prtMarkerColorantValue</para>
        /// <para>Values specific to Toner Cartdrige</para>
        /// black, cyan, magenta, yellow mapped to corresponding <see cref="MarkerColor" />
        /// </summary>
        MarkerColor Color { get; set; }

        /// <summary>
        /// <para>OID : prtMarkerMarkTech</para>
        /// <para>Values specific to Toner Cartdrige</para>
        /// standard, glossy, matte mapped to corresponding <see cref="MarkerFinish" />
        /// </summary>
        MarkerFinish Finish { get; set; }

        /// <summary>
        /// Internal classification in the Behaviours as supply Family
        /// </summary>
        SupplyFamily Family { get; set; }

        /// <summary>
        /// Deduced state of the device based on its remaining supply values over all supplies.
        /// </summary>
        SupplyState State { get; set; }

        /// <summary>
        /// Indicates that State is totaly defined or deduced
        /// </summary>
        bool MaybeState { get; set; }

        /// <summary>
        /// May be null when the device gives no serial number.
        /// </summary>
        string SerialNumber { get; set; }

        string Model { get; set; }

        /// <summary>
        /// Null means no install date is known, which is distinct from DateTime.MinValue.
        /// </summary>
        DateTime? InstallDate { get; set; }

        /// <summary>
        /// Nullable separately from InstallDate, so either may be known without the other.
        /// </summary>
        int? PageCountAtInstall { get; set; }

        /// <summary>
        /// Indicates that device has missing, failed or inexistent supply
        /// </summary>
        bool IsMissing { get; set; }

        /// <summary>
        /// Recalculate and update <see cref="ValuePercent">remaining supply value</see> based on available values.
        /// <para>Returns new <see cref="ValuePercent">remaining supply value</see>.</para>
        /// <para>Returns NULL if <see cref="ValuePercent">remaining supply value</see> can't be calculated.</para>
        /// </summary>
        double? ComputeRemainingPercent();
    }
}

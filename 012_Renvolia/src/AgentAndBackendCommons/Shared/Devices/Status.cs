using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Devices
{
    /// <summary>
    /// The plain bool flags cannot express "unknown": an unset flag reads false, the same as "no".
    /// CanPrint, CanScan, CanFax and the four state values are nullable, so null there means not
    /// determined.
    /// </summary>
    public sealed class Status
    {

        /// <summary>
        /// Not nullable, like GlobalStatus. If never set, both report their enum's zero value.
        /// </summary>
        public OverallPrinterStatus OverallPrinterStatus { get; set; }

        /// <summary>
        /// The current global status of the device.
        /// </summary>
        public DeviceStatus GlobalStatus { get; set; }

        /// <summary>
        /// Can the device perform a print job
        /// </summary>
        public bool? CanPrint { get; set; }

        /// <summary>
        /// Can the device scan anything
        /// </summary>
        public bool? CanScan { get; set; }

        /// <summary>
        /// Can the device perform faxes.
        /// </summary>
        public bool? CanFax { get; set; }

        /// <summary>
        /// Does the device request service.
        /// </summary>
        public bool ServiceRequested { get; set; }

        /// <summary>
        /// Is the device offline.
        /// </summary>
        public bool Offline { get; set; }

        /// <summary>
        /// Does the device have a jammed paper.
        /// </summary>
        public bool Jammed { get; set; }

        /// <summary>
        /// Is a door open.
        /// </summary>
        public bool DoorOpen { get; set; }

        /// <summary>
        /// Should the device be maintained.
        /// </summary>
        public bool OverduePreventMaint { get; set; }

        /// <summary>
        /// Empty toners of off
        /// </summary>
        public bool MarkerSupplyMissing { get; set; }

        /// <summary>
        /// The status for the device's toner.
        /// </summary>
        public TonerState? TonerState { get; set; }

        /// <summary>
        /// THe status for the device's paper.
        /// </summary>
        public PaperState? PaperState { get; set; }

        /// <summary>
        /// The calculated status for the overal input trays combined.
        /// </summary>
        public InputTrayState? InputTrayState { get; set; }

        /// <summary>
        /// The calculated status for the overal ouput trays combined.
        /// </summary>
        public OutputTrayState? OutputTrayState { get; set; }
    }
}

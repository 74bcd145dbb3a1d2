using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Devices
{
    public sealed class Cover
    {

        public int Index { get; set; }

        /// <summary>
        /// A human-readable description of this group (e.g., 'contains all output devices').
        /// This should include type of device, manufacturer, and perhaps a model number.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Nullable, so a cover whose state was never read stays null rather than taking the enum
        /// default.
        /// </summary>
        public PrtCoverStatusTc? Status { get; set; }
    }
}

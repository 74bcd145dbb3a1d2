using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Devices
{
    public sealed class ConsoleLights
    {
        public int Index { get; set; }

        public int? OnTime { get; set; }

        public int? OffTime { get; set; }

        public PrtConsoleColorTc? Color { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Specifies Console light status information.
        /// Lights 1 through 5 should be aligned with whatever onscreen visual metaphors the system provides.
        /// A non-match between light status and visual metaphors will almost certainly confuse the user.
        /// </summary>
        public bool? IsOn
        {
            // Every comparison with a null time is false, so any missing time yields null, and so
            // do negative times. A steady light (OffTime 0) and a blinking light both count as on.
            // IsBlinking instead treats a missing time as 0 and returns false.
            get
            {
                if (OnTime == 0 && OffTime == 0)
                    return false;
                if (OnTime == 0 && OffTime > 0)
                    return false;
                if (OffTime == 0 && OnTime > 0)
                    return true;

                if (OnTime > 0 && OffTime > 0)
                    return true;

                return null;
            }
        }

        /// <summary>
        /// Specifies Console light status information.
        /// Lights 1 through 5 should be aligned with whatever onscreen visual metaphors the system provides.
        /// A non-match between light status and visual metaphors will almost certainly confuse the user.
        /// </summary>
        public bool IsBlinking => (OnTime ?? 0) > 0 && (OffTime ?? 0) > 0;
    }
}

namespace AgentAndBackendCommons.Shared
{
    /// <summary>
    /// Every flag is nullable. Null means the capability was not determined, which is different
    /// from false (the device lacks it).
    /// </summary>
    public sealed class Capabilities
    {
        /// <summary>Is the device an agregate of multiple devices (MFP: Printer, Scanner, Fax, ...)?</summary>
        public bool? IsMfp { get; set; }

        /// <summary>Can the device print on large sheets paper, such as banners?</summary>
        public bool? IsLargeCapable { get; set; }

        /// <summary>Can the device print in color?</summary>
        public bool? IsColorCapable { get; set; }

        /// <summary>Can the device perform double-sided printings, using two sides of a sheet of paper, and optionally scan double sided jobs?</summary>
        public bool? IsDuplexCapable { get; set; }

        /// <summary>Can the device scan documents?</summary>
        public bool? IsScanCapable { get; set; }

        /// <summary>Can the device send or receive faxes?</summary>
        public bool? IsFaxCapable { get; set; }
    }
}

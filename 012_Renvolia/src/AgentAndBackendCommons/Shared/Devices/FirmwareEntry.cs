/*
 * Pairs a module identifier with a version string. Return builds an entry, and Equals matches two
 * entries only when both strings are equal by ordinal comparison, with two nulls counting as
 * equal.
 */
using System;
using System.Diagnostics;

namespace AgentAndBackendCommons.Shared.Devices
{
    [DebuggerDisplay("{ModuleId}: {Version}")]
    public sealed class FirmwareEntry : IEquatable<FirmwareEntry>
    {
        public string ModuleId { get; set; }

        public string Version { get; set; }

        public static FirmwareEntry Return(string module, string version) => new() { ModuleId = module, Version = version };

        public bool Equals(FirmwareEntry other)
        {
            if (other is null) return false;
            return string.Equals(this.ModuleId, other.ModuleId)
                && string.Equals(this.Version, other.Version);
        }
    }
}

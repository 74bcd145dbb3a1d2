/*
 * Describes one indexed storage area by type, description, allocation unit, size, used amount and
 * allocation failures; no unit conversion happens here.
 */
using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Host
{
    public sealed class Storage
    {
        public int Index { get; set; }

        public StorageType? Type { get; set; }

        public string Description { get; set; }

        public int? AllocationUnit { get; set; }

        public int? Size { get; set; }

        public int? Used { get; set; }

        public int? AllocationFailures { get; set; }
    }
}

/*
 * Describes one disk by access mode, media kind, removability and capacity, each left null when
 * unknown.
 */
using AgentAndBackendCommons.Shared.Enums;

namespace AgentAndBackendCommons.Shared.Host
{

    public sealed class DiskStorage
    {
        public DiscStorageAccess? Access { get; set; }

        public DiskStorageMedia? Media { get; set; }

        public bool? Removable { get; set; }

        public long? Capacity { get; set; }
    }
}

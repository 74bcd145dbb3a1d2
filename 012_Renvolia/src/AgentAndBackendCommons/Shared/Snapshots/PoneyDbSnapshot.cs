/*
 * Carries an identifier, a name and size, page, key, version and tree counters as settable
 * properties. Nothing here computes or checks them, so agreement between the page counts and the
 * file size depends on whoever fills them.
 */
using System;

namespace AgentAndBackendCommons.Shared.Snapshots
{

    public sealed class PoneyDbSnapshot
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public long FileSize { get; set; }

        public long TotalPageCount { get; set; }

        public uint PageSize { get; set; }

        public long AllocatedPageCount { get; set; }

        public long KeyCount { get; set; }

        public long Version { get; set; }

        public int TreeHeight { get; set; }

        public long PageCopies { get; set; }

        public long PageMutations { get; set; }

        public long PageSplits { get; set; }
    }
}

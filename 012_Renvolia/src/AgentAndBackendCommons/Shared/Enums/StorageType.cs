/*
 * Storage kinds numbered 1 to 10; RamDisk is 8 as in DiskStorageMedia, but FloppyDisk is 6 here
 * and 4 there.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum StorageType : int
    {
        Other = 1,

        Ram = 2,

        VirtualMemory = 3,

        FixedDisk = 4,

        RemovableDisk = 5,

        FloppyDisk = 6,

        CompactDisk = 7,

        RamDisk = 8,

        FlashMemory = 9,

        NetworkDisk = 10
    }
}

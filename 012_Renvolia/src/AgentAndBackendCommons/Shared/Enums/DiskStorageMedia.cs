/*
 * Storage media kinds numbered from 1; the default value 0 matches no member here.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum DiskStorageMedia : int
    {
        Other = 1,

        Unknown = 2,

        HardDisk = 3,

        FloppyDisk = 4,

        OpticalDiskROM = 5,

        OpticalDiskWORM = 6,

        OpticalDiskRW = 7,

        RamDisk = 8
    }
}

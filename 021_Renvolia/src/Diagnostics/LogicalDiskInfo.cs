namespace Renvolia.Diagnostics
{
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Win32;

    /// <summary>
    /// Informations sur un disque logique
    /// </summary>
    public struct LogicalDiskInfo
    {
        public long Size { get; set; }
        public long FreeSpace { get; set; }
        public string Name { get; set; }
        public string VolumeName { get; set; }
        public string Description { get; set; }

        /// <summary>Liste les volumes logiques actifs (disques, cd-roms, ...)</summary>
        public static LogicalDiskInfo[] EnumLogicalDisks()
        {
            // Enumeration is entirely delegated to the Win32 helper; this method adds no
            // filtering, ordering or caching of its own.
            return KTL32.EnumLogicalDisksWin32();
        }
    }
}

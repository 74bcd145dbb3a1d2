/*
 * Captures a point-in-time copy of one drive's name, type and readiness and, when the drive is
 * ready, its format, label and byte sizes, all as public fields.
 */
using System.IO;

namespace AgentAndBackendCommons.Shared.Snapshots
{ 
    public sealed class LogicalDiskSnapshot
    {
        public bool IsPrimary;
        public string Name;
        public string Format;
        public string VolumeLabel;
        public long TotalSize;
        public long AvailableFreeSpace;
        public long TotalFreeSpace;
        public DriveType DriveType;
        public bool IsReady;

        public LogicalDiskSnapshot()
        {
        }

        public LogicalDiskSnapshot(DriveInfo ldi)
        {
            Name = ldi.Name;
            // DriveInfo throws IOException when its format, label or sizes are read on a drive
            // that is not ready, so in that case these fields stay null or 0.
            if (ldi.IsReady)
            {
                Format = ldi.DriveFormat;
                VolumeLabel = ldi.VolumeLabel;
                TotalSize = ldi.TotalSize;
                AvailableFreeSpace = ldi.AvailableFreeSpace;
                TotalFreeSpace = ldi.TotalFreeSpace;
            }

            DriveType = ldi.DriveType;
            IsReady = ldi.IsReady;
        }
    }
}

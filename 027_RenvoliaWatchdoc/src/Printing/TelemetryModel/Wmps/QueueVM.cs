/*
 * Queue summary with its type and a Win32 flag, holding both the driver and config ids and the
 * driver's name and version.
 */
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class QueueVM
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public QueueType QueueType { get; set; }
        public bool IsWin32 { get; set; }
        public string DriverId { get; set; }
        public string ConfigId { get; set; }
        public string DriverName { get; set; }
        public string DriverVersion { get; set; }
    }
}

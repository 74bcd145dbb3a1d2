/*
 * Adds a driver name and version to CreateQueueRequest; the inherited ToString leaves both out.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class CreateQueueRequestImport : CreateQueueRequest
    {
        public string DriverName { get; set; }
        public string DriverVersion { get; set; }
    }
}

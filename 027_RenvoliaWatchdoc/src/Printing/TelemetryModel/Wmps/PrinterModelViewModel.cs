/*
 * Entry type for AvailableModels, naming the driver and its version alongside the model name and
 * description.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class PrinterModelViewModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ModelName { get; set; }
        public string DriverName { get; set; }
        public string DriverVersion { get; set; }
    }
}

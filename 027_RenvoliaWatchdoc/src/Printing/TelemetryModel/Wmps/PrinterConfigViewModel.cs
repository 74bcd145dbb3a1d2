/*
 * Entry type for AvailableConfigs, which keeps CompleteId as a value separate from Id.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class PrinterConfigViewModel
    {
        public string CompleteId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}

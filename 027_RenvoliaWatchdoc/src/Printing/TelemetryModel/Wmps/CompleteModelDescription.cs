/*
 * Adds archive and model file paths and supported-model details to the base model description.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record CompleteModelDescription : ModelDescription
    {
        public string ArchiveFilePath { get; set; }

        public string ModelFilePath { get; set; }

        public ModelSupportedInfos ModelSupportedInfos { get; set; }
    }
}

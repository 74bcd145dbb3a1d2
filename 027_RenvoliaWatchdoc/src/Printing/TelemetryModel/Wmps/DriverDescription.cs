/*
 * Pairs a model description with its driver details and prints both in one string.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record DriverDescription
    {
        public ModelDescription ModelDescription { get; set; }

        public ModelInfos ModelInfos { get; set; }

        public override string ToString() => $"DriverDescription(ModelDescription:'{this.ModelDescription}';ModelInfo:'{this.ModelInfos}')"
        ;
    }
}

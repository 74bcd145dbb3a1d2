/*
 * Holds two counts, errors and successes; no total is stored.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class OperationChartValue
    {
        public int ErrorCount { get; set; }
        public int SuccesCount { get; set; }
    }
}

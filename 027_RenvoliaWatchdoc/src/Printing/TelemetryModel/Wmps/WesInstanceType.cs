/*
 * One instance type value with its brand and a flag for whether it is supported.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class WesInstanceType
    {
        public string Value { get; set; }
        public bool IsSupported { get; set; }
        public string Brand { get; set; }
    }
}

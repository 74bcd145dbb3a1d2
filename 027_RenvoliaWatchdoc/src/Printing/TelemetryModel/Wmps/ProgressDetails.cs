/*
 * State of one stage: a value, its ItemProgress and a reason text.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class ProgressDetails
    {
        public string Value { get; set; }
        public ItemProgress Progress { get; set; }
        public string Reason { get; set; }
    }
}

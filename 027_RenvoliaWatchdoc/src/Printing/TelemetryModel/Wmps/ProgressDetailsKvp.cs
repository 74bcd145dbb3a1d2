/*
 * Like ProgressDetails but with a Key, and the progress field is named Advancement instead of
 * Progress.
 */
namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class ProgressDetailsKvp
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public ItemProgress Advancement { get; set; }
        public string Reason { get; set; }
    }
}

/*
 * Option lists for queue settings: groups and pools as Item entries, Wes instance types and
 * entries, suggested tags and a default PNP config, with Errors gathered alongside.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class QueuesConfigs
    {
        public List<Item> Groups { get; set; }
        public List<Item> Pools { get; set; }
        public WesInstanceType[] WesInstanceTypes { get; set; }
        public List<WesLight> Weses { get; set; }
        public List<string> SuggestedTags { get; set; }
        public QueuePnpConfig DefaultQueuePnpConfig { get; set; }
        public List<string> Errors { get; set; }
    }
}

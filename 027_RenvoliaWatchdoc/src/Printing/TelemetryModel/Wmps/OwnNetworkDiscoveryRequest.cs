/*
 * Ranges and BlackList are plain string arrays that nothing here parses; PrintTestPageMode sits
 * alongside them.
 */
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class OwnNetworkDiscoveryRequest
    {
        public string[] Ranges { get; set; }
        public string[] BlackList { get; set; }
        public PrintTestPageMode PrintTestPageMode { get; set; }
    }
}

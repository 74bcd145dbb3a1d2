/*
 * Pairs target servers with address ranges and a test page mode, whose property is named
 * PrintTestPage rather than PrintTestPageMode.
 */
using Renvolia.Watchdoc.Telemetry.Models;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public class QueueDiscoveryRequest
    {
        public WmpsServerModel[] Servers { get; set; }
        public string[] Ranges { get; set; }
        public PrintTestPageMode PrintTestPage { get; set; }
    }
}

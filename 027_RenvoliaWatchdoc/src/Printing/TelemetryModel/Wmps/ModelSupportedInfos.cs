/*
 * Holds a model name, driver version and driver names grouped by key; record equality compares the
 * dictionary by reference.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record ModelSupportedInfos
    {
        public string ModelName { get; set; }

        public string DriverVersion { get; set; }

        public Dictionary<string, List<string>> DriverNames { get; set; }
    }
}

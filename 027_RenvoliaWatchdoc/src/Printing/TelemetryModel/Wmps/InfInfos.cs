/*
 * Holds an INF version, driver names grouped by key, and a path relative to the archive.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
    public sealed record InfInfos
    {
        public string Version { get; set; }

        public Dictionary<string, List<string>> DriverNames { get; set; }

        public string RelativePathToArchive { get; set; }
    }
}

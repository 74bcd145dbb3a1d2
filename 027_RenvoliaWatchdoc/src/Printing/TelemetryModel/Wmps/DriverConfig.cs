/*
 * Pairs a driver name and version with its available configuration names; each starts null until
 * set.
 */
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Printing.TelemetryModel.Wmps
{
	public sealed record DriverConfig
	{
        public string DriverName { get; set; } = null!;
        public string DriverVersion { get; set; } = null!;

        public List<string> AvailableConfigs { get; set; } = null!;
    }
}

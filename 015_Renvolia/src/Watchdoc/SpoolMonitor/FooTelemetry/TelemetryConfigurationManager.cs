/*
 * Declares a public class that has no fields, properties or methods.
 */
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Threading;

namespace Renvolia.Watchdoc.SpoolMonitor.FooTelemetry
{
	public class TelemetryConfigurationManager
	{
	}
}

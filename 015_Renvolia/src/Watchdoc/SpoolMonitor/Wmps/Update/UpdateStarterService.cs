using System.Collections.Immutable;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Printing.TelemetryService;
using Renvolia.Watchdoc.Properties;
using Renvolia.Watchdoc.Printing.Enums;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Watchdoc.SpoolMonitor.Exceptions;
using Renvolia.Watchdoc.SpoolMonitor.Service;
using Renvolia.Watchdoc.SpoolMonitor.Utils;
using Renvolia.Diagnostics;
using Renvolia.Logging.Events;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.OpenPrinting;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels;
using Renvolia.Watchdoc.Printing.WinSpool;
using Renvolia.Watchdoc.Printing.Model;
using Renvolia.Watchdoc.Common.Updates;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Update
{
	/// <summary>
	/// Holds no state. The constructor ignores context.
	/// </summary>
	public class UpdateStarterService
	{
		public UpdateStarterService(WatchdocContext context)
		{
		}
	}
}

/*
 * The constructor accepts a WatchdocContext but does not keep it, so an instance holds no state.
 */
using System.Collections.Immutable;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor.API;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.ScriptModels;

namespace Renvolia.Watchdoc.SpoolMonitor.Wmps.Update
{
	public class UpdateStarterService
	{
		public UpdateStarterService(WatchdocContext context)
		{
		}
	}
}

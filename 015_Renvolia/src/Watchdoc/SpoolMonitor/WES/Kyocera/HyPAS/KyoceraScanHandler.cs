/*
 * Defines a scan handler that adds no behavior of its own: it hands the context, job queue,
 * instance and optional clock to WesScanHandler and inherits all scan handling from it.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS
{
	#region Usings...

	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Serialization.Json;
	using Renvolia.WES;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Queues;
	using Jst = Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using System.Runtime.Caching;
	using NodaTime;
	using Renvolia.WES.Java;
	using Renvolia.WES.Scan;
	using Renvolia.Collections.Caching;
	using Renvolia.WES.Models;

	#endregion

	public class KyoceraScanHandler : WesScanHandler
	{
		public KyoceraScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null)
			: base(ctx, queue, instance, clock)
		{
			
		}
	}
}

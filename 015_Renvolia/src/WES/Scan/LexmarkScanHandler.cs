/*
 * Declares a scan handler that passes its context, queue, instance and optional clock straight to
 * WesScanHandler and adds no members of its own.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using NodaTime;

namespace Renvolia.WES.Scan
{
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.SpoolMonitor;

	public class LexmarkScanHandler : WesScanHandler
	{
		public LexmarkScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, IClock clock = null)
			: base(ctx, queue, instance, clock)
		{
		}
	}
}

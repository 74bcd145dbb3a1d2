/*
 * Sharp scan handling adds nothing of its own. The constructor passes context, queue, instance and
 * the optional clock unchanged to WesScanHandler, which supplies all behaviour.
 */
namespace Renvolia.WES.Sharp.OSA
{
	using System.Xml.XPath;
	using System.Net.Http;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO;
	using Renvolia.Serialization.Xml;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Web.Soap;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Printing;
	using Renvolia.Tools;
	using Renvolia.WES.Scan;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Collections.Caching;

	public sealed class SharpScanHandler : WesScanHandler
	{

		public SharpScanHandler(WatchdocContext ctx, JobQueue queue, WesInstance instance, NodaTime.IClock? clock = null)
			: base(ctx, queue, instance, clock)
		{
		}
	}
}

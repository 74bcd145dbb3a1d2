/*
 * Renders the simulator index page listing printer queues that may be driven by a simulated
 * device, plus a touch test page. Index keeps an enabled queue only when its device session
 * handler carries a WES instance whose type is mapped to true in a fixed table of fake instance
 * types, then passes the list to the view in an IndexViewModel. TouchTest returns a tiny fixed
 * HTML document instead of its view when the request carries either alternative header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;

namespace Renvolia.WES.Simulator
{
	[MvcController(ControllerName = "SimuIndex", VirtualPath = "~/2.0")]
	public class SimulatorIndexController : MvcWebController
	{

		protected Watchdoc.SpoolMonitor.WatchdocContext Watchdoc { get; }

		public SimulatorIndexController(Watchdoc.SpoolMonitor.WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			this.Watchdoc = context;
		}

		[HttpGet]
		public DspResult Index()
		{
			// The filter below treats types mapped to false and types absent from this table
			// alike, since a failed TryGetValue also returns false; only entries set to true let a
			// queue through.
			var canBeSimulated = new Dictionary<InstanceType, bool>
				                     {
					                     { InstanceType.Fake_AGFA, false },
					                     { InstanceType.Fake_AKROPRO, false },
					                     { InstanceType.Fake_BEN_BIJOU, false },
					                     { InstanceType.Fake_BEN_IRIS, false },
					                     { InstanceType.Fake_BEN_RIP, false },
					                     { InstanceType.Fake_BEN_XL, true },
					                     { InstanceType.Fake_BEN_XL_5018, false },
					                     { InstanceType.Fake_BEN_XL_5074, false },
					                     { InstanceType.Fake_BEN_XL_5144, false },
					                     { InstanceType.Fake_BEN_XL_6144, true },
					                     { InstanceType.Fake_CENTROID, false },
					                     { InstanceType.Fake_KM, true },
					                     { InstanceType.Fake_KM_ALPHA_PRO, true },
					                     { InstanceType.Fake_KM_KM500, false },
					                     { InstanceType.Fake_KM_UNI_LINK, true }, // version 2.1.2
					                     { InstanceType.Fake_KONICA, true },
					                     { InstanceType.Fake_KONICA_C300, true },
					                     { InstanceType.Fake_LEXMARK, true },
					                     { InstanceType.Fake_MCS, false }, // ne supporte pas les jobs CANON01 => crash
					                     { InstanceType.Fake_WES4, false },
				                     };

			this.LangPack = "wes";

			// Each check returns false at the first missing link, so an enabled queue whose
			// instance type is Fake_KONICA is kept. A Fake_MCS queue is dropped, as is a queue
			// with no session handler or one whose handler has no WES instance.
			List<JobQueue> queues = this.Watchdoc.EnumPrinterQueues<JobQueue>(false)
				.Where(q =>
				{
					if (!q.IsEnabled) return false;
					// seul les instances déclarant une capacité de simulation acceptent d'être simulées
					var handler = q.DeviceSessionHandler;
					if (handler == null) return false;
					var instance = handler.WesInstance;
					if (instance == null) return false;
					var type = instance.Type;
					if (!canBeSimulated.TryGetValue(type, out bool simu)) return false;
					return simu;
				}).ToList();

			var model = new IndexViewModel
				        		{
											Queues = queues,
				        		};

			return this.View(model);
		}

		[HttpGet]
		public DspResult TouchTest()
		{
			if (this.Request.Headers.Has("X-BC-Use-Alternative") || this.Request.Headers.Has("X-BC-Alternative"))
			{ // on utilise la version alternative de la page !
				var html = "<html><head><META NAME=\"Browser\" CONTENT=\"NetFront\" /></head><body/></html>";
				return this.Html(html);
			}

			return this.View();
		}

	}
}

/*
 * Serves the same SimuIndex pages from the root path, with a looser queue filter than the version
 * under ~/2.0: any enabled queue for which a device session handler can be obtained is listed,
 * whatever its instance type. TouchTest behaves identically, answering either alternative header
 * with a fixed minimal HTML page.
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
	[MvcController(ControllerName = "SimuIndex", VirtualPath = "~/")]
	public class SimulatorIndexControllerV30 : MvcWebController
	{

		protected Watchdoc.SpoolMonitor.WatchdocContext Watchdoc { get; }

		public SimulatorIndexControllerV30(Watchdoc.SpoolMonitor.WatchdocContext context)
		{
			Contract.NotNull(context, nameof(context));
			this.Watchdoc = context;
		}

		[HttpGet]
		public DspResult Index()
		{
			this.LangPack = "wes";

			List<JobQueue> queues = this.Watchdoc.EnumPrinterQueues<JobQueue>(false)
				.Where(q =>
				{
					if (!q.IsEnabled) return false;
					// Only the success of the lookup matters; the handler it returns is not used.
					if (!q.TryGetDeviceSessionHandler(out var handler, false)) return false;
					return true;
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

using System;
#if FULLDEBUG
#endif
using System.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Text;
using Renvolia.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Renvolia.IO;
using Renvolia.Diagnostics.Contracts;
using Renvolia.WES.Scan;
using Renvolia.Web;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.WES.Scan.Controllers;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Kyocera.HyPAS.Controllers
{
	using Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.eSF.Controllers;


	[MvcController(ControllerName = "HyPASScanFile", VirtualPath = "~/3.0/Scan")]
	public class HyPASScanFileController : WesJavaScanFileController
	{
		public HyPASScanFileController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		[HttpPost("/EndSendNoFileNb/{jobId}")]
		public async Task<DspResult> EndSendNoFileNb(string jobId)
		{
			JsonObject jsonInput = Request.GetBodyAsJson().AsObject(true);
			int nbFiles = jsonInput.Get<int>("NbFiles");

			await WesSession.WesScanHandler.ScanTicketManager.UpdateScanTicketAsync(
				jobId,
				t => { t.AllScansStarted = true; },
				Cancellation);

			await WesSession.WesScanHandler.TriggerSendIfNeeded(jobId, CancellationToken.None);

			return DspResult.Success;
		}

		public static readonly string WES_VERSION_HEADER = "X-WES-Version";

		protected override JsonObject MapServices(string jobId, int fileNb)
		{
			if (this.Request.Headers.Contains(WES_VERSION_HEADER))
			{
				return base.MapServices(jobId, fileNb);
			}
			return JsonObject.FromObject(new
			{
				SendFile = ActionUrl(nameof(SendFile), new { jobId = jobId, fileNb = fileNb }),
				ContinueFile = ActionUrl(nameof(SendFile), new { jobId = jobId, fileNb = fileNb }),
				EndSend = ActionUrl(nameof(EndSendNoFileNb), new { jobId = jobId }),
				Cancel = ActionUrl(nameof(Cancel), new { jobId = jobId }),
				SendNextChunk = ActionUrl(nameof(SendNextChunk), new { jobId = jobId, fileNb = fileNb }),
				EndFile = ActionUrl(nameof(EndFile), new { jobId = jobId, fileNb = fileNb }),
				JobId = jobId,
			});
		}
	}
}

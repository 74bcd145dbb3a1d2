/*
 * Exposes the HTTP endpoints a device uses to upload the results of one scan job step by step.
 * BeginSendFile reads the job id and returns a map of service URLs, and every later call returns
 * an updated map, so the device follows those URLs instead of building them. A file is sent whole
 * through SendFile, or in pieces through SendNextChunk and then EndFile, and each piece is stored
 * through the session's WesScanHandler. EndSend marks the ticket as complete and triggers sending,
 * while Cancel deletes the ticket. Unhandled exceptions become WES server error results.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.WES.Scan;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.eSF.Controllers
{

	[MvcController(ControllerName = "JavaScanFile", VirtualPath = "~/3.0/Scan")]
	public class WesJavaScanFileController : WesJavaControllerBase
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCAN", "WesJavaScanFileController");

		/// <summary>
		/// Responses use compact JSON with ISO 8601 dates and enums written as strings.
		/// </summary>
		protected override CrystalJsonSettings JsonSettings => CrystalJsonSettings.JsonCompact.WithIso8601Dates().WithEnumAsStrings();

		/// <summary>
		/// This is null when there is no WES session, and ScanProfiles and Logger below are null in
		/// the same case.
		/// </summary>
		protected WesScanHandler ScanHandler => WesSession?.WesScanHandler;

		protected ScanProfileManager ScanProfiles => ScanHandler?.ScanProfiles;

		protected WesLogger Logger => WesSession?.Logger;

		public WesJavaScanFileController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		protected void DumpJsonResult(DspJsonResult res)
		{
			Logger.DumpDspJsonResult(WesTraceLevel.API, res, Response);
		}

		/// <summary>
		/// Only error results are dumped, and only when a session exists, because Logger is null
		/// without one.
		/// </summary>
		protected override DspResult OnAfterAction(DspResult result, bool wasAborted)
		{
			if (result != null && result.IsError && WesSession != null)
			{
				Logger.DumpDspResponse(WesTraceLevel.API, result, Response);
			}
			return base.OnAfterAction(result, wasAborted);
		}

		/// <summary>
		/// Every unhandled exception is marked handled and turned into a WES server error; the
		/// status passed is default(HttpStatusCode), whose numeric value is 0.
		/// </summary>
		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			handled = true;
			return Error(WesError.ServerError(error), default(HttpStatusCode));
		}

		[HttpPost]
		public async Task<DspResult> BeginSendFile()
		{
			JsonObject jsonInput = Request.GetBodyAsJson().AsObject(true);
			string jobId = jsonInput.Get<string>("Id");

			// File numbering starts at 0, so the first SendFile URL the device receives targets
			// file 0.
			return Json(new { Services = MapServices(jobId, 0) }, JsonSettings);
		}

		[HttpPost("/SendFile/{jobId}/{fileNb}")]
		public async Task<DspResult> SendFile(string jobId, int fileNb)
		{
			string contentType = Request.ContentType;
			string defaultFileName = Request.Headers.Get("X-WD-Filename");
			string extension = await ExtractExtension(contentType, jobId);

			await WesSession.WesScanHandler.NewFileComplete(jobId, defaultFileName, extension, contentType, fileNb, Request.GetBodyAsStream(), Cancellation);

			// After a whole file the URLs move on to fileNb + 1; for example, storing file 2
			// returns URLs for file 3.
			return Json(MapServices(jobId, fileNb + 1), JsonSettings);
		}

		[HttpPost("/SendFile/{jobId}/{fileNb}/NextChunk")]
		public async Task<DspResult> SendNextChunk(string jobId, int fileNb)
		{
			string contentType = Request.ContentType;
			string defaultFileName = Request.Headers.Get("X-WD-Filename");
			string extension = await ExtractExtension(contentType, jobId);

			await WesSession.WesScanHandler.StoreNextChunkAsync(jobId, defaultFileName, extension, contentType, fileNb, Request.GetBodyAsStream(), Cancellation);

			// After a chunk fileNb stays the same, so the next chunk goes to the same file.
			return Json(MapServices(jobId, fileNb), JsonSettings);
		}

		[HttpPost("/SendFile/{jobId}/{fileNb}/EndFile")]
		public async Task<DspResult> EndFile(string jobId, int fileNb)
		{
			string contentType = Request.ContentType;
			string defaultFileName = Request.Headers.Get("X-WD-Filename");
			string extension = await ExtractExtension(contentType, jobId);

			// A failure in EndFile is only logged as a warning, so the device still receives the
			// URLs for fileNb + 1.
			try
			{
				await WesSession.WesScanHandler.EndFile(jobId, fileNb, Cancellation);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"error while calling EndFile {e}");
				}
			}

			return Json(MapServices(jobId, fileNb + 1), JsonSettings);
		}

		[HttpPost("/EndSend/{jobId}")]
		public async Task<DspResult> EndSend(string jobId)
		{
			// The ticket records the file count from the body together with AllScansStarted before
			// sending is triggered.
			int nbFiles = Request.GetBodyAsJson().AsObject(true).Get<int>("NbFiles");

			await WesSession.WesScanHandler.ScanTicketManager.UpdateScanTicketAsync(
				jobId,
				t =>
				{
					t.NbFiles = nbFiles;
					t.AllScansStarted = true;
				},
				Cancellation);

			// The trigger gets CancellationToken.None, so unlike the ticket update it is not bound
			// to this request's Cancellation token.
			await WesSession.WesScanHandler.TriggerSendIfNeeded(jobId, CancellationToken.None);

			return DspResult.Success;
		}

		[HttpPost("/Cancel/{jobId}")]
		public async Task<DspResult> Cancel(string jobId)
		{
			await WesSession.WesScanHandler.ScanTicketManager.DeleteScanTicketAsync(jobId, Cancellation);
			return DspResult.Success;
		}

		/// <summary>
		/// ContinueFile and SendFile resolve to the same URL, and EndSend targets the EndSend
		/// action, which subclasses can redirect by overriding this method.
		/// </summary>
		protected virtual JsonObject MapServices(string jobId, int fileNb)
		{
			return JsonObject.FromObject(new
			{
				SendFile = ActionUrl(nameof(SendFile), new { jobId = jobId, fileNb = fileNb }),
				ContinueFile = ActionUrl(nameof(SendFile), new { jobId = jobId, fileNb = fileNb }),
				EndSend = ActionUrl(nameof(EndSend), new { jobId = jobId }),
				Cancel = ActionUrl(nameof(Cancel), new { jobId = jobId }),
				SendNextChunk = ActionUrl(nameof(SendNextChunk), new { jobId = jobId, fileNb = fileNb }),
				EndFile = ActionUrl(nameof(EndFile), new { jobId = jobId, fileNb = fileNb }),
				JobId = jobId,
			});
		}

		/// <summary>
		/// contentType must match exactly; "image/jpeg" gives ".jpg", and any unknown or null type
		/// falls back to ".pdf".
		/// </summary>
		protected virtual Task<string> ExtractExtension(string contentType, string jobId)
		{
			switch (contentType)
			{
				case "application/pdf":
					return Task.FromResult(".pdf");
				case "image/bmp":
					return Task.FromResult(".bmp");
				case "image/jpeg":
					return Task.FromResult(".jpg");
				case "image/tiff":
					return Task.FromResult(".tiff");
				case "application/vnd.ms-xpsdocument":
					return Task.FromResult(".xps");
				case "text/plain":
					return Task.FromResult(".txt");
				case "application/rtf":
					return Task.FromResult(".rtf");
				case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
					return Task.FromResult(".docx");
				case "text/csv":
					return Task.FromResult(".csv");
				default:
					return Task.FromResult(".pdf");
			}
		}
	}
}

/*
 * Serves one scanned file for download. The GET action checks both ids, asks the scan ticket
 * manager for the file, copies its content into memory and returns it as an attachment under the
 * file's own name and content type. If the manager throws InvalidOperationException, the action
 * logs a warning and answers not found instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.SpoolMonitor;
using Sioux = Renvolia.Diagnostics.SiouxSink;

namespace Renvolia.Watchdoc.DSP.Rest
{
	/// <summary>Serves the scanned files whose links the scan-to-url sender mails (scan-to-url/proxy-root-path)</summary>
	[MvcController(ControllerName = "FilesController")]
	public class FilesController : MvcController
	{
		private static readonly Sioux Sioux = new Sioux("DSP", "FilesController");

		private WatchdocContext Watchdoc { get; }

		public FilesController(WatchdocContext watchdoc)
		{
			Watchdoc = watchdoc;
		}

		[HttpGet("~/api/1.0/files/get")]
		public async Task<DspResult> Get(string ticketId, string fileId)
		{
			// An empty or missing id ends the request before the ticket manager is asked.
			if (string.IsNullOrEmpty(ticketId)) return MissingParameter(nameof(ticketId));
			if (string.IsNullOrEmpty(fileId)) return MissingParameter(nameof(fileId));

			try
			{
				// The file is disposed when this block exits, so its content must be fully read
				// inside the block.
				await using (var file = await Watchdoc.ScanTicketManager.ReadFileMultipleAsync(ticketId, fileId, this.Cancellation))
				{
					// The whole file is buffered, because the attachment result takes a byte
					// array.
					var data = new MemoryStream();
					await file.Content.CopyToAsync(data);
					if (Sioux.IsInfo) Sioux.Info($"Sending scanned file '{fileId}' of scan '{ticketId}' to client at {HttpContext.Connection.RemoteAddress}.");
					return DownloadAsAttachment(file.FileName, data.ToArray(), file.ContentType);
				}
			}
			catch (InvalidOperationException e)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Client at {HttpContext.Connection.RemoteAddress} requested unknown scanned file '{fileId}' of scan '{ticketId}': {e.Message}");
				return NotFound("Scanned File Not Found");
			}
		}
	}

}

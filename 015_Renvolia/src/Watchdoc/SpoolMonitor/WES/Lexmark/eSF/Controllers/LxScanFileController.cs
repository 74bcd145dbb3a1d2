/*
 * Serves scan file uploads on the same routes as the base controller, but takes each file's
 * extension from the format the user chose in the scan ticket rather than from the request's
 * content type.
 */
using System.Threading.Tasks;
using Renvolia.Web.Mvc;
using Renvolia.WES.Lexmark.Scan.Models;
using Renvolia.WES.Scan;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Lexmark.eSF.Controllers
{

	[MvcController(ControllerName = "LexScanFile", VirtualPath = "~/3.0/Scan")]
	public class LxScanFileController : WesJavaScanFileController
	{
		public LxScanFileController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		/// <summary>
		/// contentType is ignored; the ticket for jobId supplies fileFormat, so e_SECURE_PDF gives
		/// .pdf, e_RAW gives .bmp, and any unlisted format falls back to .pdf.
		/// </summary>
		protected override async Task<string> ExtractExtension(string contentType, string jobId)
		{
			ScanTicket ticket = await ScanHandler.ScanTicketManager.GetScanTicketAsync(jobId, Cancellation);
			LxFileFormat fileFormat = ticket.UserSelectedSettings.Get<LxFileFormat>("fileFormat");

			switch (fileFormat)
			{
				case LxFileFormat.e_DOCX:
					return ".docx";
				case LxFileFormat.e_JPEG:
					return ".jpeg";
				case LxFileFormat.e_PDF:
					return ".pdf";
				case LxFileFormat.e_RAW:
					return ".bmp";
				case LxFileFormat.e_RTF:
					return ".rtf";
				case LxFileFormat.e_SECURE_PDF:
					return ".pdf";
				case LxFileFormat.e_TIFF:
					return ".tiff";
				case LxFileFormat.e_TXT:
					return ".txt";
				case LxFileFormat.e_XPS:
					return ".xps";
				default:
					return ".pdf";
			}
		}
	}
}

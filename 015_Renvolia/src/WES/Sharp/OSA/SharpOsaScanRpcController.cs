/*
 * Serves the scan RPC endpoints that a Sharp OSA device uses under ~/Scan/1.0/Rpc, on top of the
 * shared scan RPC base. GetSessionHandler resolves the device session from the deviceId parameter
 * and keeps it in m_osaSession. The methods that talk to the device read that field, so it has to
 * be set before they run. Each device call first loads the OSA preferences from the session's JSON
 * store and passes them along. A scan creates a job on the device (GetNewTicketId), sets its
 * properties so the device POSTs its output to ScanFile, and executes it. ScanNextPage executes
 * that job again and StopScanning closes it.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.Controllers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Watchdoc.SpoolMonitor.WES.Sharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>
	/// This is the device-specific part of the scan RPC flow: the overrides supply the session
	/// lookup, login check, supported settings, constraints, job creation and job start for Sharp
	/// OSA devices.
	/// </summary>
	[MvcController(ControllerName = "OsaScanRpc10", VirtualPath = "~/Scan/1.0/Rpc")]
	public class SharpOsaScanRpcController : ScanRpcControllerBase
	{

		/// <summary>Sioux logger for this class</summary>
		private static readonly SiouxSink Sioux = new("WESSCAN", "SharpOsaScanRpcController");

		/// <summary> OsaSession construit sur le ScanRpcController </summary>
		private SharpOsaSessionHandler m_osaSession { get; set; }

		public SharpOsaScanRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		protected override ValueTask<DspResult> OnBeforeActionAsync(object[] args)
		{
			// m_useHttpStatusCode is a base-class flag, and it is cleared before the base hook is
			// called so that the base step already runs with it off.
			this.m_useHttpStatusCode = false;
			return base.OnBeforeActionAsync(args);
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var request = this.Request;
			string remoteAddress = request.RemoteAddress;

			// deviceId is required, and a missing or empty value throws before any session lookup.
			string text = request.Params["deviceId"];
			if (string.IsNullOrEmpty(text))
			{
				throw new ArgumentException("Missing Parameter", "deviceId");
			}

			// TrimEnd strips every trailing CR and LF, so "dev01\r\n" becomes "dev01" before the
			// lookup.
			text = text.TrimEnd('\r', '\n');
			var session = await SharpOsaHelper.GetSessionHandler(this.Watchdoc, text, remoteAddress, this.Cancellation);
			session.NotifyDeviceActivity(request.VirtualUri, remoteAddress, request.UserAgent, null, null);

			// Makes sure a device record exists, then keeps the session in m_osaSession for the
			// device-facing methods of this request.
			await session.CreateDeviceIfMissingAsync(this.Cancellation);
			m_osaSession = session;
			return session;
		}

		/// <summary>
		/// The token counts as logged in only when the user the device reports equals token.Name as
		/// an exact, case-sensitive string. Missing preferences give false.
		/// </summary>
		internal override async Task<bool> CheckLogin(DspWebRequest req, Authentication.Token token)
		{
			// With no OsaJsonDb the expression yields a completed null task, so the await gives
			// null and follows the same path as absent preferences.
			var prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
			if (prefs == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot check connected user, impossible to retrieve osaPreferences...");
				return false;
			}
			var username = await m_osaSession.OsaDevice.GetLoggedUser(prefs, this.Cancellation);
			return username == token?.Name;
		}

		/// <summary>
		/// ScanHandler caches the supported values, and they are read from the device and stored
		/// only on a cache miss. With missing preferences null is returned and nothing is cached,
		/// so the next call tries the device again.
		/// </summary>
		protected override async Task<Dictionary<string, ScanSettingValues>> GetDeviceSupportedValues()
		{
			var deviceSupportedValues = ScanHandler.GetCachedSupportedValues(false);
			if (deviceSupportedValues == null)
			{
				OsaPreferences? prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
				if (prefs == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot get supported values, impossible to retrieve osaPreferences...");
					return null;
				}
				deviceSupportedValues = await this.m_osaSession.OsaDevice.GetScanAvailableSettingsAsync(prefs, this.Cancellation);
				ScanHandler.SetSupportedValuesCache(deviceSupportedValues);
			}
			return deviceSupportedValues;
		}

		protected override ConstraintSet GetConstraints()
		{
			// The constraint set is built from the Sharp constraint list, keyed by each
			// constraint's Id.
			return new ConstraintSet(SharpConstraintsHelper.GetSharpConstraints().Select(c => new KeyValuePair<string, Constraint>(c.Id, c)));
		}

		/// <summary>
		/// Makes two device calls in order: the job properties first, then execution. The first
		/// failure returns false with an error code (ErrorSubCode preferred over ErrorCode) and the
		/// message. Success returns (true, null, null, null).
		/// </summary>
		protected override async Task<(bool res, string message, string ticketId, JsonObject values)> StartScanning(JsonObject userSelectedSettingsValues, List<SelectedScanProfileDestination> destinations, string ticketId, string hashToken, string fileSimu = null)
		{
			SharpOsaDevice osaDevice = m_osaSession.OsaDevice;
			if (osaDevice == null)
			{
				return (false, $"NoOsaDevice", $"could retrieve osaDevice, cannot start job...", null);
			}
			// UISessionId is taken from the request parameters and identifies the device UI
			// session for both device calls.
			string uiSessionId = this.Request.Params["UISessionId"];
			OsaPreferences? prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
			if (prefs == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot get supported values, impossible to retrieve osaPreferences...");
				return (false, $"NoPrefs", $"could not retrieve osa preferences", null);
			}
			// The device is told to deliver the scanned file by HTTP POST to this controller's
			// ScanFile action. The ticket id serves as both job id and file name, so ScanFile
			// receives the ticket id it needs to look up the ticket.
			OsaScanSettings jobSettings = new()
			{
				CustomizeNextScanDialog = true,
				JobId = ticketId,
				Settings = userSelectedSettingsValues,
				FileName = ticketId,
				TransfertProtocol = OsaTransfert.HTTP,
				HttpDestination = new HttpDestinationSettings()
				{
					Method = "POST",
					Url = HttpContext.GetExternalUrl(ActionUrl("ScanFile", new { deviceId = m_osaSession.Queue.NetPodBoxId, ticketId }))
				},
			};

			var setScanJobPropertiesResult = await osaDevice.SetScanJobProperties(jobSettings, uiSessionId, prefs, this.Cancellation);
			if (!setScanJobPropertiesResult.Success)
			{
				return (false, setScanJobPropertiesResult.ErrorSubCode ?? setScanJobPropertiesResult.ErrorCode, setScanJobPropertiesResult.ErrorMessage, null);
			}

			var executeJobResult = await osaDevice.ExecuteJobAsync(ticketId, "SCAN", uiSessionId, prefs, this.Cancellation);
			// A null result counts as a failure. A non-empty ErrorSubCode is preferred, otherwise
			// ErrorCode is used, which is null when there is no result.
			if (executeJobResult == null || executeJobResult.HasFailed)
			{
				if (executeJobResult == null || string.IsNullOrEmpty(executeJobResult.ErrorSubCode))
				{
					return (false, executeJobResult?.ErrorCode, executeJobResult?.ErrorMessage, null);
				}
				return (false, executeJobResult.ErrorSubCode, executeJobResult.ErrorMessage, null);
			}

			return (true, null, null, null);
		}

		/// <summary>
		/// Receives the POST set up by StartScanning. Each multipart section is passed as one file
		/// to the WES scan handler, under the ticket's base file name.
		/// </summary>
		[HttpPost(Template = "~/{ticketId}/ScanFile")]
		public async Task<DspResult> ScanFile(string ticketId)
		{
			// get the ticket
			var ticket = await this.ScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, this.Cancellation);

			// A body that is not multipart is rejected with BadRequest before any section is read.
			if (!this.Request.IsMultiPart)
			{
				// there should be a multipart in here
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] ScanFile called for id {ticketId} with a non multipart request, cannot process it");
				return DspResult.BadRequest;
			}

			// When the ticket has no base name, each section's own file name is used instead.
			var rootFileName = ticket.BaseFileName;
			var mpr = this.Request.GetAsMultiPartMessage();
			for (int i = 0; i < mpr.Count; i++)
			{
				var mime = mpr.GetSectionContentType(i);
				var extension = ExtractExtension(mime);
				var filename = ExtractFileName(mpr.GetSectionContentDisposition(i));
				// find page number
				int pageNumber = i + 1;

				if (!String.IsNullOrEmpty(filename))
				{ // only for multi page attachment
					var spos = filename.Split('_').Last();
					var dotPos = spos.IndexOf('.');
					// No dot (IndexOf gives -1) or a leading dot (0) means the whole segment is
					// parsed, e.g. "3" from "scan_3".
					if (dotPos <= 0)
					{
						dotPos = spos.Length;
					}

					if (!int.TryParse(spos.Substring(0, dotPos), out pageNumber))
					{
						pageNumber = i + 1;
					}
				}

				var body = mpr.GetSectionBody(i);

				// Each section body gets its own MemoryStream, which is disposed once the awaited
				// NewFileComplete call completes.
				using (var ms = new System.IO.MemoryStream(body))
				{
					await this.WesSession.WesScanHandler.NewFileComplete(ticketId, rootFileName ?? filename, extension, mime, pageNumber, ms, this.Cancellation);
				}
			}

			return Success();
		}

		/// <summary>
		/// Executes the scan job named by JobId in the JSON body again, for the same UI session.
		/// Failures are reported through Error together with the optional callback parameter.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> ScanNextPage()
		{
			string callback = this.Request.Params.AsString("callback");
			var body = this.Request.GetBodyAsJson().AsObject().Get<string>("JobId");
			string uiSessionId = this.Request.Params["UISessionId"];

			var prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
			var osaDevice = m_osaSession.OsaDevice;
			if (osaDevice == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] cannot send ScanNext message, no osaDevice...");
				return Error(Renvolia.WES.Models.WesError.ServerError("NoOsaDevice", "Could not initiate connection with device"), callback, default(HttpStatusCode));
			}
			var makeApiCallResult = await osaDevice.ExecuteJobAsync(body, "SCAN", uiSessionId, prefs, this.Cancellation);
			// A null result counts as a failure, and ErrorSubCode wins over ErrorCode whenever it
			// is not null.
			if (makeApiCallResult == null || makeApiCallResult.HasFailed)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}]");
				return Error(Renvolia.WES.Models.WesError.ServerError(makeApiCallResult?.ErrorSubCode ?? makeApiCallResult?.ErrorCode, makeApiCallResult?.ErrorMessage), callback, default(HttpStatusCode));
			}
			return Success();
		}

		/// <summary>
		/// Requires a JobId in the JSON body, and a missing or empty one returns BadRequest. The
		/// method first tells the device the job's read has ended, then switches the device screen.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> StopScanning()
		{
			var jObject = this.Request.GetBodyAsJson().AsObject();
			var JobId = jObject.Get<string>("JobId");
			if (string.IsNullOrEmpty(JobId))
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] StopScanning called with no jobId, ignoring...");
				return DspResult.BadRequest;
			}
			string uiSessionId = this.Request.Params["UISessionId"];
			var prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
			var osaDevice = m_osaSession.OsaDevice;
			await osaDevice.NotifyReadEnd(JobId, "SCAN", uiSessionId, prefs, this.Cancellation);
			// The target is the Scan action of the OsaWeb30 controller, with the queue's
			// NetPodBoxId as deviceId.
			await osaDevice.ShowAppScreenAsync(this.ActionUrl("Scan", "OsaWeb30", new { deviceId = this.WesSession.Queue.NetPodBoxId }), prefs, this.Cancellation);
			return Success();
		}

		/// <summary>
		/// Takes the text after "filename=" plus one more character (the opening quote). It then
		/// drops the character just before the next ';', or the last character when there is no
		/// ';'. For example, form-data; name="f"; filename="scan_2.pdf" gives scan_2.pdf, and
		/// filename="a.pdf"; x gives a.pdf. Returns null when filename= is absent.
		/// </summary>
		private string ExtractFileName(string contentDisposition)
		{
			Contract.NotNull(contentDisposition, "contentDisposition");

			var pos = contentDisposition.IndexOf("filename=", StringComparison.Ordinal);

			if (pos >= 0)
			{
				var l = contentDisposition.Remove(0, pos + 10);

				l = l.IndexOf(';') > 0 ? l.Substring(0, (l.IndexOf(';') - 1)) : l.Substring(0, (l.Length - 1));

				return l;
			}

			return null;
		}

		/// <summary>
		/// The ticket id is the job id that the device returns from CreateJobAsync for a SCAN job
		/// in the current UI session. It is null when the preferences cannot be loaded.
		/// </summary>
		protected override async Task<string> GetNewTicketId()
		{
			var prefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences?>(default));
			if (prefs == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Cannot create job on device, could not retrieve osa preferences...");
				return null;
			}
			return await m_osaSession.OsaDevice.CreateJobAsync("SCAN", this.Request.Params["UISessionId"], prefs, this.Cancellation);
		}

		protected override string GetModelsNamespace()
		{
			return "Renvolia.WES.Sharp.OSA.Models";
		}

		/// <summary>
		/// Maps a section's content type to the extension passed to NewFileComplete. Only exact,
		/// case-sensitive matches count, and any other value, null included, gives ".pdf".
		/// </summary>
		protected string ExtractExtension(string contentType)
		{
			switch (contentType)
			{
				case "image/tiff":
					return ".tiff";

				case "image/jpeg":
					return ".jpg";

				case "application/pdf":
					return ".pdf";

				case "application/octet-stream":
					return ".xps";

				case "application/msword":
					return ".rtf";

				case "text/plain":
					return ".txt";

				case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
					return ".docx";

				case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
					return ".xlsx";

				case "application/vnd.openxmlformats-officedocument.presentationml.presentation":
					return ".pptx";

				default:
					return ".pdf";
			}
		}
	}
}

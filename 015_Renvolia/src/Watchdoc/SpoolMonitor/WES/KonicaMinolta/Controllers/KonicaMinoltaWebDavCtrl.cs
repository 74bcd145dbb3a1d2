using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.WES;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using Renvolia.WES.Scan;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.WebDav;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.KonicaMinolta.Controllers
{
	/// <summary>
	/// WebDav endpoint that Konica Minolta devices push scans to. The queue id comes from the
	/// request path and the scan ticket id from the folder holding each file.
	/// </summary>
	[Controller("KMWebDavCtrl", VirtualPath = "~/Files")]
	public class KonicaMinoltaWebDavCtrl : WebDavController
	{
		/// <summary>
		/// Warnings and errors go here; per-request dumps go through the session's Logger at
		/// TRACE_LEVEL.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WESSCAN", "KMWebDavCtrl");
		private static readonly WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

		#region Properties...

		protected WatchdocContext Watchdoc { get; }

		protected WesDeviceSessionHandler WesSession { get; set; }

		protected string QueueId => WesSession?.QueueId;

		protected WesLogger Logger => WesSession?.Logger;

		#endregion Properties...

		#region Constructor...

		public KonicaMinoltaWebDavCtrl(WatchdocContext watchdoc)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));
			this.Watchdoc = watchdoc;
		}

		#endregion Constructor...

		protected override async Task<DspResult> OnBeforeAction()
		{
			// String.Split keeps a leading empty token, so "/Files/Q1/..." splits as "", "Files",
			// "Q1", ... and the queue id is always the third token.
			var tokens = this.Context.VirtualUri.Split('/');
			// Fewer than three tokens leaves no queue id, so the session can't be resolved.
			if (tokens.Length < 3)
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Received WebDav request with invalid URI from {this.Request.RemoteAddress}, could not retrieve queueId"); }
				// because we have to return something (and because we have no right at all to this
				// spool) we return the not found result
				return DspResult.NotFound;
			}

			var queueId = tokens[2];
			// because we get the session handle from the queueId itself
			var session = WesSession = await KMHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation);
			// Logger is read through WesSession, so this must come after the session lookup.
			this.Logger.DumpRequest(TRACE_LEVEL, this.Request);

			// The NotFound branch above is the only early answer this hook gives.
			return null;
		}

		protected override Task<DspResult> OnAfterAction(DspResult result, bool wasAborted)
		{
			this.Logger.DumpDspResponse(TRACE_LEVEL, result, this.Response);
			return base.OnAfterAction(result, wasAborted);
		}

		#region WebDav dispatching...

		///<summary>Answers to an OPTION query, which the server uses to determine the MIME type of a URL?</summary>
		public override Task<DspResult> OptionsRequest()
		{
			// Only these three verbs are handled; every other override below answers
			// MethodNotAllowed, so keep this list in step with them.
			this.Response.Headers.Add("Allow", "OPTIONS, PUT, PROPFIND");
			this.Response.Headers.Add("DAV", "1");

			return Task.FromResult((DspResult) DspResult.Success);
		}

		///<summary>Answers to a user request which asks for the properties of a folder (file)?</summary>
		public override Task<DspResult> PropFindRequest()
		{
			string data;

			// An empty FileName means the folder itself was queried. It is described as a
			// collection so the device can PUT into it; a file gets an empty resourcetype.
			if (string.IsNullOrEmpty(this.FileName))
			{
				// Answer the folder call
				data = string.Format
				(
					"<?xml version=\"1.0\"?><D:multistatus xmlns:D=\"DAV: \"><D:response><D:href>{0}://{1}:{2}{3}</D:href><D:propstat><D:prop><D:resourcetype><D:collection/></D:resourcetype></D:prop></D:propstat></D:response></D:multistatus>",
					this.Request.Scheme, this.Request.LocalAddress, this.Request.LocalEndPoint.Port, this.Request.Uri
				);
			}
			else
			{
				// Answer the file call
				data = string.Format
				(
					"<?xml version=\"1.0\"?><D:multistatus xmlns:D=\"DAV: \"><D:response><D:href>{0}://{1}:{2}{3}</D:href><D:propstat><D:prop><D:resourcetype/></D:prop></D:propstat></D:response></D:multistatus>",
					this.Request.Scheme, this.Request.LocalAddress, this.Request.LocalEndPoint.Port, this.Request.Uri
				);
			}

			//Return the answer
			return Task.FromResult((DspResult) new DspXmlResult(data, null, null, MultiStatus));
		}

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> PropPatchRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> MkColRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> GetRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> HeadRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> PostRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> DeleteRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> CopyRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Not allowed on the scan folder (see <see cref="OptionsRequest"/>).</summary>
		public override Task<DspResult> MoveRequest() => Task.FromResult((DspResult) DspResult.MethodNotAllowed);

		///<summary>Receives a scan (webDav put).</summary>
		public override Task<DspResult> PutRequest()
		{
			// in the XeroxSpoolMonitor this was in the OnBeforeAction
			// we moved it there to be able to read the request body fully

			if (base.Request.HasBody == false)
			{//somebody is probably trying to communicate on this folder -> ignore
				// A PUT with no body gets a success and no processing.
				return Task.FromResult((DspResult) DspResult.Success);
			}

			if (string.IsNullOrEmpty(this.FileName))
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Queue[{this.QueueId}] received WebDav request with no fileName..."); }
				return Task.FromResult((DspResult) DspResult.BadRequest);
			}
			// The folder name is the scan ticket id, so a PUT straight into the root can't be
			// matched to a ticket.
			if (string.IsNullOrEmpty(this.LastFolderName))
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Queue[{this.QueueId}] received WebDav request with no folderName..."); }
				return Task.FromResult((DspResult) DspResult.BadRequest);
			}

			var ticketCode = this.LastFolderName;
			var fileName = this.FileName;

			// The extension picks the handler and is matched case-insensitively. Only .kmcf and
			// .end bodies are parsed as XML; anything else is passed on as a raw stream.
			if (fileName.EndsWith(".kmcf", StringComparison.OrdinalIgnoreCase))
			{// meta file containing scan parameters

				var xmlText = base.Request.GetBodyAsXml();

				return ProcessKmcfFile(ticketCode, fileName, xmlText);
			}
			else if (fileName.EndsWith(".end", StringComparison.OrdinalIgnoreCase))
			{// idk what this file is, but it seems to follow to each scan

				var xmlText = base.Request.GetBodyAsXml();

				return ProcessEndFile(ticketCode, fileName, xmlText);
			}
			else
			{// Process scan quartz output file
				return ProcessScanOutputFile(ticketCode, fileName, base.Request.GetBodyAsStream());
			}
		}

		/// <summary>Receive a kmcf scan meta file, and updates the scanTicket.</summary>
		public async Task<DspResult> ProcessKmcfFile(string ticketId, string fileName, XmlDocument kmcfXml)
		{
			// Every value stays null unless the control file supplies it, and a null value is
			// never written into the hal log. Only ControlFile2 fills the numeric ones.
			string jobId = null;
			int? scanSideNumber = null;
			int? nbPages = null;
			int? fileTypeSetting = null;
			int? colorSetting = null;
			int? duplex = null;
			string title = null;

			var ticket = await this.WesSession.WesScanHandler.ScanTicketManager.GetScanTicketAsync(ticketId, this.Cancellation);
			// An unknown ticket throws instead of returning a result.
			if (ticket == null)
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Queue[{this.QueueId}] reveived kmcf scan meta file for unknown scanTicket[{ticketId}], dropping scan..."); }
				throw new InvalidOperationException("unknown scan ticket[" + ticketId + "]");
			}

			string newStatus;
			// Holds only the fields to change. QueueId is always written, whatever the root
			// element is.
			var ticketChanges = new JsonObject();

			ticketChanges.Set(Renvolia.WES.Scan.ScanTicket.Tokens.QueueId, this.QueueId);

			// parse xml contents and update ticket if needed...
			newStatus = ticket.Status; //by default we dont update status...

			// A document with no root element leaves the status unchanged; only the queue id and
			// the hal log are written.
			if (kmcfXml.DocumentElement != null)
			{
				if (kmcfXml.DocumentElement.Name == "ControlFile1")
				{
					jobId = GetStringValue(kmcfXml.DocumentElement, "JobID");
					newStatus = "ControlFile1";
					ticketChanges.Set(Renvolia.WES.Scan.ScanTicket.Tokens.Status, newStatus);
					//NOTE : we dont log the '.kmcf' message in this method for now
				}
				else if (kmcfXml.DocumentElement.Name == "ControlFile2")
				{
					newStatus = "ControlFile2";
					ticketChanges.Set(Renvolia.WES.Scan.ScanTicket.Tokens.Status, newStatus);

					scanSideNumber = GetIntValue(kmcfXml.DocumentElement, "ScanSideNumber");
					nbPages = GetIntValue(kmcfXml.DocumentElement, "SendFileNumber");
					if (nbPages != null) { ticketChanges.Set(Renvolia.WES.Scan.ScanTicket.Tokens.NbFiles, nbPages); }
					// Depth 2 reads the first child of the first child: "<Tag><V>2</V></Tag>"
					// yields "2".
					fileTypeSetting = GetIntValue(kmcfXml.DocumentElement, "FileTypeSetting", 2);
					colorSetting = GetIntValue(kmcfXml.DocumentElement, "ColorSetting", 2);
					duplex = GetIntValue(kmcfXml.DocumentElement, "Duplex", 2);
					// Several FileName nodes are accepted here, and the first one wins.
					title = GetStringValue(kmcfXml.DocumentElement, "FileName", 1, true);

					//check user token
					var fileHashToken = GetStringValue(kmcfXml.DocumentElement, "hashtoken");
					var scanHashToken = ticket.HashToken;

					bool tokenInvalid = false;

					// A missing token counts as invalid just like a mismatch. The comparison is
					// ordinal and case-sensitive.
					if (string.IsNullOrEmpty(fileHashToken))
					{
						if (Sioux.IsError) { Sioux.Error($"Could not process scan because we couldnt find hashToken in ControlFile2."); }
						tokenInvalid = true;
					}
					else if (!string.Equals(fileHashToken, scanHashToken))
					{
						//that is when the kmcf file was not generated by the driver with "job ticket send hashtoken" activated
						if (Sioux.IsError) { Sioux.Error("Could not process scan because hashToken in file ControlFile2 does not match expected hashToken stored in scanTicket"); }
						tokenInvalid = true;
					}

					if (tokenInvalid)
					{//we fail only now because KM MFPs do not wait for the response to close
					 //thus will still receive the .kmcf files
					 //if we do not delete the ticket here, the status will be changed to user auth error
					 //and we will erase the printJob ID
					 //so we end up with an ERROR again when a valid file (ControlFile2) is received by the server

						newStatus = "UserTokenError";
						ticketChanges.Set(Renvolia.WES.Scan.ScanTicket.Tokens.Status, newStatus);
						// The error status is persisted before answering. The hal log is left
						// untouched and the ticket is not completed.
						await this.WesSession.WesScanHandler.ScanTicketManager.UpdateScanTicketAsync(ticketId, ticketChanges, this.Cancellation);
						return DspResult.BadRequest;
					}
				}
			}

			// Starts from the entry already on the ticket, so the JobId stored by ControlFile1
			// survives the later ControlFile2 update.
			var halLog = ticket.Get<JsonObject>(Renvolia.WES.Scan.ScanTicket.Tokens.HalLogEntry, false) ?? new JsonObject();

			// This default is replaced below when ControlFile2 carries a FileName.
			halLog.Set("Title", fileName); // this is the name that will be reported as the Quartz source file.

			if (!String.IsNullOrEmpty(jobId))
			{
				halLog.Set("JobId", jobId);
			}
			if (fileTypeSetting != null)
			{
				halLog.Set("Application", fileTypeSetting);
			}
			if (scanSideNumber != null)
			{
				halLog.Set("LogicalPages", scanSideNumber);
			}
			if (!String.IsNullOrEmpty(title))
			{
				halLog.Set("Title", title);
			}

			if (colorSetting != null)
			{
				// ColorSetting 1 means color. Only then is ColorPages set, to the scanned side
				// count.
				bool isColor = colorSetting == 1;
				if (isColor)
				{
					halLog.Set("ColorPages", scanSideNumber);
				}
				halLog.Set("IsColor", isColor);
			}
			if (duplex != null)
			{
				// Duplex 1 means duplex; any other number is stored as false.
				bool isDuplex = duplex == 1;
				halLog.Set("IsDuplex", isDuplex);
			}

			// The whole hal log object is written back, not just the keys set above.
			ticketChanges.Set(Renvolia.WES.Scan.ScanTicket.Tokens.HalLogEntry, halLog);

			// attempt to update the ticket...
			var ok = await this.WesSession.WesScanHandler.ScanTicketManager.UpdateScanTicketAsync(ticketId, ticketChanges, this.Cancellation);

			// Only ControlFile2 completes the ticket. ControlFile1 just records the job id and
			// status.
			if (newStatus == "ControlFile2")
			{
				//we receive the control file 2, this mean we have all info about the printjob and we can finally validate it:
				await this.WesSession.WesScanHandler.MarkTicketAsComplete(ticketId, this.Cancellation);
			}

			return DspResult.Success;
		}

		/// <summary>Receives a kmcf scan end messages, an we do nothing for now.</summary>
		public Task<DspResult> ProcessEndFile(string ticketId, string fileName, XmlDocument endXml)
		{
			// The .end file is acknowledged without being read.
			return Task.FromResult((DspResult) DspResult.Success);
		}

		/// <summary>Process the Quartz files.</summary>
		public async Task<DspResult> ProcessScanOutputFile(string ticketId, string fileName, Stream content)
		{
			// Default page number, kept when the name doesn't split into exactly three parts.
			int pageNum = 1;
			//we cant know that info for sure for MRC files, so we just assume it has no importance

			var strs = fileName.Split(new char[] { '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
			// "scan_3.pdf" splits into "scan", "3", "pdf" and gives page 3. A non-numeric middle
			// part makes TryParse set pageNum to 0.
			if (strs.Length == 3) { int.TryParse(strs[1], out pageNum); }

			// Path.GetExtension includes the dot, e.g. ".pdf", and returns an empty string when
			// there is no extension.
			await WesSession.WesScanHandler.NewFileComplete(ticketId, fileName, Path.GetExtension(fileName), null, pageNum, content, this.Cancellation);

			// ok => J'en suis pas spécialement fier, mais dans la mesure où le MFP n'a aucun choix possible, on ne rejette jamais un fichier (ce qui signifierait que le MFP ne reçoit pas de réponse "ok").
			return DspResult.Success;
		}

		#endregion WebDav dispatching...

		#region Xml parsing helpers...

		/// <summary>Returns the text value of a node found in a xmlElement, or null if tag or value not found</summary>
		private string GetStringValue(XmlElement doc, string tagName, int valueDepth = 1, bool takeFirstIfMany = false)
		{
			// Matches descendants at any depth, not only direct children.
			var nl = doc.GetElementsByTagName(tagName);
			// By default several matches are treated as ambiguous and give null.
			if (!takeFirstIfMany && nl.Count > 1)
			{//we were expecting one node with tagName
				if (Sioux.IsWarning) { Sioux.Warning($"Unexpectedly found Multiple nodes with tag name {tagName} in document {doc.Name}. Value will not be read."); }
				return null;
			}
			if (nl.Count == 0)
			{//we were expecting at least one node with tagName
				if (Sioux.IsWarning) { Sioux.Warning($"No node found corresponding to tag name {tagName} in document {doc.Name}."); }
				return null;
			}

			XmlNode valueNode = null;

			// A depth of 0 or less leaves valueNode null, so the result is always null.
			if (valueDepth > 0)
			{
				valueNode = nl[0].FirstChild;
				for (int i = 1; i < valueDepth; i++) {
					valueNode = valueNode?.FirstChild;
				}
			}

			if (valueNode == null)
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Could not find value for node of tag {tagName} in document {doc.Name} looking in childNode number {valueDepth}"); }
				return null;
			}

			// An element node's Value is null, so the depth has to land on a text node to return
			// any text.
			return valueNode.Value;
		}

		/// <summary>Returns the number value of a node found in a xmlElement</summary>
		private int? GetIntValue(XmlElement doc, string tagName, int valueDepth = 1, bool takeFirstIfMany = false)
		{
			// Empty text counts as missing. TryParse accepts surrounding whitespace and a sign, so
			// " -2 " parses.
			var valueString = GetStringValue(doc, tagName, valueDepth, takeFirstIfMany);
			if (String.IsNullOrEmpty(valueString))
			{
				if (Sioux.IsWarning) { Sioux.Warning($"Could not find value with tag name {tagName} in document {doc}, looking in child {valueDepth}."); }
				return null;
			}
			else if (Int32.TryParse(valueString, out int value))
			{
				return value;
			}

			if (Sioux.IsWarning) { Sioux.Warning($"Could not find value with tag name {tagName} in document {doc}, because the value found '{valueString}' is not a valid integer"); }
			return null;
		}

		#endregion Xml parsing helpers...
	}
}

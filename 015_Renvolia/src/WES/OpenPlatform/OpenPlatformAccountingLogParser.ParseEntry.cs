/*
 * Turns one OpenPlatform job log entry, optionally paired with a save-as-file or mail connector
 * log, into a HALLogEntry for accounting. It first settles the user name and fills queue, job and
 * timing fields from the session and the entry's basic info. It then maps the workflow name to a
 * copy, scan, print or fax record and fills pages, duplex and colour for that kind, with copy and
 * print sharing CompleteEntryForPrintedjobs. A missing, unknown or unhandled workflow is reported
 * to the session as an accounting error and yields null. Error jobs are written to the session
 * statistics under a user or anonymous token, then marked cancelled or failed.
 */
namespace Renvolia.WES.OpenPlatform
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.IO;
	using Renvolia.Security.Cryptography;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.WES.Models;
    using Renvolia.Watchdoc.HAL;
    using Renvolia.Watchdoc.Jobs;
    using Renvolia.Watchdoc.Statistics;

	public static partial class OpenPlatformAccountingLogParser
	{

		/// <summary>
		/// Returns null whenever the entry must not be accounted: no or unknown workflow, a plain
		/// Print while WES accounting is off, or a scan with no connector log and a null or error
		/// status.
		/// </summary>
		private static async Task<HALLogEntry> Parse(JobLogWithConnectorLogEntry entry, WesDeviceSessionHandler session, CancellationToken ct)
		{
			dynamic basicInfo = entry.JobLogEntry.BasicInfo;
			string userName = basicInfo.UserName;
			// A null or empty user name is recorded as "anonymous", so later steps never see an
			// empty user.
			if (string.IsNullOrEmpty(userName))
			{
				userName = "anonymous";
			}

			if (userName.ToLowerInvariant() == "guest")
			{	//on a une impression safe par Guest => On va chercher l'utilisateur associé suivant le WorkflowId
				int workflowId = entry.JobLogEntry.WorkflowId;
				//on obtient les gens abonnés à ce workflow
				OpenPlatformSessionHandler openPlatformSessionHandler = session as OpenPlatformSessionHandler;
				// The workflow lookup runs only when the session is an OpenPlatform session;
				// otherwise the user stays "guest".
				if (openPlatformSessionHandler != null)
				{
					string workflowUserName = await openPlatformSessionHandler.GetUserAssociatedToWorkflow(workflowId, ct);
					// A null lookup result keeps "guest" as the user.
					userName = workflowUserName ?? userName;
                }
			}

			HALLogEntry hallogEntry = new()
			{
				SpoolFormat = "WES/OPENPLATFORM",
				Queue = session.Queue.Id,
				Printer = session.Queue.Name,
				LoginTrusted = true,
				Station = session.Queue.Name,
				StationIP = session.Queue.IpAddress,
				JobId = entry.JobId,
				SpoolerSource = null,
				SpoolerId = entry.JobId.ToInt32(-1),
				RemoteJobId = null,
				User = userName,
				Date = basicInfo.SubmissionTime,
				DateUnblocked = basicInfo.StartTime,
				Operation = basicInfo.FinishTime,
			};

			var log = entry.JobLogEntry;
			string workflowName = log.WorkflowName;
			// The accounting error is recorded before any job type is set, and nothing is returned
			// for this entry.
			if (string.IsNullOrEmpty(workflowName)) {
				if (Sioux.IsWarning)
					Sioux.Warning("Cannot add accounting data for OKI log #" + hallogEntry.JobId + ", no workflow name.");

				session.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, hallogEntry.JobId, hallogEntry.User, workflowName);
				return null;
			}

			// Parsing ignores case, so "copy" and "COPY" both match WorkflowNames.Copy.
			if (!Enum.TryParse(workflowName, true, out WorkflowNames wn)) {
				if (Sioux.IsWarning)
					Sioux.Warning("Cannot add accounting data for OKI log #" + hallogEntry.JobId + ", workflow " + workflowName + " unknown.");

				session.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, hallogEntry.JobId, hallogEntry.User, workflowName);
				return null;
			}
			string status = entry.JobLogEntry.BasicInfo.Status;

			switch (wn) {
				case WorkflowNames.Copy:
				case WorkflowNames.InterruptCopy:
					hallogEntry.Type = "copy";
					CompleteEntryForPrintedjobs(log, hallogEntry);
					break;
				case WorkflowNames.SaveAsFile:
				case WorkflowNames.EmailSend:
				case WorkflowNames.RemoteScan:
				case WorkflowNames.WSScan:
					{
						hallogEntry.Type = "scan";
						hallogEntry.IsCompleted = true;
						hallogEntry.Copies = 1;
						hallogEntry.LogicalPages = log.OriginalPages;
						// A missing duplex mode counts as simplex, and any value other than
						// simplex counts as duplex.
						string duplexModestring = log.DuplexMode.Item ?? DUPLEX_MODE_SIMPLEX;
						hallogEntry.IsDuplex = !string.Equals(duplexModestring, DUPLEX_MODE_SIMPLEX, StringComparison.InvariantCultureIgnoreCase);
						// Duplex halves the page count, rounding up, so 7 duplex pages
						// give 4.
						hallogEntry.Pages = hallogEntry.IsDuplex ? (hallogEntry.LogicalPages + 1) / 2 : hallogEntry.LogicalPages;

						hallogEntry.Status = wn == WorkflowNames.EmailSend ? DocumentStatusCode.Emailed : DocumentStatusCode.Filed;

						// Desitnation Handling

						string colorMode = COLOR_MODE_MONOCHROME;
						dynamic destinationinfo = null;
						// The save-as-file log wins over the mail log; with neither, a non-error
						// status still yields a monochrome scan with no title or size, while a
						// null or error status drops the entry.
						if (entry.HaveSaveAsFileConnectorLogEntry) {
							destinationinfo = entry.SaveAsFileConnectorLogEntry;
							hallogEntry.Destination = destinationinfo.Path;
						}
						else if (entry.HaveMailConnectorLogEntry) {
							destinationinfo = entry.MailConnectorLogEntry;
							hallogEntry.Destination = destinationinfo.DestinationEmailAddressList.Item;
						}
						else if (status != null && !string.Equals(status, "error", StringComparison.InvariantCultureIgnoreCase)) {
							string ipAddress = entry.JobLogEntry.IPAddress;
							if (string.IsNullOrEmpty(ipAddress)) {
								if (Sioux.IsWarning)
									Sioux.Warning("Failed to determine scan type. Please send DSP logs to support team.");
							}
						}
						else {
							return null;
						}
						if (destinationinfo != null) {
							hallogEntry.Title = destinationinfo.DocumentName;
							// The connector gives the size in units of 1024 bytes, so a
							// DocumentSize of 12 is stored as 12288.
							hallogEntry.Size = destinationinfo.DocumentSize * 1024;
							colorMode = destinationinfo.ColorMode;
						}
						// Only a colour mode other than monochrome marks the scan as colour, and
						// then every logical page counts as a colour page.
						hallogEntry.IsColor = !string.Equals(colorMode, COLOR_MODE_MONOCHROME, StringComparison.InvariantCultureIgnoreCase);
						if (hallogEntry.IsColor)
							hallogEntry.ColorPages = hallogEntry.LogicalPages;
						break;
					}
				case WorkflowNames.Print:
				case WorkflowNames.MailBoxPrint:
				case WorkflowNames.EfilingPrint:
				case WorkflowNames.WSPrint:
				case WorkflowNames.PollingReceivePrint:
				case WorkflowNames.ListPrint:
					// Plain Print jobs are counted only when the WES instance has accounting on;
					// the other print workflows are always counted.
					if (wn == WorkflowNames.Print && !session.WesInstance.WesAccounting)
						return null;
					hallogEntry.SpoolFormat = "WES/OPENPLATFORM";
					hallogEntry.Type = "print";
					hallogEntry.Title = log.DocumentName;
					CompleteEntryForPrintedjobs(log, hallogEntry);
					break;
				case WorkflowNames.FaxSend:
				case WorkflowNames.IfaxSend:
				case WorkflowNames.FaxForward:
				case WorkflowNames.DirectFaxSend:
					hallogEntry.IsCompleted = true;
					hallogEntry.Status = DocumentStatusCode.Filed;
					hallogEntry.Type = "fax";
					hallogEntry.Copies = 1;
					// Fax entries get no colour handling, so IsColor keeps its default.
					hallogEntry.LogicalPages = log.OriginalPages;
					{
						string duplexModestring = log.DuplexMode.Item ?? DUPLEX_MODE_SIMPLEX;
						hallogEntry.IsDuplex = !string.Equals(duplexModestring, DUPLEX_MODE_SIMPLEX, StringComparison.InvariantCultureIgnoreCase);
						hallogEntry.Pages = hallogEntry.IsDuplex ? (hallogEntry.LogicalPages + 1) / 2 : hallogEntry.LogicalPages;
					}
					break;
				case WorkflowNames.EfilingStore:
					hallogEntry.IsCompleted = true;
					hallogEntry.Status = DocumentStatusCode.Filed;
					hallogEntry.Type = "scan";
					hallogEntry.Copies = 1;
					hallogEntry.LogicalPages = log.OriginalPages;
					{
						string duplexModestring = log.DuplexMode.Item ?? DUPLEX_MODE_SIMPLEX;
						hallogEntry.IsDuplex = !string.Equals(duplexModestring, DUPLEX_MODE_SIMPLEX, StringComparison.InvariantCultureIgnoreCase);
						hallogEntry.Pages = hallogEntry.IsDuplex ? (hallogEntry.LogicalPages + 1) / 2 : hallogEntry.LogicalPages;
					}
					{
						// The colour mode here is fixed to monochrome, so an EfilingStore entry is
						// never marked as colour.
						string colorMode = COLOR_MODE_MONOCHROME;
						hallogEntry.IsColor = !string.Equals(colorMode, COLOR_MODE_MONOCHROME, StringComparison.InvariantCultureIgnoreCase);
						if (hallogEntry.IsColor)
							hallogEntry.ColorPages = hallogEntry.LogicalPages;
					}
					break;
				// Workflow names that parse but have no case above are treated like unknown
				// workflows.
				default:
					session.AddAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, hallogEntry.JobId, hallogEntry.User, workflowName);
					return null;
			}
			// Printed jobs take the paper size, others the original size. A trailing "-R" is
			// removed, so "A4-R" becomes "A4", and "Undefined" becomes "A4". The check expects the
			// size to have at least two characters.
			hallogEntry.Media = hallogEntry.IsPrinted ? log.PaperSize.Item : log.OriginalSize.Item;
			if (string.Equals(hallogEntry.Media.Substring(hallogEntry.Media.Length - 2), "-R", StringComparison.InvariantCultureIgnoreCase)) {
				hallogEntry.Media = hallogEntry.Media.Substring(0, hallogEntry.Media.Length - 2);
			}
			else if (string.Equals(hallogEntry.Media, "Undefined", StringComparison.InvariantCultureIgnoreCase)) {
				hallogEntry.Media = "A4";
			}
			// The comparison ignores case and also accepts a null status, which is simply not
			// treated as an error.
			if (string.Equals("Error", status, StringComparison.InvariantCultureIgnoreCase)) {
				string statusReason = entry.JobLogEntry.BasicInfo.StatusReason;
				string statusCode = entry.JobLogEntry.BasicInfo.StatusCode;
				// The login uses the keyboard domain when keyboard authentication is on, otherwise
				// the card domain. If it fails, the queue's anonymous token is used, so the
				// statistics call always gets a token.
				UserLoginResult ulr = await session.TryLoginUser(LoginMode.login, userName, null, session.WesInstance.AuthKeybEnabled ? session.WesInstance.KeyboardDomain : session.WesInstance.CardDomain, "127.0.0.1", ct);
				if (!ulr.IsSuccess(out var token, out string msg)) {
					token = await session.GetAnonymousTokenForThisQueue(null, ct);
				}

				// statistics for other error going directly in archive (for jobs which dispaly an error)
				session.Context.Statistics.FailureSafeAddDocument(new ExternalJob(session.Queue, hallogEntry, token), FailureCode.PrinterError,
				FailureType.Document, status, "Error Code : " + statusCode + ", Reason : " + statusReason);
				// The failure is recorded before these flags change. A reason containing
				// "UserRequest" marks the job cancelled and any other reason marks it failed, and
				// both clear the completed and printed flags.
				if (statusReason.IndexOf("UserRequest", StringComparison.InvariantCultureIgnoreCase) >= 0) {
					hallogEntry.IsCompleted = false;
					hallogEntry.IsPrinted = false;
					hallogEntry.Status = DocumentStatusCode.Cancelled;
				}
				else {
					hallogEntry.IsCompleted = false;
					hallogEntry.IsPrinted = false;
					hallogEntry.Status = DocumentStatusCode.Error;
				}
			}

			// Finishing flags are reset for every kind of job, whatever the connector logs report.
			hallogEntry.IsFolded = false;
			hallogEntry.IsStapled = false;
			hallogEntry.IsLandscape = false;

			return hallogEntry;
		}
	}
}

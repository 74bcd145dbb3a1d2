/*
 * Links a Sharp OSA device queue to the rest of the system. It tracks the user's active session,
 * rebuilds the device object from saved preferences, and turns job-result reports into accounting
 * log entries. BeginNewSessionAsync registers a session with the active-session manager and stores
 * its id in the per-queue OsaJsonDb. EndCurrentSessionAsync and Kill read that stored id back to
 * remove the session before running the base logic. DoAccountingAsync walks a dynamic job-result
 * node, skips jobs that are unfinished or lack required nodes, and maps the job mode to a type and
 * status. It then totals sheets, copies and colour pages, resolves the user's token and hands the
 * entry to the queue.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Queues;
using Renvolia.WES.Models;

namespace Renvolia.WES.Sharp.OSA
{
	public sealed class SharpOsaSessionHandler : WesDeviceSessionHandler
	{

		public const string KeyOsaPrefs = "OsaPrefs";
		private static readonly SiouxSink Sioux = new SiouxSink("WESSHARP", "SharpOsaSessionHandler");

		public bool HIDModeEnabled { get; set; }
		
		public OsaJsonDb OsaJsonDb { get; }

		/// <summary>
		/// The queue id doubles as the net pod id, and the JSON store is keyed by the queue's
		/// context and id, so each queue keeps its own session and preference data.
		/// </summary>
		private SharpOsaSessionHandler(JobQueue queue, string netPodId, OsaWesInstance instance) : base(queue, netPodId, instance)
		{
			this.OsaJsonDb = new OsaJsonDb(queue.Context ,queue.Id);
		}

		public static SharpOsaSessionHandler CreateFromQueue(JobQueue queue, OsaWesInstance instance)
		{
			// Checked here because queue.Id is read on the next line, before the constructor runs.
			Contract.NotNull(queue);
			return new SharpOsaSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesSharpOSA;

		/// <remarks>Must be protected by the <see cref="WesDeviceSessionHandler.JobLock"/> at all times</remarks>
		public SharpOsaDevice OsaDevice { get; set; }

		public OsaWesInstance WesInstance
		{
			get
			{
				// A null base instance also fails the pattern, so this getter throws rather than
				// returning null.
				if (base.WesInstance is not OsaWesInstance wesInstance)
				{
					throw new InvalidCastException("Configuration problem, bad WES instance type or Initialization problem.");
				}
				return wesInstance;
			}
		}

		public override bool CanInitiateLogin => false;

		public override bool CanLimitFeatures => true;


		public WesError Error { get; set; }
		public bool HasError { get; set; }
		public string ErrorMessage { get; set; }

		/// <summary>
		/// The device counts as connected once LastAction has been moved off its DateTime.MinValue
		/// default.
		/// </summary>
		public override bool IsDeviceConnected => LastAction != DateTime.MinValue;

		/// <inheritdoc cref="WesDeviceSessionHandler.BeginNewSessionAsync"/>
		public override async Task BeginNewSessionAsync(string userId, Renvolia.Authentication.Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct)
		{
			// The session is registered first because its id is what gets stored; when OsaJsonDb
			// is null the store step becomes a completed task and is skipped.
			var sessionInfo = await Context.WesActiveSessionManager.AddNewSession(this.QueueId, userToken, ct).ConfigureAwait(false);

			//save current id in the json file
			await (this.OsaJsonDb?.SetCurrentSessionId(sessionInfo.Id, ct) ?? Task.CompletedTask).ConfigureAwait(false);
			await base.BeginNewSessionAsync(userId, userToken, userRights, hasJobs, ct).ConfigureAwait(false);
		}
		
		/// <inheritdoc cref="WesDeviceSessionHandler.BeginNewSessionAsync"/>
		public override async Task BeginNewSessionAsync(string userId, Renvolia.Authentication.Token userToken, Persona userRights, bool? hasJobs, CancellationToken ct, int? izlyTransmitterCode, int? izlySupportCode, int? izlySamDevice, int? izlyExtraAmount = null)
		{
			// Runs the full session start first, then applies the extra values through
			// base.UpdateSession.
			await BeginNewSessionAsync(userId,userToken,userRights,hasJobs,ct);
			base.UpdateSession(izlyTransmitterCode,izlySupportCode,izlySamDevice,izlyExtraAmount);
		}
				
		
		/// <inheritdoc cref="WesDeviceSessionHandler.EndCurrentSessionAsync"/>
		public override async Task EndCurrentSessionAsync(CancellationToken ct)
		{
			//get the id from the json file
			int? sessionIdGet = await (this.OsaJsonDb?.GetCurrentSessionId(ct) ?? Task.FromResult<int?>(null)).ConfigureAwait(false);

			// Nothing is removed when no id was stored. The stored id is cleared right after
			// removal, so a later End or Kill finds nothing and does not remove the same session
			// twice.
			if (sessionIdGet.HasValue)
			{
				await Context.WesActiveSessionManager.RemoveSession(this.QueueId, sessionIdGet.Value, ct);
				//clear current id in the json file
				await (this.OsaJsonDb?.ClearCurrentSessionId(ct) ?? Task.CompletedTask).ConfigureAwait(false);
			}
			
			await base.EndCurrentSessionAsync(ct);
		}

		
		/// <inheritdoc cref="WesDeviceSessionHandler.Kill"/>
		public override async Task Kill(CancellationToken ct)
		{
			// The session is ended only when an id is stored; the finally block makes base.Kill
			// run even if that lookup or ending throws.
			try
			{
				int? sessionIdGet = await (this.OsaJsonDb?.GetCurrentSessionId(ct) ?? Task.FromResult<int?>(null)).ConfigureAwait(false);
				if (sessionIdGet.HasValue) await EndCurrentSessionAsync(ct).ConfigureAwait(false);
			}
			finally
			{
				await base.Kill(ct).ConfigureAwait(false);				
			}
			
		}

		public void SetController(IWesDeviceSessionController controller, bool canLimitFeatures)
		{
			base.Controller = controller;
		}

		public async Task CreateDeviceIfMissingAsync(CancellationToken ct)
		{
			// Culture is refreshed on every call, even when the device already exists and the
			// method returns early.
			Culture = WesInstance.LanguageCode;
			if (OsaDevice != null) return;

			//device is missing (aren't rebooted or hasn't connect yet)
			if (Sioux.IsWarning) Sioux.Warning("OsaDevice is missing, it will be restored with last known or default values. (The device has not rebooted since the queue/Watchdoc service has been restarted).");
			
			// When no preferences were saved, OsaDevice stays null. Port 443 selects the secure
			// connection, and a missing protocol version falls back to the literal default.
			var osaPrefs = await (this.OsaJsonDb?.GetOsaPrefs(CancellationToken.None) ?? Task.FromResult<OsaPreferences>(null)).ConfigureAwait(false);
			if (osaPrefs != null)
			{
				OsaDevice = new SharpOsaDevice(Context, Queue.IpAddress, osaPrefs.Port, osaPrefs.Port==443, osaPrefs.Path, this);
				OsaDevice.ProtocolVersion = osaPrefs.ProtocolVersion??"1.0.0.19";
				this.HIDModeEnabled = osaPrefs.HIDModeEnabled;
			}
			

		}

		/// <summary>
		/// Every return statement yields true, including skipped, unknown-mode and failed-log
		/// cases, so callers cannot tell from the result whether an entry was written.
		/// </summary>
		public async Task<bool> DoAccountingAsync(dynamic jobResultsNode, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			string jobType;
			var jobId = jobResultsNode.mfpjobid.jobid;
			var jobUid = string.Empty;
			if (jobId == null)
			{
				Sioux.Warning("Accounting information doesn't contain mfp-job-id/JobId Node");
				return true;
			}
			jobUid = jobId._uid;
			jobType = jobId.JobType;
			string jobStatus = jobResultsNode.JobStatus.Status;
			// Only the terminal statuses FINISHED, CANCELED and DELETED (case-insensitive) produce
			// an entry; any other status returns early so the job can be counted when it ends.
			if (!string.Equals(jobStatus, "FINISHED", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(jobStatus, "CANCELED", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(jobStatus, "DELETED", StringComparison.OrdinalIgnoreCase))
			{
				// we don't add the accounting data until the job status is Finished, Cancel or Deleted.
				if (Sioux.IsDebug) Sioux.Debug($"The OSA Job (ID={jobUid}) will not be added now because its status is {jobStatus}");
				return true;
			}

			var propertiesNode = jobResultsNode.Properties;
			if (propertiesNode == null)
			{
				Sioux.Warning("Can't add accounting data : error during extraction. The <propertiesNode> node is missing.");
				return true;
			}
			var ressourcesNode = jobResultsNode.Resources;
			if (ressourcesNode == null)
			{
				Sioux.Warning("Can't add accounting data : error during extraction. The <ressourcesNode> node is missing.");
				return true;
			}

			var entry = new HALLogEntry();

			string jobMode = jobResultsNode.jobmode._sysname;
			if (jobMode == null)
			{
				Sioux.Warning("Can't add accounting data : error during extraction of job kind. The <job-mode sys-name=\"XXXX\"/> node is missing.");
				return true;
			}

			//Additional data for standard WES accounting
			entry.Station = this.Queue.Name;
			entry.StationIP = this.Queue.IpAddress;
			entry.Title = propertiesNode.SelectSingleNode("osa:property[@sys-name='filename']", SharpOsaHelper.NS);

			// Maps the job mode to an entry type. The fax modes set no Status, and direct print is
			// only logged when WES accounting is enabled. For direct print, the station becomes
			// the sending computer's name and the title comes from OsaJsonDb, falling back to the
			// filename title.
			switch (jobMode.ToUpperInvariant())
			{
				case "JOB_MODE_DIRECT_PRINT_EMAIL":
				case "JOB_MODE_DIRECT_PRINT_WEB":
				case "JOB_MODE_DIRECT_PRINT_FTP":
				case "JOB_MODE_DIRECT_PRINT_USB":
				case "JOB_MODE_REPRINT":
					entry.Status = StatusCode(jobStatus);
					entry.Type = "print";
					entry.AlreadyPaid = false;
					entry.IsPrinted = true;
					entry.IsCompleted = true;
					break;
				case "JOB_MODE_COPIER":
					entry.Type = "copy";
					entry.Status = StatusCode(jobStatus);
					entry.IsPrinted = true;
					entry.IsCompleted = true;
					entry.AlreadyPaid = false;
					break;
				case "JOB_MODE_SCAN_TO_DESKTOP":
				case "JOB_MODE_SCAN_TO_SMB":
				case "JOB_MODE_SCAN_TO_USB":
				case "JOB_MODE_SCAN_TO_HDD":
				case "JOB_MODE_SCAN_TO_HTTP":
				case "JOB_MODE_FTP_SEND":
				case "JOB_MODE_META_FTP":
				case "JOB_MODE_META_DESKTOP":
				case "JOB_MODE_META_SMB":
				case "JOB_MODE_TWAIN_PRE_SCAN":
				case "JOB_MODE_TWAIN":
					entry.Type = "scan";
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					entry.IsDuplex = false;
					entry.Status = DocumentStatusCode.Scanned;
					break;
				case "JOB_MODE_E_MAIL_SEND":
				case "JOB_MODE_E_MAIL_FTP_SEND":
				case "JOB_MODE_META_E_MAIL":
				case "JOB_MODE_RELAY_E_MAIL":
					entry.Type = "scan";
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					entry.IsDuplex = false;
					entry.Status = DocumentStatusCode.Emailed;
					break;
				case "JOB_MODE_FAX_SEND":
				case "JOB_MODE_FAX_SEND2":
				case "JOB_MODE_PC_FAX_SEND":
				case "JOB_MODE_PC_FAX_SEND2":
				case "JOB_MODE_POLLING_MODE":
				case "JOB_MODE_POLLING_MODE2":
				case "JOB_MODE_TRF_FAX":
				case "JOB_MODE_TRF_FAX2":
				case "JOB_MODE_RELAY_FAX":
				case "JOB_MODE_RELAY_FAX2":
				case "JOB_MODE_MULTI_POLLING":
				case "JOB_MODE_SCAN_TO_MEMBOX":
					entry.Type = "fax";
					entry.IsPrinted = false;
					entry.IsCompleted = true;
					entry.IsDuplex = false;
					break;
				case "JOB_MODE_PRINT":
					if (!WesInstance.WesAccounting) return true;
					entry.Status = StatusCode(jobStatus);
					entry.IsPrinted = true;
					entry.IsCompleted = true;
					entry.Type = "print";
					entry.AlreadyPaid = false;
					entry.Station = propertiesNode.SelectSingleNode("osa:property[@sys-name='computer-name']", SharpOsaHelper.NS);
					entry.StationIP = null;
					entry.Title = await (this.OsaJsonDb?.GetJobTitle(jobUid, entry.Title, ct) ?? Task.FromResult<string>(entry.Title));
					break;
				default:
					// entry.JobId and entry.User have not been assigned yet at this point, so the
					// error is recorded with their initial values.
					AddAccountingError(AccountingErrorType.JobType, entry.JobId, entry.User, jobMode, null);
					return true;
			}

			// Start and end fall back to the current time when the details node is missing or a
			// date fails to parse.
			DateTime start, end;
			var jobStatusNode = jobResultsNode.jobstatus.details;
			if (jobStatusNode == null)
			{
				Sioux.Warning("Accounting data: error during extraction. The <job-status><details> node is missing.");
				start = end = DateTime.Now;
			}
			else
			{
				start = StringConverters.ParseDateTime(jobStatusNode.startedat, DateTime.Now);
				end = StringConverters.ParseDateTime(jobStatusNode.stoppedat, DateTime.Now);
			}

			int jobIdInt;   // used for missing spoolerid
			// The spooler id is the number after the last "JB" in the uid, e.g. "xJB0042" gives
			// 42. Without "JB", LastIndexOf gives -1 and parsing starts at index 1. Next comes the
			// job-id property, and last the end time-of-day seconds times 100: 10:00:00 gives
			// 36000 × 100 = 3,600,000.
			if (!int.TryParse(jobUid.Substring(jobUid.LastIndexOf("JB", StringComparison.Ordinal) + 2), out jobIdInt))
			{
				//try with attribute job-id
				XmlNode jobIdNode = propertiesNode.SelectSingleNode("osa:property[@sys-name='job-id']", SharpOsaHelper.NS);
				if (!((jobIdNode != null && int.TryParse(jobIdNode.InnerText, out jobIdInt))))
				{
					jobIdInt = (int)end.TimeOfDay.TotalSeconds * 100;
				}
			}

			entry.SpoolerSource = null;
			entry.SpoolerId = jobIdInt;
			entry.RemoteJobId = null;
			entry.JobId = jobUid;
			entry.SpoolFormat = "WES/SHARP_OSA";
			// The station name is used as the UID only when it is exactly 20 characters long;
			// otherwise the job uid is used.
			entry.UID = entry.Station?.Length == 20 ? entry.Station : jobUid;
			entry.DateCreated = start;
			entry.Date = start;
			entry.DateUnblocked = start;
			entry.Operation = end;
			entry.Paper = entry.Media = string.Empty;
			entry.LogicalPages = entry.ColorPages = entry.Pages = 0;

			// Only paper-out nodes that carry a papersize property are read. Their sheet counts
			// are summed, and a colour-mode containing "COLOR" adds to ColorPages. The first
			// non-empty paper size and paper type are kept.
			var paperOuts = ressourcesNode.SelectNodes("osa:paper-out[osa:property[@sys-name='papersize']]", SharpOsaHelper.NS);
			if (paperOuts == null)
			{
				Sioux.Warning("Can't add accounting data : error during extraction. The <ressourcesNode> contains no data.");
				return true;
			}

			foreach (var paperOut in paperOuts)
			{
				int sheetCount = paperOut.SheetCount;
				if (sheetCount != 0)
				{
					entry.LogicalPages += sheetCount;
					string colorMode = paperOut.SelectSingleNode("osa:property[@sys-name='color-mode']", SharpOsaHelper.NS);

					if (!String.IsNullOrEmpty(colorMode) && colorMode.ToUpperInvariant().Contains("COLOR"))
					{
						entry.ColorPages += sheetCount;
					}

					if (string.IsNullOrEmpty(entry.Media))
					{
						entry.Media = paperOut.SelectSingleNode("osa:property[@sys-name='papersize']", SharpOsaHelper.NS);
					}

					if (string.IsNullOrEmpty(entry.Paper))
					{
						entry.Paper = paperOut.SelectSingleNode("osa:property[@sys-name='papertype']", SharpOsaHelper.NS);
					}
				}
			}
			entry.IsColor = (entry.ColorPages > 0);
			// Strips a trailing "_R" so that "A4_R" becomes "A4".
			if (entry.Media != null && entry.Media.EndsWith("_R", StringComparison.OrdinalIgnoreCase))
			{
				//--> to match the web media DB
				entry.Media = entry.Media.Substring(0, entry.Media.Length - 2);
			}
			string duplexMode = propertiesNode.SelectSingleNode("osa:property[@sys-name='duplex-mode']", SharpOsaHelper.NS);
			if (duplexMode != null)
			{
				entry.IsDuplex = !string.Equals(duplexMode, "1SIDED", StringComparison.OrdinalIgnoreCase);
			}
			
			// The completed copies count is forced to at least 1, which keeps the per-copy
			// division in the Pages formula from dividing by zero.
			entry.Copies = ressourcesNode.SelectSingleNode("osa:paper-out/osa:copies-count[@at='completed']", SharpOsaHelper.NS);
			if (entry.Copies == 0) entry.Copies = 1;

			if (entry.Media.Contains("A3"))
			{
				// we divide these numbers by two, because 1 sheet in A3 = 2 sheets in A4
				// type is copy => copy
				// type is print => print
				if (string.Equals(entry.Type, "copy") || string.Equals(entry.Type, "print"))
				{
					// Applies only to copy and print entries; integer division drops the
					// remainder, so 7 A3 sheets become 3.
					entry.LogicalPages /= 2;
					entry.ColorPages /= 2;
				}
			}
			// For duplex, pages per copy are rounded up to whole sheets. For example, 10 logical
			// pages and 2 copies give 10/2 = 5, then (5+1)>>1 = 3, then × 2 = 6. Simplex keeps
			// LogicalPages.
			entry.Pages = (entry.IsDuplex) ? ((entry.LogicalPages / entry.Copies + 1) >> 1) * entry.Copies : entry.LogicalPages;
			
			entry.LoginTrusted = false;
			string user = propertiesNode.SelectSingleNode("osa:property[@sys-name='login-name']", SharpOsaHelper.NS);
			entry.User = user ?? "anonymous";
			entry.Queue = this.Queue.Id;
			entry.Printer = this.Queue.Name;

			Renvolia.Authentication.Token authToken  = null;

			// A token is requested only for a named user; a failed login leaves it null, so the
			// entry is logged without a code.
			if (!string.IsNullOrEmpty(user))
			{
				var result = await TryLoginUser(LoginMode.login, user, null, null, this.Queue.IpAddress, ct);
				if (!result.IsSuccess(out authToken, out var _)) authToken = null;// log user failed at this point, there will be an entry later when we update him
			}
			
			entry.Code = authToken?.Code;	

			string xmlstaple = propertiesNode.SelectSingleNode("osa:property[@sys-name='staple']", SharpOsaHelper.NS);
			// Counts as stapled for any non-empty staple value other than STAPLE_NONE.
			entry.IsStapled = !string.IsNullOrEmpty(xmlstaple) && !string.Equals("STAPLE_NONE", xmlstaple, StringComparison.OrdinalIgnoreCase);

			// The "Other2" user is charged with the queue's anonymous token, and the entry becomes
			// a text-type error page with a prefixed title.
			if (string.Equals(user, "Other2", StringComparison.OrdinalIgnoreCase))
			{
				// special case for anonymous
				authToken = await GetAnonymousTokenForThisQueue(null, ct);
				entry.Title = "Error page (" + entry.Title + ")";
				entry.Type = "text";
			}

			// Logging failures are recorded as accounting errors rather than rethrown, so the
			// method still returns true.
			try
			{
				await Queue.AddExternalLogAsync(entry, authToken, ct).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				AddAccountingError(AccountingErrorType.Other, entry.JobId, entry.User, entry.Type, ex.Message);
				if (Sioux.IsDebug) Sioux.Debug(ex.StackTrace);
			}

			return true;

		}
		
		
		/// <summary>
		/// Covers only the three terminal statuses accepted above, case-insensitively; anything
		/// else maps to Unknown.
		/// </summary>
		private DocumentStatusCode StatusCode(string status)
		{
			switch (status.ToUpperInvariant())
			{
				case "FINISHED":
					return DocumentStatusCode.Processed;
				case "CANCELED":
					return DocumentStatusCode.Cancelled;
				case "DELETED":
					return DocumentStatusCode.Deleted;
			}
			return DocumentStatusCode.Unknown;
		}
		
	}
}

/*
 * Turns one device's JSON accounting record for a finished job into a HALLogEntry, using a session
 * handler tied to a single job queue. The instance ParseAccountingLog passes three callbacks to
 * the static parser: a login that resolves the record's user to a token, a factory that builds the
 * base entry from the queue and the billing code, and an error sink. The static parser first fills
 * the fields every job shares. It then routes on JobSubType to a printed or a non-printed
 * completer, which set the page counts, type and status. A missing subtype, an unknown subtype, a
 * failed completer or a driver print with WES accounting off each returns null instead of an
 * entry.
 */
namespace Renvolia.WES.Samsung.XOA
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.WES;
	using Renvolia.WES.Models;
	using Renvolia.WES.Java;

	/// <summary>
	/// Instances come only from CreateFromQueue, because the constructor is private.
	/// </summary>
	public class SamsungSessionHandler : WesJavaSessionHandler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "SamsungSessionHandler");

		/// <summary>
		/// Re-exposes the base instance typed as XoaWesInstance; the only constructor takes an
		/// XoaWesInstance, which is what makes this cast hold.
		/// </summary>
		public XoaWesInstance WesInstance => (XoaWesInstance)base.WesInstance;

		private SamsungSessionHandler(JobQueue queue, string netPodId, XoaWesInstance instance)
			: base(queue, netPodId, instance)
		{
		}

		protected override void InitSessionHandler()
		{
			base.InitSessionHandler();
			// A language code of AUTO leads the web print controller to take the culture from the
			// query string or the user token instead.
			this.Culture = this.WesInstance.LanguageCode;
		}

		public static SamsungSessionHandler CreateFromQueue(JobQueue queue, XoaWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			// The queue's Id doubles as the net pod id passed to the base.
			return new SamsungSessionHandler(queue, queue.Id, instance);
		}

		public override InstanceType Type => InstanceType.WesSamsungXOA;

		public override ICollection<string> LangPackFilters
		{
			// A new array is built on every read, so callers may keep or change it freely.
			get { return new[] { "common", "samsung.xoa" }; }
		}

		protected override WesJavaDevice CreateJavaDevice() => new SamsungDevice(this.Queue, this.WesInstance);

		#region Jobs accounting

		public ValueTask<HALLogEntry> ParseAccountingLog(JsonObject job, CancellationToken ct)
		{
			// The entry's Code is the record's billing code only when billing codes are enabled
			// and that code is non-empty. For example, BillingCode "A12" with billing enabled
			// gives Code "A12". In every other case Code is the token's code, which is null when
			// the login failed.
			return ParseAccountingLog(
				job,
				this.WesInstance.WesAccounting,
				async (user, cancel) =>
				{
					// The login sends no extra credentials, only the queue's IP address; a failed
					// login gives a null token rather than an exception.
					var result = await TryLoginUser(LoginMode.login, user, null, null, this.Queue.IpAddress, cancel);
					return result.IsSuccess(out var token, out _) ? token : null;
				},
				(token, code) => new HALLogEntry
				{
					SpoolFormat = "WES/SAMSUNG_XOA",
					Code = this.BillingCodesEnabled && !string.IsNullOrEmpty(code) ? code : token?.Code,
					Queue = this.Queue.Id,
					Printer = this.Queue.Name
				},
				AddAccountingError,
				ct
			);
		}

		/// <summary>
		/// Takes its collaborators as delegates and reads nothing from a handler instance;
		/// wesAccounting decides whether driver print subtypes are accounted here.
		/// </summary>
		public static async ValueTask<HALLogEntry> ParseAccountingLog(JsonObject job, bool wesAccounting, Func<string, CancellationToken, Task<Token>> loginUser, Func<Token, string, HALLogEntry> getHalLogEntry, Action<WesDeviceSessionHandler.AccountingErrorType, string, string, string, string> addAccountingError, CancellationToken ct)
		{

			string wesLogin = job.Get<string>("LoginId");

			// The login runs before the subtype is checked, so it is attempted even for records
			// that are rejected later.
			var token = await loginUser(wesLogin, ct);
			var entry = getHalLogEntry(token, job.Get<string>("BillingCode"));
			entry.JobId = job.Get<string>("Id");
			entry.SpoolerSource = null;
			// The same "Id" field is read twice: as a string for JobId and as an int for
			// SpoolerId.
			entry.SpoolerId = job.Get<int>("Id");
			entry.RemoteJobId = null;

			//docs section
			entry.Copies = job.Get<int>("Copies");
			entry.Date = job.Get<DateTime>("JobStartTime");
			// Both DateUnblocked and Operation receive the job's end time.
			entry.DateUnblocked = entry.Operation = job.Get<DateTime>("JobEndTime");

			//user section
			entry.LoginTrusted = token != null;
			// An empty login, or "LocalUser" in any letter case, becomes "anonymous"; for example,
			// "localuser" is stored as anonymous.
			entry.User = (string.IsNullOrEmpty(wesLogin) || string.Equals("LocalUser", wesLogin, StringComparison.OrdinalIgnoreCase)) ? "anonymous" : wesLogin;

			string jobSubType = job.Get<string>("JobSubType");
			// A missing subtype is reported as MissingJobType and returns null without the failure
			// logging at the end.
			if (string.IsNullOrEmpty(jobSubType))
			{
				addAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, wesLogin, null, "MissingJobType");
				return null;
			}

			bool hasParsed = false;
			// Upper-casing makes the match case-insensitive, so "adf_print" falls under ADF_PRINT.
			switch (jobSubType.ToUpperInvariant())
			{
				case "LOG_SUBTYPE_JOB_COPY_BOOKLET":
				case "LOG_SUBTYPE_JOB_COPY_CLONE":
				case "LOG_SUBTYPE_JOB_COPY_COVERS":
				case "LOG_SUBTYPE_JOB_COPY_ID":
				case "LOG_SUBTYPE_JOB_COPY_NORMAL":
				case "LOG_SUBTYPE_JOB_COPY_NUP":
				case "LOG_SUBTYPE_JOB_COPY_OVERLAY":
				case "LOG_SUBTYPE_JOB_COPY_POSTER":
				case "LOG_SUBTYPE_JOB_COPY_SAVING2BOX":
				case "LOG_SUBTYPE_JOB_COPY_STORE_AND_COPY":
				case "LOG_SUBTYPE_JOB_COPY_TRANSPARENCIES":
				case "LOG_SUBTYPE_JOB_COPY_WATERMARK":
				case "LOG_SUBTYPE_JOB_COPY_BOOK":
				case "ADF_PRINT":
					// Setting Type before the completer runs means that an exception inside it is
					// reported with type copy.
					entry.Type = "copy";
					hasParsed = CompleteHALForPrintedDoc(entry, job, "copy", addAccountingError);
					break;
				case "LOG_SUBTYPE_JOB_FAX_DEVICETX":
				case "LOG_SUBTYPE_JOB_FAX_DEVICERX":
				case "LOG_SUBTYPE_JOB_FAX_PCTX": 
				case "LOG_SUBTYPE_JOB_FAX_DEVICETX_SAVING2BOX":
				case "LOG_SUBTYPE_JOB_FAX_STORE_AND_DEVICETX":
				case "LOG_SUBTYPE_JOB_FAX_DELAY_DEVICETX":
				case "LOG_SUBTYPE_JOB_FAX_DEVICETX_TOLL_SAVE":
				case "LOG_SUBTYPE_JOB_FAX_DEVICERX_FORWARED":
				case "LOG_SUBTYPE_JOB_FAX_DEVICETX_FORWARED":
				case "LOG_SUBTYPE_JOB_FAX_DEVICETX_FORWARED_FAX":
				case "LOG_SUBTYPE_JOB_FAX_DEVICETX_FORWARED_BOX":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SEND2FAX":
				case "ADF_FAX":
				case "USB_FAX":
				case "BOX_FAX":
					// Fax jobs use the scan-style counters, so their page count comes from
					// ScannedPageCount.
					hasParsed = CompleteHALForNonPrintedDoc(entry, job, addAccountingError, type: "fax");
					break;
				case "ADF_EMAIL":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SEND2EMAIL":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2EMAIL":
				case "LOG_SUBTYPE_JOB_SCAN_BOX2EMAIL":
				case "LOG_SUBTYPE_JOB_SCAN_DELAY_SCAN2EMAIL":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2EMAIL_SAVING2BOX":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2EMAIL_AND_STORE":
					// Only these e-mail subtypes receive the ScanMailed status; all other scans
					// get ScanCompleted.
					hasParsed = CompleteHALForNonPrintedDoc(entry, job, addAccountingError, type: "scan", emailed: true);
					break;
				case "ADF_FTP":
				case "ADF_USB":
				case "ADF_BOX":
				case "LOG_SUBTYPE_JOB_CUSTOM_APPLICATION":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SAVING2BOX":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2PC":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2FTP":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2SMB":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2WEBDAV":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2SERVER":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2USB":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2BOX":
				case "LOG_SUBTYPE_JOB_SCAN_BOX2FTP":
				case "LOG_SUBTYPE_JOB_SCAN_BOX2WEBDAV":
				case "LOG_SUBTYPE_JOB_SCAN_BOX2SMB":
				case "LOG_SUBTYPE_JOB_SCAN_DELAY_SCAN2SERVER":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2SERVER_SAVING2BOX":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2SERVER_AND_STORE":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2FTP_AND_STORE":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2SMB_AND_STORE":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2WEBDAV_AND_STORE":
				case "LOG_SUBTYPE_JOB_SCAN_NETSCAN":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2STWF":
				case "LOG_SUBTYPE_JOB_SCAN_SCAN2OFFICEWARE":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SEND2FTP":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SEND2SMB":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SEND2WEBDAV":
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_SEND2USB":
					hasParsed = CompleteHALForNonPrintedDoc(entry, job, addAccountingError, type: "scan");
					break;
				case "LOG_SUBTYPE_JOB_CUSTOM_BOX_PRINT":
				case "USB_PRINT":
				case "BOX_PRINT":
				case "FAX_PRINT":
				case "LOG_SUBTYPE_JOB_PRINT_PROOF":
				case "LOG_SUBTYPE_JOB_PRINT_SECURE":
				case "LOG_SUBTYPE_JOB_PRINT_RETRIEVED_SECURE":
				case "LOG_SUBTYPE_JOB_PRINT_CONFIDENTIAL":
				case "LOG_SUBTYPE_JOB_PRINT_STORE":
				case "LOG_SUBTYPE_JOB_PRINT_RETRIEVED_STORE":
				case "LOG_SUBTYPE_JOB_PRINT_STORE_AND_PRINT":
				case "LOG_SUBTYPE_JOB_PRINT_PRINTSCHEDULE":
				case "LOG_SUBTYPE_JOB_PRINT_REPORT":
				case "LOG_SUBTYPE_JOB_PRINT_SYSTEM":
				case "LOG_SUBTYPE_JOB_PRINT_USB":
					hasParsed = CompleteHALForPrintedDoc(entry, job, "print", addAccountingError);
					break;
				case "NONE_PRINT":
					// When the completer succeeds, it sets Title from JobName, which replaces this
					// title.
					entry.Title = "Internal Print #" + entry.JobId;
					entry.User = "anonymous";
					entry.FullName = "Anonymous";
					hasParsed = CompleteHALForPrintedDoc(entry, job, "print", addAccountingError);
					break;
				//WES driver embedded
				case "LOG_SUBTYPE_JOB_PRINT_NORMAL":
				case "DRIVER_PC_PRINT":
				case "LOG_SUBTYPE_JOB_PRINT_SPOOL":
				case "LOG_SUBTYPE_JOB_PRINT_DIRECT":
					// With WES accounting off, the job is only flagged RemotePrint; hasParsed
					// stays false, so the method returns null.
					if (wesAccounting)
					{
						hasParsed = CompleteHALForPrintedDoc(entry, job, "print", addAccountingError);
					}
					else
					{
						entry.RemotePrint = true;
					}
					break;
				default:
					// An unknown subtype is reported together with its raw value, and the method
					// then returns null.
					addAccountingError(WesDeviceSessionHandler.AccountingErrorType.JobType, entry.JobId, wesLogin, jobSubType, null);
					break;
			}


			if (!hasParsed)
			{
				if (Sioux.IsError) Sioux.Error($"Queue[{entry.Queue}] error while parsing accounting");
				// The whole JSON record is written only at debug level.
				if (Sioux.IsDebug) Sioux.Debug($"Queue[{entry.Queue}] accounting jsonValue = {job.ToJson()}");
				return null;
			}

			return entry;
		}

		/// <summary>
		/// Sums the large and small counters. For example, mono impressions 3+1 and color
		/// impressions 2+0 give LogicalPages 6, ColorPages 2 and IsColor true. Pages is the sum of
		/// the four sheet counters. Any exception from a JSON read is reported under the entry's
		/// current Type and yields false.
		/// </summary>
		private static bool CompleteHALForPrintedDoc(HALLogEntry entry, JsonObject jsonJob, string type, Action<WesDeviceSessionHandler.AccountingErrorType, string, string, string, string> addAccountingError)
		{
			int color = 0;

			try
			{
				int colorStats = jsonJob.Get<int>("ColorLargeImpression") + jsonJob.Get<int>("ColorSmallImpression");

				int logicalPages = jsonJob.Get<int>("MonoLargeImpression") + jsonJob.Get<int>("MonoSmallImpression") + jsonJob.Get<int>("ColorLargeImpression") + jsonJob.Get<int>("ColorSmallImpression");
				int pages = jsonJob.Get<int>("MonoLargeSheet") + jsonJob.Get<int>("MonoSmallSheet") + jsonJob.Get<int>("ColorLargeSheet") + jsonJob.Get<int>("ColorSmallSheet");

				bool isColor = false;
				if (colorStats > 0)
				{
					isColor = true;
				}

				var sheets = jsonJob.GetArray("JobSheets");

				// An empty or absent JobSheets array rejects the job even when the counters are
				// non-zero.
				if (sheets == null || sheets.Count == 0)
				{
					addAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User, type, "no sheets in json");
					return false;
				}

				bool duplex = false;

				foreach (var sht in sheets.AsObjects(false))
				{
					// A single null sheet aborts the whole entry with a format error.
					if (sht == null)
					{
						addAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User, type, "Invalid sheet format!");
						return false;
					}
					color++;

					// If any one sheet is duplex, the whole entry is marked duplex.
					if (sht.Get<bool>("IsDuplex"))
					{
						duplex = true;
					}

					// Media is filled only while empty, so if the lookup returns null or empty,
					// the next sheet tries again.
					if (string.IsNullOrEmpty(entry.Media))
					{ // first sheet determines the paper size
						entry.Media = CleanupMediaName(sht.Get<int>("UniversalSizeX"), sht.Get<int>("UniversalSizeY"));
					}
				}

				entry.ColorPages = colorStats;
				entry.LogicalPages = logicalPages;
				entry.IsDuplex = duplex;
				entry.Pages = pages;
				entry.IsColor = colorStats > 0;
				entry.Type = type;
				entry.IsPrinted = true;
				entry.IsCompleted = true;
				entry.Status = DocumentStatusCode.PrintCompleted;
				entry.Title = jsonJob.Get<string>("JobName");
				entry.IsColor = isColor;

				return true;
			}
			catch (Exception e)
			{
				addAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User, entry.Type, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Pages, LogicalPages and ColorPages all derive from ScannedPageCount, and duplex is
		/// always false. For example, 4 pages with ColorMode "Color" give ColorPages 4; with "Mono"
		/// they give 0.
		/// </summary>
		private static bool CompleteHALForNonPrintedDoc(HALLogEntry entry, JsonObject jsonJob, Action<WesDeviceSessionHandler.AccountingErrorType, string, string, string, string> addAccountingError, string type = "scan", bool emailed = false)
		{
			try
			{

				// The comparison is case-sensitive, so "mono" or a missing value counts as color.
				bool isColor = jsonJob.Get<string>("ColorMode") != "Mono";

				entry.LogicalPages = jsonJob.Get<int>("ScannedPageCount");
				entry.ColorPages = isColor ? entry.LogicalPages : 0;
				entry.Pages = entry.LogicalPages;
				entry.IsDuplex = false;
				entry.IsColor = isColor;
				entry.IsPrinted = false;
				entry.IsCompleted = true;
				entry.Type = type;
				entry.Status = emailed ? DocumentStatusCode.ScanMailed : DocumentStatusCode.ScanCompleted;

				return true;
			}
			catch (Exception e)
			{
				addAccountingError(WesDeviceSessionHandler.AccountingErrorType.Parsing, entry.JobId, entry.User, entry.Type, e.Message);
				return false;
			}
		}


		private static string CleanupMediaName(int x, int y)
		{
			// Both dimensions use the same divisor; for example, x = 1440000 gives a width of 2.0
			// before the lookup by size with a 0.5 tolerance.
			double width = x / 720000.0;
			double height = y / 720000.0;
			return Watchdoc.PDL.PageFormat.GetNameBySize(width, height, 0.5);
		}

		#endregion
	}

}

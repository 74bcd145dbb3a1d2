// ReSharper disable ConvertIfStatementToSwitchStatement

namespace Renvolia.WES.Oki.sXP2
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Statistics;
	using Renvolia.Web.Soap;

	public class OkiSxp2AccountingManager
	{

		/// <summary>
		/// Shared by every instance; each log call is guarded by its level check so the message
		/// string is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", nameof(OkiSxp2AccountingManager));

		public WatchdocContext Context { get; }

		public string QueueId { get; }

		public IPrinterQueue Queue { get; }

		public OkisXP2SoapProcessor SoapProcessor { get; }

		/// <summary>
		/// Cursor into the device workflow log. When null or empty the whole log is requested;
		/// otherwise only entries after this id are requested. It only moves forward after a batch
		/// has been stored and the new id persisted.
		/// </summary>
		public string LatestWorkflowItem { get; private set; }

		public bool WesAccounting { get; }

		public Func<List<HALLogEntry>, CancellationToken, Task> AddEntriesToDb { get; }

		public Action<string> PersistLastId { get; }

		/// <summary>
		/// The queue and the initial cursor are not validated; a null or empty lastEntryStored
		/// makes the first CheckAccounting call fetch the full log.
		/// </summary>
		public OkiSxp2AccountingManager(WatchdocContext context, string queueId, IPrinterQueue queue, OkisXP2SoapProcessor soapProcessor, string lastEntryStored, bool wesAccountingEnabled, Func<List<HALLogEntry>, CancellationToken, Task> storeEntries, Action<string> persistLastEntry)
		{
			Contract.NotNull(context);
			Contract.NotNull(queueId);
			Contract.NotNull(soapProcessor);
			Contract.NotNull(storeEntries);
			Contract.NotNull(persistLastEntry);

			this.Context = context;
			this.QueueId = queueId;
			this.Queue = queue;
			this.SoapProcessor = soapProcessor;
			this.WesAccounting = wesAccountingEnabled;
			this.AddEntriesToDb = storeEntries;
			this.PersistLastId = persistLastEntry;
			this.LatestWorkflowItem = lastEntryStored;
		}

		/// <summary>
		/// One polling pass: fetch logs from the device, parse them, store them through
		/// AddEntriesToDb, then advance and persist the cursor. Device or parsing problems end the
		/// pass quietly, but a storage failure is rethrown to the caller.
		/// </summary>
		public async Task CheckAccounting(CancellationToken ct)
		{
			// lister les logs du devices !
			SoapRequest requete;
			// The same 15 * 1000 limit is passed in both branches; only the incremental call takes
			// the cursor id.
			if (!string.IsNullOrEmpty(this.LatestWorkflowItem))
			{
				requete = await this.SoapProcessor.GetWorkflowLogsById(this.LatestWorkflowItem, false, false, default(int?), ct, 15 * 1000);
			}
			else
			{
				requete = await this.SoapProcessor.GetWorkflowLog(ct, null, null, null, 15 * 1000);
			}

			// Returning here leaves the cursor untouched, so the next pass asks for the same range
			// again.
			if (requete.HasFailed || requete.ResultMessage == null)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] could not retrieve accounting from device...");
				return;
			}

			dynamic jsonResult = requete.ResultMessage.Method;

			// The device can answer the transport call yet report failure in its own result flag,
			// with the reason in errorReason.
			bool success = jsonResult.result;
			if (!success)
			{
				object errorMessage = jsonResult.errorReason;

				if (Sioux.IsWarning) Sioux.Warning(string.Format("Queue[{0}] error while retreiving accounting logs from device: {1}", this.QueueId, errorMessage));

				return;
			}

			// Entries that fail to parse, are not completed, or are filtered out are already
			// absent from this list.
			var workflowResult = ParseWorkflowsResult(requete.ResultMessage);
			try
			{
				// Storage happens before the cursor moves, so if it throws the batch is fetched
				// again on the next pass rather than lost. The failure is also recorded in the
				// statistics before being rethrown.
				await this.AddEntriesToDb(workflowResult, ct);
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error(string.Format("Queue[{0}] Could not add {1} accounting entries to database due to {2}", this.QueueId, workflowResult.Count, ex.Message));

				this.Context.Statistics.FailureSafeAddPrinter(this.Queue, FailureCode.JobError, FailureType.Accounting, ex.GetType().Name, ex.Message);

				throw;
			}

			// Max compares JobId as strings. On an empty list it yields null, so a pass with
			// nothing kept leaves the cursor where it was.
			var newLastId = workflowResult.Max(e => e.JobId);
			if (newLastId == null) return;

			// Persisted before the in-memory value changes, so the stored id is written before
			// LatestWorkflowItem takes the new value.
			this.PersistLastId.Invoke(newLastId);

			this.LatestWorkflowItem = newLastId;
		}

		public List<HALLogEntry> ParseWorkflowsResult(SoapMessage message)
		{
			// listInfo.total is only used for the log line and the list capacity; the returned
			// list can be shorter because entries are filtered or dropped.
			var count = (int)message.Method.listInfo.total;

			if (Sioux.IsInfo) Sioux.Info(string.Format("Queue[{0}] retrieved {1} accounting elements from device", this.QueueId, count));

			var result = new List<HALLogEntry>(count);

			// Each workflow is parsed on its own, so one malformed entry is logged, counted as a
			// job failure and skipped while the others are kept.
			foreach (var workFlow in message.Method.workflowList.workflows)
			{
				try
				{
					HALLogEntry entryLog = ParseEntry(workFlow);

					if (entryLog != null)
						result.Add(entryLog);
				}
				catch (Exception ex) when (!ex.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] could not parse accouting entry due to " + ex.Message + ", dropping it...");
					this.Context.Statistics.FailureSafeAddPrinter(this.Queue, FailureCode.JobError, FailureType.Job, ex.GetType().Name, ex.Message);
				}
			}
			return result;
		}

		/// <summary>
		/// Returns null for any workflow whose state is not "Completed", and for "Print" workflows
		/// when WesAccounting is off. A missing field or an unparsable date throws, which the
		/// caller turns into a dropped entry.
		/// </summary>
		public HALLogEntry ParseEntry(dynamic workflow)
		{
			var status = (string)workflow.state;
			if (status != "Completed") return null; // ignore if not completed 

			var scenario = (string)workflow.scenarioName; // print, scan, fax
			if (scenario == "Print" && !this.WesAccounting) return null;

			string user = null;

			// For print jobs the host-side accounting user name is preferred; when it is empty, or
			// for any other scenario, the device user name is used.
			if (scenario == "Print")
			{
				user = (string)workflow.processes.print.description.hostInfo.jobAccountingUserName;
			}

			if (string.IsNullOrEmpty(user))
			{
				user = (string)workflow.userId.userName;
			}

			// Date is the completion time, while DateUnblocked takes the creation time.
			// DateTime.Parse throws FormatException on a value it cannot read.
			var entry = new HALLogEntry
			{
				JobId = (string)workflow.workflowId, // stored as string
				Queue = this.QueueId,
				User = user,
				Type = scenario?.ToLowerInvariant(),
				Date = DateTime.Parse((string)workflow.dateTimeAtCompleted),
				DateUnblocked = DateTime.Parse((string)workflow.dateTimeAtCreation) // not accurate
			};

			var printProcess = workflow.processes.print;
			var scanProcess = workflow.processes.scan;

			// Print and scan are exclusive here, and print wins if both exist. The fax, email and
			// folder fillers run afterwards and can overwrite fields already set; for example,
			// folderOut resets IsPrinted to false and replaces Destination.
			if (printProcess != null) this.FillEntryWithPrintProcess(printProcess, entry);
			else if (scanProcess != null) this.FillEntryWithScanProcess(scanProcess, entry);

			var faxProcess = workflow.processes.faxIn;
			if (faxProcess != null) this.FillEntryWithFaxProcess(faxProcess, entry);

			var faxOut = workflow.processes.faxOut;
			if (faxOut != null) this.FillEntryWithFaxProcess(faxOut, entry);
			var emailOut = workflow.processes.emailOut;
			if (emailOut != null) this.FillEntryWithEmailOutProcess(emailOut, entry);
			var folderOut = workflow.processes.folderOut;
			if (folderOut != null) this.FillEntryWithFolderOutProcess(folderOut, entry);

			return entry;
		}

		private void FillEntryWithPrintProcess(dynamic printProcess, HALLogEntry entry)
		{
			if (printProcess == null) return;

			// Job type
			entry.IsPrinted = true;
			entry.IsCompleted = true;

			var jobHost = printProcess.description.hostInfo;
			var jobDescription = printProcess.description;
			entry.Station = jobHost.computerName;
			entry.Application = jobHost.applicationName;
			entry.Title = jobHost.originalFileName;
			entry.SpoolFormat = jobDescription.pdl;

			dynamic printParams = printProcess.@params;

			entry.IsColor = (bool)printParams.color;
			entry.Copies = (int)printParams.copies;
			string tonerSave = printParams.tonerSave;

			// Any non-empty tonerSave value other than "Off" counts as economy mode; a missing
			// value means it is off.
			entry.IsEconoMode = !string.IsNullOrEmpty(tonerSave) && tonerSave != "Off";

			// Counters
			dynamic counterInfo = printProcess.counters;

			// LogicalPages is the page count while Pages is the number of sheets of media used.
			entry.LogicalPages = (int)counterInfo.totalPageCount;
			entry.Pages = (int)counterInfo.totalMediaCount;
			string mediaSize = null;
			var colorPageCount = 0;

			// Media size comes from the first group that has one. Duplex is set if any detail has
			// duplex pages, and color pages sum the totals of CMYK details. Example: details of
			// CMYK 4, non-CMYK 6 and CMYK 2 give ColorPages = 6.
			foreach (dynamic item in counterInfo.pageDetails)
			{
				if (string.IsNullOrEmpty(mediaSize))
				{
					mediaSize = item.mediaSize;
				}

				foreach (dynamic pageDetail in item.details)
				{
					string colortype = pageDetail.baseColorType;
					int duplexCount = pageDetail.duplexPageCount;
					if (duplexCount > 0)
					{
						entry.IsDuplex = true;
					}
					if (colortype == "CMYK")
					{
						int count = pageDetail.totalPageCount;
						colorPageCount += count;
					}
				}
			}

			entry.ColorPages = colorPageCount;
			entry.Media = this.ParseMedia(mediaSize);
		}

		private void FillEntryWithScanProcess(dynamic scanProcess, HALLogEntry entry)
		{
			if (scanProcess == null) return;

			// Job type
			entry.IsCompleted = true;
			// Assigned without an explicit cast, so the dynamic value is converted to bool at run
			// time.
			entry.IsColor = scanProcess.@params.color;

			// Counters
			var counterInfo = scanProcess.counters;

			entry.LogicalPages = (int)counterInfo.totalPageCount;
			entry.Pages = (int)counterInfo.totalMediaCount;
			entry.ColorPages = 0;

			// "black1" / "Grayscale4" / "BlackAndWhite1"

			foreach (dynamic item in counterInfo.details)
			{
				// Any non-empty mode other than "BlackAndWhite1" and not starting with "Grayscale"
				// counts as color. Example: BlackAndWhite1 with 3 and Grayscale4 with 2 give
				// ColorPages = 0.
				var mode = (string)item.colorMode;
				if (!string.IsNullOrEmpty(mode)
					&& mode != "BlackAndWhite1"
					&& !mode.StartsWith("Grayscale", StringComparison.Ordinal))
				{
					var count = (int)item.count;
					entry.ColorPages += count;
				}
			}
		}

		private void FillEntryWithFaxProcess(dynamic faxProcess, HALLogEntry entry)
		{
			if (faxProcess== null) return;

			// Job type
			entry.IsCompleted = true;

			// Incoming faxes are marked as printed; for any other direction the dialed number
			// becomes the destination.
			var callDirection = (string)faxProcess.@params.callDirection;

			if (callDirection == "Incoming")
			{ // incoming call
				entry.IsPrinted = true;
			}
			else
			{
				entry.Destination = (string)faxProcess.@params.phoneNumber;
			}

			// Counters
			entry.Pages = (int)faxProcess.counters.totalPageCount;
			// Pages and LogicalPages both take totalPageCount, and fax is always counted as
			// monochrome.
			entry.LogicalPages = (int)faxProcess.counters.totalPageCount;
			entry.IsColor = false;
		}

		private void FillEntryWithEmailOutProcess(dynamic emailProcess, HALLogEntry entry)
		{
			if (emailProcess == null) return;

			// Job type
			entry.IsCompleted = true;

			dynamic param = emailProcess.@params;

			// Only the first "To" destination is kept. If there is none, Destination keeps
			// whatever an earlier filler set.
			foreach (dynamic destination in param.destinations)
			{
				string destinationType = destination.type;

				if (destinationType == "To")
				{
					entry.Destination = (string)destination.Address;
					break;
				}
			}
		}

		private void FillEntryWithFolderOutProcess(dynamic folderProcess, HALLogEntry entry)
		{
			if (folderProcess == null) return;

			// Job type
			entry.IsPrinted = false;
			entry.IsCompleted = true;

			dynamic param = folderProcess.@params;

			// The storage device name is used as the destination.
			entry.Destination = param.storageDevice;
		}

		/// <summary>
		/// Convert an Oki media code into its equivalent common media name (A4, Letter, A6, ...)
		/// </summary>
		/// <param name="okiMediaCode"></param>
		/// <returns></returns>
		private string ParseMedia(string okiMediaCode)
		{
			// A null or unknown code yields "Custom"; for example "iso_a4_210x297mm" yields "A4".
			// Lookups use the dictionary's default case-sensitive comparison.
			return okiMediaCode != null && OkiMediaSizes.TryGetValue(okiMediaCode, out var name) ? name : "Custom";
		}

		/// <summary>
		/// Several device codes map to the same common name, for example the three A3 variants.
		/// Keys must stay unique, because a duplicate makes this initializer throw when the type is
		/// first used.
		/// </summary>
		public static readonly Dictionary<string, string> OkiMediaSizes = new Dictionary<string, string>
		{
			{ "iso_a3_297x420mm", "A3" },
			{ "om_a3-nobi_328x453mm", "A3" },
			{ "iso_sra3_320x450mm", "A3" },
			{ "iso_a4_210x297mm", "A4" },
			{ "iso_a5_148x210mm", "A5" },
			{ "iso_a6_105x148mm", "A6" },
			{ "iso_sra4_225x320mm", "A4" },
			{ "iso_c4_229x324mm", "C4" },
			{ "iso_c5_162x229mm", "C5" },
			{ "iso_c6_114x162mm", "C6" },
			{ "om_prc-16k-184x260mm_184x260mm", "Chinese 16K" },
			{ "om_prc-16k-195x270mm_195x270mm", "Chinese 16K" },
			{ "roc_16k_7.75x10.75in", "Chinese 16K" },
			{ "prc_8k_260x368mm", "Chinese 8K" },
			{ "prc_8k_270x390mm", "Chinese 8K" },
			{ "roc_8k_10.75x15.5in", "Chinese 8K" },
			{ "na_number-10_4.125x9.5in", "Com-10" },
			{ "na_number-9_3.875x8.875in", "Com-10" },
			{ "jpn_chou3_120x235mm", "Envelope1" },
			{ "iso_dl_110x220mm", "DL Envelope" },
			{ "jpn_chou4_90x205mm", "Envelope2" },
			{ "jpn_you4_105x235mm", "Envelope3" },
			{ "om_fuutou_216x297mm", "Envelope4" },
			{ "jpn_kaku2_240x332mm", "Envelope5" },
			{ "jpn_kaku3_216x277mm", "Envelope6" },
			{ "jpn_kaku8_119x197mm", "Envelope7" },
			{ "jpn_you0_120x235mm", "Envelope8" },
			{ "jpn_chou40_90x225mm", "Envelope9" },
			{ "na_executive_7.25x10.5in", "Executive" },
			{ "pn_hagaki_100x148mm", "Hagaki" },
			{ "na_index-3x5_3x5in", "Index Card" },
			{ "jis_b4_257x364mm", "JIS B4" },
			{ "jis_b5_182x257mm", "JIS B5" },
			{ "jis_b6_128x182mm", "JIS B6" },
			{ "na_foolscap_8.5x13in", "Legal 13" },
			{ "oe_legal-135_8.5x13.5in", "Legal 13.5" },
			{ "na_legal_8.5x14in", "Legal 14" },
			{ "na_letter_8.5x11in", "Letter" },
			{ "na_monarch_3.875x7.5in", "Monarch" },
			{ "jpn_oufuku_148x200mm", "Oufuku Hagaki" },
			{ "na_invoice_5.5x8.5in", "Statement" },
			{ "na_ledger_11x17in", "Tabloid" },
			{ "na_arch-b_12x18in", "Tabloid Extra" },

			{ "om_folio_210x330mm", "Folio" },
			{ "om_b6-half_64x182mm", "B6 Half" },

			{ "na_index-4x6_4x6in", "Photo (4x6in)" },
			{ "na_5x7_5x7in", "Photo (5x7in)" },

			{ "oe_square_8.5x8.5in", "8.5in Square" },

			// envelopes
			{ "na_index-5x8_5x8in", "Index Card" },
			{ "na_personal_3.625x6.5in", "Com-6" },
			{ "na_a2_4.375x5.75in", "A2 Envelope" },
			{ "oe_a6_4.75x6.5in", "A6 Envelope" },
			{ "oe_a7_5.25x7.25in", "A7 Envelope" },

			{ "om_business-card_51x89mm", "Business Card" },
		};

	}
}

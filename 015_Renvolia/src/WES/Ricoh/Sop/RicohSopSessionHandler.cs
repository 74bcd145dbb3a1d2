/*
 * Turns Ricoh SOP joblog JSON into HALLogEntry records and pushes them to the session's external
 * log, as a WES Java session handler for this device type. AddJobLogs hands a JSON array to
 * ParseAccountingLogs, which reads each job's general log items first (type, user, date, job
 * number, and whether to drop the job). It then dispatches each sub log item by its subLogType to
 * a handler that fills counts, colour, media and destination. Because general items are read
 * first, the sub handlers can branch on entry.Type. ProcessAccounting starts the device's
 * accounting work under Cts, and Dispose cancels and releases that source.
 */
using NodaTime;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Serialization.Json;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Models;
using Renvolia.WES.Java;
using Renvolia.Watchdoc.Queues;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.WES.Ricoh.Sop
{
	public class RicohSopSessionHandler : WesJavaSessionHandler
	{
		/// <summary>
		/// Its token is handed to every accounting run started by ProcessAccounting; Dispose
		/// cancels it and sets it to null.
		/// </summary>
		public CancellationTokenSource Cts { get; private set; } = new CancellationTokenSource();

		public override bool IsBackupSecurityEnabled { get; } = true;
	
		private RicohSopDevice m_device;

		/// <summary>
		/// Last accounting run, kept so ProcessAccounting can tell whether one is still in
		/// progress.
		/// </summary>
		private Task<bool> m_accountingTask;

		/// <summary>
		/// Re-types the base instance, which the constructor receives as a RicohSopWesInstance.
		/// </summary>
		public new RicohSopWesInstance WesInstance => (RicohSopWesInstance) base.WesInstance;

		public RicohSopSessionHandler(JobQueue queue, string netPodId, RicohSopWesInstance instance)
			: base(queue, netPodId, instance) { }

		/// <summary>
		/// Builds a handler whose net pod id is taken from the queue itself; a null queue fails the
		/// contract check before it is dereferenced.
		/// </summary>
		public static RicohSopSessionHandler CreateFromQueue(JobQueue queue, RicohSopWesInstance instance)
		{
			Contract.NotNull(queue, nameof(queue));
			return new RicohSopSessionHandler(queue, queue.NetPodBoxId, instance);
		}

		/// <summary>
		/// Creates the device on first access and keeps it in m_device for later calls; it does not
		/// reuse the object returned by CreateJavaDevice.
		/// </summary>
		public RicohSopDevice Device
		{
			get
			{
				if (m_device == null)
				{
					m_device = new RicohSopDevice(this, null);
				}
				return m_device;
			}
		}

		public override InstanceType Type => InstanceType.WesRicohSop;

		/// <summary>
		/// Base initialisation runs first, then the connection mode from the instance configuration
		/// decides SSL. The mode defaults to "SSLAUTO" when unset. Only the exact, case-sensitive
		/// value "NOSSL" turns SSL off for both service and web traffic; for example, "nossl" still
		/// enables it.
		/// </summary>
		protected override void InitSessionHandler()
		{
			base.InitSessionHandler();
			var connectionMode = WesInstance.ConfigNode.GetString("device/connectionmode", "SSLAUTO");
			UseSSL4Svc = connectionMode != "NOSSL";
			UseSSL4Web = connectionMode != "NOSSL";
		}

		/// <summary>
		/// Not used for this device; joblogs arrive as a JsonArray through AddJobLogs and
		/// ParseAccountingLogs.
		/// </summary>
		public override Task<IEnumerable<HALLogEntry>> ParseAccountingLog(object jsonJob, CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		public override Task<IEnumerable<HALLogEntry>> ParseAccountingLogAsJson(JsonValue jsonJob, CancellationToken ct)
		{
			throw new NotSupportedException();
		}

		protected override WesJavaDevice CreateJavaDevice()
		{
			return new RicohSopDevice(this, null);
		}


		/// <summary>
		/// Starts at most one accounting run at a time. If the previous task has not completed, the
		/// call returns without starting another. Otherwise it starts a new run bound to the
		/// current Cts token.
		/// </summary>
		public void ProcessAccounting()
		{
			if (m_accountingTask != null && !m_accountingTask.IsCompleted)
			{
				if (Sioux.IsDebug) Sioux.Debug("Accounting task is already processing, do nothing.");
				return;
			}

			var ct = Cts.Token;

			m_accountingTask = this.Device.ProcessAccounting(ct);
			// !! Fire and forget! Lifecycle managed by calling method
			m_accountingTask.Observed();
		}

		/// <summary>
		/// Each call site checks the level flag before logging, so message strings are only built
		/// when that level is enabled.
		/// </summary>
		static readonly Diagnostics.SiouxSink Sioux = new Diagnostics.SiouxSink("WES", nameof(RicohSopSessionHandler));

		/// <summary>
		/// Returns false only when the array is null; otherwise it returns true, even when every
		/// job was filtered out.
		/// </summary>
		public async Task<bool> AddJobLogs(JsonArray jobLogItems, CancellationToken ct)
		{
			if (jobLogItems == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] jobLogItems is null (AddJobLogs).");
				return false;
			}

			var parseResult = await ParseAccountingLogs(
				jsonJobs: jobLogItems,
				loginUser: async (user, cancel) =>
				{
					var loginResult = await TryLoginUser(
						LoginMode.login,
						user,
						null,
						null,
						this.Queue.IpAddress,
						cancel);
					return loginResult.IsSuccess(out var token, out _) ? token : null;
				},
				wesAccountingEnabled: this.WesInstance.WesAccounting,
				ct: ct);

			var entries = parseResult.Item1;
			var lastLogId = parseResult.Item2;

			// The external log is only called when at least one entry survived parsing.
			if (entries.Count > 0)
			{
				await AddExternalLogAsync(entries, ct).ConfigureAwait(false);
			}

			return true;
		}

		/// <summary>
		/// Property names read from the device's joblog JSON.
		/// </summary>
		private const string KEY_LOG_ID = "logId";
		private const string KEY_LOG_VALUE = "logValue";
		private const string KEY_LOG_NAME = "logName";
		private const string KEY_LOG_ITEM = "logItem";
		private const string KEY_LOG_PROPERTY = "logProperty";
		private const string KEY_SUB_LOG_PROPERTY = "subLogProperty";
		private const string KEY_SUB_LOG_TYPE = "subLogType";
		private const string KEY_GENERAL_LOG_ITEM = "generalLogItem";
		/// <summary>
		/// Processes the jobs in array order and awaits loginUser once per kept entry. Null or
		/// missing jobs are skipped. A job is also dropped when logProperty is absent, when
		/// ProcessGeneralLogItem rejects it, or when subLogProperty is absent. LastLogId holds the
		/// logId of the last entry added, or null if none was added.
		/// </summary>
		public static async Task<(List<HALLogEntry> Entries, string LastLogId)> ParseAccountingLogs(JsonArray jsonJobs, Func<string, CancellationToken, Task<Token>> loginUser, bool wesAccountingEnabled, CancellationToken ct)
		{
			string lastLogId = null;
			var entries = new List<HALLogEntry>();

			foreach (var jsonJob in jsonJobs.AsObjects())
			{
				if (jsonJob.IsNullOrMissing())
				{
					if (Sioux.IsWarning) Sioux.Warning("Called parseAccounting with a null job, skipping it");
					continue;
				}

				var entry = new HALLogEntry();
				var generalEntry = jsonJob.GetObject(KEY_LOG_PROPERTY);
				if (generalEntry != null)
				{
					// A missing generalLogItem array is read as empty, so the job is still
					// accepted with default entry fields.
					var generalLogItem = generalEntry.GetArray(KEY_GENERAL_LOG_ITEM) ?? JsonArray.Empty;
					if (ProcessGeneralLogItem(entry, generalLogItem))
					{
						var subLogProperty = jsonJob.GetArray(KEY_SUB_LOG_PROPERTY);
						if (subLogProperty != null)
						{
							// Sub items run in array order and may overwrite one another. For
							// example, pages set by a scan item are replaced if a later plot item
							// sets them again.
							foreach (var p in subLogProperty)
							{
								var subItem = p.AsObject(true);
								var subItemType = subItem.Get<string>(KEY_SUB_LOG_TYPE);
								switch (subItemType)
								{
									case "source.scan":
										{
											ProcessSourceScanSubItem(subItem, entry);
											break;
										}
									case "destination.plot":
										{
											ProcessDestinationPlotSubItem(subItem, entry);
											break;
										}
									case "destination.memory":
										{
											ProcessDestinationMemorySubItem(subItem, entry);
											break;
										}
									case "destination.network":
										{
											ProcessDestinationNetworkSubItem(subItem, entry);
											break;
										}
									case "source.pdl":
										{
											ProcessSourcePDLSubItem(subItem, entry);
											break;
										}
									case "source.memory":
									case "source.inner":
									case "source.network":
										{
											// do nothing
											break;
										}
									default:
										{
											if (Sioux.IsWarning) Sioux.Warning("Unknown subitem type '" + subItemType + "' will be ignored in Ricoh SOP joblog");
											break;
										}
								}
							}

							// ignore any prints if the WES Accounting app is not running
							if (entry.Type == "print" && !wesAccountingEnabled)
							{
								continue;
							}

							// An entry with no user is still recorded, under the name "anonymous",
							// and login is attempted with that name.
							if (string.IsNullOrEmpty(entry.User))
							{
								entry.User = "anonymous";
							}

							var token = await loginUser(entry.User, ct);
							if (token != null)
							{
								entry.LoginTrusted = true;
							}

							// on prend le logId du dernier entry traité
							lastLogId = generalEntry.Get<string>(KEY_LOG_ID);

							entries.Add(entry);

						}

					}
					
				}
			}
		
			return (entries, lastLogId);
		}

		/// <summary>
		/// Copies are skipped here because their counts come from the plot sub item. For other
		/// jobs, the scan's sides become both LogicalPages and Pages.
		/// </summary>
		private static void ProcessSourceScanSubItem(JsonObject subItem, HALLogEntry entry)
		{
			// ignore for copies
			if (entry.Type == "copy")
			{
				return;
			}

			// entry scan
			var logItems = subItem.GetArray(KEY_LOG_ITEM);
			if (logItems == null || logItems.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("could not find items in Source Scan subitems");
				return;
			}

			foreach (var p in logItems)
			{
				var logItem = p.AsObject();
				if (logItem == null || logItem.IsNull)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid item in generalLogItem will be ignored: {p:P}");
					continue;
				}

				var logName = logItem.Get<string>(KEY_LOG_NAME);
				switch (logName)
				{
					case "scanColorMode":
						var scanColorMode = logItem.Get<string>(KEY_LOG_VALUE);
						// Both "dichrome" and "fullcolor" count as colour; any other mode sets
						// IsColor to false.
						entry.IsColor = scanColorMode == "dichrome" || scanColorMode == "fullcolor";
						break;
					case "scanOriginalSidePages":
						entry.LogicalPages = logItem.Get<int>(KEY_LOG_VALUE);
						// no copies? Then Pages == LogicalPages
						entry.Pages = entry.LogicalPages;
						break;
					case "scanOriginalSizeName":
						entry.Media = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					default:
						// sinon ignore (blackwhite)
						break;
				}
			}
		}

		private static void ProcessDestinationPlotSubItem(JsonObject subItem, HALLogEntry entry)
		{
			// sub log plot print
			var logItems = subItem.GetArray(KEY_LOG_ITEM);
			if (logItems == null || logItems.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find items in Destination Plot subitems");
				return;
			}

			foreach (var p in logItems)
			{
				var logItem = p.AsObject();
				if (logItem == null || logItem.IsNull)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid item in generalLogItem will be ignored: {p:P}");
					continue;
				}
				var logName = logItem.Get<string>(KEY_LOG_NAME);
				switch (logName)
				{
					case "plotPrintPages":
						entry.LogicalPages = logItem.Get<int>(KEY_LOG_VALUE);
						break;
					case "plotCopies":
						entry.Copies = logItem.Get<int>(KEY_LOG_VALUE);
						break;
					case "plotColorModeCount":
						// Counts from several plotColorModeCount items add up. For example,
						// "dichrome:16" then "fullcolor:4" adds 20 to ColorPages. Values with
						// another mode, a missing colon or a non-numeric count change nothing.
						var plotColorModeCount = logItem.Get<string>(KEY_LOG_VALUE)?.Split(':');
						// ex. dichrome:16
						if (plotColorModeCount != null &&
							plotColorModeCount.Length == 2 &&
							(plotColorModeCount[0] == "dichrome" || plotColorModeCount[0] == "fullcolor") &&
							int.TryParse(plotColorModeCount[1], out var p1))
						{
							entry.ColorPages += p1;
							entry.IsColor = true;
						}
						break;
					case "plotPaperSize":
						entry.Media = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					case "plotOutMode":
						// ex. {subLogType=destination.plot, logName=plotOutMode, logValue=duplex}
						var outMode = logItem.Get<string>(KEY_LOG_VALUE);
						entry.IsDuplex = outMode == "duplex";
						break;
					case "plotStaple":
						// will be 'on' or 'off'
						entry.IsStapled = logItem.Get<string>(KEY_LOG_VALUE) == "on";
						break;
					default:
						// sinon ignore (blackwhite)
						break;
				}
			}
			// Computed after the loop, so item order does not matter. Duplex counts sheets: 5
			// logical pages give ceiling(5/2) = 3. Simplex keeps 5. Copies are not multiplied in.
			entry.Pages = entry.IsDuplex ? (int)Math.Ceiling((decimal)entry.LogicalPages / 2) : entry.LogicalPages;
			// These flags are only set when the plot sub item had at least one log item, because
			// an empty list returns earlier.
			entry.IsPrinted = true;
			entry.IsCompleted = true;
			entry.Status = DocumentStatusCode.Successful;
		}

		/// <summary>
		/// Marks the job as stored rather than printed, taking the document name and target device
		/// from the items. An empty item list leaves the entry untouched.
		/// </summary>
		private static void ProcessDestinationMemorySubItem(JsonObject subItem, HALLogEntry entry)
		{
			var logItems = subItem.GetArray(KEY_LOG_ITEM);
			if (logItems == null || logItems.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find items in Destination Memory subitems");
				return;
			}

			foreach (var p in logItems)
			{
				var logItem = p.AsObject();
				if (logItem == null || logItem.IsNull)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid item in generalLogItem will be ignored: {p:P}");
					continue;
				}
				var logName = logItem.Get<string>(KEY_LOG_NAME);
				switch (logName)
				{
					case "desMemDocumentName":
						entry.Title = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					case "desMemDevice":
						entry.Destination = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					default:
						// sinon ignore
						break;
				}
			}
			entry.IsPrinted = false;
			entry.IsCompleted = true;
			entry.Status = DocumentStatusCode.DocumentStored;
		}

		/// <summary>
		/// Status is only set when a desNetSendKind item is present. "mail" gives
		/// SuccessfulNoMailSignature, and any other kind gives DocumentStored.
		/// </summary>
		private static void ProcessDestinationNetworkSubItem(JsonObject subItem, HALLogEntry entry)
		{
			var logItems = subItem.GetArray(KEY_LOG_ITEM);
			if (logItems == null || logItems.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find items in Destination Network subitems");
				return;
			}

			foreach (var p in logItems)
			{
				var logItem = p.AsObject();
				if (logItem == null || logItem.IsNull)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid item in generalLogItem will be ignored: {p:P}");
					continue;
				}
				var logName = logItem.Get<string>(KEY_LOG_NAME);
				switch (logName)
				{
					case "desNetSendKind":
						// ex. desNetSendKind:smb
						var sendKind = logItem.Get<string>(KEY_LOG_VALUE);
						entry.IsPrinted = false;
						entry.IsCompleted = true;
						if (sendKind == "mail")
						{
							entry.Status = DocumentStatusCode.SuccessfulNoMailSignature;
						}
						else
						{
							entry.Status = DocumentStatusCode.DocumentStored;
						}
						break;
					case "desNetAddress":
						//ex. :\\10.192.1.64\corp (on enlève le premier char ':')
						entry.Destination = logItem.Get<string>(KEY_LOG_VALUE);
						// Only one leading colon is removed. For example, ":\\server\share"
						// becomes "\\server\share", and a value without the colon is kept as is.
						if (!string.IsNullOrEmpty(entry.Destination) && entry.Destination.StartsWith(":", StringComparison.Ordinal))
						{
							entry.Destination = entry.Destination.Substring(1);
						}
						break;
					default:
						// sinon ignore
						break;
				}
			}
		}

		/// <summary>
		/// Fills spooler details for jobs submitted from a PC. Colour and page count are taken here
		/// only for non-print jobs.
		/// </summary>
		private static void ProcessSourcePDLSubItem(JsonObject subItem, HALLogEntry entry)
		{
			Contract.NotNull(subItem, nameof(subItem));
			Contract.NotNull(entry, nameof(entry));

			var logItems = subItem.GetArray(KEY_LOG_ITEM);
			if (logItems == null || logItems.Count == 0)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not find items in Source PDL subitems");
				return;
			}

			foreach (var p in logItems)
			{
				var logItem = p.AsObject();
				if (logItem == null || logItem.IsNull)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid item in generalLogItem will be ignored: {p:P}");
					continue;
				}

				var logName = logItem.Get<string>(KEY_LOG_NAME);
				switch (logName)
				{
					case "pdlColorMode":
						// ignore for print jobs
						if (entry.Type == "print") continue;
						entry.IsColor = logItem.Get<string>(KEY_LOG_VALUE) == "fullcolor";
						break;
					case "pdlCreatePages":
						// ignore for print jobs
						if (entry.Type == "print") continue;
						entry.LogicalPages = logItem.Get<int>(KEY_LOG_VALUE);
						entry.Pages = entry.LogicalPages;
						break;
					case "pdlName":
						entry.SpoolFormat = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					case "pdlJobDocumentName":
						entry.Title = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					case "pdlTonerSaveMode":
						entry.IsEconoMode = logItem.Get<string>(KEY_LOG_VALUE) == "on";
						break;
					case "pdlPcName":
						entry.Station = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					case "pdlPcPrinterName":
						entry.Queue = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					case "pdlPcLoginName":
						// ex. pdlPcLoginName:resp_web
						entry.User = logItem.Get<string>(KEY_LOG_VALUE);
						break;
					default:
						// sinon ignore
						break;
				}
			}
		}

		/// <summary>
		/// Fills common fields from the general log items. It returns false when the job must be
		/// dropped: an "ended-incomplete" finish state, a storage-only or unknown originalType. It
		/// returns true otherwise, including for an empty array.
		/// </summary>
		private static bool ProcessGeneralLogItem(HALLogEntry dest, JsonArray generalLogItem)
		{
			bool validTimeFlag = true;
			foreach (var p in generalLogItem)
			{
				var logItem = p.AsObject();
				if (logItem == null || logItem.IsNull)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Invalid item in generalLogItem will be ignored: {p:P}");
					continue;
				}
				var logName = logItem.Get<string>(KEY_LOG_NAME);
				switch (logName)
				{
					case "clientName":
						var clientName = logItem.Get<string>(KEY_LOG_VALUE);
						if (string.IsNullOrEmpty(clientName))
						{
							continue;
						}
						// Supprimer le user"username:" pour n'avoir que /user/nom
						// ex. user:watchdoc => watchdoc
						dest.User = clientName?.Substring(5);
						continue;

					case "displayName":
						dest.FullName = logItem.Get<string>(KEY_LOG_VALUE);
						continue;

					// The same value fills both the string JobId and the numeric SpoolerId;
					// SpoolerSource and RemoteJobId are cleared.
					case "joblogNumber":
						dest.JobId = logItem.Get<string>(KEY_LOG_VALUE);
						dest.SpoolerSource = null;
						dest.SpoolerId = logItem.Get<int>(KEY_LOG_VALUE);
						dest.RemoteJobId = null;
						continue;

					case "billingCode":
						dest.Code = logItem.Get<string>(KEY_LOG_VALUE);
						continue;

					case "finishState":
						var finisState = logItem.Get<string>(KEY_LOG_VALUE);
						if (finisState == "ended-incomplete")
						{
							return false;
						}
						continue;

					// Any value other than "on" marks the device clock as unreliable. Date ends as
					// DateTime(0) whichever of this item and finishDate comes first: if this item
					// comes first the date is skipped, and if it comes later it overwrites the
					// date.
					case "finishValidTimeFlag":
						var finishValidTimeFlag = logItem.Get<string>(KEY_LOG_VALUE);
						validTimeFlag = finishValidTimeFlag == "on";
						if (!validTimeFlag)
						{
							// ne pas prendre la date durant laquelle les impressions ont eu lieu en cas de déconnexion du réseau
							// joblog avec dates totalement incohérentes
							dest.Date = new DateTime(0);
						}
						continue;

					case "finishDate":
						if (!validTimeFlag) continue;
						var dateTime = logItem.Get<Instant>(KEY_LOG_VALUE);
						// The instant is shown in the host's default time zone and then stored
						// without zone information.
						dest.Date = dateTime.InZone(NodaTime.DateTimeZoneProviders.Tzdb.GetSystemDefault()).ToDateTimeUnspecified();
						continue;


					case "originalType":
						var originalType = logItem.Get<string>(KEY_LOG_VALUE);
						// Each known type either sets the entry type or rejects the job. An
						// unrecognised value is logged and also rejects it, so new device job
						// types are dropped until they are listed here.
						switch (originalType)
						{
							case "copy":
							case "copy.storage":
								{
									dest.Type = "copy";
								}
								break;

							case "documentbox.storage":
							case "scanner.linkdeliver-storage":
							case "scanner.deliver-storage":
							case "scanner.storage":
							case "scanner.twain":
							case "scanner.storedocument-forward":
							case "scanner.storedocument-deliver":
							case "scanner.storedocument-linkdeliver":
							case "scanner.deliver":
								{
									dest.Type = "scan";
								}
								break;

							// The comments below belong to this first case; it falls through with
							// the storage types to the rejection.
							case "documentbox.storedocument-forward":
								// document stocké sur Ricoh pour prélever depuis l'IHM (stockées sur application Document Box).
								// ignorer la première ligne de logs JOBLOG (le document est imprimé et archivé en même temps)
							case "printer.keepdocument-storage":
							case "printer.pausedocument-storage":
							case "printer.storage":
							case "printer.pausedocument-storage-print":
							case "fax.storage":
							case "printer.secret-storage":
								{
									return false;
								}

							case "printer.print":
							case "documentbox.storedocument-print":
							case "printer.secret-print":
							case "printer.trial-storage-print":
							case "printer.pausedocument-print":
							case "printer.keepdocument-storage-print":
							case "printer.keepdocument-reprint":
							case "printer.trial-print":
								{
									dest.Type = "print";
								}
								break;

							case "report":
							case "report.state":
								{
									dest.Type = "report";
								}
								break;
							case "fax.transfer":
							case "fax.pctransfer":
								{
									dest.Type = "faxout";
								}
								break;

							case "fax.print":
							case "fax.receivedocument-forward":
							case "fax.receive":
							case "fax.receive-deliver":
							case "fax.receive-storage":
								{
									dest.Type = "faxin";
								}
								break;

							default:
								if (Sioux.IsWarning) Sioux.Warning("Received unknown job type '" + originalType + "' from Ricoh SOP device");
								return false;
						}
						break;

					default:
						// sinon ignore
						break;
				}
			}

			return true;
		}

		/// <summary>
		/// Cancels and releases Cts, then nulls it so a second call does nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (this.Cts != null)
			{
				this.Cts.SafeCancelAndDispose();
				this.Cts = null;
			}
		}
	}
}

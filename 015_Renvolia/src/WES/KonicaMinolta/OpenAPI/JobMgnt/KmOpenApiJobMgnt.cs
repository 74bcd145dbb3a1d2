/*
 * Handles job-management notifications that Konica Minolta devices push over OpenAPI.
 * ProcessOpenApiRequest resolves the KM session for the queue named in the message and records
 * device activity. It then dispatches on the method name, and only the job-log status notification
 * is handled. ExtNotifyJobLogStatus maps the reported job-log state onto the session's JLState and
 * onto status entries in the queue configuration. When the device reports the log as complete, it
 * downloads the log, turns it into HALLogEntry records with ParseLog, and hands them to the
 * session for accounting. ParseLog classifies each log record by job type and uses GetPages to
 * split page counts per paper size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Printing;
using Renvolia.Watchdoc.HAL;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Diagnostics;
using Renvolia.Time;
using Renvolia.Tools;
using Renvolia.WES.KonicaMinolta.OpenAPI.Controllers;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.PDL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.Watchdoc.Reporting;
using Renvolia.IO;
using Renvolia.Watchdoc.Instances;

namespace Renvolia.WES.KonicaMinolta.OpenAPI.JobMgnt
{
public static class KmOpenApiJobMgnt
{
	private static readonly SiouxSink Sioux = new SiouxSink("WESKM", nameof(KmOpenApiJobMgnt));

	private const WesTraceLevel TRACE_LEVEL = WesTraceLevel.API;

	#region ProcessOpenApiRequest...

	internal static async Task<DspResult> ProcessOpenApiRequest(KmOpenApiDspHandler handler, IDspWebContext context, KmOpenApiMessage message)
	{
		// The response is tagged with the module and the called method before any validation runs.
		context.Response.Headers.Add("X-Watchdoc-Module", "KmOpenApiJobMgnt");
		context.Response.Label = message.MethodName;

		// The message's DeviceNode carries the queue id. Without it the request cannot be routed,
		// so it is logged and thrown.
		var queueId = message.DeviceNode;
		if (string.IsNullOrEmpty(queueId))
		{
			if (Sioux.IsWarning) Sioux.Warning("cannot process incoming request from[" + context.Request.RemoteAddress + "], no queueId provided...");
			throw new InvalidOperationException("cannot process incoming request from[" + context.Request.RemoteAddress + "], no queueId provided...");
		}

		var (session, error) = await KMHelper.TryGetSessionHandler(handler.Watchdoc, queueId, context.Cancellation);

		// This test fails both for a null session and for a handler of another type. The error
		// from TryGetSessionHandler is preferred; otherwise the message names the session type.
		if (session is not KmOpenApiSessionHandler kmSession)
		{
			if (string.IsNullOrEmpty(error))
				error = string.Format("cannot proccess incoming request from {0}, session is of type {1}", queueId, session?.Type);
			if (Sioux.IsWarning) Sioux.Warning(error);
			throw new InvalidOperationException(error);
		}

		// Activity is recorded before dispatch, with the method name, remote address and user
		// agent.
		kmSession.NotifyDeviceActivity(message.MethodName, context.Request.RemoteAddress, context.Request.UserAgent);

		kmSession.Logger.DumpKmRequest(WesTraceLevel.API, "WDJOBMGNT", kmSession.Queue.IpAddress, context.Request);

		// Default error handling

		bool failed = false;
		KmOpenApiRequest output;

		// The failed flag is set only in the catch, so finally reports success only when dispatch
		// ends without an exception. A failure instead passes the exception message to
		// NotifyDeviceError and is rethrown.
		try
		{
			switch (message.MethodName)
			{
				case "m:DevRptExtNotifyJobLogStatus":
					output = await ExtNotifyJobLogStatus(context, message, kmSession, context.Cancellation);
					break;

				// An unknown method does not throw. It gets a result carrying UndefinedError and
				// still counts as a device success.
				default:
					output = new KmOpenApiRequest(message.MethodName, message.Version);
					output.AddResultError(KmOpenApiErrorCode.UndefinedError, "Method " + message.MethodName + " is unknown.");
					break;
			}
		}
		catch (Exception e)
		{
			failed = true;
			kmSession.NotifyDeviceError(e.Message);
			throw;
		}
		finally
		{
			if (!failed) kmSession.NotifyDeviceSuccess();
		}

		// The reply is dumped at the same trace level as the incoming request.
		kmSession.Logger.DumpKmRequest(WesTraceLevel.API, "WDJOBMGNT", kmSession.Queue.IpAddress, output);
		return output.AsResult();
	}

	internal static async Task<KmOpenApiRequest> ExtNotifyJobLogStatus(IDspWebContext context, KmOpenApiMessage message, KmOpenApiSessionHandler session, CancellationToken ct)
	{
		// A missing State reads as 0, which falls to the default branch and sets JLState to
		// Unknown.
		int iState = message.Result.GetTagInt("JobLogStatus/State", 0);
		switch (iState)
		{
			// The status text records the progress rate and the local time, and any earlier error
			// is cleared.
			case 1:
			{ // Job Log Acquisition is currently in process. Once it has been completed, it will automatically change to "Job Log Acquisition Completed" (2).

				var progressRate = message.Result.GetTag("JobLogStatus/ProgressRate", "unknown");
				if (Sioux.IsDebug) Sioux.Debug("Creating JobLog file on queue " + session.QueueId + ", progress rate = " + progressRate + " ");

				session.JLState = KmOpenApiSessionHandler.JobLogState.Creating;
				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/status", $"Creating ... {progressRate} % ({DateTime.Now:O})");
				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/error", string.Empty);
				break;
			}
			case 2:
			{ // Job Log Acquisition completed.
				if (Sioux.IsDebug) Sioux.Debug("JobLog file created on queue " + session.QueueId + ", progress rate = " + message.Result.GetTag("JobLogStatus/ProgressRate", "unknown") + " ");

				var device = new KmOpenApiDevice(session.Queue, session.WesInstance as KMWesInstance);
				session.JLState = KmOpenApiSessionHandler.JobLogState.Created;
				// If the downloaded log is empty, the break leaves JLState at Created and skips
				// both the entry import and the status update below.
				var logfile = await device.ExtGetLogFile(KmFunctionVersion.Empty, session, ct);
				if (string.IsNullOrEmpty(logfile))
				{
					Sioux.Error("The log file is empty on queue " + session.QueueId);
					break;
				}

				var jobList = ParseLog(logfile, session);
				session.JLState = KmOpenApiSessionHandler.JobLogState.Parsed;

				var kmInst = session.WesInstance as KMWesInstance;
				// Entries are passed on only when WES accounting is on and UseJobLog is set. A
				// null or non-KM instance goes to the error branch, and the parsed entries are
				// then dropped.
				if (kmInst?.WesAccounting == true && kmInst.UseJobLog)
				{
					if (Sioux.IsDebug) Sioux.Debug($"Adding {jobList.Count()} entries on queue {session.QueueId}.");
					await session.AddExternalLogAsync(jobList, ct);
				}
				else
				{
					Sioux.Error($"The JobLog application is installed and running on queue {session.QueueId} but WesAccounting is disabled or wrongly configured. (WesAcct={kmInst?.WesAccounting}, UseJobLog={kmInst?.UseJobLog})");
				}

				// This runs whether or not entries were imported: it stamps the processing date
				// and clears the error and status text.
				session.Queue.ConfigNode.SetDate("netpod/km/openapi/status-jobmgnt/lastprocess-date", DateTime.Now);
				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/error", string.Empty);
				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/status", string.Empty);

				break;
			}
			// States 3 and 4 are handled the same way and differ only in the stored error text.
			case 3: // Job Log Acquisition has failed due to a reason other than insufficient storage capacity.
			{ // Warning
				if (Sioux.IsError) Sioux.Error("Job log creation failed (3) on " + session.QueueId);

				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/error", "Creation failed : error 3");
				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/status", string.Empty);
				session.JLState = KmOpenApiSessionHandler.JobLogState.Failed;
				break;
			}
			case 4: // Job Log Acquisition currently in process has failed due to a reason other than insufficient storage capacity.
			{ // Warning
				if (Sioux.IsError) Sioux.Error("Job log creation failed (4) on " + session.QueueId);

				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/error", "Creation failed : error 4");
				session.Queue.ConfigNode.SetString("netpod/km/openapi/status-jobmgnt/status", string.Empty);
				session.JLState = KmOpenApiSessionHandler.JobLogState.Failed;
				break;
			}
			// For states 5 and 6 a log creation is forced on the device and JLState is left
			// unchanged. Later state notifications from the device report how that creation goes.
			case 5:
			{ // State 5: Job Log Information Save Area is Near-Full
				if (Sioux.IsWarning) Sioux.Warning("Job log information save area NearFull on " + session.QueueId + ". Launching Job log creation...");
				var device = new KmOpenApiDevice(session.Queue, session.WesInstance as KMWesInstance);
				await device.ExtCreateLogFile(KmFunctionVersion.Empty, session, ct, force:true);
				break;
			}
			case 6:
			{ // State 6: Job Log Information Save Area is Full
				if (Sioux.IsError) Sioux.Error("Job log information save area Full on " + session.QueueId + ". Launching Job log creation...");
				var device = new KmOpenApiDevice(session.Queue, session.WesInstance as KMWesInstance);
				await device.ExtCreateLogFile(KmFunctionVersion.Empty, session, ct, force: true);
				break;
			}
			// State 7 leaves JLState and the configuration untouched.
			case 7:
			{ // State 7: Job Log Acquisition could not be performed due to invalid time
				break;
			}
			default:
				if (Sioux.IsWarning) Sioux.Warning($"Unknown JobLog state : {iState}");
				session.JLState = KmOpenApiSessionHandler.JobLogState.Unknown;
				break;
		}

		// Every handled state gets a success reply; the method name here has no "m:" prefix.
		var output = new KmOpenApiRequest("DevRptExtNotifyJobLogStatus", message.Version);
		output.AddResultSuccess();
		return output;
	}

	/// <summary>
	/// Per-media page counters: Total counts every page and Color the pages printed in colour.
	/// </summary>
	private class KmLogPages
	{
		public int Total { get; set; }
		public int Color { get; set; }
	}

	/// <summary>
	/// Returns an empty list when the XML cannot be loaded. The session is optional; without it,
	/// Queue, Station and StationIP stay unset on copy, scan, fax and box entries.
	/// </summary>
	public static IEnumerable<HALLogEntry> ParseLog(string logfile, KmOpenApiSessionHandler session = null)
	{
		var logs = new List<HALLogEntry>();

		var doc = new System.Xml.XmlDocument();
		try
		{
			doc.LoadXml(logfile);
		}
		catch (Exception e)
		{
			if (Sioux.IsError) Sioux.Error("Error while loading jobs log on queue " + session?.QueueId, e);
			if (Sioux.IsDebug) Sioux.Debug(logfile);

			return logs;
		}

		// Each LogRec under the root Log element is treated as one job.
		var nodeLogs = doc.SelectNodes("/Log/LogRec");

		if (nodeLogs == null)
		{
			if (Sioux.IsWarning) Sioux.Warning("No entry found in the JobLog on queue " + session?.QueueId);
			if (Sioux.IsDebug) Sioux.Debug(logfile);

			return logs;
		}

		// The device IP from the log is used only in log messages.
		string deviceIP = doc.GetTag("/Log/SysInf/IP", string.Empty);

		if (Sioux.IsDebug) Sioux.Debug(string.Format("Parsing log files on queue {0} ({1}) : {2} entries to process.", session?.QueueId, deviceIP, nodeLogs.Count));

		foreach (System.Xml.XmlNode nodeLog in nodeLogs)
		{
			// For each log entry, create a new log entry
			HALLogEntry itemLog = new HALLogEntry();

			// JobInf
			var jobInfNode = nodeLog.SelectSingleNode("JobInf");

			// Get the JobId
			itemLog.JobId = jobInfNode.GetTag("No", null);
			// JobInf/No is read twice: as a string for JobId and as an integer, defaulting to 0,
			// for SpoolerId.
			itemLog.SpoolerSource = null;
			itemLog.SpoolerId = jobInfNode.GetTagInt("No", 0);
			itemLog.RemoteJobId = null;

			// Parse JobResInf
			var iRes = nodeLog.GetTagInt("JobInf/JobResInf/Res", 0);
			// Any result code above zero means the job did not end normally, so the entry is
			// skipped.
			if (iRes > 0)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error parsing entry {itemLog.JobId} on queue {session?.QueueId} ({deviceIP}), res={iRes}");

				continue;
			}

			// Evaluate the JobType
			int jobType = jobInfNode.GetTagInt("Typ", -1);

			string name = jobInfNode.GetTag("OpeInf/Nam", null);
			// The user name is cut at the first '*', e.g. "USER*01" becomes "USER".
			if (name != null && name.Contains('*')) name = name.Substring(0, name.IndexOf('*'));

			// User name
			// Warning: the name can be empty in the Job Log if job starts and ends on different stations
			itemLog.User = name;

			// JobInf/EntTim
			itemLog.Date = jobInfNode.GetTagDate("EntTim", DateTime.Now);

			// JobInf/FinTim
			itemLog.DateUnblocked = itemLog.Operation = jobInfNode.GetTagDate("FinTim", DateTime.Now);

			if (session != null) itemLog.Queue = session.QueueId;

			switch (jobType)
			{
				// Because this continue applies to the enclosing foreach, an unknown job type
				// drops the whole entry.
				default:
					if (Sioux.IsError) Sioux.Error($"Unknown log type {jobType} on queue {session?.QueueId} ({deviceIP})");
					if (Sioux.IsDebug) Sioux.Debug(nodeLog.OuterXml);
					continue;
				// Copy entries take their station name and IP from the session's queue, when there
				// is a session.
				case 1: // Copy Job
					itemLog.Type = "copy";

					itemLog.IsPrinted = true;
					itemLog.IsCompleted = true;

					if (session != null)
					{
						itemLog.Station = session.Queue.Name;
						itemLog.StationIP = session.Queue.IpAddress;
					}
					break;
				// Print jobs take their title from the file name and the station IP from DesInf,
				// and are flagged as remote prints.
				case 2: // Print Job
				{
					itemLog.Type = "print";

					itemLog.IsPrinted = true;
					itemLog.IsCompleted = true;

					// PrtProcRX/ActInf/FileNam
					itemLog.Title = jobInfNode.GetTag("PrtProcRX/ActInf/FileNam", string.Empty);

					itemLog.StationIP = jobInfNode.GetTag("PrtProcRX/ActInf/PrtDetailRX/DesInf", null);

					itemLog.RemotePrint = true;

					break;
				}
				// Scan and box jobs are both typed "scan" and, being unprinted, take the ProcNetTX
				// path below.
				case 3: // Scan Job
				{
					itemLog.Type = "scan";

					itemLog.IsPrinted = false;
					itemLog.IsCompleted = true;

					break;
				}
				case 4: // Fax Jobs
				{
					itemLog.Type = "fax";

					itemLog.IsPrinted = false;
					itemLog.IsCompleted = true;

					break;
				}
				case 5: // Box Jobs
				{
					itemLog.Type = "scan";

					itemLog.IsPrinted = false;
					itemLog.IsCompleted = true;
					break;
				}
				// Reports are handled like print jobs, except that the default title is
				// "Report/List" and they are not flagged as remote prints.
				case 6: // Report
				{
					itemLog.Type = "print";

					itemLog.IsPrinted = true;
					itemLog.IsCompleted = true;

					// PrtProcRX/ActInf/FileNam
					itemLog.Title = jobInfNode.GetTag("PrtProcRX/ActInf/FileNam", "Report/List");

					itemLog.StationIP = jobInfNode.GetTag("PrtProcRX/ActInf/PrtDetailRX/DesInf", null);

					break;
				}
			}

			XmlNode nodePrtProc = jobInfNode.SelectSingleNode("PrtProc");
			XmlNode nodeScProc  = jobInfNode.SelectSingleNode("ScProc");

			Dictionary<string, KmLogPages> pageResult;

			// Printed jobs need a PrtProc node, and an entry without one is skipped. Copies
			// default to 1, duplex means TotalDup above zero, and any Staple or Fold node under
			// Finishing sets the matching flag.
			if (itemLog.IsPrinted)
			{
				itemLog.Status = DocumentStatusCode.Completed;

				if (nodePrtProc == null)
				{
					if (Sioux.IsError) Sioux.Error("Error parsing log on queue " + session?.QueueId + " (" + deviceIP + "), node PrtProc not found.");
					if (Sioux.IsDebug) Sioux.Debug(nodeLog.OuterXml);
					continue;
				}
				itemLog.Copies = nodePrtProc.GetTagInt("ActInf/CompSets", 1);

				// PrtProc/CntInf/TotalDup
				itemLog.IsDuplex = nodePrtProc.GetTagInt("CntInf/TotalDup", 0) > 0;

				// Handle Finishing
				var finishing = nodePrtProc.SelectSingleNode("Finishing");
				var staples   = finishing?.SelectNodes("Staple");
				itemLog.IsStapled = staples != null && staples.Count > 0;
				var folds     = finishing?.SelectNodes("Fold");
				itemLog.IsFolded = folds != null && folds.Count > 0;

				// PrtProc/PrPgInf
				pageResult = GetPages(nodePrtProc.SelectNodes("PrPgInf"));
			}
			else
			{
				// Unprinted jobs read their destination, title and protocol from ProcNetTX.
				var nodeProcNetTX = jobInfNode.SelectSingleNode("ProcNetTX");
				#region ProcNetTX
				/*
				ProcNetTX:
				<DestInf>x.x.x.x</DestInf>
				<Protocol>1 = 无Protocol,<br>
						  2 = SMB,<br>
						  3 = FTP,<br>
						  4 = SMTP,<br>
						  5 = IFAX,<br>
						  6 = Box,<br>
						  7 = HTML</Protocol>
				*/
				#endregion

				var protocol = nodeProcNetTX.GetTagInt("ActInf/DetailTX/Protocol", -1);
				// Only protocol 2 marks the job Exported. Any other value, e.g. 3 or a missing -1,
				// marks it Error.
				if (protocol == 2)
					itemLog.Status = DocumentStatusCode.Exported;
				else
					itemLog.Status = DocumentStatusCode.Error;

				itemLog.Destination = nodeProcNetTX.GetTag("ActInf/DetailTX/DestInf", null);

				itemLog.Title = nodeProcNetTX.GetTag("FileInfTX/Nam", null);

				if (session != null)
				{
					itemLog.Station = session.Queue.Name;
					itemLog.StationIP = session.Queue.IpAddress;
				}

				// ScProc/ScPgInf
				pageResult = nodeScProc == null ? new Dictionary<string, KmLogPages>() : GetPages(nodeScProc.SelectNodes("ScPgInf"));
			}

			// With exactly one media the entry is added as it is. An empty result goes to the else
			// branch, whose loop adds nothing, so a job with no counted pages is dropped.
			if (pageResult.Keys.Count == 1)
			{
				itemLog.Media = pageResult.Keys.First();
				itemLog.LogicalPages = pageResult[itemLog.Media].Total;
				itemLog.ColorPages = pageResult[itemLog.Media].Color;
				// A duplex job prints two logical pages per sheet, rounded up, e.g. 5 logical
				// pages give (5+1)>>1 = 3.
				itemLog.Pages = itemLog.IsDuplex ? (itemLog.LogicalPages + 1) >> 1 : itemLog.LogicalPages;
				itemLog.IsColor = itemLog.ColorPages > 0;

				logs.Add(itemLog);
			}
			else
			{
				// Split in 1 per media
				int multiID = 0;

				// A job on several media is split into one shallow copy per media. When the job
				// has a title, the copies are numbered in key order, e.g. "#1 - doc.pdf" and "#2 -
				// doc.pdf".
				foreach (string media in pageResult.Keys)
				{
					var itemLogClone = itemLog.ShallowCopy();

					itemLogClone.Media = media;
					itemLogClone.LogicalPages = pageResult[media].Total;
					itemLogClone.ColorPages = pageResult[media].Color;
					itemLogClone.Pages = itemLogClone.IsDuplex ? (itemLogClone.LogicalPages + 1) >> 1 : itemLogClone.LogicalPages;
					itemLogClone.IsColor = itemLogClone.ColorPages > 0;

					if (!string.IsNullOrEmpty(itemLog.Title))
					{
						multiID++;
						itemLogClone.Title = "#" + multiID + " - " + itemLog.Title;
					}

					logs.Add(itemLogClone);
				}
			}
		}

		return logs;
	}

	/// <summary>
	/// Sums page counts per media name, using ordinal key comparison, across all the given
	/// page-info nodes.
	/// </summary>
	private static Dictionary<string, KmLogPages> GetPages(XmlNodeList list)
	{
		var pages = new Dictionary<string, KmLogPages>(StringComparer.Ordinal);
		foreach (XmlNode node in list)
		{
			var w = node.GetTagDouble("SizeX", 0);
			var h = node.GetTagDouble("SizeY", 0);
			var iPages = node.GetTagInt("Pg", 0);

			// Colour modes 1, 4 and 5 count as colour; 2, 3, 6, 8 and any other value count as
			// monochrome.
			var color = node.GetTagInt("ColMode", 0) switch
			{
				 1 /* Color */
				=>                      true,
				 /* Print is Monochrome/Black and White, the setting of the original does not matter */
				 2                      /* IndWithText */ or
				 3                      /* IndPhot */	 or
				 6                      /* ReversePrt */ or
				 8                      /* IndXradio */
				=>                      false,
				 4                      /* MixPhot */	or
				 5                      /* Auto */
				=>                      true,
				_                       /* Unspecified */
				=>                      false,
			};

			// Nodes with zero or negative page counts add nothing.
			if (iPages <= 0) continue;

			// Sizes are divided by 10 before lookup with a tolerance of 0.15, e.g. 2100 and 2970
			// become 210 and 297. A size with no match is counted as A4.
			var media = PageFormat.GetNameBySize(w / 10d, h / 10d, 0.15);
			if (string.IsNullOrEmpty(media))
			{
				// warning page doesn't match standard format
				media = "A4"; // Taking A4 instead of 0x0 for trouble free Media Selection
			}

			// Pages of the same media from several nodes add up in one counter.
			if (!pages.ContainsKey(media))
				pages.Add(media, new KmLogPages());

			if (color) pages[media].Color += iPages;
			pages[media].Total += iPages;
		}

		return pages;
	}

	#endregion ProcessOpenApiRequest...
}
}

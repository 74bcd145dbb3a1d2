/*
 * Supports the Brother device web integration: builds the MVC application that serves its embedded
 * pages and bundled scripts and styles, resolves the Brother session handler behind a queue id,
 * turns a device accounting event XML into HAL log entries, and runs the install-help sequence.
 * That sequence pushes a PJL job to the device over raw TCP, collects BrotherStatusReport results,
 * then rewrites the queue's netpod/wes configuration from them. The class is static and keeps no
 * mutable state; its shared data are the logging sink, the prebuilt PJL bytes and the default
 * timeouts.
 */
namespace Renvolia.WES.Brother
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Security.Authentication;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using Renvolia.Authentication;
	using Renvolia.Authentication.LDAP;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Injection;
	using Renvolia.IO.Hashing;
	using Renvolia.Monitoring;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;
	using Renvolia.Web.Client;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Hosting.Bundles;
	using Renvolia.Web.Mvc;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.SpoolMonitor;
	using Renvolia.Watchdoc.Ticketing;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Brother.Controllers;

	public static class BrotherHelper
	{

		#region Private Static Fields...

		/// <summary>
		/// Logging sink for this helper; each log call here is guarded by its level check, so the
		/// message text is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "BrotherHelper");

		// https://support.elatec-rfid.com/support/index.php?/Knowledgebase/Article/View/RFT_2007251024_065/rfid-terminal-for-brother-multi-vendor-printer-rfid-tra-c6x0c-nfc13-mifare-irisi-#jump-10
		private static readonly byte[] ENABLE_ELATEC_READERS_PJL = Encoding.ASCII.GetBytes(
			"\u001B%-12345X" + "@PJL" + "\r\n" +
			"@PJL SUPERUSER PASSWORD=<SUPERUSER_PASSWORD>" + "\r\n" +
			"@PJL DEFAULT CRDEVINF=\"01,02,09D8,0310\"" + "\r\n" + // enable ICLASS
			"@PJL DEFAULT CRDEVINF=\"02,02,09D8,0410\"" + "\r\n" + // enable MIFARE
			"@PJL SUPERUSEROFF" + "\r\n" +
			"@PJL INFO CRDEVINF" + "\r\n" +
			"\u001B%-12345X"
		);

		/// <summary>
		/// Used by EnableElatecReaders when the caller gives no connect timeout: one second to open
		/// the TCP connection.
		/// </summary>
		private static readonly TimeSpan DEFAULT_CONNECT_TIMEOUT = TimeSpan.FromMilliseconds(1000);

		/// <summary>
		/// Used when no send timeout is given: three seconds to send the whole PJL buffer.
		/// </summary>
		private static readonly TimeSpan DEFAULT_SEND_PJL_TIMEOUT = TimeSpan.FromMilliseconds(3000);

		#endregion

		/// <summary>
		/// Matches the prefix of the URLs PrepareInstallHelp hands out, which are written there as
		/// a literal rather than built from this constant.
		/// </summary>
		public const string DefaultApplicationPath = "/dsp/Brother";


		#region ScriptBundle

		/// <summary>
		/// Builds the JavaScript bundle for one page, named Js_&lt;action&gt; and served at
		/// ~/Bundles/&lt;action&gt;.js; the shared Tools.js and Layout.js are added first, then the
		/// page's own script, which is left out only for the action Base.
		/// </summary>
		private static IDspContentBundle CreateScriptBundle(string action, bool minify, IDspContentProvider provider)
		{
			Contract.NotNullOrEmpty(action);

			var bundle = TextFilesBundle.JavaScript("Js_" + action, "~/Bundles/" + action + ".js", minify, provider, null!);

			bundle.AddFiles(
				"~/Content/Scripts/Tools.js",
				"~/Content/Scripts/Layout.js"
			);

			if (action != "Base")
			{
				bundle.AddFile("~/Content/Scripts/" + action + ".js", customProvider: null!);
			}

			return bundle;
		}

		#endregion

		#region StyleBundle

		/// <summary>
		/// Builds the CSS bundle for one page, Css_&lt;action&gt; at ~/Bundles/&lt;action&gt;.css,
		/// holding only ~/Content/CSS/&lt;action&gt;.css with no shared stylesheet.
		/// </summary>
		private static IDspContentBundle CreateStyleBundle(string action, bool minify, IDspContentProvider provider)
		{
			Contract.NotNullOrEmpty(action);

			var bundle = TextFilesBundle.Css("Css_" + action, "~/Bundles/" + action + ".css", minify, provider, null!);

			bundle.AddFiles(
				"~/Content/CSS/" + action+".css"
			);

			return bundle;
		}

		#endregion

		/// <summary>
		/// Builds the MVC application for the Brother pages: services come from the context,
		/// content is read from embedded resources of this assembly, and each page gets its script
		/// and style bundle published before the bundle controller and BrotherBsiController are
		/// registered. The shown code always returns the new application, never null.
		/// </summary>
		public static MvcApplication? CreateHandler(WatchdocContext context, string appPath)
		{
			Contract.NotNull(context);
			Contract.NotNull(appPath);

			var services = context.GetServices()
				.BuildServiceProvider();

			var handler = new MvcApplication(
				"WesBrother",
				appPath,
				controllerFactory: null,
				resolver: services
			);

			// the site root files are embedded in an assembly
			var provider = new EmbeddedResourceContentProvider("Renvolia.Watchdoc.SpoolMonitor.WES.Brother.SiteRoot", typeof(BrotherHelper).Assembly);
			// The same provider is handed to every bundle, so bundle files are also resolved from
			// the embedded resources.
			handler.ContentProvider = provider;


			var bundles = new MvcBundleControllerFactory();

			// Both flags end up as the minify argument of their bundle; compress is simply the
			// name used for the style bundles.
			const bool minify = true;
			const bool compress = true;

			var pages = new[]
			{
					"Jobs",
					"JobDetails",
					"JobZoom",
					"JobEdit",
					"Login"
				};

			// Five pages give ten bundles, e.g. Jobs publishes Js_Jobs and Css_Jobs.
			foreach (string page in pages)
			{
				bundles.Publish(CreateScriptBundle(page, minify, provider));
				bundles.Publish(CreateStyleBundle(page, compress, provider));
			}

			handler.Dispatcher.RegisterController(bundles);
			handler.Dispatcher.RegisterController<BrotherBsiController>();

			return handler;
		}

		#region WatchdocHelper...


		/// <summary>
		/// Resolves the BrotherSessionHandler for a queue id, returning either the handler with a
		/// null message or a null handler with the warning text it logged; callers must check
		/// ErrorMessage, as no exception is thrown for these cases.
		/// </summary>
		public static async Task<(BrotherSessionHandler Handler, string? ErrorMessage)> TryGetSessionHandler(WatchdocContext context, string queueId, CancellationToken ct)
		{
			if (Sioux.IsProfile) Sioux.Profile($"Trying to find queue for Brother Device {queueId}");

			var queue = context.GetQueue(queueId);

			// A missing or proxy queue is looked up through the cluster's proxy queue manager when
			// one exists, and the queue it returns replaces the local one.
			if (queue is null || queue.Type == QueueType.Proxy)
			{
				// The queue does not exists
				// It could be a proxy queue:

				if (context.ClusterManager.ProxyQueueManager is not null)
				{
					// Retrieve and init the queue
					(bool isInitialized, ProxyQueue proxyQueue) = await context.ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);
					queue = proxyQueue;
				}
			}

			if (queue is null)
			{
				string msg = $"Invalid Configuration: No corresponding Queue could be found for id='{queueId}'.";
#pragma warning disable CA2254
				if (Sioux.IsWarning) Sioux.Warning(msg);
#pragma warning restore CA2254
				return (null!, msg);
			}
			if (Sioux.IsProfile) Sioux.Profile("Queue found for id " + queue.Id);

			// Only a JobQueue carries a DeviceSessionHandler, so any other queue type is rejected
			// as a configuration error.
			if (queue is not JobQueue jobQueue)
			{
				string msg = $"Invalid Configuration: Queue[{queue.Id}] type is invalid [{queue.Type}]";
#pragma warning disable CA2254
				if (Sioux.IsWarning) Sioux.Warning(msg);
#pragma warning restore CA2254
				return (null!, msg);
			}

			// A handler of another device type yields null from the as cast and is reported the
			// same way as a missing one.
			var brotherSessionHandler = jobQueue.DeviceSessionHandler as BrotherSessionHandler;
			if (brotherSessionHandler is null)
			{
				string msg = "Invalid Configuration: Could not create Brother session handler for this device " + queueId;
#pragma warning disable CA2254
				if (Sioux.IsWarning) Sioux.Warning(msg);
#pragma warning restore CA2254
				return (null!, msg);
			}

			return (brotherSessionHandler, null);
		}

		/// <summary>
		/// Converts a SerioEvent document into one HAL entry per JobLogs/JobLog element under
		/// LastUserLog. All entries share that log's user, domain and LoginTime, which falls back
		/// to the current time, and Copies is fixed at 1. It returns null rather than an empty list
		/// when the JobLog selection is null.
		/// </summary>
		public static IEnumerable<HALLogEntry> ParseAccounting(XmlDocument doc, string defaultDomain, Func<string, (string Alias, string Domain)>? decodeAliases)
		{
			var items = new List<HALLogEntry>();

			var userNode = doc.SelectSingleNode("/SerioEvent/LastUserLog");

			string account = userNode.GetTag("UserId")!;

			// defaultDomain stays in effect unless the account is a ## alias that decodeAliases
			// resolves to an account and domain.
			string? domain = defaultDomain;

			// Check if the account is an anonymized ID and replace it with the current one
			if (decodeAliases is not null && !string.IsNullOrEmpty(account) && account.StartsWith("##", StringComparison.OrdinalIgnoreCase))
			{
				(account, domain) = decodeAliases(account);
			}
			// LoginTime stamps every date field of every entry, so no per-job time is read.
			DateTime loginDate = userNode.GetTagDate("LoginTime", DateTime.Now);

			var logs = userNode?.SelectNodes("JobLogs/JobLog");

			if (logs is null) return null!; //No data

			foreach (XmlNode log in logs)
			{
				var entry = new HALLogEntry
				{
					User = account,
					Domain = domain,
					Operation = loginDate,
					Date = loginDate,
					DateUnblocked = loginDate,
					Copies = 1
				};

				// Matching is case-insensitive through ToUpperInvariant; a missing func attribute
				// gives an empty string and falls into default.
				string function = log.GetAttribute("func", string.Empty);
				switch (function.ToUpperInvariant())
				{
					// Copy and direct print count pages the same way: ColorPages plus NumMonoPages
					// give LogicalPages, and duplex halves that rounding up, e.g. 2 colour + 3
					// mono = 5 logical pages, duplex (5+1)>>1 = 3 sheets.
					case "COPY":
					{
						entry.Type = "copy";
						entry.IsPrinted = true;
						entry.IsCompleted = true;
						entry.Status = DocumentStatusCode.Completed;
						entry.IsDuplex = GetLogItemValue(log, "DuplexPrintEnable", false);
						entry.Media = GetLogItemValue(log, "PaperSize", "A4");
						entry.ColorPages = GetLogItemValue(log, "NumColorPages", 0);
						entry.IsColor = entry.ColorPages > 0;
						entry.LogicalPages = entry.ColorPages + GetLogItemValue(log, "NumMonoPages", 0);
						entry.Pages = entry.IsDuplex ? (entry.LogicalPages + 1) >> 1 : entry.LogicalPages;
						break;
					}

					// Scans never set IsPrinted; a ScanTo of Smtp marks the entry Routed, any
					// other destination Scanned. ColorMode defaults to Color, and then every sent
					// page counts as a colour page.
					case "SCANANDSEND":
					{
						entry.Type = "scan";
						entry.IsDuplex = GetLogItemValue(log, "DuplexScanEnable", false);
						entry.Media = GetLogItemValue(log, "DocSize", "A4");
						entry.Destination = GetLogItemValue(log, "ScanTo", string.Empty);
						entry.IsCompleted = true;
						entry.Status = string.Equals(entry.Destination, "Smtp", StringComparison.OrdinalIgnoreCase) ? DocumentStatusCode.Routed : DocumentStatusCode.Scanned;

						var logNColorMode = GetLogItemValue(log, "ColorMode", "Color");
						entry.IsColor = string.Equals("Color", logNColorMode, StringComparison.InvariantCultureIgnoreCase);

						entry.LogicalPages = GetLogItemValue(log, "NumSendPages", 0);
						entry.ColorPages = entry.IsColor ? entry.LogicalPages : 0;
						entry.Pages = (entry.IsDuplex) ? (entry.LogicalPages + 1) >> 1 : entry.LogicalPages;
						break;
					}

					case "DIRECTPRINT":
					{
						entry.Type = "print";
						entry.IsPrinted = true;
						entry.IsCompleted = true;
						entry.Status = DocumentStatusCode.Completed;
						entry.IsDuplex = GetLogItemValue(log, "DuplexPrintEnable", false);
						entry.Media = GetLogItemValue(log, "PaperSize", "A4");
						entry.ColorPages = GetLogItemValue(log, "NumColorPages", 0);
						entry.IsColor = entry.ColorPages > 0;
						entry.LogicalPages = entry.ColorPages + GetLogItemValue(log, "NumMonoPages", 0);
						entry.Pages = entry.IsDuplex ? (entry.LogicalPages + 1) >> 1 : entry.LogicalPages;
						break;
					}

					// Unknown functions are logged but the entry is still added, carrying only the
					// shared user and date fields.
					default:
					{
#pragma warning disable CA2254
						if (Sioux.IsWarning) Sioux.Warning("Cannot parse accounting data for " + function);
#pragma warning restore CA2254
						break;
					}
				}

				// check log unsupported
				if (string.Equals(entry.Media!, "Unsupported", StringComparison.OrdinalIgnoreCase)) entry.Media = "A4";

				items.Add(entry);
			}
			return items;
		}

		/// <summary>
		/// Returns the inner text of the first LogItem child whose attr attribute equals the given
		/// name, or the default when none exists; the name is placed straight into the XPath
		/// literal, so it must not contain a single quote.
		/// </summary>
		private static string GetLogItemValue(XmlNode node, string attr, string defaultValue)
		{
			var xnode = node.SelectSingleNode("LogItem[@attr='" + attr + "']");
			if (xnode is null) return defaultValue;
			return xnode.InnerText;
		}

		/// <summary>
		/// Passes null as the default so a missing item can be told apart from present text; text
		/// that bool.TryParse rejects, such as 1, also gives the default.
		/// </summary>
		private static bool GetLogItemValue(XmlNode node, string attr, bool defaultValue)
		{
			string value = GetLogItemValue(node, attr, null!);
			if (value is null) return defaultValue;
			bool x;
			if (bool.TryParse(value, out x)) return x;
			return defaultValue;
		}

		/// <summary>
		/// Same pattern for integers: a missing item or non-numeric text such as 12a gives the
		/// default.
		/// </summary>
		private static int GetLogItemValue(XmlNode node, string attr, int defaultValue)
		{
			string value = GetLogItemValue(node, attr, null!);
			if (value is null) return defaultValue;
			int x;
			if (int.TryParse(value, out x)) return x;
			return defaultValue;
		}

		#endregion

		#region Device Activation

		/// <summary> PrepareInstallHelp </summary>
		public static async Task PrepareInstallHelp(BrotherSessionHandler session, CancellationToken ct)
		{
			// Reports are collected in order: the PJL result, a fixed warning, then the URL tree;
			// OnInstallAppEnd writes them all to the queue configuration.
			var reports = new List<BrotherStatusReport>();

			{
				var report = await EnableElatecReaders(session.Queue.IpAddress, ct);
				reports.Add(report);
			}

			// The device URLs are this base plus Login, Logout or Choice, and every one of them
			// also needs queueId=<id> as its argument.
			string urlBase = session.GenerateFullUrl4Web("/dsp/Brother/2.0/Xml/");

			// This report is created with Success false, so AppendReport returns false for it and
			// registration-done is stored as false whenever this path runs.
			reports.Add(new BrotherStatusReport { Module = "Warning", Message = "No automatic installation on Brother device. Check the manual", Success = false });

			var urls = new BrotherStatusReport { Module = "Urls", Success = true, Subreports = new List<BrotherStatusReport>() };
			urls.Subreports.Add(new BrotherStatusReport { Module = "Login", Message = urlBase + "Login", Success = true });
			urls.Subreports.Add(new BrotherStatusReport { Module = "Logout", Message = urlBase + "Logout", Success = true });
			urls.Subreports.Add(new BrotherStatusReport { Module = "Menu1", Message = urlBase + "Choice", Success = true });
			urls.Subreports.Add(new BrotherStatusReport { Module = "Argument field for all", Message = "queueId=" + session.QueueId, Success = true });
			reports.Add(urls);

			OnInstallAppEnd(session.Queue, reports);
		}

		/// <summary> SendPJLCommand: enable ELATEC readers </summary>
		private static async Task<BrotherStatusReport> EnableElatecReaders(string host, CancellationToken ct = default, TimeSpan? connectTimeout = null, TimeSpan? sendTimeout = null)
		{
			Contract.NotNull(host);

			var report = new BrotherStatusReport { Module = "Elatec reader", Success = true };

			//note: PJL protocol is running on port 9100
			try
			{
				// The PJL bytes go as-is over plain TCP port 9100 without TLS; the connection is
				// disposed right after sending and no reply is read.
				using (var cnx = new DspClientConnection("tcp", host, port: 9100, SslProtocols.None))
				{
					await cnx.ConnectAsync(connectTimeout ?? DEFAULT_CONNECT_TIMEOUT, ct);

					await cnx.SendAsync(ENABLE_ELATEC_READERS_PJL, 0, ENABLE_ELATEC_READERS_PJL.Length, sendTimeout ?? DEFAULT_SEND_PJL_TIMEOUT, ct);
				}

				if (Sioux.IsInfo) Sioux.Info($"Elatec PJL sent to device {host}");

			}
			catch (Exception err) when (!err.IsFatalError())
			{ // Connect or Send Error

				// Any non-fatal failure becomes a failed report carrying the exception message
				// instead of propagating, so the install sequence goes on; fatal errors are not
				// caught.
				if (Sioux.IsError) Sioux.Error($"Error while sending PJL to device {host} : {err.Message}");
				report.Success = false;
				report.Message = err.Message;
			}
			return report;
		}

		/// <summary> OnInstallAppEnd </summary>
		private static void OnInstallAppEnd(IPrinterQueue queue, IList<BrotherStatusReport> reports)
		{
			if (queue is null) return; // filter

			var node = queue.ConfigNode;

			{
				// Earlier module results are cleared with RemoveAll before the new ones are
				// appended, so the node reflects only the latest run.
				var xmlNode = node.GetOrCreateNode("netpod/wes", "modules");

				xmlNode.RemoveAll();

				// success starts true and is ANDed with each top-level result; each result already
				// includes its subreports, so one failure anywhere sets registration-done to
				// false.
				bool success = true;
				// Update XML
				foreach (var report in reports)
				{
					bool reportSuccess = AppendReport(xmlNode, report);
					success &= reportSuccess;
				}

				// Post on queue
				node.SetBoolean("netpod/wes/registration-done", success);
			}

			// The configuration change is persisted through Config.SaveLater rather than written
			// here.
			Config.SaveLater();
		}

		/// <summary> AppendReport </summary>
		private static bool AppendReport(XmlNode parentNode, BrotherStatusReport report)
		{
			// New elements need the owner document, so a detached node makes this throw.
			if (parentNode.OwnerDocument is null) throw new InvalidEnumArgumentException("parentNode.OwnerDocument is null...");

			var xmlNode = parentNode.OwnerDocument.CreateElement("module");
			xmlNode.SetAttribute("id", report.Module);
			xmlNode.InnerText = XmlEncoder.Encode(report.Message);

			// Writes one module element with id, encoded message text and a success attribute,
			// recursing into a nested modules element for subreports. The returned value is the
			// report's own Success ANDed with all descendants, e.g. the Urls report with four
			// successful children returns true.
			bool success = true;
			if (report.Subreports is not null && report.Subreports.Count > 0)
			{
				var nodes = parentNode.OwnerDocument.CreateElement("modules");
				// append sub reports
				foreach (var localreport in report.Subreports)
				{
					bool locallSucces = AppendReport(nodes, localreport);
					success &= locallSucces;
				}
				xmlNode.AppendChild(nodes);
			}

			success = report.Success && success;
			xmlNode.SetAttribute("success", success ? "true" : "false");

			// The element is attached only after its children and success attribute are set.
			parentNode.AppendChild(xmlNode);

			return success;
		}

		#endregion

		#region Inner Classes...

		/// <summary>
		/// One install step result; Subreports turns it into a tree that AppendReport mirrors as
		/// nested module elements.
		/// </summary>
		public class BrotherStatusReport
		{
			#region Properties...

			public string Module { get; set; }

			public bool Success { get; set; }

			public string Message { get; set; }

			public IList<BrotherStatusReport> Subreports { get; set; }

			#endregion
		}

		#endregion
	}

}

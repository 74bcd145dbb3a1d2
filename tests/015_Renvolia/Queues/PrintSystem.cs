using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Renvolia.Configuration;
using Renvolia.FinishingEdition;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Queues
{
	/// <summary>The server in this process printing through the print system that its start hands in where the Windows spooler is not there (UniversalSpool, stubs/)</summary>
	public static class PrintSystem
	{
		/// <summary>A blocking queue whose printer listens on the given loopback port (raw)</summary>
		private static string Queue(string id, int port, string more = "", bool archives = true) => "<queue id='" + id + "'><queue-type>Block</queue-type><queue-name>" + id + "</queue-name><prn-shared>" + id + "_IN</prn-shared><prn-shadow>" + id + "_OUT</prn-shadow>"
			+ "<queue-config><spool-sending><printer-address>127.0.0.1</printer-address><connect-timeout-ms>1000</connect-timeout-ms><raw><port>" + port + "</port></raw></spool-sending>" + more + "</queue-config><backup><backup-enabled>" + (archives ? "true" : "false") + "</backup-enabled></backup></queue>";

		public static readonly byte[] PostScript = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Pages: 1\n%%EndComments\n%%Page: 1 1\nshowpage\n%%EOF\n");

		public const string MaintenancePassword = "Maint-2024";

		/// <summary>Starts the server in this process on the shipped configuration (no web servers, no statistics), printing through the stand-in print system, archiving in the folder: HALL prints to the printer's port, FUSSY takes no PostScript and keeps no archives, DOWN prints to a port where nobody listens</summary>
		public static WatchdocContext StartServer(string folder, int printerPort, int closedPort)
		{
			var config = new XmlDocument();
			config.Load(Renvolia.Tests.Watchdoc.SpoolMonitor.ServerProcess.ShippedConfig());
			config.SelectSingleNode("config/stats/stats-enabled").InnerText = "false";
			config.SelectSingleNode("config/general").AppendChild(config.CreateElement("maintenance-password")).InnerText = MaintenancePassword;
			config.SelectSingleNode("config/renvolia-spooler/local/spool-db-path").InnerText = folder;
			config.SelectSingleNode("config/renvolia-spooler/local/spool-storage").InnerText = Path.Combine(folder, "Spools");
			var extra = config.CreateDocumentFragment();
			extra.InnerXml = "<queues>" + Queue("HALL", printerPort) + Queue("FUSSY", printerPort, "<supported-languages><postscript>false</postscript></supported-languages>", archives: false) + Queue("DOWN", closedPort) + "</queues>"
				+ "<backup><backup-enabled>true</backup-enabled><agents><disk><base-path>" + Path.Combine(folder, "archives") + "</base-path></disk></agents></backup>";
			config.DocumentElement.AppendChild(extra);
			config.Save(Path.Combine(folder, "config.xml"));
			Config.Load(Path.Combine(folder, "config.xml"));

			var context = new WatchdocContext();
			context.Modules.DspWebServerEnabled = false;
			context.Modules.PodServerEnabled = false;
			context.Modules.StatCollectorEnabled = false;
			typeof(WatchdocContext).GetProperty("PrintSystemGenerator", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
				.SetValue(context, (Func<IHALSpool>) (() => new UniversalSpool()));
			context.InitAsync(inline: true, CancellationToken.None).GetAwaiter().GetResult();
			return context;
		}
	}

	/// <summary>One server for the tests of its queues and archives (a second one in the same test process keeps it from unloading under Mono), with its printer: a loopback listener</summary>
	public sealed class PrintServer : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-print-" + Guid.NewGuid().ToString("N"));
		public TcpListener Printer { get; } = new TcpListener(IPAddress.Loopback, 0);
		public WatchdocContext Context { get; }

		public PrintServer()
		{
			Directory.CreateDirectory(m_folder);
			Printer.Start();
			this.Context = PrintSystem.StartServer(m_folder, ((IPEndPoint) Printer.LocalEndpoint).Port, Renvolia.Tests.Watchdoc.SpoolMonitor.ServerProcess.FreePort());
		}

		public PhysicalQueue Queue(string id) => (PhysicalQueue) this.Context.GetQueue(id, true);

		/// <summary>Sends a job in as the print API does (created on the queue, uploaded, marked complete) and waits for its analysis</summary>
		public async Task<Job> Submit(string queueId, string user, string title = "Report")
		{
			var queue = Queue(queueId);
			var job = await queue.CreateNewJob(null, DateTime.Now, "PAPI", Guid.NewGuid().ToString("N"), user, title, PrintSystem.PostScript.Length, new DesiredJobConfiguration(), CancellationToken.None);
			await queue.UploadChunk(job, 0, PrintSystem.PostScript.AsSlice(), CancellationToken.None);
			await queue.MarkComplete(job, CancellationToken.None);
			for (int i = 0; i < 400 && !job.IsAnalyzed; i++) await Task.Delay(50);
			return job;
		}

		/// <summary>Calls Crystal as the maintenance account and gives the result (and error) it tells for the job</summary>
		public string Crystal(Func<CrystalAWD, string, string> call, string jobId)
		{
			var job = XElement.Parse(call(this.Context.Crystal, Session())).Descendants().Single(e => (string) e.Attribute("id") == jobId);
			return job.Attribute("result")?.Value + ":" + job.Attribute("errormsg")?.Value;
		}

		public string Session() => this.Context.Crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", PrintSystem.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);

		public void Dispose()
		{
			this.Context.Stop();
			Printer.Stop();
			Config.Unload();
			try { Directory.Delete(m_folder, true); } catch (IOException) { }
		}
	}

	[CollectionDefinition("PrintServer")]
	public sealed class PrintServerCollection : ICollectionFixture<PrintServer> { }
}

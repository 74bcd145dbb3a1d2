using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Queues
{
	/// <summary>A blocking queue holds the job that comes in and, released, sends it through the server's spooler to its printer (a loopback listener on the raw port)</summary>
	public class QueueReleaseTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-queues-" + Guid.NewGuid().ToString("N"));
		private readonly TcpListener m_printer = new TcpListener(IPAddress.Loopback, 0);
		private WatchdocContext m_context;

		public QueueReleaseTests()
		{
			Directory.CreateDirectory(m_folder);
			m_printer.Start();
		}

		public void Dispose()
		{
			m_context?.Stop();
			m_printer.Stop();
			Config.Unload();
			try { Directory.Delete(m_folder, true); } catch (IOException) { }
		}

		[Fact]
		public async Task A_Blocking_Queue_Holds_A_Job_And_Releases_It_To_Its_Printer()
		{
			m_context = PrintSystem.StartServer(m_folder, PrintSystem.Queue("HALL", ((IPEndPoint) m_printer.LocalEndpoint).Port));
			var queue = (PhysicalQueue) m_context.GetQueue("HALL");
			var job = await PrintSystem.Submit(queue, "LAB\\alice");

			// held in the queue, analysed, until someone releases it
			Assert.Equal("POSTSCRIPT", job.SpoolFormat);
			Assert.Contains(job, queue.CustomOutput.Jobs);
			Assert.False(m_printer.Pending());

			var received = Task.Run(async () =>
			{
				using var client = await m_printer.AcceptTcpClientAsync();
				var bytes = new MemoryStream();
				await client.GetStream().CopyToAsync(bytes);
				return bytes.ToArray();
			});
			// the administrator releases it through Crystal
			var crystal = m_context.Crystal;
			string session = crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", PrintSystem.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
			var answer = XElement.Parse(crystal.JobUnblock(session, job.JobId, null, true, null));
			Assert.Equal("OK", answer.Descendants().Single(e => (string) e.Attribute("id") == job.JobId).Attribute("result")?.Value);

			Assert.True(received.Wait(30_000), "nothing reached the printer");
			Assert.Equal(PrintSystem.PostScript, received.Result);
			Assert.True(job.IsDeleted);
			// once sent, the server counts it printed
			for (int i = 0; i < 200 && crystal.MRTGGetValue("DOCSPRINTED") == 0; i++) await Task.Delay(50);
			Assert.Equal((1, 1), (crystal.MRTGGetValue("DOCSPRINTED"), crystal.MRTGGetValue("PAGESPRINTED")));
		}
	}
}

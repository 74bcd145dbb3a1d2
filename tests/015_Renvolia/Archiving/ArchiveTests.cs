using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Renvolia.Configuration;
using Renvolia.Tests.Watchdoc.Queues;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Archiving
{
	/// <summary>A job held in a queue is archived by the server's local archive agent and found again in its index</summary>
	public class ArchiveTests : IDisposable
	{
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "renvolia-archives-" + Guid.NewGuid().ToString("N"));
		private WatchdocContext m_context;

		public ArchiveTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			m_context?.Stop();
			Config.Unload();
			try { Directory.Delete(m_folder, true); } catch (IOException) { }
		}

		[Fact]
		public async Task A_Held_Job_Is_Archived_And_Found_Again()
		{
			m_context = PrintSystem.StartServer(m_folder, PrintSystem.Queue("HALL", 9, "<backup><backup-enabled>true</backup-enabled></backup>"),
				"<backup><backup-enabled>true</backup-enabled><agents><disk><base-path>" + Path.Combine(m_folder, "archives") + "</base-path></disk></agents></backup>");
			var queue = (PhysicalQueue) m_context.GetQueue("HALL");
			var job = await PrintSystem.Submit(queue, "LAB\\alice");

			var crystal = m_context.Crystal;
			string session = crystal.Login("$admin", "FORM", "root", "$MAINTENANCE", PrintSystem.MaintenancePassword, null, null, null, "127.0.0.1", "tests", null);
			var answer = XElement.Parse(crystal.JobArchive(session, job.JobId, true));
			Assert.Equal("OK", answer.Descendants().Single(e => (string) e.Attribute("id") == job.JobId).Attribute("result")?.Value);
			Assert.True(job.IsDeleted);

			var archives = m_context.Archives;
			var ids = archives.SearchIDs(null, null, null, "Report", null, null, null, null, DateTime.MinValue, DateTime.MaxValue, null, 0, 10, out long total);
			Assert.Equal(1, total);
			var archive = archives.GetInfo(ids.Single());
			Assert.Equal(("Report", "HALL"), (archive.Title, archive.QueueId));
			using var spool = new MemoryStream();
			using (var input = archive.GetInputStream()) input.CopyTo(spool);
			Assert.Equal(PrintSystem.PostScript, spool.ToArray());
		}
	}
}

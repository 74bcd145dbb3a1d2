/*
 * Checks archiving against the print server shared by the "PrintServer" collection. A job
 * submitted to a queue is archived through Crystal's JobArchive, which takes it out of the queue.
 * The archive is then found in the archive index by title, queue and period, and its input stream
 * is compared byte for byte with the submitted PostScript. A queue that answers NOTDELETABLE keeps
 * its job. An archive deleted through Crystal's ArchiveDelete is gone from every later search.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Renvolia.Tests.Watchdoc.Queues;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Archiving
{
	/// <summary>A job held in a queue is archived by the server's local archive agent and found again in its index</summary>
	[Collection("PrintServer")]
	public class ArchiveTests
	{
		/// <summary>
		/// Other tests in the same xUnit collection use this same server, so the index can hold
		/// their archives too; each search therefore filters by title and queue.
		/// </summary>
		private readonly PrintServer m_server;

		public ArchiveTests(PrintServer server)
		{
			m_server = server;
		}

		[Fact]
		public async Task A_Held_Job_Is_Archived_And_Found_Again()
		{
			var job = await m_server.Submit("HALL", "LAB\\alice");
			// The reply "OK:" only says that the call succeeded; the IsDeleted check that follows
			// shows the job also left the queue.
			Assert.Equal("OK:", m_server.Crystal((c, session) => c.JobArchive(session, job.JobId, true), job.JobId));
			Assert.True(job.IsDeleted);

			var archives = m_server.Context.Archives;
			// Searches by title "Report" and queue "HALL" over the widest period; Single() fails
			// if more than one archive matches.
			var ids = archives.SearchIDs(null, null, null, "Report", null, null, null, "HALL", DateTime.MinValue, DateTime.MaxValue, null, 0, 10, out long total);
			var archive = archives.GetInfo(ids.Single());
			Assert.Equal(("Report", "HALL"), (archive.Title, archive.QueueId));
			using var spool = new MemoryStream();
			using (var input = archive.GetInputStream()) input.CopyTo(spool);
			Assert.Equal(PrintSystem.PostScript, spool.ToArray());
		}

		[Fact]
		public async Task A_Queue_Without_Archives_Keeps_Its_Job_And_An_Archive_Is_Found_By_Its_Queue_And_Period_Until_Its_Owner_Deletes_It()
		{
			var kept = await m_server.Submit("FUSSY", "LAB\\bob", "Minutes");
			Assert.Equal("NOTDELETABLE:", m_server.Crystal((c, session) => c.JobArchive(session, kept.JobId, true), kept.JobId));
			Assert.False(kept.IsDeleted);

			var job = await m_server.Submit("HALL", "LAB\\bob", "Minutes");
			Assert.Equal("OK:", m_server.Crystal((c, session) => c.JobArchive(session, job.JobId, true), job.JobId));
			var archives = m_server.Context.Archives;
			Assert.Empty(archives.SearchIDs(null, null, null, "Minutes", null, null, null, "FUSSY", DateTime.MinValue, DateTime.MaxValue, null, 0, 10, out _));
			// The archive was made today, so a period ending yesterday must find nothing, while
			// the next search, from today onwards, must find exactly one.
			Assert.Empty(archives.SearchIDs(null, null, null, "Minutes", null, null, null, null, DateTime.MinValue, DateTime.Today.AddDays(-1), null, 0, 10, out _));
			string id = archives.SearchIDs(null, null, null, "Minutes", null, null, null, "HALL", DateTime.Today, DateTime.MaxValue, null, 0, 10, out _).Single();

			// its owner (the account that archived it) finds it through Crystal and deletes it
			string session = m_server.Session();
			// ArchiveGetInfo answers XML, and the element is matched by its local name so that any
			// namespace on it makes no difference.
			Assert.Equal("Minutes", (string) XElement.Parse(m_server.Context.Crystal.ArchiveGetInfo(session, id)).Descendants().Single(e => e.Name.LocalName == "archive").Attribute("title"));
			m_server.Context.Crystal.ArchiveDelete(session, id);
			Assert.Empty(archives.SearchIDs(null, null, null, "Minutes", null, null, null, null, DateTime.MinValue, DateTime.MaxValue, null, 0, 10, out _));
		}
	}
}

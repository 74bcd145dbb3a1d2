using System.IO;
using System.Linq;
using Renvolia.Spooling.CoreTypes;
using System.Threading.Tasks;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Queues
{
	/// <summary>A blocking queue holds the job that comes in and, released, sends it through the server's spooler to its printer (a loopback listener on the raw port)</summary>
	[Collection("PrintServer")]
	public class QueueReleaseTests
	{
		private readonly PrintServer m_server;

		public QueueReleaseTests(PrintServer server)
		{
			m_server = server;
		}

		[Fact]
		public async Task A_Blocking_Queue_Holds_A_Job_And_Releases_It_To_Its_Printer()
		{
			var job = await m_server.Submit("HALL", "LAB\\alice");

			// held in the queue, analysed, until someone releases it
			Assert.Equal("POSTSCRIPT", job.SpoolFormat);
			Assert.Contains(job, m_server.Queue("HALL").CustomOutput.Jobs);
			Assert.False(m_server.Printer.Pending());

			var received = Task.Run(async () =>
			{
				using var client = await m_server.Printer.AcceptTcpClientAsync();
				var bytes = new MemoryStream();
				await client.GetStream().CopyToAsync(bytes);
				return bytes.ToArray();
			});
			// the administrator releases it through Crystal
			var crystal = m_server.Context.Crystal;
			long printed = crystal.MRTGGetValue("DOCSPRINTED");
			Assert.Equal("OK:", m_server.Crystal((c, session) => c.JobUnblock(session, job.JobId, null, true, null), job.JobId));

			Assert.True(received.Wait(30_000), "nothing reached the printer");
			Assert.Equal(PrintSystem.PostScript, received.Result);
			Assert.True(job.IsDeleted);
			// once sent, the server counts it printed
			for (int i = 0; i < 200 && crystal.MRTGGetValue("DOCSPRINTED") == printed; i++) await Task.Delay(50);
			Assert.Equal(printed + 1, crystal.MRTGGetValue("DOCSPRINTED"));
		}

		[Fact]
		public async Task A_Job_In_A_Language_The_Queue_Does_Not_Take_Stays_Held_And_A_Printer_That_Refuses_It_Gets_It_Back_In_The_Store()
		{
			// the queue takes no PostScript: the release is refused and the job stays held
			var held = await m_server.Submit("FUSSY", "LAB\\alice");
			Assert.Equal("FAILED:Job cannot be unblocked because it does not meet the requirements.", m_server.Crystal((c, session) => c.JobUnblock(session, held.JobId, null, true, null), held.JobId));
			Assert.Contains(held, m_server.Queue("FUSSY").CustomOutput.Jobs);

			// nobody listens at the printer's address: the job goes back to the store of its queue
			var down = m_server.Queue("DOWN");
			var job = await m_server.Submit("DOWN", "LAB\\alice");
			Assert.Equal("OK:", m_server.Crystal((c, session) => c.JobUnblock(session, job.JobId, null, true, null), job.JobId));
			var store = down.CustomOutput.Store;
			for (int i = 0; i < 300 && store.GetStatusForJob(job.JobId, "DOWN", default).Result.Status != ChunkedJobStatus.Complete; i++) await Task.Delay(50);
			Assert.Equal(ChunkedJobStatus.Complete, store.GetStatusForJob(job.JobId, "DOWN", default).Result.Status);
			// and the queue finds it held again when it scans its store (as it does when it starts)
			down.CustomOutput.Scan();
			var back = Assert.Single(down.CustomOutput.Jobs);
			Assert.Equal((job.JobId, "Report", true), (back.JobId, back.Title, back.IsResidual));
		}
	}
}

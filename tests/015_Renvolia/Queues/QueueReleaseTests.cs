using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Renvolia.Configuration;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Tools;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Queues
{
	/// <summary>A blocking queue holds the job that comes in and, released, sends it through the server's spooler to its printer (a loopback listener on the raw port); the administrator lists and exports the queues and devices through Crystal</summary>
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
			Assert.Equal(0, m_server.Queue("HALL").CustomOutput.PagesCountColor);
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
		public async Task A_Spool_Ticket_Made_From_A_Held_Job_Reads_The_Jobs_Document()
		{
			var job = await m_server.Submit("HALL", "LAB\\alice");
			var ticket = new SpoolTicket(job.JobId, job, DateTime.Now, null, null, true, null, null);

			// read on a worker thread, as a spool sender reads it
			var reading = Task.Run(() =>
			{
				var bytes = new MemoryStream();
				using (var stream = ticket.GetReadStream()) stream.CopyTo(bytes);
				return bytes.ToArray();
			});
			Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(10_000)));
			Assert.Equal(PrintSystem.PostScript, reading.Result);
		}

		[Fact]
		public async Task A_User_Cannot_Process_The_Pages_Of_Another_Users_Job()
		{
			var job = await m_server.Submit("HALL", "LAB\\alice");
			var auth = m_server.Context.Authentication;
			var bob = auth.CreateFakeToken("LAB", "bob");
			auth.RegisterToken(bob);

			Assert.Throws<System.Security.SecurityException>(() => m_server.Context.Crystal.JobProcess(bob.Key, job.JobId, "<Convert><toblack/></Convert>"));
		}

		[Fact]
		public async Task A_Job_In_A_Language_The_Queue_Does_Not_Take_Stays_Held_And_Jobs_That_The_Printer_Refuses_Come_Back_In_The_Store_One_After_The_Other()
		{
			// the queue takes no PostScript: the release is refused and the job stays held
			var held = await m_server.Submit("FUSSY", "LAB\\alice");
			Assert.Equal("FAILED:Job cannot be unblocked because it does not meet the requirements.", m_server.Crystal((c, session) => c.JobUnblock(session, held.JobId, null, true, null), held.JobId));
			Assert.Contains(held, m_server.Queue("FUSSY").CustomOutput.Jobs);

			// nobody listens at the printer's address: each job released goes back to the store of its queue, one after the other
			var down = m_server.Queue("DOWN");
			var store = down.CustomOutput.Store;
			var jobs = new[] { await m_server.Submit("DOWN", "LAB\\alice"), await m_server.Submit("DOWN", "LAB\\alice", "Other") };
			foreach (var job in jobs)
			{
				Assert.Equal("OK:", m_server.Crystal((c, session) => c.JobUnblock(session, job.JobId, null, true, null), job.JobId));
				for (int i = 0; i < 400 && store.GetStatusForJob(job.JobId, "DOWN", default).Result.Status != ChunkedJobStatus.Complete; i++) await Task.Delay(50);
				Assert.Equal(ChunkedJobStatus.Complete, store.GetStatusForJob(job.JobId, "DOWN", default).Result.Status);
			}
			// and the queue finds them held again when it scans its store (as it does when it starts)
			down.CustomOutput.Scan();
			Assert.Equal(new[] { (jobs[0].JobId, "Report", true), (jobs[1].JobId, "Other", true) }, down.CustomOutput.Jobs.Select(back => (back.JobId, back.Title, back.IsResidual)).OrderBy(back => back.Title == "Other"));
		}

		[Fact]
		public void The_Queue_Details_Name_Its_Manager_And_Its_Quota_Contact_Each_From_Its_Own_Setting()
		{
			var hall = m_server.Queue("HALL");
			var notifications = Config.SelectSingleNode("queues/queue[@id='HALL']").CreateNodeIfMissing("notifications");
			try
			{
				notifications.CreateNodeIfMissing("config/mail-payment", "quota@example.org");
				notifications.CreateNodeIfMissing("config/mail-manager", "manager@example.org");
				hall.ResetInternalCache();

				var admin = XElement.Parse(m_server.Context.Crystal.AdminQueuesGetInfo(m_server.Session(), "HALL")).Descendants().Single(e => e.Name.LocalName == "admin");
				Assert.Equal(("manager@example.org", "quota@example.org"), ((string) admin.Attribute("manager"), (string) admin.Attribute("quota")));
			}
			finally
			{
				notifications.ParentNode.RemoveChild(notifications);
				hall.ResetInternalCache();
			}
		}

		[Fact]
		public void The_Queues_Export_Keeps_The_Queues_Its_Filters_Match_In_The_Order_Asked()
		{
			string[] Names(string filterDevice, string filterDriver, string sort) => Encoding.Default.GetString(m_server.Context.Crystal.AdminQueuesExport(m_server.Session(), filterDevice, null, filterDriver, sort, "CSV", null, null, null, "Name"))
				.Trim().Split('\n').Skip(1).Select(row => row.Trim().Trim('"')).ToArray();

			Assert.Equal(new[] { "DOWN", "FUSSY", "HALL" }, Names(null, null, "name"));
			Assert.Equal(new[] { "HALL" }, Names("h*", null, null));
			Assert.Empty(Names(null, "no such driver", null));
		}

		[Fact]
		public void The_Devices_List_And_Export_Keep_Only_The_Devices_Their_Filters_Match()
		{
			var crystal = m_server.Context.Crystal;
			// the print system's printers have no address
			var devices = XElement.Parse(crystal.AdminAllDevicesList(m_server.Session(), "printers", null, null, null, null, null, null, "10.0.*", 0, 0)).Descendants().Single(e => e.Name.LocalName == "devices");
			Assert.Equal("0", (string) devices.Attribute("count"));

			var rows = Encoding.Default.GetString(crystal.AdminDevicesExport(m_server.Session(), "HALL*", null, null, null, "CSV", null, null, null)).Trim().Split('\n').Skip(1);
			Assert.Equal(new[] { "HALL_IN", "HALL_OUT" }, rows.Select(row => row.Split(',', ';')[2].Trim('"')).OrderBy(name => name));
		}
	}
}

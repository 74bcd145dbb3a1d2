/*
 * Exercises the privileged worker manager with its Fake client inside the shared PrintServer
 * fixture, along with the JSON-database store of its tickets.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Data.JsonDb;
using Renvolia.Tests.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService;
using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The manager that hands files to the privileged service (its Fake client standing for the service), and the database of its tickets</summary>
	[Collection("PrintServer")]
	public class PrivilegedWorkerManagerTests
	{
		private readonly PrintServer m_server;

		public PrivilegedWorkerManagerTests(PrintServer server)
		{
			m_server = server;
		}

		[Fact]
		public async Task A_File_Queued_After_A_Start_Whose_Token_Has_Ended_Is_Still_Sent()
		{
			string folder = ServerProcess.NewFolder();
			using var manager = new PrivilegedWorkerManager(m_server.Context);
			using (var start = new CancellationTokenSource())
			{
				// The token is cancelled and disposed right after InitAsync, so the send below
				// shows that work queued later does not depend on it.
				await manager.InitAsync(new PrivilegedWorkerManagerOptions { ClientType = PrivilegedWorkerManagerClientTypes.Fake }, null, start.Token);
				start.Cancel();
			}
			// The fake client's callback reads the whole sent stream and completes this source;
			// the test waits at most 10 seconds for it.
			var sent = new TaskCompletionSource<string>();
			((PrivilegedWorkerFakeClient) manager.Client).OnSendFileAsync = (_, stream, ticket, _) => { sent.TrySetResult(new StreamReader(stream).ReadToEnd()); return new PrivilegedWorkResult(); };

			string source = Path.Combine(folder, "scan.txt");
			File.WriteAllText(source, "page");
			// Queued under a fake token for alice of LAB, with out.txt as the destination.
			await manager.EnqueueWorkAsync(m_server.Context.Authentication.CreateFakeToken("LAB", "alice"), source, null, Path.Combine(folder, "out.txt"));

			Assert.Same(sent.Task, await Task.WhenAny(sent.Task, Task.Delay(10_000)));
			Assert.Equal("page", sent.Task.Result);
		}

		[Fact]
		public async Task A_Serializer_Given_A_Disk_Database_Lists_Its_Tickets()
		{
			// A disk database in a new folder, so GetAllTickets lists only the ticket created
			// here.
			using var serializer = new JsonDbPrivilegedWorkerSerializer(new JsonDatabase(JsonDbPrivilegedWorkerSerializer.Tokens.DbName, JsonDbDiskConfiguration.FromPath(ServerProcess.NewFolder())));
			var ticket = new PrivilegedWorkerTicket { Id = Guid.NewGuid(), Source = "scan.txt" };
			await serializer.CreateOrUpdateTicket(ticket);

			Assert.Equal(new[] { ticket.Id }, (await serializer.GetAllTickets()).Select(t => t.Id));
		}
	}
}

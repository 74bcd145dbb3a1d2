using System.Threading;
using System.Threading.Tasks;
using Renvolia.JobTicketManager;
using Xunit;

namespace Renvolia.Tests.JobTicketManager
{
	/// <summary>The servers of a cluster tell each other, through the job ticket manager, which of them hold a user's jobs</summary>
	public class JobTicketManagerTests
	{
		[Fact]
		public async Task A_Server_Is_Listed_For_A_User_While_It_Holds_His_Jobs()
		{
			var manager = new Renvolia.JobTicketManager.JobTicketManager("SRV1", new InMemoryJobTicketMapper());
			manager.NotifyNewJob("DOM\\asmith", "Q1", "J1");
			await manager.DrainAsync();
			Assert.Equal(new[] { "SRV1" }, await manager.GetServersForUser("DOM\\asmith", CancellationToken.None));

			// The server lists his jobs anew, and none is left
			manager.NotifyUserJobs("DOM\\asmith", new (string, string)[0]);
			await manager.DrainAsync();
			Assert.Empty(await manager.GetServersForUser("DOM\\asmith", CancellationToken.None));
			manager.Stop();
		}
	}
}

/*
 * Checks that a job ticket manager built on an in-memory mapper lists its own server for a user
 * once told of a new job, and drops it once told that the user's jobs are none. It also checks
 * that a manager whose mapper fails to initialise makes lookups fail, and releases the mapper when
 * stopped. The first test awaits DrainAsync between notifying and querying, so each query sees the
 * notification it follows.
 */
using System;
using System.Collections.Generic;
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

		/// <summary>
		/// InitAsync returns a faulted task and every other call throws NotSupportedException, so
		/// the InvalidOperationException expected below can only come from initialisation.
		/// </summary>
		private sealed class UnreachableMapper : IJobTicketMapper
		{
			/// <summary>
			/// Set by Dispose and read after Stop to show that the manager disposes its mapper.
			/// </summary>
			public bool Disposed;
			public Task InitAsync(CancellationToken ct) => Task.FromException(new InvalidOperationException("the database cannot be reached"));
			public Task AddUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct) => throw new NotSupportedException();
			public Task RemoveUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct) => throw new NotSupportedException();
			public Task SetUserJobs(string serverId, string userId, IEnumerable<(string QueueId, string JobId)> jobs, CancellationToken ct) => throw new NotSupportedException();
			public Task ClearServerJobs(string serverId, string queueIdOrNull, CancellationToken ct) => throw new NotSupportedException();
			public Task<string[]> GetServersForUser(string userId, CancellationToken ct) => throw new NotSupportedException();
			public void Dispose() => this.Disposed = true;
		}

		[Fact]
		public async Task A_Manager_Whose_Database_Cannot_Be_Reached_Stops_And_Lets_Its_Mapper_Go()
		{
			var mapper = new UnreachableMapper();
			var manager = new Renvolia.JobTicketManager.JobTicketManager("SRV1", mapper);
			// The lookup surfaces the initialisation error rather than reaching the mapper's own
			// lookup.
			await Assert.ThrowsAsync<InvalidOperationException>(() => manager.GetServersForUser("DOM\\asmith", CancellationToken.None));
			manager.Stop();
			Assert.True(mapper.Disposed);
		}
	}
}

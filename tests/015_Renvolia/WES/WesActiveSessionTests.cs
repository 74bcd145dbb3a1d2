using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Renvolia.Data.JsonDb;
using Renvolia.WES;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class WesActiveSessionTests
	{
		private sealed class Clock : IClock
		{
			public Instant Now;
			public Instant GetCurrentInstant() => this.Now;
		}

		[Fact]
		public async Task A_Device_Session_Times_Out_Once_Older_Than_The_Maximum_Age_Unless_It_Is_Used()
		{
			var path = Path.Combine(Path.GetTempPath(), "wes-sessions-" + Guid.NewGuid().ToString("N"));
			try
			{
				using (var db = new JsonDatabase("WesSessions", JsonDbDiskConfiguration.FromPath(path)))
				{
					db.Open();
					var clock = new Clock { Now = Instant.FromUtc(2026, 1, 5, 8, 0) };
					var sessions = new DistributedWesActiveSessionManager(db, clock);
					var ct = CancellationToken.None;
					// The server drops, every day, the sessions unused for more than 15 days
					var maxAge = Duration.FromDays(15);

					var alice = await sessions.AddNewSession("Q1", "DOM", "alice", ct, billingCode: "B42");
					var bob = await sessions.AddNewSession("Q1", "DOM", "bob", ct);
					Assert.NotEqual(alice.Id, bob.Id);
					// The same user gets the same session back
					Assert.Equal(alice.Id, (await sessions.AddNewSession("Q1", "DOM", "alice", ct, billingCode: "B42")).Id);

					// Bob uses his session a day later: reading it by id refreshes it
					clock.Now += Duration.FromDays(1);
					Assert.Equal("bob", (await sessions.GetSessionById("Q1", bob.Id, ct)).Login);

					// Exactly 15 days after her last use, Alice's session is kept
					clock.Now += Duration.FromDays(14);
					await sessions.CleanupOldSessionsInAllQueues(maxAge, ct);
					Assert.Equal("B42", (await sessions.GetSessionByUser("Q1", "DOM", "alice", ct)).BillingCode);
					// Looking her up does not end her session, however often it is done
					Assert.Equal(alice.Id, (await sessions.GetSessionByUser("Q1", "DOM", "alice", ct))?.Id);

					// One second more and it is gone, index included; Bob's, used later, stays
					clock.Now += Duration.FromSeconds(1);
					await sessions.CleanupOldSessionsInAllQueues(maxAge, ct);
					Assert.Null(await sessions.GetSessionByUser("Q1", "DOM", "alice", ct));
					Assert.Null(await sessions.GetSessionById("Q1", alice.Id, ct));
					Assert.Equal(bob.Id, (await sessions.GetSessionByUser("Q1", "DOM", "bob", ct)).Id);
				}
			}
			finally
			{
				if (Directory.Exists(path)) Directory.Delete(path, true);
			}
		}
	}
}

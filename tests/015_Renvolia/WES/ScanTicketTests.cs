using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Crypto;
using Renvolia.Data.JsonDb;
using Renvolia.WES.Scan;
using Xunit;

namespace Renvolia.Tests.WES
{
	public class ScanTicketTests
	{
		private sealed class Clock : IClock
		{
			public Instant Now;
			public Instant GetCurrentInstant() => this.Now;
		}

		[Fact]
		public async Task A_Scanned_File_Is_Kept_With_Its_Ticket_Read_Once_And_Purged_With_The_Ticket()
		{
			var path = Path.Combine(Path.GetTempPath(), "scan-tickets-" + Guid.NewGuid().ToString("N"));
			var ct = CancellationToken.None;
			try
			{
				// A token reads its lease from the configuration
				Directory.CreateDirectory(path);
				File.WriteAllText(Path.Combine(path, "config.xml"), "<config/>");
				Config.Load(Path.Combine(path, "config.xml"));
				var token = Token.Create();
				token.Name = "jdoe";

				using (var db = new JsonDatabase("Queues", JsonDbDiskConfiguration.FromPath(Path.Combine(path, "db"))))
				{
					db.Open();
					// As the server builds it: the queues' database, the scan files on disk, an 8 hour retention
					var clock = new Clock { Now = Instant.FromUtc(2026, 1, 5, 8, 0) };
					var tickets = new ScanTicketManager(db, new UnsecureDataManager(new DiskSecuredDataStore(Path.Combine(path, "Scans"))), Duration.FromHours(8), clock);

					await tickets.CreateScanTicketAsync("T1", new ScanTicket { Id = "T1", QueueId = "Q1", Status = ScanTicket.STATUS_STARTED }, token, ct);
					var file = await tickets.StoreFileAsync("T1", new MemoryStream(Encoding.UTF8.GetBytes("%PDF-scan")), "page.pdf", "application/pdf", true, ct);
					Assert.Equal("jdoe", (await tickets.GetScanTicketAsync("T1", ct)).UserLogin);
					Assert.Equal(9, file.FileSize);
					// A file for a ticket that does not exist is refused
					await Assert.ThrowsAsync<InvalidOperationException>(() => tickets.StoreFileAsync("T2", new MemoryStream(new byte[1]), "x.pdf", "application/pdf", true, ct));

					// Read at its link once, then gone from the ticket
					var read = await tickets.ReadFileOnceAsync("T1", file.FileId, ct);
					Assert.Equal("%PDF-scan", new StreamReader(read.Content).ReadToEnd());
					await read.DisposeAsync();
					Assert.Empty((await tickets.GetScanTicketAsync("T1", ct)).ScanFiles);

					// A ticket deleted takes its files along
					await tickets.CreateScanTicketAsync("T3", new ScanTicket { Id = "T3", QueueId = "Q1" }, token, ct);
					var other = await tickets.StoreFileAsync("T3", new MemoryStream(new byte[3]), "p.jpg", "image/jpeg", true, ct);
					await tickets.DeleteScanTicketAsync("T3", ct);
					Assert.Null(await tickets.GetScanTicketAsync("T3", ct));
					Assert.Null(await tickets.FileStore.GetFileDescriptorAsync(other.FileId, ct));

					// The ticket outlives the retention by a minute, then is purged
					clock.Now += Duration.FromHours(7);
					await tickets.RemoveOldEntries(ct);
					Assert.NotNull(await tickets.GetScanTicketAsync("T1", ct));
					clock.Now += Duration.FromHours(1) + Duration.FromMinutes(1);
					await tickets.RemoveOldEntries(ct);
					Assert.Null(await tickets.GetScanTicketAsync("T1", ct));
				}
			}
			finally
			{
				if (Directory.Exists(path)) Directory.Delete(path, true);
			}
		}
	}
}

/*
 * Tests the distributed log store two ways. A MemoryLogStore reads a text log file through a named
 * source, counts its entries in minute buckets and returns them in numbered chunks. PackedChunk
 * packs Log objects into a SliceWriter and reads them back with sequential identifiers through a
 * shared StringTable. The file tests write temporary files and delete them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NodaTime;
using Renvolia.Diagnostics.Logging;
using Renvolia.Logging.Distributed;
using Renvolia.Logging.Distributed.Stores;
using Renvolia.Logging.Distributed.Stores.Memory;
using Renvolia.Memory;
using Renvolia.Text;
using Xunit;

namespace Renvolia.Tests.Logging.Distributed
{
	public class LogStoreTests
	{
		[Fact]
		public async System.Threading.Tasks.Task Reads_Logged_Entries_Back_By_Minute()
		{
			var file = Path.GetTempFileName();
			try
			{
				// Each header carries a marker column, level, month-day time, thread and module;
				// the lines that are not headers, here the continuation, the '>' line and 'not a
				// header', are attached to the entry before them, so three entries come out.
				File.WriteAllLines(file, new[]
				{
					"# Log started",
					"  INFO  03-14 09:05:07.250 [T1] SPOOL    job received",
					"! WARN  03-14 09:05:59.999 [T1] SPOOL    queue slow",
					"  on two lines",
					"* ERROR 03-14 09:06:00.000 [T2] PRINT    printer offline",
					"> at Printer.Send()",
					"not a header",
				});
				var store = new MemoryLogStore();
				store.AddSource(MemoryLogSource.FromFile("server", file));

				// The log lines give only month and day, so the test builds its instants in the
				// current year and in local time.
				var year = DateTime.Now.Year;
				OffsetDateTime At(int minute, int second) => OffsetDateTime.FromDateTimeOffset(new DateTimeOffset(new DateTime(year, 3, 14, 9, minute, second)));

				// 09:05:00 to 09:05:30 touches one minute bucket, which counts both 09:05 entries,
				// the info at 07.250 and the warning at 59.999; reaching to 09:06:00 adds the
				// error, for 3 in all.
				var buckets = await store.GetBuckets("server", At(5, 0), At(5, 30), CancellationToken.None);
				var bucket = Assert.Single(buckets);
				Assert.Equal(2, bucket.TotalCount);
				Assert.Equal(1, bucket.InfoCount);
				Assert.Equal(1, bucket.WarningCount);
				Assert.Equal(3, (await store.GetBuckets("server", At(5, 0), At(6, 0), CancellationToken.None)).Sum(b => b.TotalCount));

				var chunk = await store.GetChunkAsync("server", 1, CancellationToken.None);
				var logs = chunk.Logs();
				Assert.Equal(3, logs.Count);
				// A continuation line is joined to the message with Environment.NewLine and keeps
				// its leading spaces.
				Assert.Equal("queue slow" + Environment.NewLine + "  on two lines", logs[1].Message);
				Assert.Equal(LogLevel.Error, logs[2].Level);
				Assert.Contains("at Printer.Send()", logs[2].Exception);
				// The trailing 'not a header' line follows the '>' line yet ends up at the end of
				// the error's message, not in its exception.
				Assert.EndsWith("not a header", logs[2].Message);

				// A source name that was never added throws InvalidOperationException.
				await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetBuckets("other", At(5, 0), At(6, 0), CancellationToken.None));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public async System.Threading.Tasks.Task A_File_Of_One_Trace_Entry_After_A_Blank_Line_Keeps_It()
		{
			var file = Path.GetTempFileName();
			try
			{
				// A blank first line before the only header still yields one Trace entry, and
				// chunk 2 is null because that entry fills chunk 1.
				File.WriteAllLines(file, new[] { "", "  TRACE 03-14 09:05:07.250 [T1] SPOOL    job received" });
				var store = new MemoryLogStore();
				store.AddSource(MemoryLogSource.FromFile("server", file));

				var chunk = await store.GetChunkAsync("server", 1, CancellationToken.None);
				Assert.Equal(LogLevel.Trace, Assert.Single(chunk.Logs()).Level);
				Assert.Null(await store.GetChunkAsync("server", 2, CancellationToken.None));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void Packed_Logs_Are_Read_Back_From_Their_Sequence_Number()
		{
			var origin = Instant.FromUtc(2024, 3, 14, 9, 5, 0);
			var logs = new[]
			{
				new Log { Level = LogLevel.Info, ServerTimeStamp = origin.Plus(Duration.FromMilliseconds(1500)).WithOffset(Offset.FromHours(1)), Thread = "T1", Module = "SPOOL", Message = "job received" },
				new Log { Level = LogLevel.Error, ServerTimeStamp = origin.Plus(Duration.FromSeconds(90)).WithOffset(Offset.Zero), Thread = "T1", Module = "SPOOL", Message = "printer offline", Exception = "at Send()" },
			};
			var writer = new SliceWriter(64);
			// Packs two logs from identifier 100 with origin as the time base; the first timestamp
			// has a +01:00 offset, which must come back unchanged.
			var chunk = PackedChunk.Pack(ref writer, 1, 0, 100, origin, logs);

			Assert.Equal(2, chunk.Count);
			var table = new StringTable();
			var read = chunk.GetLogs(table).ToList();
			Assert.Equal(new[] { 100, 101 }, read.Select(l => l.Identifier));
			Assert.Equal(logs[0].ServerTimeStamp, read[0].ServerTimeStamp);
			Assert.Equal("printer offline", read[1].Message);
			Assert.Equal("at Send()", read[1].Exception);
			Assert.Null(read[0].Exception);
			// Module strings are shared through the StringTable, so both logs return the very same
			// instance.
			Assert.Same(read[0].Module, read[1].Module);
			Assert.Equal("printer offline", Assert.Single(chunk.GetLogs(101, null)).Message);

			var meta = chunk.ToChunkMetaData();
			Assert.Equal(logs[1].ServerTimeStamp, meta.LastDate);
			// LastLogId is one past the last identifier: logs 100 and 101 give 102.
			Assert.Equal(102, meta.LastLogId);

			// a second chunk packed after the first one in the same writer
			var next = PackedChunk.Pack(ref writer, 1, 0, 102, origin, logs);
			// The table already filled while reading the first chunk is reused to read the second
			// one.
			Assert.Equal("printer offline", next.GetLogs(table).Last().Message);
		}
	}
}

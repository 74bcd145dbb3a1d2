/*
 * Keeps a log source entirely in memory, filled by parsing a text log file. FromFile builds the
 * source and runs LoadLogs, which turns each header line into a Log, folds continuation and
 * exception lines into the log before it, and groups logs into chunks of up to
 * MemoryLogStore.CHUNKSIZE. CalculateBuckets then tallies every loaded log into one-minute buckets
 * by level. The query methods only read the Chunks and Buckets collections that loading produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Logging;
using System.IO;
using System.Text.RegularExpressions;
using NodaTime;
using Renvolia.Text;

namespace Renvolia.Logging.Distributed.Stores.Memory
{
	public class MemoryLogSource : ILogSource
	{

		public int ChunkSize { get; set; } = 1000;

		public MemoryLogSource(string id)
		{
			this.Id = id;
		}

		public static MemoryLogSource FromFile(string id, string path)
		{
			var src = new MemoryLogSource(id);
			src.LoadLogs(path);
			return src;
		}

		public string Id { get; }

		/// <summary>
		/// Chunks in file order; each chunk's Identifier equals the Identifier of its first log.
		/// </summary>
		public List<Chunk> Chunks { get; } = new List<Chunk>();

		/// <summary>
		/// Keyed by the minute-truncated timestamp, offset included, as built by CalculateBuckets.
		/// </summary>
		public Dictionary<OffsetDateTime, Bucket> Buckets { get; set; } = new Dictionary<OffsetDateTime, Bucket>();

		public int MinLogIdentifier { get; private set; }

		/// <summary>
		/// Both dates keep their sentinel values until LoadLogs parses a timestamp; after that they
		/// hold the first and the last parsed timestamps in file order, not a computed minimum and
		/// maximum.
		/// </summary>
		public DateTime MinLogDate { get; private set; } = DateTime.MinValue;

		public int MaxLogIdentifier { get; private set; }

		public DateTime MaxLogDate { get; private set; } = DateTime.MaxValue;

		private void LoadLogs(string file_path)
		{
			if (!File.Exists(file_path))
				throw new FileNotFoundException();
			// Identifiers start at 1 and rise by one per header line, whether or not the regex
			// then matches it.
			Int32 index = 1;
			using (var sr = new StreamReader(file_path, System.Text.Encoding.Default))
			{
				Log log = null;
				Chunk chunk = null;
				string line;
				// Header layout: a 7-character level, a space, MM-DD HH:MM:SS.mmm, a bracketed
				// field, a module, two or more spaces, then the message; "  INFO  03-14
				// 09:05:07.123 [t1] Db  Started" gives level "  INFO ", module "Db" and message
				// "Started".
				Regex lineRegexp = new Regex(
					@"(?<level>.{7}) (?<months>\d{2})-(?<days>\d{2}) (?<hours>\d{2}):(?<minutes>\d{2}):(?<seconds>\d{2}).(?<millisecs>\d{3}) \[.*\] (?<module>[A-Za-z0-9|<>`]*) {2,}(?<msg>.*)"
					, RegexOptions.Compiled);


				while ((line = sr.ReadLine()) != null)
				{
					if (line.Length > 0)
					{
						// Lines starting with '>' or "# Error" extend the previous log's Exception
						// and are dropped if no log has started yet; any other line starting with
						// '#' is skipped.
						if (line[0] == '>' || line.StartsWith("# Error", StringComparison.Ordinal))
						{
							//Exception : c'est la suite d'un message
							if (log != null)
							{
								log.Exception += Environment.NewLine + line;
							}
							continue;
						}
						if (line[0] == '#')
						{
							//commentaire
							continue;
						}
					}
					// A log starts only on one of these 7-character prefixes; any other line, an
					// empty one included, is appended to the current log's Message.
					if (line.StartsWith("? AUDIT") ||
						line.StartsWith("  ~~~~~") ||
						line.StartsWith("  =====") ||
						line.StartsWith("  TRACE") ||
						line.StartsWith("  INFO ") ||
						line.StartsWith("! WARN ") ||
						line.StartsWith("* ERROR") ||
						line.StartsWith("**FATAL") ||
						line.StartsWith("*!ASSRT"))
					{
						//nouveau log, on va stocker le précédent dans le buffer
						if (log != null)
						{
							//on doit avoir 1000 logs max par chunk : on en crée un nouveau si besoin
							if (chunk == null || chunk.Logs().Count >= MemoryLogStore.CHUNKSIZE)
							{
								// A log is stored only when the next header arrives, so index has
								// already moved past it and index - 1 is its Identifier; with
								// CHUNKSIZE 1000 chunks get ids 1, 1001, 2001.
								chunk = new Chunk() {Identifier = index - 1, Source = this.Id};
								this.Chunks.Add(chunk);
							}

							
							if (log != null)
							{
								var _ = log.ServerTimeStamp;
								chunk.AddLog(log);
							}
						}
						log = new Log() {Identifier = index, Server = "SERVER01"};
						index++;
						MatchCollection refmatchs = lineRegexp.Matches(line);

						if (refmatchs.Count > 0)
						{
							Match refmatch = refmatchs[0];
							log.RawLevel = refmatch.Groups["level"].ToString();

							//level
							switch (refmatch.Groups["level"].ToString())
							{
								// Prefixes with no case here, "? AUDIT" and "*!ASSRT", fall to
								// LogLevel.None, which CalculateBuckets counts as ProfileCount.
								case "  =====": log.Level = LogLevel.Debug; break;
								case "  TRACE": log.Level = LogLevel.Trace; break;
								case "  INFO ": log.Level = LogLevel.Information; break;
								case "! WARN ": log.Level = LogLevel.Warning; break;
								case "* ERROR": log.Level = LogLevel.Error; break;
								case "**FATAL": log.Level = LogLevel.Fatal; break;
								default: log.Level = LogLevel.None; break;
							}
							// The file holds no year, so the current local year is used; the date
							// starts at midnight and the time parts are added one by one.
							DateTime td = DateTime.Now;
							td = new DateTime(td.Year, Int32.Parse(refmatch.Groups["months"].ToString()), Int32.Parse(refmatch.Groups["days"].ToString()));
							td = td.AddHours(Int32.Parse(refmatch.Groups["hours"].ToString()))
									.AddMinutes(Int32.Parse(refmatch.Groups["minutes"].ToString()))
									.AddSeconds(Int32.Parse(refmatch.Groups["seconds"].ToString()));
							td = td.AddMilliseconds(Int32.Parse(refmatch.Groups["millisecs"].ToString()));
							if (this.MinLogDate == DateTime.MinValue)
							{
								this.MinLogDate = td;
							}
							this.MaxLogDate = td;
							// td has DateTimeKind.Unspecified, so DateTimeOffset applies the
							// machine's local offset for that date.
							log.ServerTimeStamp = OffsetDateTime.FromDateTimeOffset(new DateTimeOffset(td));
							log.Module = refmatch.Groups["module"].ToString();
							log.Message = refmatch.Groups["msg"].ToString();
							log.Type = LogType.WATCHDOC;
						}
					}
					else if (log != null)
					{
						//continuation du log précédent
						log.Message += Environment.NewLine + line;
					}
				}

				// The final log has no header after it, so it is stored here under the same chunk
				// rule.
				if (log != null)
				{
					var _ = log.ServerTimeStamp;
					if (chunk == null || chunk.Logs().Count >= MemoryLogStore.CHUNKSIZE)
					{
						chunk = new Chunk() {Identifier = index - 1, Source = this.Id};
						this.Chunks.Add(chunk);
					}
					chunk.AddLog(log);
				}
			}
			// Buckets are computed once, after every chunk is filled.
			CalculateBuckets();
		}

		private void CalculateBuckets()
		{
			foreach (var chunk in Chunks)
			{
				foreach (var log in chunk.Logs())
				{
					// Truncates the instant to a whole minute in Unix ticks and keeps the log's
					// offset; 09:05:07.123 +01:00 becomes key 09:05:00 +01:00.
					var delta = TimeSpan.TicksPerMinute; //ticks d'1min

					var buc = log.ServerTimeStamp;
					var tick = buc.ToInstant().ToUnixTimeTicks();
					buc = Instant.FromUnixTimeTicks(tick - (tick % delta)).WithOffset(buc.Offset);
					// OffsetDateTime equality includes the offset, so one instant seen under two
					// offsets gives two buckets.
					if (!Buckets.ContainsKey(buc))
					{
						Buckets.Add(buc, new Bucket(buc));
					}

					Buckets[buc].TotalCount++;
					switch (log.Level)
					{
						case LogLevel.None:
							Buckets[buc].ProfileCount++;
							break;
						case LogLevel.Debug:
							Buckets[buc].DebugCount++;
							break;
						case LogLevel.Trace:
							Buckets[buc].VerboseCount++;
							break;
						case LogLevel.Information:
							Buckets[buc].InfoCount++;
							break;
						case LogLevel.Warning:
							Buckets[buc].WarningCount++;
							break;
						case LogLevel.Error:
							Buckets[buc].ErrorCount++;
							break;
						case LogLevel.Fatal:
							Buckets[buc].FatalCount++;
							break;

					}
				}
			}
		}

		/// <summary>
		/// Each chunk gets a log right after it is created, so positions 0 and count - 1 exist; the
		/// summary is taken from each chunk's first and last logs.
		/// </summary>
		public async Task<SourceMetaData> GetMetaDataAsync(CancellationToken ct)
		{
			var chunks = new List<ChunkMetaData>();
			foreach (var chunk in this.Chunks)
			{
				int count = chunk.Logs().Count;
				Log logFirst = chunk.Logs()[0];
				Log logLast = chunk.Logs()[count - 1];
				chunks.Add(new ChunkMetaData()
				{
					Id = chunk.Identifier,
					FirstDate = logFirst.ServerTimeStamp,
					FirstLogId = logFirst.Identifier,
					LastDate = logLast.ServerTimeStamp,
					LastLogId = logLast.Identifier,
					LogsCount = count
				});
			}
			return new SourceMetaData()
			{
				Id = this.Id,
				ChunkMetaDatas = chunks
			};
		}

		public Task<Chunk> GetChunkAsync(int cid, CancellationToken ct)
		{
			// Matches on chunk Identifier, the first log's id, not on list position; yields null
			// when nothing matches.
			return Task.FromResult(this.Chunks.FirstOrDefault(chk => chk.Identifier == cid));
		}

		public async Task<List<Bucket>> GetBucketsAsync(OffsetDateTime start, OffsetDateTime end, CancellationToken ct)
		{
			// Both bounds are inclusive and compared as instants; the result follows the
			// dictionary's enumeration order.
			var list = this.Buckets.Keys.Where(k => start.ToInstant() <= k.ToInstant() && k.ToInstant() <= end.ToInstant()).ToList();
			var buckets = new List<Bucket>();
			foreach (var key in list)
			{
				buckets.Add(this.Buckets[key]);
			}
			return buckets;
		}

		public Task<List<Log>> GetLogsAsync(int from, int limit, CancellationToken ct)
		{
			throw new NotImplementedException();
		}

		public Task AppendLogAsync(IEnumerable<Log> logs, CancellationToken ct)
		{
			throw new NotImplementedException();
		}

		public IDisposable Subscribe(Action<ILogSource, int> callback)
		{
			throw new NotImplementedException();
		}
	}
}

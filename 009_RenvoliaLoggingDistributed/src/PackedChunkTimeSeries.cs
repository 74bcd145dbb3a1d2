/*
 * Stores one hour of per-minute log counts as a flat buffer of 8 rows of 60 fixed 32-bit integers.
 * Row 0 holds totals and rows 1 to 7 hold one level each. PackedChunkTimeSeriesHelper accumulates
 * the counts in lists and writes them row by row. PackedChunkTimeSeries reads them back by byte
 * offset and can expand a range of minutes into Bucket objects. The compressed struct wraps the
 * same bytes after Deflate and restores them on decompression.
 */
namespace Renvolia.Logging.Distributed
{
	using System;
	using Renvolia.Diagnostics.Logging;
	using static Renvolia.IO.Compression.ZLib;
	using Renvolia.Memory;
	using NodaTime;
	using System.Collections.Generic;
	using System.Linq;

	public partial class PackedChunkTimeSeries
	{
		public readonly Slice Buffer;

		/// <summary>
		/// 60 minutes times 4 bytes times 8 rows gives 1920 bytes; row r starts at byte 240*r.
		/// </summary>
		public const int BUFFER_SIZE = 60*4*8;

		/// <summary>
		/// Compresses again on every access; the result is not cached.
		/// </summary>
		public Slice CompressedBuffer => Deflate.Compress(Buffer, 5, null);

		public PackedChunkTimeSeries(Slice buffer)
		{
			this.Buffer = buffer;
		}

		/// <summary>
		/// Yields the 8 counters of one minute in row order, total first. Minute m of row r sits at
		/// byte 240*r + 4*m, so minute 10 of row 2 is at byte 500.
		/// </summary>
		public IEnumerable<int> GetMinuteCounters(int minute)
		{
			var mOffset = minute*4;
			for (int i = 0; i < 8; i++)
			{
				yield return GetInt(240*i + mOffset);
			}
		}

		/// <summary>Retourne la quantité de log bruts du minute <paramref name="minute"/> de l'index <paramref name="idx"/>.</summary>
		private int GetIndexMinuteCounter(int idx, int minute)
		{
			return GetInt(240*idx + minute*4);
		}

		public int GetLevelMinuteCounter(LogLevel lvl, int minute)
		{
			// Maps a level to row (int)lvl + 2, so the row read depends on the numeric value of
			// the LogLevel enum; the helper writes Profile to row 1 through Fatal to row 7.
			return GetIndexMinuteCounter(((int) lvl) + 2, minute);
		}

		public int GetTotalMinuteCounter(int minute)
		{
			return GetIndexMinuteCounter(0, minute);
		}

		private IEnumerable<int> GetIndexCounters(int index)
		{
			int start = index * 240;
			for (int i = 0; i < 240; i += 4)
			{
				yield return GetInt(start + i);
			}
		}

		public IEnumerable<int> GetCounters(LogLevel lvl)
		{
			return GetIndexCounters((int) lvl + 2);
		}

		public IEnumerable<int> GetTotalCounters()
		{
			return GetIndexCounters(0);
		}


		/// <summary>
		/// Each bucket's minute is hour plus i minutes, taken through an Instant, so it carries a
		/// zero offset whatever the offset of hour. minuteStart + count must stay within 60, or the
		/// reads run past row 0 into later rows.
		/// </summary>
		public IEnumerable<Bucket> ToBuckets(OffsetDateTime hour, int minuteStart, int count)
		{
			for (int i = minuteStart; i < minuteStart + count; i++)
			{
				yield return new Bucket(OffsetDateTime.FromDateTimeOffset(hour.ToInstant().Plus(Duration.FromMinutes(i)).ToDateTimeOffset()))
				{
					ProfileCount = GetLevelMinuteCounter(LogLevel.Profile, i),
					DebugCount = GetLevelMinuteCounter(LogLevel.Debug, i),
					VerboseCount = GetLevelMinuteCounter(LogLevel.Verbose, i),
					InfoCount = GetLevelMinuteCounter(LogLevel.Info, i),
					WarningCount = GetLevelMinuteCounter(LogLevel.Warning, i),
					ErrorCount = GetLevelMinuteCounter(LogLevel.Error, i),
					FatalCount = GetLevelMinuteCounter(LogLevel.Fatal, i),
					TotalCount = GetTotalMinuteCounter(i)
				};
			}
		}

		public CompressedPackedChunkTimeSeries ToCompressedPackedChunkTimeSeries()
		{
			return new CompressedPackedChunkTimeSeries(Deflate.Compress(Buffer, 5, null));
		}
	}

	public readonly struct CompressedPackedChunkTimeSeries
	{
		public readonly Slice Buffer;

		public CompressedPackedChunkTimeSeries(Slice buffer)
		{
			this.Buffer = buffer;
		}

		public PackedChunkTimeSeries ToPackedChunkTimeSeries()
		{
			return new PackedChunkTimeSeries(Deflate.Decompress(this.Buffer, null, null));
		}
	}

	/// <summary>Helps to create a packed chunk time series object</summary>
	public class PackedChunkTimeSeriesHelper
	{
		/// <summary>
		/// Eight lists of 60 counters: row 0 holds totals and rows 1 to 7 hold profile through
		/// fatal. Each public Add method bumps row 0 and its level row together, so the totals
		/// equal the sums of the levels.
		/// </summary>
		private readonly List<List<int>> m_data = new List<List<int>>();

		public PackedChunkTimeSeriesHelper()
		{
			for (var i = 0; i < 8; i++)
			{
				m_data.Add(Enumerable.Repeat(0, 60).ToList());
			}
		}

		public PackedChunkTimeSeriesHelper AddProfile(int minute, int count = 1)
		{
			// minute must be 0 to 59, or the list indexer throws.
			m_data[0][minute] += count;
			m_data[1][minute] += count;
			return this;
		}

		public PackedChunkTimeSeriesHelper AddDebug(int minute, int count = 1)
		{
			m_data[0][minute] += count;
			m_data[2][minute] += count;
			return this;
		}

		public PackedChunkTimeSeriesHelper AddVerbose(int minute, int count = 1)
		{
			m_data[0][minute] += count;
			m_data[3][minute] += count;
			return this;
		}

		public PackedChunkTimeSeriesHelper AddInfo(int minute, int count = 1)
		{
			m_data[0][minute] += count;
			m_data[4][minute] += count;
			return this;
		}

		public PackedChunkTimeSeriesHelper AddWarning(int minute, int count = 1)
		{
			m_data[0][minute] += count;
			m_data[5][minute] += count;
			return this;
		}

		public PackedChunkTimeSeriesHelper AddError(int minute, int count = 1)
		{
			m_data[0][minute] += count;
			m_data[6][minute] += count;
			return this;
		}

		public PackedChunkTimeSeriesHelper AddFatal(int minute, int count = 1)
		{
			m_data[0][minute] += count;
			m_data[7][minute] += count;
			return this;
		}

		private void AddTotal(int minute, int count)
		{
			m_data[0][minute] += count;
		}

		public PackedChunkTimeSeries ToPackedChunkTimeSeries()
		{
			// Writes row by row, each minute as a fixed 32-bit value, producing the layout that
			// the reader's 240*row + 4*minute offsets expect.
			var writer = new SliceWriter(m_data.Count*60*4);
			foreach (var logLevel in m_data)
			{
				foreach (var minute in logLevel)
				{
					writer.WriteFixed32(minute);
				}
			}
			return new PackedChunkTimeSeries(writer.ToSlice());
		}

		/// <summary>
		/// Returns the same bytes as ToPackedChunkTimeSeries, without the wrapper.
		/// </summary>
		public Slice ToSlice()
		{
			var writer = new SliceWriter(m_data.Count*60*4);
			foreach (var logLevel in m_data)
			{
				foreach (var minute in logLevel)
				{
					writer.WriteFixed32(minute);
				}
			}
			return writer.ToSlice();
		}
	}
}

namespace Renvolia.Logging.Distributed.Stores
{
	using Renvolia.Diagnostics.Logging;
	using static Renvolia.IO.Compression.ZLib;
	using NodaTime;
	using System.Collections.Generic;
	using System;
	using Renvolia.Memory;

	/// <summary>Represents a packed compressed chunk of logs</summary>
	/// <remarks>
	/// Packed chunks are used to group logs into a compact binary chunk, to improve compression!
	/// Each chunk contains a sequence of encoded TextLogEntries!
	/// </remarks>
	public readonly partial struct PackedChunk
	{
		/// <summary>Buffer that hold the bytes chunk data.</summary>
		public readonly Slice Buffer;

		/// <summary>Offset Table starts at byte #32, right after the header</summary>
		public const int OFFSET_TABLE_OFFSET = 32;

		/// <summary>Create a packed chunk from a buffer of serialized logs</summary>
		public PackedChunk(Slice buffer)
		{
			this.Buffer = buffer;
		}

		/// <summary>Return the starting offset of the TextLogEntry section</summary>
		private int GetLogTableStart()
		{
			// The entries follow the header and one 4-byte offset per log. 10 logs start at 32 +
			// 40 = 72.
			return OFFSET_TABLE_OFFSET + this.Count*4;
		}

		/// <summary>Returns a lazy iterator over the non serialized logs</summary>
		public IEnumerable<TextLogEntry> GetEntries()
		{
			int count = this.Count;
			for (int i = 0; i < count; i++)
			{
				yield return GetEntry(i);
			}
		}

		/// <summary>Returns a lazy iterator over the serialized logs</summary>
		public IEnumerable<Log> GetLogs(Renvolia.Text.StringTable table)
		{
			int count = this.Count;
			long logKey = this.Key;
			var origin = this.MinDate;
			for (int i = 0; i < count; i++)
			{
				// The sequence number of the log at index i is Key + i.
				yield return GetEntry(i).ToLog(logKey + i, origin, table);
			}
		}

		/// <summary>Returns a lazy iterator over the serialized logs, starting at a specified log sequence number</summary>
		public IEnumerable<Log> GetLogs(long from, Renvolia.Text.StringTable table)
		{
			int count = this.Count;
			long logKey = this.Key;
			var origin = this.MinDate;

			// from is an absolute sequence number and must be at least Key. A from of Key + Count
			// or more yields nothing.
			for (long i = from - this.Key; i < count; i++)
			{
				yield return GetEntry((int) i).ToLog(logKey + i, origin, table);
			}
		}

		/// <summary>
		/// 3 logs with 100 packed bytes need 32 + 12 + 100 = 144 bytes.
		/// </summary>
		public static int GetByteCount(int count, int packedLogsBytes)
		{
			return OFFSET_TABLE_OFFSET + count*4 + packedLogsBytes;
		}
		
		/// <summary>
		/// The header is 4+4+8+2+2+8+4 = 32 bytes, which is why OFFSET_TABLE_OFFSET is 32. The
		/// count is cast to ushort, so more than 65535 logs do not fit.
		/// </summary>
		public static PackedChunk Pack(ref SliceWriter writer, uint format, uint flags, long key, Instant origin, ReadOnlySpan<Log> logs)
		{
			var count = logs.Length;

			// The chunk may follow earlier data in the writer. Substring(start) returns only this
			// chunk.
			var start = writer.Position;

			// HEADER (8 bytes)
			writer.WriteFixed32(format);
			writer.WriteFixed32(flags);

			// KEY (8 bytes)
			writer.WriteFixed64(key);

			// COUNT (2 bytes)
			writer.WriteFixed16((ushort) count);

			// RESERVED (2 bytes)
			writer.WriteFixed16(0);

			// TIMESTAMP (8 bytes)
			writer.WriteFixed64(origin.ToUnixTimeTicks() / NodaConstants.TicksPerMillisecond);

			// PACKED_BYTES (4 bytes) (length of the packed logs, will be filled later)
			int skipPackedBytes = writer.Skip(4, 0xFF);

			// OFFSET TABLE: 1 slot (u32) for each log, with the position where the log starts
			int skipOffsetTable = writer.Skip(count * 4, 0xFF);

			// PACKED_LOGS: write the packed logs
			int offset = writer.Position - start;

			foreach (var log in logs)
			{
				// Records where each entry begins before it is written.
				writer.PatchInt32(skipOffsetTable, offset);

				var l = TextLogEntry.WriteTo(ref writer, log, origin);
				// Keeps offset equal to the writer position, provided WriteTo writes exactly
				// l.Buffer.Count bytes.
				offset += l.Buffer.Count;
				skipOffsetTable += 4;
			}

			// fill the length of the packed logs
			int countBytes = (writer.Position - skipOffsetTable);
			writer.PatchInt32(skipPackedBytes, countBytes);

			return new PackedChunk(writer.Substring(start));
		}

		/// <summary>Returns a Chunk object corresponding to this packed chunk</summary>
		public Chunk ToChunk(Renvolia.Text.StringTable table)
		{
			// The chunk's MinDate uses offset zero, and IsEnded is always true. MaxDate is left
			// unset.
			var origin = this.MinDate;

			var chunk = new Chunk
			{
				Identifier = this.Key,
				MinDate = origin.WithOffset(Offset.Zero),
				IsEnded = true
			};
			foreach (var log in this.GetLogs(table))
			{
				log.EnsureRawLevelIsSet();
				chunk.AddLog(log);
			}
			return chunk;
		}

		public ChunkMetaData ToChunkMetaData()
		{
			// Needs at least one log. With Count 0 the index is -1.
			var lastEntry = this.GetEntry(this.Count - 1);
			var lastDate = lastEntry.GetServerTimeStamp(this.MinDate);
			// Key + Count is one more than the sequence number GetLogs gives the last entry.
			// Complete is always false here.
			long logKey = this.Key + this.Count;
			return new ChunkMetaData
			{
				Id = this.Key,
				FirstDate = OffsetDateTime.FromDateTimeOffset(this.MinDate.ToDateTimeOffset()),
				FirstLogId = this.Key,
				LastDate = lastDate,
				LastLogId = logKey,
				LogsCount = this.Count,
				Complete = false
			};
		}

		public CompressedPackedChunk ToCompressedPackedChunk()
		{
			// Compression level 5, the same as the time-series buffers.
			return new CompressedPackedChunk(Deflate.Compress(Buffer, 5, null));
		}

	}

	public readonly struct CompressedPackedChunk
	{
		public readonly Slice Buffer;

		public CompressedPackedChunk(Slice buffer)
		{
			this.Buffer = buffer;
		}

		public PackedChunk ToPackedChunk()
		{
			return new PackedChunk(Deflate.Decompress(this.Buffer, null, null));
		}
	}
}

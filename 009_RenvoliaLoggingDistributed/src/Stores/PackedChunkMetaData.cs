/*
 * Writes a chunk's summary as a fixed-size binary record and wraps those bytes; ToChunkMetaData
 * maps the record's fields to a ChunkMetaData marked Complete.
 */
using System;
using NodaTime;
using Renvolia.Logging.Distributed;
using Renvolia.Memory;

namespace Renvolia.Logging.Distributed.Stores
{
	public readonly partial struct PackedChunkMetaData
	{

		public readonly Slice Buffer;

		public PackedChunkMetaData(Slice buffer)
		{
			this.Buffer = buffer;
		}

		/// <summary>
		/// Logs must be non-empty: the first and last entries give the id and time bounds. The
		/// record is 54 bytes: format and flags (4 each), key, first id and last id (8 each), then
		/// per bound Unix milliseconds (8) and offset minutes (2), then a ushort count capped at
		/// 65535.
		/// </summary>
		public static PackedChunkMetaData Pack(ref SliceWriter writer, uint format, uint flags, long key, ReadOnlySpan<Log> logs)
		{
			int p = writer.Position;

			writer.WriteFixed32(format);
			writer.WriteFixed32(flags);
			writer.WriteFixed64(key);
			writer.WriteFixed64(logs[0].Identifier);
			writer.WriteFixed64(logs[logs.Length - 1].Identifier);

			OffsetDateTime from = logs[0].ServerTimeStamp;
			OffsetDateTime to = logs[logs.Length - 1].ServerTimeStamp;

			// Ticks are cut to whole milliseconds and offsets to minutes, so +05:30 is stored as
			// 330.
			writer.WriteFixed64(from.ToInstant().ToUnixTimeTicks() / NodaConstants.TicksPerMillisecond);
			writer.WriteFixed16((short) (from.Offset.Ticks / TimeSpan.TicksPerMinute));
			writer.WriteFixed64(to.ToInstant().ToUnixTimeTicks() / NodaConstants.TicksPerMillisecond);
			writer.WriteFixed16((short) (to.Offset.Ticks / TimeSpan.TicksPerMinute));
			writer.WriteFixed16((ushort) logs.Length);

			// The returned slice spans only the bytes written since p.
			return new PackedChunkMetaData(writer.Substring(p));
		}

		public ChunkMetaData ToChunkMetaData()
		{
			return new ChunkMetaData()
			{
				Id = this.Key,
				FirstDate = this.FirstDate,
				FirstLogId = this.FirstLogId,
				LastDate = this.LastDate,
				LastLogId = this.LastLogId,
				LogsCount = this.Count,
				Complete = true
			};
		}
	}
}

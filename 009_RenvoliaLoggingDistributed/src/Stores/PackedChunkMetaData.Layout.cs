namespace Renvolia.Logging.Distributed.Stores
{
	using System;
	using System.Buffers.Binary;
	using NodaTime;

	public readonly partial struct PackedChunkMetaData
	{
		// The layout that Pack writes: format (4), flags (4), key (8), first and last log ids (8 + 8), first date in ms (8) and its offset in minutes (2), last date (8 + 2), count (2).

		public long Key => Read64(8);

		public long FirstLogId => Read64(16);

		public long LastLogId => Read64(24);

		public OffsetDateTime FirstDate => ReadDate(32);

		public OffsetDateTime LastDate => ReadDate(42);

		public int Count => BinaryPrimitives.ReadUInt16LittleEndian(this.Buffer.Span.Slice(52));

		private long Read64(int offset) => BinaryPrimitives.ReadInt64LittleEndian(this.Buffer.Span.Slice(offset));

		private OffsetDateTime ReadDate(int offset)
		{
			return Instant.FromUnixTimeMilliseconds(Read64(offset)).WithOffset(Offset.FromTicks(BinaryPrimitives.ReadInt16LittleEndian(this.Buffer.Span.Slice(offset + 8)) * TimeSpan.TicksPerMinute));
		}
	}
}

namespace Renvolia.Logging.Distributed.Stores
{
	using System.Buffers.Binary;
	using NodaTime;

	public readonly partial struct PackedChunk
	{
		// The header that Pack writes: format (4), flags (4), key (8), count (2), reserved (2), origin in ms (8), packed bytes (4), then one offset (4) per log.

		/// <summary>Sequence number of the first log of the chunk</summary>
		public long Key => BinaryPrimitives.ReadInt64LittleEndian(this.Buffer.Span.Slice(8));

		/// <summary>Number of logs in the chunk</summary>
		public int Count => BinaryPrimitives.ReadUInt16LittleEndian(this.Buffer.Span.Slice(16));

		/// <summary>Origin of the chunk, that the time of each log is relative to (to the millisecond)</summary>
		public Instant MinDate => Instant.FromUnixTimeMilliseconds(BinaryPrimitives.ReadInt64LittleEndian(this.Buffer.Span.Slice(20)));

		/// <summary>Returns the log at <paramref name="index"/>, which spans up to the start of the next one</summary>
		public TextLogEntry GetEntry(int index)
		{
			var span = this.Buffer.Span;
			int start = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(OFFSET_TABLE_OFFSET + index * 4));
			int end = index + 1 < this.Count ? BinaryPrimitives.ReadInt32LittleEndian(span.Slice(OFFSET_TABLE_OFFSET + index * 4 + 4)) : this.Buffer.Count;
			return new TextLogEntry(this.Buffer.Substring(start, end - start));
		}
	}
}

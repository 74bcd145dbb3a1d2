namespace Renvolia.Logging.Distributed
{
	using System.Buffers.Binary;

	public partial class PackedChunkTimeSeries
	{
		/// <summary>The counter at <paramref name="offset"/> in the buffer (little-endian)</summary>
		private int GetInt(int offset) => BinaryPrimitives.ReadInt32LittleEndian(this.Buffer.Span.Slice(offset));
	}
}

using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace System
{

	/// <summary>Helpers that create slices from other types</summary>
	public static class SliceExtensions
	{

		/// <summary>Returns a slice over the whole array, without copying (null gives <see cref="Slice.Nil"/>)</summary>
		public static Slice AsSlice(this byte[] bytes) => bytes == null ? Slice.Nil : Slice.CreateUnsafe(bytes, 0, bytes.Length);

		/// <summary>Returns a slice over a section of the array, without copying</summary>
		public static Slice AsSlice(this byte[] bytes, int offset, int count) => Slice.CreateUnsafe(bytes, offset, count).EnsureSliceIsValid();

		/// <summary>Returns a slice over the segment, without copying</summary>
		public static Slice AsSlice(this ArraySegment<byte> segment) => segment;

		/// <summary>Decodes a little-endian 32-bit unsigned integer of 0 to 4 bytes, as <see cref="Slice.ToInt32"/></summary>
		public static uint ToUInt32(this ReadOnlySpan<byte> bytes) => (uint) Slice.DecodeLittleEndian(bytes, 4);

		/// <summary>Decodes a big-endian 32-bit integer of 0 to 4 bytes, as <see cref="Slice.ToInt32BE"/></summary>
		public static int ToInt32BE(this ReadOnlySpan<byte> bytes) => unchecked((int) Slice.DecodeBigEndian(bytes, 4));

		/// <summary>Decodes a big-endian 64-bit integer of 0 to 8 bytes, as <see cref="Slice.ToInt64BE"/></summary>
		public static long ToInt64BE(this ReadOnlySpan<byte> bytes) => unchecked((long) Slice.DecodeBigEndian(bytes, 8));

		/// <summary>Returns a read-only stream over the bytes of the slice, without copying</summary>
		public static Stream AsStream(this Slice slice) => new SliceStream(slice);

		/// <summary>Reads what remains of a stream into a new slice</summary>
		public static async Task<Slice> ReadAllSliceAsync(this Stream stream, CancellationToken ct)
		{
			if (stream == null) throw new ArgumentNullException(nameof(stream));
			var ms = new MemoryStream();
			await stream.CopyToAsync(ms, 81920, ct).ConfigureAwait(false);
			return Slice.CreateUnsafe(ms.GetBuffer(), 0, checked((int) ms.Length));
		}

	}

}

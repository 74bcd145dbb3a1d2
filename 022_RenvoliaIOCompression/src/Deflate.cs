namespace Renvolia.IO.Compression
{
	using System;
	using System.Buffers;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;

	public static partial class ZLib
	{
		/// <summary>Helpers for the "Deflate" format</summary>
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		public static class Deflate
		{
			#region Compress...

			/// <summary>Compres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="output">Output buffer that will contain the compressed block</param>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="level">Compression level (0=no compression, 9=best compression)</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio</param>
			/// <returns>Number of bytes of compressed data</returns>
			/// <remarks>If <paramref name="level"/> is equal to <see cref="ZLib.Levels.None"/>, the original data will be written without compression.</remarks>
			public static int CompressTo(ref SliceWriter output, byte[] data, int level, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));
				// Wraps the whole array. The return value is the compressed length only; output
				// keeps what it held before.
				return ZLib.CompressInternal(ref output, data.AsSlice(), ZLib.ZMODE_DEFLATE, level, dictionary);
			}

			/// <summary>Compres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="output">Output buffer that will contain the compressed block</param>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="level">Compression level (0=no compression, 9=best compression)</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio</param>
			/// <returns>Number of bytes of compressed data</returns>
			/// <remarks>If <paramref name="level"/> is equal to <see cref="ZLib.Levels.None"/>, the original data will be written without compression.</remarks>
			public static int CompressTo(ref SliceWriter output, Slice data, int level, byte[]? dictionary = null)
			{
				// The slice is checked inside CompressInternal: a negative offset or count throws,
				// and a null array is accepted only when empty.
				return ZLib.CompressInternal(ref output, data, ZLib.ZMODE_DEFLATE, level, dictionary);
			}

			/// <summary>Compres a block of memory into a new buffer compatible with the "Deflate" format</summary>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="level">Compression level (0=no compression, 9=best compression)</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio</param>
			/// <returns>Slice sub-range containing the compressed data</returns>
			/// <remarks>If <paramref name="level"/> is equal to <see cref="ZLib.Levels.None"/>, the original data will be written without compression.</remarks>
			public static Slice Compress(Slice data, int level, byte[]? dictionary = null)
			{
				// A fresh writer, so the result holds only this block.
				var output = new SliceWriter();
				ZLib.CompressInternal(ref output, data, ZLib.ZMODE_DEFLATE, level, dictionary);
				return output.ToSlice();
			}

			/// <summary>Compres a block of memory into a new buffer compatible with the "Deflate" format</summary>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="level">Compression level (0=no compression, 9=best compression)</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio</param>
			/// <returns>Buffer containing the compressed data</returns>
			/// <remarks>If <paramref name="level"/> is equal to <see cref="ZLib.Levels.None"/>, the original data will be written without compression.</remarks>
			public static byte[] Compress(byte[] data, int level, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));
				var output = new SliceWriter();
				ZLib.CompressInternal(ref output, data.AsSlice(), ZLib.ZMODE_DEFLATE, level, dictionary);
				return output.GetBytes();
			}
			#endregion

			#region Streams...

			/// <summary>Compress a stream into another one</summary>
			/// <param name="source">Source stream to read from</param>
			/// <param name="destination">Dest stream to write to</param>
			/// <param name="level">Compression level</param>
			/// <param name="bufferSize">Size of intermediate buffers used during the stream copy</param>
			/// <param name="ct">Optional cancellation token</param>
			public static void CompressStream(Stream source, Stream destination, int level, int bufferSize, CancellationToken ct)
			{
				// The stream path takes no dictionary and accepts only levels 0..9.
				ZLib.CompressStreamInternal(source, destination, ZMODE_DEFLATE, level, bufferSize, null, ct);
			}

			#endregion

			#region Decompress...

			/// <summary>Deompres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="output">Output buffer that will contain the decompressed data</param>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Number of bytes of decompressed data</returns>
			public static int DecompressTo(ref SliceWriter output, byte[] data, int? originalSize = null, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));
				// with a sample of 0 bytes (!), the decompmressor will fail with "The state machine preseted by zlibWapi is detected to be broken (version mismatch?)"
				if (data.Length == 0 && originalSize == 0) return 0;
				// The size hint only sizes the decode chunks (clamped to 1..128 KiB), so a wrong
				// hint costs extra rounds but not a failure.
				return ZLib.DecompressToInternal(ref output, data.AsSpan(), originalSize, ZMODE_DEFLATE, dictionary);
			}

			/// <summary>Deompres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="output">Output buffer that will contain the decompressed data</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Number of bytes of decompressed data</returns>
			public static int DecompressTo(ref SliceWriter output, Slice data, int? originalSize = null, byte[]? dictionary = null)
			{
				data.EnsureSliceIsValid();
				// Empty input with an explicit size of 0 never reaches native code. Empty input
				// with no hint, or a non-zero hint, does.
				if (data.Count == 0 && originalSize == 0) return 0;
				return ZLib.DecompressToInternal(ref output, data.Span, originalSize, ZMODE_DEFLATE, dictionary);
			}


			/// <summary>Deompres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Slice sub-range containing exactly <b>a copy</b> of the original decompressed data</returns>
			public static byte[] Decompress(byte[] data, int? originalSize = null, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));

				// with a sample of 0 bytes (!), the decompmressor will fail with "The state machine preseted by zlibWapi is detected to be broken (version mismatch?)"
				if (data.Length == 0 && originalSize == 0) return Array.Empty<byte>();

				// With a hint, output is allocated once at exactly originalSize, and the hint
				// becomes a hard limit: data that inflates to more throws.
				if (originalSize != null)
				{
					// ToBytes returns DecompressInternal's buffer without a copy when the output
					// filled it exactly. Otherwise the used part is copied.
					return ZLib.ToBytes(ZLib.DecompressInternal(data.AsSpan(), originalSize.Value, ZLib.ZMODE_DEFLATE, dictionary));
				}
				else
				{
					// Without a hint, output grows chunk by chunk and has no fixed limit.
					var output = new SliceWriter();
					ZLib.DecompressToInternal(ref output, data.AsSpan(), null, ZLib.ZMODE_DEFLATE, dictionary);
					return output.GetBytes();
				}
			}

			/// <summary>Deompres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Slice sub-range containing exactly the decompressed data</returns>
			public static Slice Decompress(Slice data, int? originalSize = null, byte[]? dictionary = null)
			{
				data.EnsureSliceIsValid();
				// Empty input is answered here when the size is 0, and further down when no size
				// is given. With a non-zero size, empty input still goes to native code.
				if (data.Count == 0 && originalSize == 0) return Slice.Empty;

				if (originalSize != null)
				{ // we know the exact size that we need to allocate
					if (data.Count == 0 && originalSize.Value == 0)
					{ // allow the caller to decompress ZLib.Deflate(new byte[0])
						return Slice.Empty;
					}
					// The result may be shorter than originalSize; it covers only the bytes
					// produced.
					return ZLib.DecompressInternal(data.Span, originalSize.Value, ZLib.ZMODE_DEFLATE, dictionary);
				}
				else
				{
					// Empty input with no hint returns empty without calling native code.
					if (data.Count == 0)
					{
						return Slice.Empty;
					}
					var output = new SliceWriter();
					ZLib.DecompressToInternal(ref output, data.Span, null, ZLib.ZMODE_DEFLATE, dictionary);
					return output.ToSlice();
				}

			}

			/// <summary>Deompres a block of memory compatible with the "Deflate" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Slice sub-range containing exactly the decompressed data</returns>
			public static Slice Decompress(ReadOnlySpan<byte> data, int? originalSize = null, ReadOnlySpan<byte> dictionary = default)
			{
				// Same rules as the Slice overload. An empty dictionary span means no dictionary.
				if (data.Length == 0 && originalSize == 0) return Slice.Empty;

				if (originalSize != null)
				{ // we know the exact size that we need to allocate
					if (data.Length == 0 && originalSize.Value == 0)
					{ // allow the caller to decompress ZLib.Deflate(new byte[0])
						return Slice.Empty;
					}
					return ZLib.DecompressInternal(data, originalSize.Value, ZLib.ZMODE_DEFLATE, dictionary);
				}
				else
				{
					if (data.Length == 0)
					{
						return Slice.Empty;
					}
					// Output starts empty, so the returned slice holds only the decompressed
					// bytes.
					var output = new SliceWriter();
					ZLib.DecompressToInternal(ref output, data, null, ZLib.ZMODE_DEFLATE, dictionary);
					return output.ToSlice();
				}
			}
			#endregion
		}


		/// <summary>Helpers for the "Gzip" format</summary>
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		public static class GZip
		{
			#region Compress...

			/// <summary>Compres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="output">Output buffer that will contain the compressed block</param>
			/// <param name="level">Compression level</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio (not saved in the compressed block)</param>
			/// <returns>Number of bytes of compressed data</returns>
			public static int CompressTo(ref SliceWriter output, byte[] data, int level, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));
				// The gzip bound adds 18 bytes for the header and footer.
				return ZLib.CompressInternal(ref output, data.AsSlice(), ZLib.ZMODE_GZIP, level, dictionary);
			}

			/// <summary>Compres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="output">Output buffer that will contain the compressed block</param>
			/// <param name="level">Compression level</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio (not saved in the compressed block)</param>
			/// <returns>Number of bytes of compressed data</returns>
			public static int CompressTo(ref SliceWriter output, Slice data, int level, byte[]? dictionary = null)
			{
				// The slice is checked inside CompressInternal, as for raw deflate.
				return ZLib.CompressInternal(ref output, data, ZLib.ZMODE_GZIP, level, dictionary);
			}

			/// <summary>Compres a block of memory compatible with the "Gzip" format</summary>
			/// <returns>Slice sub-range containing exactly the compressed data</returns>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="level">Compression level</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio (not saved in the compressed block)</param>
			public static Slice Compress(Slice data, int level, byte[]? dictionary = null)
			{
				var output = new SliceWriter();
				ZLib.CompressInternal(ref output, data, ZLib.ZMODE_GZIP, level, dictionary);
				return output.ToSlice();
			}

			/// <summary>Compres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to compress</param>
			/// <param name="level">Compression level</param>
			/// <param name="dictionary">Optional, pre-defined shared dictionary to optimize compression ratio (not saved in the compressed block)</param>
			/// <returns>Slice sub-range containing exactly a <b>copy</b> of the compressed data</returns>
			public static byte[] Compress(byte[] data, int level, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));
				var output = new SliceWriter();
				ZLib.CompressInternal(ref output, data.AsSlice(), ZLib.ZMODE_GZIP, level, dictionary: null);
				return output.GetBytes();
			}
			#endregion

			#region Streams...

			/// <summary>Compress a stream into another one</summary>
			/// <param name="source">Source stream to read from</param>
			/// <param name="destination">Dest stream to write to</param>
			/// <param name="level">Compression level</param>
			/// <param name="bufferSize">Size of intermediate buffers used during the stream copy</param>
			/// <param name="ct">Optional cancellation token</param>
			public static void CompressStream(Stream source, Stream destination, int level, int bufferSize, CancellationToken ct)
			{
				// No dictionary in the stream path, and levels must be 0..9.
				ZLib.CompressStreamInternal(source, destination, ZMODE_GZIP, level, bufferSize, dictionary: null, ct);
			}

			#endregion

			#region Decompress...

			/// <summary>Deompres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="output">Output buffer that will contain the decompressed data</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Number of bytes of decompressed data</returns>
			public static int DecompressTo(ref SliceWriter output, byte[] data, int? originalSize = null, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));
				// with a sample of 0 bytes (!), the decompmressor will fail with "The state machine preseted by zlibWapi is detected to be broken (version mismatch?)"
				if (data.Length == 0 && originalSize == 0) return 0;
				// Without a hint, the ISIZE in the last four bytes of gzip input may set the
				// decode chunk size.
				return ZLib.DecompressToInternal(ref output, data.AsSpan(), originalSize, ZMODE_GZIP, dictionary);
			}

			/// <summary>Deompres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="output">Output buffer that will contain the decompressed data</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Number of bytes of decompressed data</returns>
			public static int DecompressTo(ref SliceWriter output, Slice data, int? originalSize = null, byte[]? dictionary = null)
			{
				data.EnsureSliceIsValid();
				if (data.Count == 0 && originalSize == 0) return 0;
				// A size hint only sizes chunks here; it does not limit the output.
				return ZLib.DecompressToInternal(ref output, data.Span, originalSize, ZLib.ZMODE_GZIP, dictionary);
			}

			/// <summary>Deompres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Slice sub-range containing exactly <b>a copy</b> of the decompressed data</returns>
			public static byte[] Decompress(byte[] data, int? originalSize = null, byte[]? dictionary = null)
			{
				Contract.NotNull(data, nameof(data));

				// with a sample of 0 bytes (!), the decompmressor will fail with "The state machine preseted by zlibWapi is detected to be broken (version mismatch?)"
				if (data.Length == 0 && originalSize == 0) return Array.Empty<byte>();

				// With a hint, decoding happens in one call into exactly originalSize bytes, and
				// larger output throws.
				if (originalSize != null)
				{
					// Shares the decoder's buffer without a copy when the output filled it
					// exactly.
					return ZLib.ToBytes(ZLib.DecompressInternal(data.AsSpan(), originalSize.Value, ZLib.ZMODE_GZIP, dictionary));
				}
				else
				{
					var output = new SliceWriter();
					ZLib.DecompressToInternal(ref output, data.AsSpan(), null, ZLib.ZMODE_GZIP, dictionary);
					return output.GetBytes();
				}
			}

			/// <summary>Deompres a block of memory compatible with the "Gzip" format</summary>
			/// <param name="data">Source buffer to decompress</param>
			/// <param name="originalSize">Optional, size of the original payload. Allows for faster decompression by allocating the correct amount of memory in one pass.</param>
			/// <param name="dictionary">Optional dictionary used during compression</param>
			/// <returns>Slice sub-range containing exactly the decompressed data</returns>
			public static Slice Decompress(Slice data, int? originalSize = null, byte[]? dictionary = null)
			{
				data.EnsureSliceIsValid();
				if (data.Count == 0 && originalSize == 0) return Slice.Empty;

				if (originalSize != null)
				{ // we know the exact size that we need to allocate
					if (data.Count == 0 && originalSize.Value == 0)
					{ // allow the caller to decompress an empty payload
						return Slice.Empty;
					}
					// The result covers only the bytes produced, which may be fewer than
					// originalSize.
					return ZLib.DecompressInternal(data.Span, originalSize.Value, ZLib.ZMODE_GZIP, dictionary);
				}
				else
				{
					if (data.Count == 0)
					{
						return Slice.Empty;
					}
					// Output starts empty, so the returned slice holds only this payload.
					var output = new SliceWriter();
					ZLib.DecompressToInternal(ref output, data.Span, null, ZLib.ZMODE_GZIP, dictionary);
					return output.ToSlice();
				}
			}
			#endregion
		}
	}
}

namespace Renvolia.IO.Compression
{
	using System;
	using System.Buffers;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Security;
	using System.Runtime.Versioning;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.IO.Compression;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Runtime;
	using Renvolia.Tools;

	/// <summary>Wrapper on top of the native ZLib library (http://www.zlib.net/)</summary>
	[PublicAPI]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public static partial class ZLib
	{

		/// <summary>
		/// ZMODE_DEFLATE selects raw deflate with no header or checksum. ZMODE_GZIP adds a gzip
		/// header and a CRC-32/ISIZE footer. GetWindowSize turns these into zlib's windowBits
		/// argument.
		/// </summary>
		private const int ZMODE_DEFLATE = 0;
		private const int ZMODE_GZIP = 1;

		#region Public Members

		/// <summary>Location of the native ZLib library</summary>
		public static string? NativeLibraryPath { get; set; }

		/// <summary>Ensure that the native ZLib library is loaded</summary>
		public static void EnsureIsLoaded() => ZLibNative.EnsureLibraryIsLoaded();

		#endregion

		#region Utils...

		/// <summary>Compression level parameter</summary>
		public static class Levels
		{

			/// <summary>Value used to perform the default level of compress</summary>
			/// <remarks>Expected value depend on the native library</remarks>
			public static readonly int Default = -1;

			/// <summary>Value used to perform no compression</summary>
			/// <remarks>No compression (store only) is 0 for all version of zlib</remarks>
			public static readonly int None = 0;

			/// <summary>Value used to perform the fastest level of compression</summary>
			public static readonly int BestSpeed = 1;

			/// <summary>Values used to perform the highest level of compression</summary>
			public static readonly int BestCompression = 9;

			/// <summary>Convert a <see cref="CompressionLevel"/> value into a ZLib compression level</summary>
			internal static int ToNativeLevel(CompressionLevel level)
			{
				// Only these three levels map. Optimal passes -1, so the native library picks its
				// own default level instead of a fixed number. Any other enum value throws.
				switch (level)
				{
					case CompressionLevel.NoCompression: return Levels.None;
					case CompressionLevel.Fastest: return Levels.BestSpeed;
					case CompressionLevel.Optimal: return Levels.Default;
					default: throw new ArgumentOutOfRangeException(nameof(level));
				}
			}

		}

		/// <summary>Estimate the maximum output size of the compressed data of a block of size <paramref name="sourceSize"/></summary>
		private static uint ComputeDeflateBound(uint sourceSize)
		{
			// The 1 GiB cap keeps the bound, plus the 18 bytes added for gzip, below int.MaxValue,
			// so the checked cast in CompressInternal cannot overflow. For 1 GiB: 1073741824 +
			// 262144 + 65536 + 32 + 7 = 1074069543.
			if (sourceSize > 1024 * 1024 * 1024u /* 1 GiB */) throw new ArgumentOutOfRangeException(nameof(sourceSize), "The source size is too large");

			// This uses the growth terms of zlib's deflateBound for window 15 and memory level 8.
			// Incompressible input grows, so the result is always at least sourceSize + 7.
			// Example: 1 MiB (1048576) gives 1048576 + 256 + 64 + 0 + 7 = 1048903 bytes.
			return sourceSize + (sourceSize >> 12) + (sourceSize >> 14) + (sourceSize >> 25) + 7;
		}

		/// <summary>
		/// msg is a native C string set by zlib on some failures. When it is absent, only the enum
		/// name and numeric code are reported.
		/// </summary>
		private static Exception FormatZlibException(ref ZLibNative.ZStream strm, ZLibNative.ErrorCode err)
		{
			string? msg = null;
			if (strm.msg != IntPtr.Zero)
			{
				msg = Marshal.PtrToStringAnsi(strm.msg);
			}
			if (msg == null)
			{
				return new IOException($"Operation failed with ZLib error {err} ({(int)err})");
			}
			else
			{
				return new IOException($"Operation failed with Zlib error {err} ({(int)err}): {msg}");
			}
		}


		/// <summary>Return the WindowSize parameter of the native ZLib call, depending on whether we want to enable Gzip support</summary>
		private static int GetWindowSize(int size, int mode)
		{
			// zlib's windowBits convention: a negative value means raw deflate, and adding 16
			// means a gzip wrapper. With size 15 this gives -15 for ZMODE_DEFLATE and 31 for
			// ZMODE_GZIP. Any other mode throws.
			switch (mode)
			{
				case ZMODE_DEFLATE:
				{
					return -size;
				}
				case ZMODE_GZIP:
				{
					return size + ZLibNative.GzipHeaderOffset;
				}
				default:
				{
					throw new ArgumentException(nameof(mode));
				}
			}
		}

		private static byte[] ToBytes(Slice bytes)
		{
			// An empty slice maps to the shared empty array, whatever array backs it.
			if (bytes.Count == 0) return Array.Empty<byte>();
			// When the slice spans its whole backing array, that array is returned without a copy.
			// The caller and the slice then share storage.
			if (bytes.Offset == 0 && bytes.Array!.Length == bytes.Count) return bytes.Array;

			var res = new byte[bytes.Count];
			unsafe
			{
				// Empty input returned above, so indexing [Offset] and res[0] is in range here.
				fixed (byte* pSrc = &bytes.Array![bytes.Offset])
				fixed (byte* pDst = &res[0])
				{
					Buffer.MemoryCopy(pSrc, pDst, res.Length, bytes.Count);
				}
			}
			return res;
		}
		#endregion

		#region Compress...

		/// <summary>
		/// Compresses data in one native call and appends the result at output's current position.
		/// Returns the compressed size, and output.Position advances by exactly that amount.
		/// VerifyCompressionLevel accepts -1..9.
		/// </summary>
		private static int CompressInternal(ref SliceWriter output, Slice data, int format, int level, byte[]? dictionary)
		{
			//note: only data is required to be != null, all parameters are actually checked by the corresponding manager
			if (data.Offset < 0) throw new ArgumentOutOfRangeException(nameof(data), "Offset is invalid");
			if (data.Count < 0) throw new ArgumentOutOfRangeException(nameof(data), "Count is invalid");
			// A null array is accepted only for an empty slice.
			if (data.Array == null && data.Count != 0) throw new ArgumentNullException(nameof(data));

			ZLibNative.VerifyCompressionLevel(level);

			var strm = new ZLibNative.ZStream();
			uint destSize;

			// Estimate output size
			uint outputSize = ComputeDeflateBound((uint)data.Count);

			// 18 = 10-byte gzip header + 8-byte footer (CRC-32 and ISIZE). The raw deflate bound
			// does not count these bytes.
			if (format == ZMODE_GZIP) outputSize += 18; // gzip header and footer

			// Write data directly into our output buffer
			output.EnsureBytes(checked((int)outputSize));
			// Buffer and position are read only after EnsureBytes has reserved outputSize bytes
			// past the current position.
			byte[] destination = output.Buffer;
			// We add to the end to prevent overwriting a previously-written compressed entry.
			uint destOffset = checked((uint)output.Position);

			// All work sits in the finally of an empty try. On .NET Framework a thread abort
			// cannot interrupt a finally block, so the native stream is not left initialized
			// without its matching DeflateEnd.
			unsafe
			{
				ZLibNative.ErrorCode err;
				// Ensure that decommpression structure is disposed
				try
				{ }
				finally
				{
					// Initialize the deflate stream
					int windowSize = GetWindowSize(15, format);
					// Strategy 0 is Z_DEFAULT_STRATEGY. If init fails, the inner try is never
					// entered, so DeflateEnd is not called on a stream that was never set up.
					err = ZLibNative.DeflateInit2(ref strm, level, windowSize, ZLibNative.MemBits, 0);
					if (err != ZLibNative.ErrorCode.Ok)
					{
						throw FormatZlibException(ref strm, err);
					}

					try
					{
						// Set shared dictionary (optional)
						if (dictionary != null && dictionary.Length > 0)
						{
							// The dictionary has to be set after init and before the first Deflate
							// call. Decompression must supply the same bytes.
							err = ZLibNative.DeflateSetDictionary(ref strm, dictionary);
							if (err != ZLibNative.ErrorCode.Ok)
							{
								throw FormatZlibException(ref strm, err);
							}
						}

						// In C#, fixed on a null array yields a null pointer. That only happens
						// for an empty slice, where availIn is 0.
						fixed (byte* pSrc = data.Array) // unsafe
						fixed (byte* pDst = destination)
						{
							// Input (unread) data available to the native code
							strm.nextIn = pSrc + data.Offset;
							strm.availIn = (uint)data.Count;

							// Output (empty) space available to the native code
							strm.nextOut = pDst + destOffset;
							strm.availOut = outputSize;

							// One call with Finish compresses everything into space sized by
							// ComputeDeflateBound. StreamEnd is the only success. Ok means the
							// output space ran out before the stream was finished.
							err = ZLibNative.Deflate(ref strm, ZLibNative.FlushCode.Finish); // unsafe
							if (err != ZLibNative.ErrorCode.StreamEnd)
							{
								if (err == ZLibNative.ErrorCode.Ok)
								{
									throw new InvalidOperationException("Failed to deflate: buffer size too small");
								}
								throw FormatZlibException(ref strm, err);
							}
							// The stream was initialized in this call, so totalOut counts only the
							// bytes written from destOffset.
							destSize = strm.totalOut;
						}
					}
					finally
					{
						// This runs even when compression threw, so native state is always
						// released. An exception thrown here replaces any exception already in
						// flight.
						err = ZLibNative.DeflateEnd(ref strm);
						if (err != ZLibNative.ErrorCode.Ok)
						{
							throw FormatZlibException(ref strm, err);
						}
					}
				}
			}

			// Only destSize bytes are claimed. The reserved slack beyond them is left unused.
			output.Position = checked((int)(destOffset + destSize));
			return (int)destSize;
		}

		#endregion

		#region Decompress...

		/// <summary>Decompress a block of memory into a new buffer of exactly <paramref name="sourceSize"/> bytes</summary>
		/// <param name="data">Compressed data</param>
		/// <param name="sourceSize">Size of the original (uncompressed) data</param>
		/// <param name="format">Format of compressed data</param>
		/// <param name="dictionary">Optional dictionary used during compression</param>
		/// <returns>Slice containing the decompressed data</returns>
		private static Slice DecompressInternal(ReadOnlySpan<byte> data, int sourceSize, int format, ReadOnlySpan<byte> dictionary)
		{
			// sourceSize is the exact output capacity. If the data inflates to more than this, the
			// single Inflate call cannot finish and the method throws.
			if (sourceSize < 0) throw new ArgumentOutOfRangeException(nameof(sourceSize), sourceSize, "Source size must be a positive integer");

			var strm = new ZLibNative.ZStream();

			// The buffer must be large enough to hold all the decompressed data
			uint bufferSize = (uint)sourceSize;
			var buffer = new byte[bufferSize];
			uint decompressedSize;

			unsafe
			{
				ZLibNative.ErrorCode err;
				// Ensure that decommpression structure is disposed
				try
				{ }
				finally
				{
					// Initialize the inflate stream
					int windowSize = GetWindowSize(15, format);
					err = ZLibNative.InflateInit2(ref strm, windowSize);
					if (err != ZLibNative.ErrorCode.Ok)
					{
						throw FormatZlibException(ref strm, err);
					}

					try
					{
						// Set shared dictionary (optional)
						if (dictionary.Length > 0)
						{
							// For raw deflate, zlib allows setting the dictionary right after
							// InflateInit2 and before any Inflate call. That is where it happens
							// here.
							err = ZLibNative.InflateSetDictionary(ref strm, dictionary);
							if (err != ZLibNative.ErrorCode.Ok)
							{
								throw FormatZlibException(ref strm, err);
							}
						}

						fixed (byte* pSrc = &data.GetPinnableReference()) // unsafe
						fixed (byte* pDst = buffer)
						{
							// Input (compressed) data available to the native code
							strm.nextIn = pSrc;
							strm.availIn = (uint)data.Length;

							// Output (uncompressed) data will end up into the buffer
							strm.nextOut = pDst;
							strm.availOut = bufferSize;

							// A single call must reach StreamEnd. Ok means progress stopped before
							// the end marker, either because the output buffer filled or because
							// the input ran out.
							err = ZLibNative.Inflate(ref strm, ZLibNative.FlushCode.NoFlush);
							if (err != ZLibNative.ErrorCode.StreamEnd)
							{
								if (err == ZLibNative.ErrorCode.Ok)
								{
									throw new InvalidOperationException("Failed to deflate: buffer size too small");
								}
								throw FormatZlibException(ref strm, err);
							}
							// totalOut can be smaller than sourceSize. The returned slice covers
							// only the produced bytes, and the rest of the buffer stays zero.
							decompressedSize = strm.totalOut;
						}
					}
					finally
					{
						err = ZLibNative.InflateEnd(ref strm);
						if (err != ZLibNative.ErrorCode.Ok)
						{
							throw FormatZlibException(ref strm, err);
						}
					}
				}
			}

			return buffer.AsSlice(0, (int)decompressedSize);
		}

		/// <summary>Estimate the size of the buffer needed to decompress <paramref name="data"/></summary>
		/// <param name="data">Compressed data</param>
		/// <param name="originalSize">Size of the original (uncompressed) data</param>
		/// <param name="format">Format of compressed data</param>
		/// <returns>Estimation of the minimal buffer size needed to fit the uncompressed data, in bytes</returns>
		private static uint EstimateDecodingBufferSize(ReadOnlySpan<byte> data, int? originalSize, int format)
		{
			// detect if the original size was not provided or seems too suspicious
			if (originalSize == null && format == ZMODE_GZIP)
			{ // expected size is stored in the gzip footer
				// With no size given, a gzip footer's ISIZE is considered as the estimate.
				uint? gzipSize = GetOriginalGzipSize(data);
				// Footer values of int.MaxValue or above are discarded, because originalSize is an
				// int.
				if (gzipSize != null && gzipSize.Value < int.MaxValue)
				{
					if ((data.Length - 18) > ((long)gzipSize.Value << 1))
					{
						originalSize = (int)gzipSize;
					}
				}
			}

			// have we fail to get a good estimation of the decompressed buffer size ?
			if (originalSize == null)
			{
				// 512 MiB × 4 = 2^31, one past int.MaxValue, so the ×4 estimate would overflow an
				// int from this input size on.
				if (data.Length >= 512 * 1024 * 1024) // >= 512MB
				{
					originalSize = 65536; // start with 64KB
				}
				else
				{
					// The estimate is clamped to 1024..131072 bytes below, so it only sets the
					// chunk size used by DecompressToInternal, not a limit on the output. Example:
					// 10,000 compressed bytes and no size hint give 40,000.
					originalSize = data.Length * 4; // start from x4 the original size
				}
			}

			// => we round to the next power of two so that the 0..32KB uncompressed window is fully occupied
			// => for most messages, we are going to allocate a single 64KB buffer and copy it once max.

			return (uint)BitFlobuler.NextPowerOfTwo(
				Math.Min(
					Math.Max(originalSize.Value, 1024),
					128 * 1024
				)
			);
		}

		/// <summary>
		/// Inflates data into output chunk by chunk, so the total output size need not be known.
		/// Returns totalOut, which equals how far output advanced, since every produced byte is
		/// appended.
		/// </summary>
		private static int DecompressToInternal(ref SliceWriter output, ReadOnlySpan<byte> data, int? originalSize, int format, ReadOnlySpan<byte> dictionary)
		{
			ZLibNative.ZStream strm = new ZLibNative.ZStream();

			// Estimate the buffer size that we must be able to fit:

			uint bufferSize = EstimateDecodingBufferSize(data, originalSize, format);

			long decompressedSize;
			unsafe
			{
				ZLibNative.ErrorCode err;
				// Ensure that decommpression structure is disposed
				try
				{ }
				finally
				{
					// Initialize the inflate stream
					int windowSize = GetWindowSize(15, format);
					err = ZLibNative.InflateInit2(ref strm, windowSize);
					if (err != ZLibNative.ErrorCode.Ok)
					{
						throw FormatZlibException(ref strm, err);
					}

					try
					{
						// Set shared dictionary (optional)
						if (dictionary != null && dictionary.Length > 0)
						{
							err = ZLibNative.InflateSetDictionary(ref strm, dictionary);
							if (err != ZLibNative.ErrorCode.Ok)
							{
								throw FormatZlibException(ref strm, err);
							}
						}

						// The whole input is handed over once. zlib advances nextIn and availIn
						// itself across the calls in the loop.
						fixed (byte* pSrc = &data.GetPinnableReference()) // unsafe
						{
							// Input (compressed) data available to the native code
							// (we can pass the entire buffer even if we are not sure that we read all)
							strm.nextIn = pSrc;
							strm.availIn = checked((uint)data.Length);

							// Repeatedly call inflate until we have enough space
							ZLibNative.ErrorCode ret;
							// The loop goes on while input remains or the last chunk was filled
							// completely, since a full chunk may leave output pending inside zlib.
							// StreamEnd exits at once.
							do
							{
								// Each round inflates into a fresh chunk of bufferSize bytes and
								// appends only the filled part to output.
								var inflationBuffer = new byte[bufferSize];
								fixed (byte* inflationBufferPtr = inflationBuffer)
								{
									// Output (uncompressed) data will end up into the inflation buffer
									strm.nextOut = inflationBufferPtr;
									strm.availOut = bufferSize;

									// NoFlush lets inflate stop whenever the chunk is full. Unlike
									// in DecompressInternal, Ok here is normal progress.
									ret = ZLibNative.Inflate(ref strm, ZLibNative.FlushCode.NoFlush);
									if (ret != ZLibNative.ErrorCode.Ok && ret != ZLibNative.ErrorCode.StreamEnd)
									{
										throw FormatZlibException(ref strm, ret);
									}

									// availOut is the unused tail of the chunk. Example: a
									// 65536-byte chunk with availOut 1000 produced 64536 bytes.
									uint bytesInflated = bufferSize - strm.availOut;
									output.WriteBytes(inflationBuffer, 0, (int)bytesInflated);

									// If we reached the end of the stream, break out of our loop.
									if (ret == ZLibNative.ErrorCode.StreamEnd)
									{
										break;
									}
								}
							} while (strm.availIn > 0 || strm.availOut == 0);

							if (ret != ZLibNative.ErrorCode.StreamEnd)
							{
								throw new InvalidDataException("Compressed data ended before the end of the stream");
							}

							// totalOut spans all rounds of this stream and is a uint. The return
							// casts it to int.
							decompressedSize = strm.totalOut;
						}
					}
					finally
					{
						err = ZLibNative.InflateEnd(ref strm);
						if (err != ZLibNative.ErrorCode.Ok)
						{
							throw FormatZlibException(ref strm, err);
						}
					}
				}
			}

			return (int)decompressedSize;
		}
		#endregion

		#region Streams...

		/// <summary>
		/// Compresses a stream in chunks of bufferSize bytes and writes compressed output to
		/// destination as it is produced.
		/// </summary>
		private static void CompressStreamInternal(Stream source, Stream destination, int format, int level, int bufferSize, byte[]? dictionary, CancellationToken ct)
		{
			//note: only data is required to be != null, all parameters are actually checked by the corresponding manager
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(destination, nameof(destination));
			// Only 0..9 pass here, so Levels.Default (-1), which the block methods accept, throws
			// in this path.
			if (level < 0 || level > 9) throw new ArgumentException("Compression level must be between 0 and 9", nameof(level));
			if (bufferSize < 0) throw new ArgumentException("Buffer size must be a positive integer", nameof(bufferSize));

			ct.ThrowIfCancellationRequested();

			if (!source.CanRead)
			{
				throw new InvalidOperationException("Cannot read from source");
			}
			if (!destination.CanWrite)
			{
				throw new InvalidOperationException("Cannot write to destination");
			}

			if (bufferSize == 0)
			{
				// If a buffer size of zero was passed in, make it a reasonable default.
				bufferSize = 64 * 1024;
			}

			var srcBuffer = new byte[bufferSize];
			var dstBuffer = new byte[bufferSize];

			unsafe
			{
				// Ensure that the native structure is disposed
				try { }
				finally
				{
					var strm = new ZLibNative.ZStream();
					var err = ZLibNative.DeflateInit2(ref strm, level, GetWindowSize(15, format), ZLibNative.MemBits, 0);
					if (err != ZLibNative.ErrorCode.Ok)
					{
						throw FormatZlibException(ref strm, err);
					}

					try
					{
						uint dstBufLen = (uint)dstBuffer.Length;

						// Set shared dictionary (optional)
						if (dictionary != null && dictionary.Length > 0)
						{
							err = ZLibNative.DeflateSetDictionary(ref strm, dictionary);
							if (err != ZLibNative.ErrorCode.Ok)
							{
								throw FormatZlibException(ref strm, err);
							}
						}

						// Both buffers stay pinned for the whole loop, so the pointers given to
						// zlib remain valid between Deflate calls.
						fixed (byte* src = srcBuffer) // unsafe
						fixed (byte* dst = dstBuffer)
						{
							ZLibNative.FlushCode flush;
							do
							{
								// Is there any data to compress?
								int avail = source.Read(srcBuffer, 0, srcBuffer.Length);
								// A Read returning 0 marks the end of the source. That round
								// passes Finish, so zlib emits the final block and, for gzip, the
								// footer.
								flush = avail == 0 ? ZLibNative.FlushCode.Finish : ZLibNative.FlushCode.NoFlush;

								strm.availIn = (uint)avail;
								// srcBuffer can be refilled on the next Read because the inner
								// loop only ends when Deflate left output space free. Per zlib,
								// that means all supplied input was consumed.
								strm.nextIn = src;

								// Drains output: a completely filled dstBuffer may mean more is
								// pending, so Deflate is called again with the same flush mode
								// until space is left over.
								do
								{
									strm.availOut = dstBufLen;
									strm.nextOut = dst;


									err = ZLibNative.Deflate(ref strm, flush);
									// Only StreamError is fatal. zlib reports BufError when no
									// progress was possible, which is not fatal and is not treated
									// as a failure here.
									if (err == ZLibNative.ErrorCode.StreamError)
									{
										throw FormatZlibException(ref strm, err);
									}

									uint written = dstBufLen - strm.availOut; // unsafe
								if (written > 0)
									{
										destination.Write(dstBuffer, 0, (int)written);
									}
								} while (strm.availOut == 0);

							} while (!ct.IsCancellationRequested && flush != ZLibNative.FlushCode.Finish);
						}

						// Cancellation is checked between chunks. Bytes already written to
						// destination stay there, and no final block or footer follows.
						ct.ThrowIfCancellationRequested();
					}
					finally
					{
						// Runs after cancellation or errors too, releasing the native stream.
						// DataError only means the stream was not finished, which happens when an
						// exception is already in flight.
						err = ZLibNative.DeflateEnd(ref strm);
						if (err != ZLibNative.ErrorCode.Ok && err != ZLibNative.ErrorCode.DataError)
						{
							throw FormatZlibException(ref strm, err);
						}
					}

				}
			}
		}

		#endregion

		#region Version...

		/// <summary>Returns configuration flags used to compile the native ZLib library</summary>
		public static uint GetCompileFlags()
		{
			return ZLibNative.CompileFlags();
		}

		#endregion

		/// <summary>Attempts to retrieve the 4-byte size of the original payload from a GZip header</summary>
		/// <returns>Size of the original data (as declared in the GZip footer), or <see langword="null"/> if the buffer does not deserves the expected GZip format</returns>
		public static uint? GetOriginalGzipSize(ReadOnlySpan<byte> compressed)
		{
			// GZip format:
			// - 10 bytes header (4 for signtaure, 2 of binary data, 4 for timestamp, ...)
			// - N bytes of compressed payload
			// - 8 bytes footer: CRC32, original uncompresed payload size (ISIZE)

			if (compressed.Length < 18) return null; // too small to be valid
			if (compressed[0] != 0x1F || compressed[1] != 0x8B) return null; // does not start with "gzip signature" (1F 8B = 31, 139)
			// Header flags are not inspected; only the fixed first bytes and the last four are
			// read, so optional header fields do not matter. Per the gzip format, ISIZE is the
			// little-endian input size modulo 2^32. For inputs of 4 GiB or more it is smaller than
			// the real size.
			if (compressed[2] != 8) return null; // not the expected compression method (8)
			// ignore flags, timestamp, os, extra, and filename
			// skip the packed payload
			// note: we treat the ISIZE as a 32-bit unsigned integer (can be used to detect overflows)
			return compressed.Slice(compressed.Length - 4 /* offsetof(ISIZE) */).ToUInt32();
		}

		/// <summary>Contains everything needed to wrap and link to a native ZLib library</summary>
		internal static class ZLibNative
		{
			#region Native Declarations...

			/// <summary>
			/// Passed to deflateInit2_ and inflateInit2_. zlib compares its first character with
			/// its own version and returns VersionError on a mismatch.
			/// </summary>
			public const string NativeVersion = "1.2.8";
			public const int DefaultWindowSize = 15;
			/// <summary>
			/// Adding 16 to windowBits asks zlib for a gzip wrapper: 15 + 16 = 31.
			/// </summary>
			public const int GzipHeaderOffset = DefaultWindowSize + 1;
			/// <summary>
			/// memLevel 8 is zlib's default and matches the growth terms used by
			/// ComputeDeflateBound.
			/// </summary>
			public const int MemBits = 8;
			public const int Z_NO_FLUSH = 0;
			public const int Z_PARTIAL_FLUSH = 1;
			public const int Z_SYNC_FLUSH = 2;
			public const int Z_FULL_FLUSH = 3;
			public const int Z_FINISH = 4;
			public const int Z_BLOCK = 5;
			public const int Z_TREES = 6;
			public const int Z_NO_COMPRESSION = 0;
			public const int Z_BEST_SPEED = 1;
			public const int Z_BEST_COMPRESSION = 9;
			public const int Z_DEFAULT_COMPRESSION = -1;
			public const int Z_FILTERED = 1;
			public const int Z_HUFFMAN_ONLY = 2;
			public const int Z_RLE = 3;
			public const int Z_FIXED = 4;
			public const int Z_DEFAULT_STRATEGY = 0;
			public const int Z_DEFLATED = 8;
			public const int Z_BINARY = 0;
			public const int Z_TEXT = 1;
			public const int Z_UNKNOWN = 2;

			//from zlib.h:
			/*
			     The application must update next_in and avail_in when avail_in has
			   dropped to zero.  It must update next_out and avail_out when avail_out
			   has dropped to zero.  The application must initialize zalloc, zfree and
			   opaque before calling the init function.  All other fields are set by the
			   compression library and must not be updated by the application.

			     The opaque value provided by the application will be passed as the first
			   parameter for calls of zalloc and zfree.  This can be useful for custom
			   memory management.  The compression library attaches no meaning to the
			   opaque value.

			     zalloc must return Z_NULL if there is not enough memory for the object.
			   If zlib is used in a multi-threaded application, zalloc and zfree must be
			   thread safe.
			*/
			internal struct ZStream
			{

				/// <summary>next input byte </summary>
				internal unsafe byte* nextIn;
				/// <summary>number of bytes available at next_in</summary>
				internal uint availIn;
				/// <summary>total number of input bytes read so far</summary>
				internal uint totalIn;
				/// <summary>next output byte will go here</summary>
				internal unsafe byte* nextOut;
				/// <summary>remaining free space at next_out</summary>
				internal uint availOut;
				/// <summary>total number of bytes output so far</summary>
				internal uint totalOut;
				/// <summary>last error message, NULL if no error</summary>
				internal IntPtr msg;
				/// <summary>not visible by applications</summary>
				internal IntPtr state;
				/// <summary>used to allocate the internal state (<see cref="Marshal.GetFunctionPointerForDelegate{TDelegate}((TDelegate)"/></summary>
				/// <remarks>Must be set by the caller to <see cref="IntPtr.Zero" /> if no custom allocator is used</remarks>
				internal IntPtr zalloc;
				/// <summary>used to free the internal state (<see cref="Marshal.GetFunctionPointerForDelegate{TDelegate}((TDelegate)"/></summary>
				/// <remarks>Must be set by the caller to <see cref="IntPtr.Zero" /> if no custom allocator is used</remarks>
				internal IntPtr zfree;
				/// <summary><para>private data object passed to <see cref="zalloc"/>/<see cref="zfree"/></para><para>Since this can be 64-bit pointer in .NET, we must use IntPtr and not void*</para></summary>
				internal IntPtr opaque;
				/// <summary>best guess about the data type: binary or text</summary>
				internal int dataType;
				/// <summary>adler32 value of the uncompressed data</summary>
				internal uint adler;
				/// <summary>reserved for future use</summary>
				internal uint reserved;
			}

			/*
			     The gzip header will have no file name, no extra data, no comment, no
			   modification time (set to zero), no header crc, and the operating system
			   will be set to the appropriate value, if the operating system was determined
			   at compile time.  If a gzip stream is being written, strm->adler is a
			   crc32 instead of an adler32.
			*/

			#region Function Delegates...

			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate uint ZlibCompileFlagsDelegate();

			/* int deflate (z_streamp strm, int flush);
			     deflate compresses as much data as possible, and stops when the input
			   buffer becomes empty or the output buffer becomes full.  It may introduce
			   some output latency (reading input without producing any output) except when
			   forced to flush.

			     The detailed semantics are as follows.  deflate performs one or both of the
			   following actions:

			   - Compress more input starting at next_in and update next_in and avail_in
				 accordingly.  If not all input can be processed (because there is not
				 enough room in the output buffer), next_in and avail_in are updated and
				 processing will resume at this point for the next call of deflate().

			   - Provide more output starting at next_out and update next_out and avail_out
				 accordingly.  This action is forced if the parameter flush is non zero.
				 Forcing flush frequently degrades the compression ratio, so this parameter
				 should be set only when necessary (in interactive applications).
				 Some output may be provided even if flush is not set.

				 Since avail_in and avail_out indicate unused input and output space, they
				 are adjusted accordingly by the number of bytes copied or generated.
			*/

			/// <summary>Function called to feed new compressed data</summary>
			/// <param name="stream">Internal state</param>
			/// <param name="flush">What to do with the buffered data after <paramref name="stream"/> is consumed</param>
			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate ErrorCode ZlibDeflateDelegate(ref ZStream stream, FlushCode flush);

			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate ErrorCode ZlibDeflateEndDelegate(ref ZStream stream);

			/// <summary>
			/// method and the trailing version/streamSize arguments are filled in by DeflateInit2,
			/// not by callers. StdCall matters only for 32-bit processes; x64 has a single calling
			/// convention.
			/// </summary>
			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate ErrorCode ZlibDeflateInit2Delegate(ref ZStream stream, int level, int method, int windowBits, int memLevel, int strategy, [MarshalAs(UnmanagedType.LPStr)] string version, int streamSize);

			/*ZEXTERN int ZEXPORT deflateSetDictionary OF((z_streamp strm,
														 const Bytef *dictionary,
														 uInt  dictLength));
			     Initializes the compression dictionary (history buffer) from the given
			   sequence of bytes.  After the call, the input data will be compressed using
			   the given dictionary.
			*/

			[SecurityCritical]
			[SuppressUnmanagedCodeSecurity]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			private unsafe delegate ErrorCode ZlibDeflateSetDictionaryDelegate(ref ZStream stream, byte* dictionary, uint dictLength);


			/* inflate decompresses as much data as possible, and stops when the input
			buffer becomes empty or the output buffer becomes full.  It may introduce
			some output latency (reading input without producing any output) except when
			forced to flush.

			  The detailed semantics are as follows.  inflate performs one or both of the
			following actions:

			- Decompress more input starting at next_in and update next_in and avail_in
			 accordingly.  If not all input can be processed (because there is not
			 enough room in the output buffer), next_in is updated and processing
			 will resume at this point for the next call of inflate().

			- Provide more output starting at next_out and update next_out and avail_out
			 accordingly.  inflate() provides as much output as possible, until there is
			 no more input data or no more space in the output buffer (see below about
			 the flush parameter).

			  Before the call of inflate(), the application should ensure that at least
			one of the actions is possible, by providing more input and/or consuming more
			output, and updating the next_* and avail_* values accordingly.  The
			application can consume the uncompressed output when it wants, for example
			when the output buffer is full (avail_out == 0), or after each call of
			inflate().  If inflate returns Z_OK and with zero avail_out, it must be
			called again after making room in the output buffer because there might be
			more output pending.

			  The flush parameter of inflate() can be Z_NO_FLUSH, Z_SYNC_FLUSH, Z_FINISH,
			Z_BLOCK, or Z_TREES.  Z_SYNC_FLUSH requests that inflate() flush as much output
			as possible to the output buffer. Z_BLOCK requests that inflate() stop
			if and when it gets to the next deflate block boundary.  When decoding the
			zlib or gzip format, this will cause inflate() to return immediately after
			the header and before the first block.  When doing a raw inflate, inflate()
			will go ahead and process the first block, and will return when it gets to
			the end of that block, or when it runs out of data.

			   The Z_BLOCK option assists in appending to or combining deflate streams.
			To assist in this, on return inflate() always sets strm->data_type to the
			number of unused bits in the last byte taken from strm->next_in, plus 64
			if inflate() is currently decoding the last block in the deflate stream,
			plus 128 if inflate() returned immediately after decoding an end-of-block
			code or decoding the complete header up to just before the first byte of the
			deflate stream.  The end-of-block will not be indicated until all of the
			uncompressed data from that block has been written to strm->next_out.  The
			number of unused bits may in general be greater than seven, except when
			bit 7 of data_type is set, in which case the number of unused bits will be
			less than eight.  data_type is set as noted here every time inflate()
			returns for all flush options, and so can be used to determine the amount of
			currently consumed input in bits.

			   The Z_TREES option behaves as Z_BLOCK does, but it also returns when the
			end of each deflate block header is reached, before any actual data in that
			block is decoded.  This allows the caller to determine the length of the
			deflate block header for later use in random access within a deflate block.
			256 is added to the value of strm->data_type when inflate() returns
			immediately after reaching the end of the deflate block header.

			   inflate() should normally be called until it returns Z_STREAM_END or an
			error.  However if all decompression is to be performed in a single step (a
			single call of inflate), the parameter flush should be set to Z_FINISH.  In
			this case all pending input is processed and all pending output is flushed;
			avail_out must be large enough to hold all the uncompressed data.  (The size
			of the uncompressed data may have been saved by the compressor for this
			purpose.) The next operation on this stream must be inflateEnd to deallocate
			the decompression state.  The use of Z_FINISH is never required, but can be
			used to inform inflate that a faster path may be used.

			   If a preset dictionary is needed after this call (see inflateSetDictionary
			below), inflate sets strm->adler to the Adler-32 checksum of the dictionary
			chosen by the compressor and returns Z_NEED_DICT; otherwise it sets
			strm->adler to the Adler-32 checksum of all output produced so far (that is,
			total_out bytes) and returns Z_OK, Z_STREAM_END or an error code as described
			below.  At the end of the stream, inflate() checks that its computed Adler-32
			checksum is equal to that saved by the compressor and returns Z_STREAM_END
			only if the checksum is correct.

			   inflate() will decompress and check either zlib-wrapped or gzip-wrapped
			deflate data.  The header type is detected automatically, if requested when
			initializing with inflateInit2().  Any information contained in the gzip
			header is not retained, so applications that need that information should
			instead use raw inflate, see inflateInit2() below, or inflateBack() and
			perform their own processing of the gzip header and trailer.  When processing
			gzip-wrapped deflate data, strm->adler32 is set to the CRC-32 of the output
			producted so far.  The CRC-32 is checked against the gzip trailer.

			   inflate() returns Z_OK if some progress has been made (more input
			processed or more output produced), Z_STREAM_END if the end of the
			compressed data has been reached and all uncompressed output has been
			produced, Z_NEED_DICT if a preset dictionary is needed at this point,
			Z_DATA_ERROR if the input data was corrupted (input stream not conforming
			to the zlib format or incorrect check value), Z_STREAM_ERROR if the stream
			structure was inconsistent (for example next_in or next_out was Z_NULL),
			Z_MEM_ERROR if there was not enough memory, Z_BUF_ERROR if no progress is
			possible or if there was not enough room in the output buffer when Z_FINISH
			is used.  Note that Z_BUF_ERROR is not fatal, and inflate() can be called
			again with more input and more output space to continue decompressing.
			If Z_DATA_ERROR is returned, the application may then call inflateSync()
			to look for a good compression block if a partial recovery of the data is
			desired.


			*/

			/// <summary>Function called to make space for new uncompressed data</summary>
			/// <param name="stream">Internal state</param>
			/// <param name="flush">What to do with the buffered data after <paramref name="stream"/> is consumed</param>
			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate ErrorCode ZlibInflateDelegate(ref ZStream stream, FlushCode flush);

			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate ErrorCode ZlibInflateEndDelegate(ref ZStream stream);

			/*ZEXTERN int ZEXPORT inflateGetDictionary OF((z_streamp strm,
														 Bytef *dictionary,
														 uInt  *dictLength));
			     Returns the sliding dictionary being maintained by inflate.  dictLength is
			   set to the number of bytes in the dictionary, and that many bytes are copied
			   to dictionary.  dictionary must have enough space, where 32768 bytes is
			   always enough.  If inflateGetDictionary() is called with dictionary equal to
			   Z_NULL, then only the dictionary length is returned, and nothing is copied.
				 Similarly, if dictLength is Z_NULL, then it is not set.
			*/
			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private unsafe delegate ErrorCode ZlibInflateGetDictionaryDelegate(ref ZStream stream, byte* dictionary, ref uint dictLength);

			[SecurityCritical]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			[SuppressUnmanagedCodeSecurity]
			private delegate ErrorCode ZlibInflateInit2Delegate(ref ZStream stream, int windowBits, [MarshalAs(UnmanagedType.LPStr)] string version, int streamSize);

			/*ZEXTERN int ZEXPORT inflateSetDictionary OF((z_streamp strm,
														 const Bytef *dictionary,
														 uInt  dictLength));
			     Initializes the decompression dictionary from the given uncompressed byte
			   sequence.  This function must be called immediately after a call of inflate,
			   if that call returned Z_NEED_DICT.  The dictionary chosen by the compressor
			   can be determined from the Adler-32 value returned by that call of inflate.
			   The compressor and decompressor must use exactly the same dictionary (see
			   deflateSetDictionary).  For raw inflate, this function can be called
			   immediately after inflateInit2() or inflateReset() and before any call of
			   inflate() to set the dictionary.  The application must insure that the
			   dictionary that was used for compression is provided.

			     inflateSetDictionary returns Z_OK if success, Z_STREAM_ERROR if a
			   parameter is invalid (e.g.  dictionary being Z_NULL) or the stream state
			   is inconsistent, Z_DATA_ERROR if the given dictionary doesn't match the
			   expected one (incorrect Adler-32 value).  inflateSetDictionary does not
			   perform any decompression: this will be done by subsequent calls of
			   inflate().
			*/

			[SecurityCritical]
			[SuppressUnmanagedCodeSecurity]
			[UnmanagedFunctionPointer(CallingConvention.StdCall)]
			private unsafe delegate ErrorCode ZlibInflateSetDictionaryDelegate(ref ZStream stream, byte* dictionary, uint dictLength);
			#endregion

			#endregion

			/// <summary>
			/// Both fields are set once by the static constructor. A non-null s_error means loading
			/// failed.
			/// </summary>
			private static readonly UnmanagedLibrary? s_lib;
			private static readonly Exception? s_error;

			private static readonly ZlibDeflateInit2Delegate s_stub_zlibDeflateInit2;
			private static readonly ZlibDeflateDelegate s_stub_zlibDeflate;
			private static readonly ZlibDeflateEndDelegate s_stub_zlibDeflateEnd;
			private static readonly ZlibDeflateSetDictionaryDelegate s_stub_zlibDeflateSetDictionary;
			private static readonly ZlibInflateInit2Delegate s_stub_zlibInflateInit2;
			private static readonly ZlibInflateDelegate s_stub_zlibInflate;
			private static readonly ZlibInflateEndDelegate s_stub_zlibInflateEnd;
			private static readonly ZlibInflateSetDictionaryDelegate s_stub_zlibInflateSetDictionary;
			private static readonly ZlibInflateGetDictionaryDelegate s_stub_zlibInflateGetDictionary;
			private static readonly ZlibCompileFlagsDelegate s_stub_zlibCompileFlags;

			/// <summary>
			/// Failures are captured instead of rethrown, so the type still initializes. IsLoaded
			/// can then be queried, and every wrapper throws through EnsureLibraryIsLoaded with the
			/// captured error as inner exception.
			/// </summary>
			static ZLibNative()
			{
				try
				{
					// One candidate per process bitness. The load happens once, so
					// NativeLibraryPath must be set before anything first touches ZLibNative.
					s_lib = UnmanagedLibrary.LoadLibrary("%lib%/zlibwapi_x86.dll", "%lib%/zlibwapi_x64.dll", ZLib.NativeLibraryPath);

					if (s_lib == null)
					{
						// Stops only when a debugger is attached; otherwise it has no effect.
						if (Debugger.IsAttached) Debugger.Break();
						throw new InvalidOperationException("Unexpected error while attempting to load the native zlib library.");
					}

					s_stub_zlibDeflateInit2 = s_lib.GetUnmanagedFunction<ZlibDeflateInit2Delegate>("deflateInit2_");
					s_stub_zlibDeflate = s_lib.GetUnmanagedFunction<ZlibDeflateDelegate>("deflate");
					s_stub_zlibDeflateEnd = s_lib.GetUnmanagedFunction<ZlibDeflateEndDelegate>("deflateEnd");
					s_stub_zlibDeflateSetDictionary = s_lib.GetUnmanagedFunction<ZlibDeflateSetDictionaryDelegate>("deflateSetDictionary");
					s_stub_zlibInflateInit2 = s_lib.GetUnmanagedFunction<ZlibInflateInit2Delegate>("inflateInit2_");
					s_stub_zlibInflate = s_lib.GetUnmanagedFunction<ZlibInflateDelegate>("inflate");
					s_stub_zlibInflateEnd = s_lib.GetUnmanagedFunction<ZlibInflateEndDelegate>("inflateEnd");
					s_stub_zlibInflateSetDictionary = s_lib.GetUnmanagedFunction<ZlibInflateSetDictionaryDelegate>("inflateSetDictionary");
					s_stub_zlibInflateGetDictionary = s_lib.GetUnmanagedFunction<ZlibInflateGetDictionaryDelegate>("inflateGetDictionary");
					s_stub_zlibCompileFlags = s_lib.GetUnmanagedFunction<ZlibCompileFlagsDelegate>("zlibCompileFlags");
				}
				catch (Exception e)
				{
					// Releases a partly loaded library so no handle is kept after a failed load.
					s_lib?.Dispose();
					s_lib = null;
					s_error = e;
				}
			}

			/// <summary>Returns <see langword="true"/> if the native ZLib library is properly loaded</summary>
			public static bool IsLoaded { get { return s_error == null && s_lib != null; } }

			internal static void EnsureLibraryIsLoaded()
			{
				if (s_error != null || s_lib == null) throw new InvalidOperationException("The native zlib libary was not loaded properly", s_error);
			}

			#region Delegates...

			internal static ZLibNative.ErrorCode DeflateInit2(ref ZLibNative.ZStream strm, int level, int windowBits, int memLevel, int strategy)
			{
				EnsureLibraryIsLoaded();
				// The managed ZStream size is passed so zlib can reject a struct whose size
				// differs from its own z_stream. Field order and widths must match the native
				// layout.
				return s_stub_zlibDeflateInit2(ref strm, level, ZLibNative.Z_DEFLATED, windowBits, memLevel, strategy, ZLibNative.NativeVersion, Marshal.SizeOf(typeof(ZLibNative.ZStream)));
			}

			internal static ZLibNative.ErrorCode Deflate(ref ZLibNative.ZStream strm, ZLibNative.FlushCode flush)
			{
				EnsureLibraryIsLoaded();
				return s_stub_zlibDeflate(ref strm, flush);
			}

			internal static ZLibNative.ErrorCode DeflateEnd(ref ZLibNative.ZStream strm)
			{
				EnsureLibraryIsLoaded();
				return s_stub_zlibDeflateEnd(ref strm);
			}

			internal static unsafe ZLibNative.ErrorCode DeflateSetDictionary(ref ZLibNative.ZStream strm, ReadOnlySpan<byte> dictionary)
			{
				EnsureLibraryIsLoaded();
				// The callers shown pass only non-empty dictionaries, so the pinned pointer never
				// comes from an empty span.
				fixed (byte* dict = &dictionary.GetPinnableReference())
				{
					return s_stub_zlibDeflateSetDictionary(ref strm, dict, (uint)dictionary.Length);
				}
			}

			internal static ZLibNative.ErrorCode InflateInit2(ref ZLibNative.ZStream strm, int windowBits)
			{
				EnsureLibraryIsLoaded();
				return s_stub_zlibInflateInit2(ref strm, windowBits, ZLibNative.NativeVersion, Marshal.SizeOf(typeof(ZLibNative.ZStream)));
			}

			internal static ZLibNative.ErrorCode Inflate(ref ZLibNative.ZStream strm, ZLibNative.FlushCode flush)
			{
				EnsureLibraryIsLoaded();
				return s_stub_zlibInflate(ref strm, flush);
			}

			internal static ZLibNative.ErrorCode InflateEnd(ref ZLibNative.ZStream strm)
			{
				EnsureLibraryIsLoaded();
				return s_stub_zlibInflateEnd(ref strm);
			}

			internal static unsafe ZLibNative.ErrorCode InflateSetDictionary(ref ZLibNative.ZStream strm, ReadOnlySpan<byte> dictionary)
			{
				EnsureLibraryIsLoaded();
				fixed (byte* dict = &dictionary.GetPinnableReference())
				{
					return s_stub_zlibInflateSetDictionary(ref strm, dict, (uint)dictionary.Length);
				}
			}

			internal static unsafe ZLibNative.ErrorCode InflateGetDictionary(ref ZLibNative.ZStream strm, out Slice dictionary)
			{
				EnsureLibraryIsLoaded();

				// 32 KiB is the largest window zlib keeps, so the copy always fits. len comes back
				// as the number of bytes actually copied.
				var dict = new Byte[32 * 1024];
				uint len = (uint)dict.Length;
				fixed (byte* pDict = &dict[0])
				{
					var err = s_stub_zlibInflateGetDictionary(ref strm, pDict, ref len);
					if (err == ZLibNative.ErrorCode.Ok)
					{
						dictionary = dict.AsSlice(0, (int)len);
						return err;
					}
					else
					{
						dictionary = default;
						return err;
					}
				}

			}

			internal static uint CompileFlags()
			{
				EnsureLibraryIsLoaded();
				return s_stub_zlibCompileFlags();
			}

			#endregion

			internal static void VerifyCompressionLevel(int level)
			{
				// Accepts -1 (the library default) through 9.
				if (level < Z_DEFAULT_COMPRESSION || level > Z_BEST_COMPRESSION) throw new ArgumentOutOfRangeException(nameof(level), level, "Compression level must be between 0 and 9");
			}

			#region Declaration...

			/// <summary>
			/// Passed straight to native code, so each value must equal the matching zlib Z_* flush
			/// constant.
			/// </summary>
			internal enum FlushCode : int
			{
				NoFlush = 0,
				PartialFlush = 1,
				SyncFlush = 2,
				FullFlush = 3,
				Finish = 4,
				Block = 5
			}

			// Values for use on error codes / the return value of the native library
			internal enum ErrorCode : int
			{
				/// <summary>
				/// Mirrors zlib's return codes: zero and positive values are normal states,
				/// negative values are errors.
				/// </summary>
				Ok = 0,
				StreamEnd = 1,
				NeedDictionary = 2,
				ErrorNo = -1,
				StreamError = -2,
				DataError = -3,
				MemError = -4,
				BufError = -5,
				VersionError = -6
			}
			#endregion

		}

	}
}

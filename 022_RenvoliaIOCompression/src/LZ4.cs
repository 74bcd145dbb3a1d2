namespace Renvolia.IO.Compression
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Runtime;

	/// <summary>LZ4 wrapper</summary>
	public static partial class LZ4
	{
		/// <summary>
		/// Compress and CompressBuffer build results at or below this size on the stack instead of
		/// in a heap buffer.
		/// </summary>
		private const int MAX_STACK_SIZE = 64 * 1024;
		private const int REGULAR_COMPRESSION = 0;
		private const int LZ4_MAX_INPUT_SIZE = 0x7E000000;

		/// <summary>
		/// Read once by the NativeLib static constructor, so it must be set before any other member
		/// of this class is used.
		/// </summary>
		public static string NativeLibPath = "%lib%";
	
		/// <summary>Returns the version of the LZ4 library</summary>
		public static Version GetVersion()
		{
			// Touching NativeLib runs the library load. If loading failed this returns null
			// instead of throwing.
			return NativeLib.Version;
		}

		/// <summary>Returns true if the native LZ4 library has been successfully loaded, or false otherwise</summary>
		public static bool IsLoaded => NativeLib.Loaded;

		/// <summary>Ensure that the native LZ4 library has been loaded, or throws an exception explaining why not</summary>
		public static void EnsureIsLoaded()
		{
			// Throws InvalidOperationException with the original load error as the inner
			// exception.
			NativeLib.EnsureLibraryIsLoaded();
		}

		/// <summary>Returns the size of the biggest blob that can be compressed by LZ4</summary>
		public static readonly int MaximumAllowedInputSize = 0x7E000000;

		/// <summary>Returns an estimation of the maximum size of the compressed output of a buffer</summary>
		/// <param name="sourceSize">Size of the input stream to be compressed. Must be lesser or equal to MaximumAllowedInputSize</param>
		public static int CompressBound(int sourceSize)
		{
			// The unsigned cast makes negative sizes look huge, so they also return 0. Callers
			// treat 0 as "too large" instead of catching an exception, and every valid size,
			// including 0, gives a bound of at least 16.
			if ((uint) sourceSize > MaximumAllowedInputSize) return 0;
			// Rounds n + n/255 + 16 up to a multiple of 16. Example: 1000 + 3 + 16 = 1019 becomes
			// 1024, and 0 becomes 16. At the cap the sum is 2,122,219,165, which stays below
			// int.MaxValue, so checked only trips if the cap is raised.
			return checked(sourceSize + (sourceSize / 255) + 16 + 15) & ~15;
		}

		#region Public Compress API...

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <returns>A new byte array that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		public static byte[] Compress(byte[] source)
		{
			Contract.NotNull(source, nameof(source));
			// No limit is passed, so failure throws and the result is never null.
			return NativeLib.Compress(source, 0, source.Length, default, level: 0)!;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <returns>A new byte array that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		public static byte[] Compress(Slice source)
		{
			// No limit is passed, so failure throws and the result is never null.
			return NativeLib.Compress(source.Array!, source.Offset, source.Count, default, level: 0)!;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="offset">Offset of the first byte to compress</param>
		/// <param name="count">Number of bytes to compress</param>
		/// <returns>A new byte array that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static byte[] Compress(byte[] source, int offset, int count)
		{
			return NativeLib.Compress(source, offset, count, default, level: 0)!;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="compressed">Receive the buffer of compressed bytes, if compression succeeded</param>
		/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		public static bool Compress(byte[] source, int maxCompressedSize, out byte[]? compressed)
		{
			Contract.NotNull(source, nameof(source));
			// null means the output would not fit. A limit that is negative or above
			// MaximumAllowedInputSize throws instead.
			compressed = NativeLib.Compress(source, 0, source.Length, maxCompressedSize, level: 0);
			return compressed != null;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="compressed">Receive the buffer of compressed bytes, if compression succeeded</param>
		/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		public static bool TryCompress(Slice source, int maxCompressedSize, out byte[]? compressed)
		{
			// null means the output would not fit. A limit that is negative or above
			// MaximumAllowedInputSize throws instead.
			compressed = NativeLib.Compress(source.Array!, source.Offset, source.Count, maxCompressedSize, level: 0);
			return compressed != null;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="offset">Offset of the first byte to compress</param>
		/// <param name="count">Number of bytes to compress</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="compressed">Receive the buffer of compressed bytes, if compression succeeded</param>
		/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static bool TryCompress(byte[] source, int offset, int count, int maxCompressedSize, out byte[]? compressed)
		{
			compressed = NativeLib.Compress(source, offset, count, maxCompressedSize, level: 0);
			return compressed != null;
		}

		/// <summary>Compress a block of bytes into a buffer</summary>
		/// <param name="source">Byte array</param>
		/// <returns>A slice that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static Slice CompressBuffer(byte[] source)
		{
			Contract.NotNull(source, nameof(source));
			// For inputs whose bound exceeds 64 KiB, the slice may not span its whole array.
			return NativeLib.CompressBuffer(source, 0, source.Length, default, level: 0);
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <returns>A slice that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static Slice CompressBuffer(Slice source)
		{
			return NativeLib.CompressBuffer(source.Array!, source.Offset, source.Count, default, level: 0);
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="offset">Offset of the first byte to compress</param>
		/// <param name="count">Number of bytes to compress</param>
		/// <returns>A slice that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static Slice CompressBuffer(byte[] source, int offset, int count)
		{
			return NativeLib.CompressBuffer(source, offset, count, default, level: 0);
		}

		/// <summary>Compress a block of bytes into a buffer</summary>
		/// <param name="source">Byte array</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="compressed">Receive the slice of compressed bytes, if compression succeeded</param>
		/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		public static bool TryCompressBuffer(byte[] source, int maxCompressedSize, out Slice compressed)
		{
			Contract.NotNull(source, nameof(source));
			compressed = NativeLib.CompressBuffer(source, 0, source.Length, maxCompressedSize, level: 0);
			// On failure the slice is empty with a null Array.
			return compressed.Array != null;
		}

		/// <summary>Compress a block of bytes into a buffer</summary>
		/// <param name="source">Byte array</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="compressed">Receive the slice of compressed bytes, if compression succeeded</param>
		/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		public static bool TryCompressBuffer(Slice source, int maxCompressedSize, out Slice compressed)
		{
			compressed = NativeLib.CompressBuffer(source.Array!, source.Offset, source.Count, maxCompressedSize, level: 0);
			return compressed.Array != null;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="offset">Offset of the first byte to compress</param>
		/// <param name="count">Number of bytes to compress</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="compressed">Receive the slice of compressed bytes, if compression succeeded</param>
		/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static bool TryCompressBuffer(byte[] source, int offset, int count, int maxCompressedSize, out Slice compressed)
		{
			compressed = NativeLib.CompressBuffer(source, offset, count, maxCompressedSize, level: 0);
			return compressed.Array != null;
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="destination">Buffer where the compressed data will be written</param>
		/// <param name="destinationIndex">Position in <paramref name="destination"/> where the first byte should be written</param>
		/// <returns>Number of bytes written to the buffer of compressed data</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is not large enough to hold the Compress data.</exception>
		public static int CompressTo(byte[] source, byte[] destination, int destinationIndex = 0)
		{
			Contract.NotNull(source, nameof(source));
			return CompressTo(source, 0, source.Length, destination, destinationIndex);
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="destination">Buffer where the compressed data will be written</param>
		/// <param name="destinationIndex">Position in <paramref name="destination"/> where the first byte should be written</param>
		/// <returns>Number of bytes written to the buffer of compressed data</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is not large enough to the Compress data.</exception>
		public static int CompressTo(Slice source, byte[] destination, int destinationIndex = 0)
		{
			return CompressTo(source.Array!, source.Offset, source.Count, destination, destinationIndex);
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array</param>
		/// <param name="sourceIndex">Offset of the first byte to compress</param>
		/// <param name="sourceLength">Number of bytes to compress</param>
		/// <param name="destination">Buffer where the compressed data will be written</param>
		/// <param name="destinationIndex">Position in <paramref name="destination"/> where the first byte should be written</param>
		/// <returns>Number of bytes written to the buffer of compressed data</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is not large enough to hold the Compress data.</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static unsafe int CompressTo(byte[] source, int sourceIndex, int sourceLength, byte[] destination, int destinationIndex)
		{
			Contract.DoesNotOverflow(source, sourceIndex, sourceLength);
			Contract.NotNull(destination, nameof(destination));
			// The unsigned comparison also rejects negative indexes.
			if (unchecked((uint) destinationIndex > destination.Length)) ThrowHelper.ThrowArgumentException(nameof(destinationIndex), "Index is outside the destination buffer");

			// note: CompressBound will return zero if the source buffer is too large...
			int maxSize = CompressBound(sourceLength);
			// A zero bound means sourceLength is negative or above MaximumAllowedInputSize.
			if (maxSize == 0) ThrowHelper.ThrowInvalidOperationException("Cannot compress buffer larger than {0} bytes", MaximumAllowedInputSize);

			// ensure we have enough room to write all the stuff...
			int? maxCompressedSize = (destinationIndex + maxSize <= destination.Length) ? default(int?) : (destination.Length - destinationIndex);

			// When the remaining room holds the worst case, no limit is passed and the plain
			// compressor runs. Otherwise the output is capped at the room left, and a zero return
			// means it did not fit.
			fixed (byte* ptrSource = &source[sourceIndex])
			fixed (byte* ptrDest = &destination[destinationIndex])
			{
				return NativeLib.CompressTo(ptrSource, sourceLength, ptrDest, maxCompressedSize, level: 0);
			}
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Pointer to the start of the buffer that contains the bytes to compress</param>
		/// <param name="sourceLength">Number of bytes to compress</param>
		/// <param name="destination">Pointer to the destination buffer, that must be large enough to hold the worst case scenario.</param>
		/// <returns>Number of bytes written to the destination buffer (should not exceed <see cref="CompressBound"/>(<paramref name="sourceLength"/>))</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="sourceLength"/> is not positive</exception>
		public static unsafe int CompressTo(byte* source, int sourceLength, byte* destination)
		{
			// Nothing bounds the write here, so destination must hold CompressBound(sourceLength)
			// bytes.
			return NativeLib.CompressTo(source, sourceLength, destination, default, level: 0);
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array that contains the bytes to compress</param>
		/// <param name="destination">Buffer where the compressed data will be written</param>
		/// <param name="destinationIndex">Position in <paramref name="destination"/> where the first byte should be written</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer.</param>
		/// <param name="actualSize">Receive the number of bytes written to the destination buffer</param>
		/// <returns>True is the operation succeeded and return a buffer that was lesser or equal to <paramref name="maxCompressedSize"/>, otherwise, false</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="maxCompressedSize"/> is not positive</exception>
		public static bool TryCompressTo(byte[] source, byte[] destination, int destinationIndex, int maxCompressedSize, out int actualSize)
		{
			Contract.NotNull(source, nameof(source));
			return TryCompressTo(source, 0, source.Length, destination, destinationIndex, maxCompressedSize, out actualSize);

		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="destination">Buffer where the compressed data will be written</param>
		/// <param name="destinationIndex">Position in <paramref name="destination"/> where the first byte should be written</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer.</param>
		/// <param name="actualSize">Receive the number of bytes written to the destination buffer</param>
		/// <returns>True is the operation succeeded and return a buffer that was lesser or equal to <paramref name="maxCompressedSize"/>, otherwise, false</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="maxCompressedSize"/> is not positive</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static bool TryCompressTo(Slice source, byte[] destination, int destinationIndex, int maxCompressedSize, out int actualSize)
		{
			return TryCompressTo(source.Array!, source.Offset, source.Count, destination, destinationIndex, maxCompressedSize, out actualSize);
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Byte array that contains the bytes to compress</param>
		/// <param name="sourceIndex">Index of the first byte of the buffer to compress</param>
		/// <param name="sourceLength">Number of bytes to compress</param>
		/// <param name="destination">Buffer where the compressed data will be written</param>
		/// <param name="destinationIndex">Position in <paramref name="destination"/> where the first byte should be written</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer.</param>
		/// <param name="actualSize">Receive the number of bytes written to the destination buffer</param>
		/// <returns>True is the operation succeeded and return a buffer that was lesser or equal to <paramref name="maxCompressedSize"/>, otherwise, false</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="maxCompressedSize"/> is not positive</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
		public static unsafe bool TryCompressTo(byte[] source, int sourceIndex, int sourceLength, byte[] destination, int destinationIndex, int maxCompressedSize, out int actualSize)
		{
			// the caller must have exerted either sourceLength or maxCompressedSize before we got here, but be safe!
			Contract.DoesNotOverflow(source, sourceIndex, sourceLength, "Soruce buffer is too small");
			// Keeps the native write limit inside the destination array.
			Contract.DoesNotOverflow(destination, destinationIndex, maxCompressedSize, "Destination buffer is too small");

			// Pinning an element requires sourceIndex to be below source.Length.
			fixed (byte* ptrSource = &source[sourceIndex])
			fixed (byte* ptrDest = &destination[destinationIndex])
			{
				actualSize = NativeLib.CompressTo(ptrSource, sourceLength, ptrDest, maxCompressedSize, level: 0);
				// Errors throw inside CompressInternal, so the only non-positive result left is 0,
				// meaning the output did not fit maxCompressedSize.
				return actualSize > 0;
			}
		}

		/// <summary>Compress a block of bytes</summary>
		/// <param name="source">Pointer to the start of the buffer that contains the bytes to compress</param>
		/// <param name="sourceLength">Number of bytes to compress</param>
		/// <param name="destination">Pointer to the destination buffer</param>
		/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
		/// <param name="actualSize">Receive the number of bytes written to the destination buffer</param>
		/// <returns>True is the operation succeeded and return a buffer that was lesser or equal to <paramref name="maxCompressedSize"/>, otherwise, false</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="maxCompressedSize"/> is not positive</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="sourceLength"/> is not positive</exception>
		public static unsafe bool TryCompressTo(byte* source, int sourceLength, byte* destination, int maxCompressedSize, out int actualSize)
		{
			actualSize = NativeLib.CompressTo(source, sourceLength, destination, maxCompressedSize, level: 0);
			return actualSize > 0;
		}

		#endregion

		#region Public Decompress API

		/// <summary>Decompress a buffer that was previously compressed with a Compress canary</summary>
		/// <param name="source">Buffer that contains the compressed data</param>
		/// <param name="knownOriginalSize">Size of the data before compression</param>
		/// <returns>Original uncrompressed data</returns>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="ArgumentException">If <paramref name="knownOriginalSize"/> is not positive</exception>
		public static byte[] Decompress(byte[] source, int knownOriginalSize)
		{
			Contract.NotNull(source, nameof(source));
			var destination = new byte[knownOriginalSize];
			Decompress(source, 0, source.Length, destination, 0, knownOriginalSize);
			return destination;
		}

		/// <summary>Decompress a buffer that was previously compressed with a Compress canary</summary>
		/// <param name="source">Buffer that contains the compressed data</param>
		/// <param name="destination">Buffer that will receive the uncompressed data. Only the first <paramref name="destination"/>.Length bytes will be decompressed</param>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="ArgumentException">If <paramref name="destination"/> is empty</exception>
		public static void Decompress(byte[] source, byte[] destination)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(destination, nameof(destination));
			// destination.Length is taken as the exact original size. The decoded length must
			// equal it, otherwise the call throws IOException.
			Decompress(source, 0, source.Length, destination, 0, destination.Length);
		}

		/// <summary>Decompress a buffer that was previously compressed with a Compress canary (at a random position in a larger buffer)</summary>
		/// <param name="source">Buffer that contains the compressed data</param>
		/// <param name="sourceIndex">Offset of the compressed data in the buffer</param>
		/// <param name="sourceLength">Length of the compressed data in the buffer</param>
		/// <param name="destination">Buffer that will receive the uncompressed data</param>
		/// <param name="destinationIndex">Offset at which to start the decompressed data in the buffer</param>
		/// <param name="knownOriginalSize">Size of the data before compression</param>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		/// <exception cref="ArgumentException">If <paramref name="knownOriginalSize"/> is not positive</exception>
		[SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
		public static unsafe void Decompress(byte[] source, int sourceIndex, int sourceLength, byte[] destination, int destinationIndex, int knownOriginalSize)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(destination, nameof(destination));
			Contract.DoesNotOverflow(source, sourceIndex, sourceLength);
			Contract.DoesNotOverflow(destination, destinationIndex, knownOriginalSize);

			// Pins the whole arrays and adds the offsets afterwards. Pinning an empty array yields
			// a null pointer rather than throwing, as indexing an element would.
			fixed (byte* ptrSource = source)
			fixed (byte* ptrDest = destination)
			{
				// A negative result is the library's error, a negated position in the compressed
				// input. The message adds it to sourceIndex, so sourceIndex 100 with a result of
				// -37 reports offset 137. The library never writes more than knownOriginalSize
				// bytes.
				int decompressed = NativeLib.DecompressSafe(ptrSource + sourceIndex, ptrDest + destinationIndex, sourceLength, knownOriginalSize);
				if (decompressed < 0)
				{
					throw new IOException($"LZ4 decompression failed: malformed source stream at offset {sourceIndex - decompressed}");
				}
				else if (decompressed != knownOriginalSize)
				{
					// A non-negative result smaller than expected means the stream ended early or
					// knownOriginalSize was too large. Either way the contents of destination
					// cannot be trusted, so this throws rather than returning a short result.
					throw new IOException($"LZ4 decompression failed: decompressed size does not match the original size ({decompressed} != {knownOriginalSize})");
				}
			}
		}

		/// <summary>Decompress a buffer that was previously compressed with a Compress canary (without knowing the size of the original data)</summary>
		/// <param name="source">Byte array that contains the compressed data</param>
		/// <returns>A new byte array that contains the original uncompressed data</returns>
		/// <remarks>We make a wild guess at a buffer size (based on the input size) and try to decompress. If the buffer was not large enough, we increase the try to decompress again, until it succeeds</remarks>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> is null</exception>
		[Obsolete("Danger, Will Robinson!")]
		public static byte[] DecompressUnknownOutputSize(byte[] source)
		{
			Contract.NotNull(source, nameof(source));
			return DecompressUnknownOutputSize(source, 0, source.Length);
		}

		/// <summary>Decompress a buffer that was previously compressed with a Compress canary (without knowing the size of the original data)</summary>
		/// <param name="source">Byte array that contains the compressed data</param>
		/// <param name="offset">Offset of the compressed data in the buffer</param>
		/// <param name="count">Length of the compressed data in the buffer</param>
		/// <returns>A new byte array that contains the original uncompressed data</returns>
		/// <remarks>We make a wild guess at a buffer size (based on the input size), and try to decompress. If the buffer was not large enough, we increase the try to decompress again, until it succeeds</remarks>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="ArgumentException">If <paramref name="count"/> is not positive</exception>
		[Obsolete("Danger, Will Robinson!")]
		public static unsafe byte[] DecompressUnknownOutputSize(byte[] source, int offset, int count)
		{
			// we ask for a wild guess!
			// if the buffer is too small, DecompressSafe will fail and return the position in the input buffer of the error.

			int size = count;
			// The first guess is four times the compressed length, rounded up to a multiple of
			// 4096. Example: count 1000 gives 4000, then 4096. Lengths of int.MaxValue >> 3 or
			// more skip the multiply so it cannot overflow; they start at int.MaxValue >> 1, which
			// rounds to 0x40000000.
			if (size < (int.MaxValue >> 3))
				size <<= 2; // x4
			else
				size = int.MaxValue >> 1;

			// round to next multiple of 4KB
			size = (size + 4095) & 0x7FFFF000;

			// int.MaxValue is never a failure position, so the first failure is never mistaken for
			// a repeat.
			int prev = int.MaxValue;
			int decompressedSize = 0;
			for (; size < int.MaxValue; size <<= 1) // try to double the buffer at each iteration
			{
				var decompressed = new byte[size];
				// On success the library reports the real decoded length, which is usually smaller
				// than the buffer tried.
				if (TryDecompressUnknownOutputSize(source, offset, count, decompressed, 0, decompressed.Length, out decompressedSize) && decompressedSize >= 0)
				{
					var result = new byte[decompressedSize];

					fixed (byte* ptrDecompressed = &decompressed[0])
					fixed (byte* ptrResult = &result[0])
					{
						// Copies only the decoded bytes so the caller gets an array of the exact
						// length.
						Buffer.MemoryCopy(ptrDecompressed, ptrResult, decompressedSize, decompressedSize);
					}
					return result;
				}

				// A larger buffer that fails at the same input position shows the error is not a
				// lack of room, so retrying with more memory cannot help.
				if (decompressedSize == prev)
				{ // that means the error is not at the end of the buffer!
					// Failure results are negative, so negating gives a positive position in the
					// compressed input.
					throw new IOException($"LZ4 decompression failed: malformed source stream at offset {-decompressedSize}");
				}
				prev = decompressedSize;

				// The first size at or above 0x3FFFFFFF is the last attempt. Doubling it would
				// pass int.MaxValue and wrap to a negative int, which still satisfies the loop
				// condition, so this check is what ends the loop. Example: a start of 12288
				// doubles up to 0x60000000 and stops there.
				if (size >= 0x3FFFFFFF)
				{ // we are getting close to the maximum size (1GB)
					break;
				}
			}
			// Reports the last buffer size tried and the last failure position.
			throw new IOException($"LZ4 decompression failed: source data is too big to be decoded in memory (exceeded {size} bytes at offset {-decompressedSize})");
		}

		/// <summary>Decompress a buffer that was previously compressed with a Compress canary (at a random position inside a larger buffer)</summary>
		/// <param name="source">Buffer that contains the compressed data</param>
		/// <param name="sourceIndex">Offset of the compressed data in the buffer</param>
		/// <param name="sourceLength">Length of the compressed data in the buffer</param>
		/// <param name="destination">Buffer that will receive the uncompressed data</param>
		/// <param name="destinationIndex">Offset at which to start writing to the buffer</param>
		/// <param name="maxOutputSize">Maximum size that is allowed to write to buffer</param>
		/// <param name="decodedSize">Actual number of bytes written to the uncompressed buffer</param>
		/// <returns>True if the operation succeeded, or false if the buffer was not large enough, the stream was invalid or the operation failed.</returns>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> or <paramref name="destination"/> are null</exception>
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors"), SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
		[Obsolete("Danger, Will Robinson!")]
		public static unsafe bool TryDecompressUnknownOutputSize(byte[] source, int sourceIndex, int sourceLength, byte[] destination, int destinationIndex, int maxOutputSize, out int decodedSize)
		{
			Contract.NotNull(source, nameof(source));
			Contract.NotNull(destination, nameof(destination));
			Contract.DoesNotOverflow(source, sourceIndex, sourceLength);
			Contract.DoesNotOverflow(destination, destinationIndex, maxOutputSize);

			fixed (byte* ptrSource = source)
			fixed (byte* ptrDest = destination)
			{
				// maxOutputSize caps how far the library may write into destination, and the
				// contract check above keeps that span inside the array.
				decodedSize = NativeLib.DecompressSafe(ptrSource + sourceIndex, ptrDest + destinationIndex, sourceLength, maxOutputSize);
				// Success returns the decoded length, which can be below maxOutputSize. A negative
				// value is the error position, which the retry loop relies on.
				return decodedSize >= 0;
			}
		}

		#endregion

		private static class NativeLib
		{
			#region LZ4 native dll delegates...

			private static class Stubs
			{
				// ReSharper disable UnaccessedField.Local

				public static Delegates.Lz4VersionNumber Lz4VersionNumber;
				public static Delegates.Lz4Compress Lz4Compress;
				public static Delegates.Lz4CompressLimitedOutput Lz4CompressLimitedOutput;
				public static Delegates.Lz4SizeOfState Lz4SizeOfState;
				public static Delegates.Lz4CompressWithState Lz4CompressWithState;
				public static Delegates.Lz4CompressLimitedOutputWithState Lz4CompressLimitedOutputWithState;
				public static Delegates.Lz4DecompressFast Lz4DecompressFast;
				public static Delegates.Lz4DecompressSafe Lz4DecompressSafe;
				public static Delegates.Lz4DecompressSafePartial Lz4DecompressSafePartial;
				public static Delegates.Lz4CompressHC2 Lz4CompressHC2;
				public static Delegates.Lz4CompressHC2LimitedOutput Lz4CompressHC2LimitedOutput;
				public static Delegates.Lz4SizeOfStateHC Lz4SizeOfStateHC;
				public static Delegates.Lz4CompressHC2WithStateHC Lz4CompresseHc2CompressWithStateHC;
				public static Delegates.Lz4CompressHC2LimitedOutputWithStateHC Lz4CompressHC2LimitedOutputWithStateHC;

				// ReSharper restore UnaccessedField.Local

				public static void Init(UnmanagedLibrary lib)
				{
					// Each field is bound to the native export of the given name. Calls go
					// straight through the delegate, so each signature in Delegates must match its
					// export exactly.
					lib.Bind(ref Lz4VersionNumber, "LZ4_versionNumber", false);
					lib.Bind(ref Lz4Compress, "LZ4_compress", false);
					lib.Bind(ref Lz4CompressLimitedOutput, "LZ4_compress_limitedOutput", false);
					lib.Bind(ref Lz4SizeOfState, "LZ4_sizeofState", false);
					lib.Bind(ref Lz4CompressWithState, "LZ4_compress_withState", false);
					lib.Bind(ref Lz4CompressLimitedOutputWithState, "LZ4_compress_limitedOutput_withState", false);
					lib.Bind(ref Lz4DecompressFast, "LZ4_decompress_fast", false);
					lib.Bind(ref Lz4DecompressSafe, "LZ4_decompress_safe", false);
					lib.Bind(ref Lz4DecompressSafePartial, "LZ4_decompress_safe_partial", false);
					lib.Bind(ref Lz4CompressHC2, "LZ4_compressHC2", false);
					lib.Bind(ref Lz4CompressHC2LimitedOutput, "LZ4_compressHC2_limitedOutput", false);
					lib.Bind(ref Lz4SizeOfStateHC, "LZ4_sizeofStateHC", false);
					lib.Bind(ref Lz4CompresseHc2CompressWithStateHC, "LZ4_compressHC2_withStateHC", false);
					lib.Bind(ref Lz4CompressHC2LimitedOutputWithStateHC, "LZ4_compressHC2_limitedOutput_withStateHC", false);

				}

			}

			[SuppressMessage("Microsoft.Performance", "CA1813:AvoidUnsealedAttributes")]
			private static class Delegates
			{
				public unsafe delegate int Lz4Compress(
					byte* source,
					byte* dest,
					int inputSize
				);

				public unsafe delegate int Lz4CompressHC2(
					byte* source,
					byte* dest,
					int inputSize,
					int compressionLevel
				);

				public unsafe delegate int Lz4CompressHC2LimitedOutput(
					byte* source,
					byte* dest,
					int inputSize,
					int maxOutputSize,
					int compressionLevel
				);

				public unsafe delegate int Lz4CompressHC2LimitedOutputWithStateHC(
					void* state,
					byte* source,
					byte* dest,
					int inputSize,
					int maxOutputSize,
					int compressionLevel
				);

				public unsafe delegate int Lz4CompressHC2WithStateHC(
					void* state,
					byte* source,
					byte* dest,
					int inputSize,
					int compressionLevel
				);

				public unsafe delegate int Lz4CompressLimitedOutput(
					byte* source,
					byte* dest,
					int inputSize,
					int maxOutputSize
				);

				public unsafe delegate int Lz4CompressLimitedOutputWithState(
					void* state,
					byte* source,
					byte* dest,
					int inputSize,
					int maxOutputSize
				);

				public unsafe delegate int Lz4CompressWithState(void* state,
					byte* source,
					byte* dest,
					int inputSize
				);

				public unsafe delegate int Lz4DecompressFast(
					byte* source,
					byte* dest,
					int originalSize
				);

				/// <summary>
				/// The library never writes past maxDecompressedSize. It returns the decoded
				/// length, or a negative value on malformed input.
				/// </summary>
				public unsafe delegate int Lz4DecompressSafe(
					byte* source,
					byte* dest,
					int compressedSize,
					int maxDecompressedSize
				);

				public unsafe delegate int Lz4DecompressSafePartial(
					byte* source,
					byte* dest,
					int compressedSize,
					int targetOutputSize,
					int maxDecompressedSize
				);

				public delegate int Lz4SizeOfState();

				public delegate int Lz4SizeOfStateHC();

				public delegate int Lz4VersionNumber();
			}
			#endregion

			private const string DLL_LZ4_X86 = "lz4_x86.dll";
			private const string DLL_LZ4_X64 = "lz4_x64.dll";

			private static readonly UnmanagedLibrary s_lib;
			private static readonly Exception? s_error;

			private static readonly Version s_version;

			/// <summary>
			/// Runs once per AppDomain. Load errors are stored instead of thrown, so the type stays
			/// usable and each later call reports the cause through EnsureLibraryIsLoaded.
			/// </summary>
			static NativeLib()
			{
				try
				{
					// NativeLibPath is read only here, so changing it after the first use of the
					// native library has no effect.
					s_lib = UnmanagedLibrary.LoadLibrary(DLL_LZ4_X86, DLL_LZ4_X64, LZ4.NativeLibPath)!;
					if (s_lib == null) throw new InvalidOperationException("Unexpected error occured while loading native lz4 library.");
					// The delegates must be bound before the version query below, which goes
					// through one of them.
					Stubs.Init(s_lib);

					// The version is packed as major * 10000 + minor * 100 + build. Example: 10502
					// gives 1.5.2.
					int v = Stubs.Lz4VersionNumber();
					int major = v / 10000;
					int minor = (v / 100) % 100;
					int build = v % 100;
					s_version = new Version(major, minor, build);
				}
				catch (Exception ex)
				{

					// The library may already be loaded when binding or the version call fails, so
					// it is released before the error is stored.
					s_lib?.Dispose();
					// Clearing the reference makes Loaded return false.
					s_lib = null!;
					s_error = ex;
				}
			}

			public static bool Loaded
			{
				get { return s_error == null && s_lib != null; }
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			internal static void EnsureLibraryIsLoaded()
			{
				// The check stays small enough to inline into every native call, while the throw
				// sits in a separate non-inlined method.
				if (s_error != null || s_lib is null) FailLibraryNotLoaded();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private static void FailLibraryNotLoaded()
			{
				// Reached only after the static constructor caught an exception, so s_error is set
				// here.
				throw new InvalidOperationException("An error occurred while loading native LZ4 library : " + s_error!.Message, s_error);
			}

			public static Version Version
			{
				// Stays null when loading failed, because this getter does not check that the
				// library loaded.
				get { return s_version;  }
			}

			/// <summary>
			/// Every wrapper checks the load state first, so an unloaded library surfaces as
			/// InvalidOperationException rather than a call through an unbound delegate.
			/// </summary>
			public static unsafe int Compress(byte* source, byte* dest, int inputSize)
			{
				EnsureLibraryIsLoaded();
				return Stubs.Lz4Compress(source, dest, inputSize);
			}

			public static unsafe int CompressLimitedOutput(byte* source, byte* dest, int inputSize, int maxOutputSize)
			{
				EnsureLibraryIsLoaded();
				return Stubs.Lz4CompressLimitedOutput(source, dest, inputSize, maxOutputSize);
			}

			public static unsafe int CompressHc(byte* source, byte* dest, int inputSize, int compressionLevel)
			{
				EnsureLibraryIsLoaded();
				return Stubs.Lz4CompressHC2(source, dest, inputSize, compressionLevel);
			}

			public static unsafe int CompresseHcLimitedOutput(byte* source, byte* dest, int inputSize, int maxOutputSize, int compressionLevel)
			{
				EnsureLibraryIsLoaded();
				return Stubs.Lz4CompressHC2LimitedOutput(source, dest, inputSize, maxOutputSize, compressionLevel);
			}

			public static unsafe int DecompressFast(byte* source, byte* dest, int outputSize)
			{
				EnsureLibraryIsLoaded();
				return Stubs.Lz4DecompressFast(source, dest, outputSize);
			}

			public static unsafe int DecompressSafe(byte* source, byte* dest, int inputSize, int outputSize)
			{
				EnsureLibraryIsLoaded();
				return Stubs.Lz4DecompressSafe(source, dest, inputSize, outputSize);
			}

			/// <summary>
			/// maxCompressedSize null means no limit, and failure throws, so callers that pass null
			/// may treat the result as non-null. A value means limited output, where null is
			/// returned when the result would exceed it.
			/// </summary>
			internal static unsafe byte[]? Compress(byte[] source, int offset, int count, int? maxCompressedSize, int level)
			{
				// the caller must have exerted either sourceLength or maxCompressedSize before we got here, but be safe!
				Contract.DoesNotOverflow(source, offset, count);

				int expectedSize;
				if (maxCompressedSize.HasValue)
				{
					expectedSize = maxCompressedSize.Value;
					// A negative limit or one above the input cap throws here instead of making
					// the Try wrappers return false.
					if (expectedSize < 0 || expectedSize > MaximumAllowedInputSize) ThrowHelper.ThrowInvalidOperationException("Cannot compress buffer larger than {0} bytes", MaximumAllowedInputSize);
				}
				else
				{
					expectedSize = CompressBound(count);
					// CompressBound returns 0 for negative or over-cap counts. An empty range
					// still gets 16.
					if (expectedSize <= 0) ThrowHelper.ThrowInvalidOperationException("Cannot compress buffer larger than {0} bytes", MaximumAllowedInputSize);
				}

				int compressed;
				// Results up to 64 KiB are built on the stack and only the exact-size copy goes to
				// the heap. With no limit this covers inputs up to 65,265 bytes, whose bound is
				// exactly 65,536.
				if (expectedSize <= MAX_STACK_SIZE)
				{
					// Optimization: Use the stack to hold the compressed result,, which will be released right after the C# call
					byte* ptrCompressed = stackalloc byte[expectedSize];
					// Pins the whole array and adds offset, so the native code reads from offset
					// and an empty range does not throw.
					fixed (byte* ptrSource = source)
					{
						compressed = CompressInternal(ptrSource + offset, count, ptrCompressed, maxCompressedSize, level);
					}
					// A zero result falls through to the shared failure handling at the end.
					if (compressed > 0)
					{
						// we have to make a copy to compact the array...
						var destination = new byte[compressed];
						Marshal.Copy((IntPtr) ptrCompressed, destination, 0, compressed);
						return destination;
					}
				}
				else
				{
					var destination = new byte[expectedSize];
					fixed (byte* ptrSource = source)
					fixed (byte* ptrDestination = destination)
					{
						compressed = CompressInternal(ptrSource + offset, count, ptrDestination, maxCompressedSize, level);
					}
					// may need to be compacted if the compressed buffer was smallero
					if (compressed == destination.Length)
					{
						return destination;
					}
					// The heap buffer was sized for the worst case, so a smaller result is copied
					// into an array of its real length.
					if (compressed > 0)
					{
						// we have to make a copy to compact the array...
						var buf = new byte[compressed];
						fixed (byte* ptrSource = &destination[0])
						fixed (byte* ptrDestination = &buf[0])
						{
							Buffer.MemoryCopy(ptrSource, ptrDestination, compressed, compressed);
						}
						return buf;
					}
				}
				// With no limit, a failed compression throws. With a limit, a zero result only
				// means the output did not fit, and null reports that to the Try wrappers.
				if (!maxCompressedSize.HasValue) RaiseCompressionError();
				return null;
			}

			/// <summary>
			/// Works like Compress, except large results are returned as a slice over the
			/// worst-case buffer instead of a trimmed copy. That saves a copy but keeps up to
			/// CompressBound(count) bytes alive.
			/// </summary>
			internal static unsafe Slice CompressBuffer(byte[] source, int offset, int count, int? maxCompressedSize, int level)
			{
				// the caller must have exerted either sourceLength or maxCompressedSize before we got here, but be safe!
				Contract.DoesNotOverflow(source, offset, count);

				int expectedSize;
				if (maxCompressedSize.HasValue)
				{
					expectedSize = maxCompressedSize.Value;
					if (expectedSize < 0 || expectedSize > MaximumAllowedInputSize) ThrowHelper.ThrowInvalidOperationException("Cannot compress buffer larger than {0} bytes", MaximumAllowedInputSize);
				}
				else
				{
					expectedSize = CompressBound(count);
					if (expectedSize <= 0) ThrowHelper.ThrowInvalidOperationException("Cannot compress buffer larger than {0} bytes", MaximumAllowedInputSize);
				}

				int compressed;
				if (expectedSize <= MAX_STACK_SIZE)
				{
					// Optimization: Use the stack to hold the compressed result,, which will be released right after the C# call
					byte* ptrCompressed = stackalloc byte[expectedSize];
					fixed (byte* ptrSource = source)
					{
						compressed = CompressInternal(ptrSource + offset, count, ptrCompressed, maxCompressedSize, level);
					}
					if (compressed > 0)
					{
						// we have to make a copy to compact the array...
						var destination = new byte[compressed];
						Marshal.Copy((IntPtr) ptrCompressed, destination, 0, compressed);
						return destination.AsSlice();
					}
				}
				else
				{
					// We return a slice that does not need to span the whole destination buffer.
					var destination = new byte[expectedSize];
					fixed (byte* ptrSource = source)
					fixed (byte* ptrDestination = destination)
					{
						compressed = CompressInternal(ptrSource + offset, count, ptrDestination, maxCompressedSize, level);
					}
					if (compressed > 0)
					{
						// The slice covers only the compressed bytes, and Offset is always 0.
						return destination.AsSlice(0, compressed);
					}
				}

				if (!maxCompressedSize.HasValue) RaiseCompressionError();
				// The empty Slice has a null Array, which is what the Try wrappers test.
				return default(Slice);
			}

			/// <summary>
			/// Backs the pointer overloads. sourceLength 0 and a limit of 0 are both rejected here,
			/// not passed to the library.
			/// </summary>
			internal static unsafe int CompressTo(byte* source, int sourceLength, byte* destination, int? maxCompressedSize, int level)
			{
				// the caller must have exerted either sourceLength or maxCompressedSize before we got here, but be safe!
				Contract.PointerNotNull(source, nameof(source));
				Contract.Positive(sourceLength, nameof(sourceLength));
				Contract.PointerNotNull(destination, nameof(destination));
				if (maxCompressedSize != null) Contract.Positive(maxCompressedSize.Value, nameof(maxCompressedSize));

				return CompressInternal(source, sourceLength, destination, maxCompressedSize, level);
			}

			private static void RaiseCompressionError()
			{
				throw new InvalidOperationException("LZ4 compression failed");
			}

			/// <summary>
			/// Level 0 selects the regular compressor and 1 to 16 the high-ratio one. With a limit,
			/// the limited-output native functions are used and return 0 when the result does not
			/// fit.
			/// </summary>
			private static unsafe int CompressInternal(byte* source, int sourceLength, byte* destination, int? maxCompressedSize, int level)
			{
				// HC.MapLevel already keeps levels in 1 to 16, and the public regular-mode methods
				// always pass 0.
				if (level < 0 || level > 16) throw new NotSupportedException("Unsupported compression level");

				int written;
				if (level == 0)
				{
					if (maxCompressedSize != null)
					{
						written = CompressLimitedOutput(source, destination, sourceLength, maxCompressedSize.Value);
					}
					else
					{
						written = Compress(source, destination, sourceLength);
					}
				}
				else
				{
					if (maxCompressedSize != null)
					{
						written = CompresseHcLimitedOutput(source, destination, sourceLength, maxCompressedSize.Value, level);
					}
					else
					{
						written = CompressHc(source, destination, sourceLength, level);
					}
				}

				// Zero is let through because the callers give it a meaning: "did not fit" with a
				// limit, or a failure that Compress and CompressBuffer raise themselves.
				if (written < 0)
				{
					// note: the only possibles errors are invalid parameters, which _should_ have been caught by the check above!
					ThrowHelper.ThrowFormatException("LZ4 compression failed: unexpected result {0}", written);
				}

				return written;
			}

		}

	}

}

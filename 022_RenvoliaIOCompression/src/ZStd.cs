namespace Renvolia.IO.Compression
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using global::Renvolia.Diagnostics.Contracts;
	using global::Renvolia.Runtime;

	/// <summary>ZStandard API (Facebook)</summary>
	public static partial class ZStd
	{

		/// <summary>Return the version of the native ZStandard library</summary>
		public static System.Version GetVersion() => NativeLib.Version;

		/// <summary>Returns true if the native library is loaded, or false it it is not loaded</summary>
		public static bool IsLoaded => NativeLib.IsLoaded;

		/// <summary>Ensure that the native compression library is loaded (or throw if it failed)</summary>
		public static void EnsureIsLoaded() => NativeLib.EnsureLibraryIsLoaded();

		#region Compression API...

		/// <summary>Return the maximum compressed size for an input of size <paramref name="sourceSize"/></summary>
		public static int CompressBound(int sourceSize)
		{
			// Rejects negative lengths before they reach the native bound. The checked cast throws
			// OverflowException when the worst-case size no longer fits an int, which happens for
			// sources close to int.MaxValue because the bound adds a margin on top of the source
			// size.
			Contract.Positive(sourceSize);
			return checked((int) NativeLib.CompressBound(sourceSize));
		}

		/// <summary>Return the maximum compressed size for an input of size <paramref name="sourceSize"/></summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static long CompressBound(uint sourceSize)
		{
			// No range check here: the long result lets callers compare the bound against
			// int.MaxValue themselves, as Compress does before allocating.
			return NativeLib.CompressBound(sourceSize);
		}

		/// <summary>Gets compression parameters associated with a compression level and a dictionary size it will be used with. Guaranteed to have a valid compression window log value.</summary>
		/// <param name="compressionLevel">Expected compression level value (between <see cref="NativeLib.MinCompressionLevel"/> and <see cref="NativeLib.MaxCompressionLevel"/>). Use <see cref="NativeLib.DEFAULT_COMPRESSION_LEVEL"/> if parameters are expected to be used with buffers of unknown size</param>
		/// <param name="srcSizeHint">Hint about the estimated size of the (un)compressed size. If the value is not expected to be fixed, set it to 0. Value must never exceed 2^64 - 2.</param>
		/// <param name="dictSize">Dictionary size in bytes, or 0 if it is not known in advance.</param>
		public static Parameters GetParams(int compressionLevel, long srcSizeHint, long dictSize = 0)
		{
			// The native library fills the whole structure. A negative srcSizeHint or dictSize
			// throws OverflowException from the checked casts in NativeLib.GetParams.
			NativeLib.GetParams(out var prms, compressionLevel, srcSizeHint, dictSize);
			return prms;
		}

		/// <summary>Gets compression parameters associated with a compression level and a dictionary size it will be used with. Guaranteed to have a valid compression window log value.</summary>
		/// <param name="prms">Reference to a pre-allocated structure that will receive the parameters</param>
		/// <param name="compressionLevel">Expected compression level value (between <see cref="NativeLib.MinCompressionLevel"/> and <see cref="NativeLib.MaxCompressionLevel"/>). Use <see cref="NativeLib.DEFAULT_COMPRESSION_LEVEL"/> if parameters are expected to be used with buffers of unknown size</param>
		/// <param name="srcSizeHint">Hint about the estimated size of the (un)compressed size. If the value is not expected to be fixed, set it to 0. Value must never exceed 2^64 - 2.</param>
		/// <param name="dictSize">Dictionary size in bytes, or 0 if it is not known in advance.</param>
		public static void GetParams(out Parameters prms, int compressionLevel, long srcSizeHint, long dictSize = 0)
		{
			NativeLib.GetParams(out prms, compressionLevel, srcSizeHint, dictSize);
		}

		/// <summary>Gets compression parameters associated with a compression level and a dictionary size it will be used with. Guaranteed to have a valid compression window log value.</summary>
		/// <param name="compressionLevel">Expected compression level value (between <see cref="NativeLib.MinCompressionLevel"/> and <see cref="NativeLib.MaxCompressionLevel"/>). Use <see cref="NativeLib.DEFAULT_COMPRESSION_LEVEL"/> if parameters are expected to be used with buffers of unknown size</param>
		/// <param name="srcSizeHint">Hint about the estimated size of the (un)compressed size. If the value is not expected to be fixed, set it to 0. Value must never exceed 2^64 - 2.</param>
		/// <param name="dictSize">Dictionary size in bytes, or 0 if it is not known in advance.</param>
		public static CompressionParameters GetCompressionParams(int compressionLevel, long srcSizeHint, long dictSize = 0)
		{
			// Same rules as GetParams: negative hints or dictionary sizes throw OverflowException
			// before any native call.
			NativeLib.GetCompressionParams(out var prms, compressionLevel, srcSizeHint, dictSize);
			return prms;
		}

		/// <summary>Gets compression parameters associated with a compression level and a dictionary size it will be used with. Guaranteed to have a valid compression window log value.</summary>
		/// <param name="prms">Reference to a pre-allocated structure that will receive the parameters</param>
		/// <param name="compressionLevel">Expected compression level value (between <see cref="NativeLib.MinCompressionLevel"/> and <see cref="NativeLib.MaxCompressionLevel"/>). Use <see cref="NativeLib.DEFAULT_COMPRESSION_LEVEL"/> if parameters are expected to be used with buffers of unknown size</param>
		/// <param name="srcSizeHint">Hint about the estimated size of the (un)compressed size. If the value is not expected to be fixed, set it to 0. Value must never exceed 2^64 - 2.</param>
		/// <param name="dictSize">Dictionary size in bytes, or 0 if it is not known in advance.</param>
		public static void GetCompressionParams(out CompressionParameters prms, int compressionLevel, long srcSizeHint, long dictSize = 0)
		{
			NativeLib.GetCompressionParams(out prms, compressionLevel, srcSizeHint, dictSize);
		}

		/// <summary>Simple checks against the most common compression scenarios</summary>
		/// <remarks>It is possible that this function returns <c>true</c> on some data that cannot actually be decompressed. However if it returns false, it is guaranteed that the buffer cannot contain compressed data.</remarks>
		public static unsafe bool MayBeCompressedData(byte[] buffer, int offset, int count)
		{
			// Inputs shorter than 7 bytes are reported as not compressed without reading the
			// buffer; otherwise only the first 4 bytes are examined.
			if (count < 7) return false;

			// Taking the address of buffer[offset] is bounds-checked, so an offset outside the
			// array throws before any unsafe read, and a null buffer throws as well.
			fixed (byte* ptr = &buffer[offset])
			{
				// The 4 bytes are read in machine byte order, which is the layout the magic-number
				// constants assume.
				return NativeLib.IsZstdMagicNumber(*((uint*) ptr));
			}

		}

		/// <summary>Quickly check if a buffer points to a sequence of some compressed bytes</summary>
		public static unsafe bool MayBeCompressedDataUnsafe(byte* buffer)
		{
			// Precondition: at least 4 readable bytes at buffer. Neither length nor null is
			// checked here.
			return NativeLib.IsZstdMagicNumber(*((uint*) buffer));
		}

		/// <summary>Compress an array of bytes using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Buffer with the compressed bytes</returns>
		/// <exception cref="ArgumentNullException">If <paramref name="source"/> is null</exception>
		/// <exception cref="ArgumentException">If <paramref name="source"/> is empty</exception>
		[return: NotNull]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte[] Compress([NotNull] byte[] source, int compressionLevel = 0)
		{
			Contract.NotNull(source);
			// A null working buffer makes the core overload allocate for this call only; nothing
			// is handed back to the caller.
			byte[]? working = null;
			return Compress(source.AsSpan(), ref working, compressionLevel);
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Buffer with the compressed bytes</returns>
		[return: NotNull]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte[] Compress(Slice source, int compressionLevel = 0)
		{
			byte[]? working = null;
			return Compress(source.Span, ref working, compressionLevel);
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Buffer with the compressed bytes</returns>
		[return: NotNull]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte[] Compress(Slice source, ref byte[]? buffer, int compressionLevel = 0)
		{
			return Compress(source.Span, ref buffer, compressionLevel);
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Buffer with the compressed bytes</returns>
		[return: NotNull]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte[] Compress(ReadOnlySpan<byte> source, int compressionLevel = 0)
		{
			byte[]? working = null;
			return Compress(source, ref working, compressionLevel);
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Buffer with the compressed bytes</returns>
		[return: NotNull]
		public static unsafe byte[] Compress(ReadOnlySpan<byte> source, ref byte[]? buffer, int compressionLevel = 0)
		{
			// Level 0 passes validation and is replaced by DEFAULT_COMPRESSION_LEVEL inside
			// NativeLib.Compress.
			NativeLib.ValidateCompressionLevel(compressionLevel);

			// The worst case is computed up front so the destination is never too small, and the
			// native call then fails only on real errors, not on lack of space.
			long maxSize = CompressBound((uint) source.Length);
			if (maxSize > int.MaxValue)
			{
				throw ThrowHelper.InvalidOperationException("Maximum compressed size is too large");
			}

			// Worst-case outputs up to MAX_STACK_SIZE (64 KiB) are built on the stack, so small
			// inputs cost one exact-size array and no scratch allocation.
			if (maxSize <= NativeLib.MAX_STACK_SIZE)
			{ // small message, we can safely allocate on the stack
				checked
				{
					// The stack block lives only until this method returns, so the result must be
					// copied out before returning.
					byte* tmp = stackalloc byte[(int) maxSize];
 					// The array is sized from the byte count the native call returns, so it holds
 					// exactly the compressed bytes with no slack.
 					byte[] compressed = new byte[NativeLib.Compress(new Span<byte>(tmp, (int) maxSize), source, compressionLevel)];
					Marshal.Copy((IntPtr) tmp, compressed, 0, compressed.Length);
					return compressed;
				}
			}

			// With a caller buffer, the capacity request goes through NextPowerOfTwo so repeated
			// calls with similar sizes can reuse the same array. Without one, an array of exactly
			// maxSize is used once.
			var tmpBuffer = buffer == null
				? new byte[maxSize]
				: Memory.UnsafeHelpers.EnsureCapacity(ref buffer, Memory.BitHelpers.NextPowerOfTwo((int) maxSize));

			int n = NativeLib.Compress(new Span<byte>(tmpBuffer), source, compressionLevel);
			// The result is copied out so the returned array never aliases the working buffer.
			return tmpBuffer.AsSpan(0, n).ToArray();
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="maxCompressedSize">Maximum size of the result</param>
		/// <param name="compressed">Receives the output of the compression</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>True if compression succeeded, or false if the output was larger than <paramref name="maxCompressedSize"/> </returns>
		public static bool TryCompress([NotNull] byte[] source, int maxCompressedSize, out byte[]? compressed, int compressionLevel = 0)
		{
			Contract.NotNull(source);
			return TryCompressInternal(source.AsSpan(), maxCompressedSize, out compressed, compressionLevel);
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="maxCompressedSize">Maximum size of the result</param>
		/// <param name="compressed">Receives the output of the compression</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>True if compression succeeded, or false if the output was larger than <paramref name="maxCompressedSize"/> </returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool TryCompress(Slice source, int maxCompressedSize, out byte[]? compressed, int compressionLevel = 0)
		{
			Contract.Positive(maxCompressedSize);
			return TryCompressInternal(source.Span, maxCompressedSize, out compressed, compressionLevel);
		}

		/// <summary>Compress bytes from a buffer segment using ZStd</summary>
		/// <param name="source">Segment that contains the bytes to compress</param>
		/// <param name="maxCompressedSize">Maximum size of the result</param>
		/// <param name="compressed">Receives the output of the compression</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>True if compression succeeded, or false if the output was larger than <paramref name="maxCompressedSize"/> </returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool TryCompress(ReadOnlySpan<byte> source, int maxCompressedSize, out byte[]? compressed, int compressionLevel = 0)
		{
			Contract.Positive(maxCompressedSize);
			return TryCompressInternal(source, maxCompressedSize, out compressed, compressionLevel);
		}

		private static unsafe bool TryCompressInternal(ReadOnlySpan<byte> source, int maxCompressedSize, out byte[]? compressed, int compressionLevel)
		{
			NativeLib.ValidateCompressionLevel(compressionLevel);

			// The caller's limit, not the source size, decides between the stack and the pool. On
			// the stack path the destination is exactly maxCompressedSize bytes.
			if (maxCompressedSize <= NativeLib.MAX_STACK_SIZE)
			{ // small message, we can safely allocate on the stack (and we know the worst case is always smaller than that)
				byte* tmp = stackalloc byte[maxCompressedSize];
				// Output that does not fit comes back as DestinationSizeTooSmall, which
				// NativeLib.TryCompress turns into false; any other native error throws.
				if (!NativeLib.TryCompress(new Span<byte>(tmp, maxCompressedSize), source, out int compressedSize, compressionLevel))
				{
					compressed = null;
					return false;
				}

				// A zero-byte result yields an empty array rather than null, so null always pairs
				// with a false return.
				compressed = compressedSize > 0 ? new ReadOnlySpan<byte>(tmp, compressedSize).ToArray() : [ ];
				return true;
			}

			byte[] tmpBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(maxCompressedSize);
			if (!NativeLib.TryCompress(tmpBuffer.AsSpan(0, maxCompressedSize), source, out int n, compressionLevel))
			{
				System.Buffers.ArrayPool<byte>.Shared.Return(tmpBuffer);
				compressed = null;
				return false;
			}

			// we need to copy it in one big array
			compressed = tmpBuffer.AsSpan(0, n).ToArray();
			// The compressed bytes were copied into their own array first, because the pool may
			// hand this array to another caller as soon as it is returned.
			System.Buffers.ArrayPool<byte>.Shared.Return(tmpBuffer);
			return true;
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBuffer(byte[] source, int compressionLevel = 0)
		{
			byte[]? working = null;
			return CompressBufferInternal(source, dictionary: default, ref working, compressionLevel, 0, 0);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of <paramref name="buffer"/> if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBuffer(byte[] source, int compressionLevel, ref byte[]? buffer, int front = 0, int tail = 0)
		{
			return CompressBufferInternal(source, dictionary: default, ref buffer, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBuffer(Slice source, int compressionLevel = 0, int front = 0, int tail = 0)
		{
			byte[]? working = null;
			return CompressBufferInternal(source.Span, dictionary: default, ref working, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBuffer(Slice source, int compressionLevel, ref byte[]? buffer, int front = 0, int tail = 0)
		{
			return CompressBufferInternal(source.Span, dictionary: default, ref buffer, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBuffer(ReadOnlySpan<byte> source, int compressionLevel = 0, int front = 0, int tail = 0)
		{
			byte[]? working = null;
			return CompressBufferInternal(source, dictionary: default, ref working, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)] 
		public static Slice CompressBuffer(ReadOnlySpan<byte> source, int compressionLevel, ref byte[]? buffer, int front = 0, int tail = 0)
		{
			return CompressBufferInternal(source, dictionary: default, ref buffer, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="dictionary">Dictionary that will be used when compressing</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBufferWithDict(byte[] source, [NotNull] byte[] dictionary, int compressionLevel = 0)
		{
			Contract.NotNull(source);
			byte[]? working = null;
			return CompressBufferInternal(source.AsSpan(), (dictionary ?? []).AsSpan(), ref working, compressionLevel, 0, 0);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="dictionary">Dictionary that will be used when compressing</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBufferWithDict(byte[] source, [NotNull] byte[] dictionary, int compressionLevel, ref byte[]? buffer)
		{
			Contract.NotNull(source);
			return CompressBufferInternal(source.AsSpan(), (dictionary ?? []).AsSpan(), ref buffer, compressionLevel, 0, 0);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="dictionary">Dictionary that will be used when compressing</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBufferWithDict(Slice source, Slice dictionary, int compressionLevel = 0, int front = 0, int tail = 0)
		{
			byte[]? working = null;
			return CompressBufferInternal(source.OrEmpty().Span, dictionary.OrEmpty().Span, ref working, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="dictionary">Dictionary that will be used when compressing</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBufferWithDict(ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, int compressionLevel = 0, int front = 0, int tail = 0)
		{
			byte[]? working = null;
			return CompressBufferInternal(source, dictionary, ref working, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="dictionary">Dictionary that will be used when compressing</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="buffer">Working buffer. It will be grown if needed, and will contain the result of the compression.</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice word the compressed bytes, without any leading/tailing padding, or in segment of buffer if <paramref name="front"/> or <paramref name="tail"/> where not 0</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CompressBufferWithDict(ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, ref byte[]? buffer, int compressionLevel = 0, int front = 0, int tail = 0)
		{
			return CompressBufferInternal(source, dictionary, ref buffer, compressionLevel, front, tail);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <param name="source">Buffer that contains the bytes to compress</param>
		/// <param name="dictionary">Optional dictionary used for compressing</param>
		/// <param name="compressionLevel">Compression level to use (or 0 to select the default)</param>
		/// <param name="buffer">Optional buffer that will be used to hold the result of the compression</param>
		/// <param name="front">Number of bytes to reserve at the start of the result (that will not be overwritten by the compression)</param>
		/// <param name="tail">Number of bytes to reserve at the end of the result (that will not be overwritten by the compression)</param>
		/// <returns>Slice segment that contains the compressed bytes, or empty if the input was potentially uncompressible</returns>
		private static unsafe Slice CompressBufferInternal(ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, ref byte[]? buffer, int compressionLevel, int front, int tail)
		{
			// Throws OverflowException when the worst case does not fit an int, and rejects a
			// negative length.
			long maxSize = CompressBound(source.Length);
			// front and tail are reserved around the output. Their sum is checked so an
			// overflowing reservation throws instead of wrapping.
			int prefix = checked(front + tail);
			long outputSize = maxSize + prefix;
			// The buffer must hold front + worst case + tail, so this guard covers the reserved
			// bytes as well as the compressed data.
			if (outputSize > int.MaxValue)
			{ // argh!
				throw new InvalidOperationException("Maximum compressed size is too large");
			}

			// Only the worst case, not the reservations, decides whether the stack path is taken.
			// Reserved bytes are added later, when copying into the buffer.
			if (maxSize <= NativeLib.MAX_STACK_SIZE)
			{ // small message, we can safely allocate on the stack
				byte* tmp = stackalloc byte[(int) maxSize];
				var temp = new Span<byte>(tmp, (int) maxSize);
				// An empty dictionary selects plain compression, so a null or empty dictionary
				// behaves exactly like no dictionary.
				int n = dictionary.Length > 0 ? NativeLib.Compress(temp, source, dictionary, compressionLevel) : NativeLib.Compress(temp, source, compressionLevel);
				if (n < 0)
				{ // argh!
					throw new InvalidOperationException("Cannot handle compressed buffers larger than int.MaxValue in size");
				}

				// The shared empty slice is returned only when nothing was written and no bytes
				// are reserved. Otherwise a buffer is still produced, so the caller gets room for
				// front and tail.
				if (n == 0 && prefix == 0)
				{ // empty!
					return Slice.Empty;
				}
				// Capacity is requested from the actual output, not the worst case, and the
				// returned array may replace the one passed in. Example: n = 100 with front = 4
				// and tail = 4 asks for NextPowerOfTwo of 108 bytes.
				var res = Memory.UnsafeHelpers.EnsureCapacity(ref buffer!, Tools.BitFlobuler.NextPowerOfTwo(n + prefix));
				buffer ??= res;
				// Writing at offset front leaves the first front bytes of the buffer free for the
				// caller's header.
				temp.Slice(0, n).CopyTo(res.AsSpan(front));
				// The slice excludes the reserved bytes: the header space is res[0..front), and
				// the trailer space starts at front + n.
				return new Slice(res, front, n);
			}

			// out input buffer is big, we need to allocate on the heap

			byte[] tmpBuffer = Memory.UnsafeHelpers.EnsureCapacity(ref buffer!, Memory.BitHelpers.NextPowerOfTwo((int) outputSize));
			{
				// The native call writes from offset front and is limited to maxSize bytes. The
				// requested capacity covers front + maxSize + tail, so the trailer space stays
				// after it.
				var temp = new Span<byte>(tmpBuffer, front, (int) maxSize);
				int n = dictionary.Length > 0 ? NativeLib.Compress(temp, source, dictionary, compressionLevel) : NativeLib.Compress(temp, source, compressionLevel);
				if (n < 0)
				{ // argh!
					throw new InvalidOperationException("Cannot handle compressed buffers larger than int.MaxValue in size");
				}
				// On this path the result aliases the working buffer even when front and tail are
				// 0.
				return new Slice(tmpBuffer, front, n);
			}
		}

		#endregion

		#region Native API...

		/// <summary>Compress a buffer using ZStd</summary>
		/// <remarks>See ZSTD_compress() native API</remarks>
		public static unsafe int Compress(byte* input, int inputSize, byte* output, int outputCapacity, int compressionLevel = 0)
		{
			// Arguments are checked before the spans are built, so a null pointer or bad size
			// never reaches the native call. The level is validated before the library is touched.
			Contract.PointerNotNull(input);
			Contract.Positive(inputSize);
			Contract.PointerNotNull(output);
			Contract.Positive(outputCapacity);
			NativeLib.ValidateCompressionLevel(compressionLevel);
			return NativeLib.Compress(new Span<byte>(output, outputCapacity), new ReadOnlySpan<byte>(input, inputSize), compressionLevel);
		}

		/// <summary>Compress a buffer using ZStd</summary>
		/// <remarks>See ZSTD_compress() native API</remarks>
		public static unsafe uint Compress(byte* input, uint inputSize, byte* output, uint outputCapacity, int compressionLevel = 0)
		{
			Contract.PointerNotNull(input);
			Contract.PointerNotNull(output);
			NativeLib.ValidateCompressionLevel(compressionLevel);
			// The int casts sit inside checked, so a size above int.MaxValue throws
			// OverflowException instead of producing a negative span length.
			return checked((uint) NativeLib.Compress(new Span<byte>(output, (int) outputCapacity), new ReadOnlySpan<byte>(input, (int) inputSize), compressionLevel));
		}

		/// <summary>Compress a buffer using ZStd, using a predefined Dictionary</summary>
		/// <remarks>See ZSTD_compress_usingDict() native API</remarks>
		public static unsafe uint Compress(byte* input, uint inputSize, byte* output, uint outputCapacity, byte* dict, uint dictSize, int compressionLevel = 0)
		{
			Contract.PointerNotNull(input);
			Contract.PointerNotNull(output);
			// The dictionary pointer must be non-null even when dictSize is 0.
			Contract.PointerNotNull(dict);
			NativeLib.ValidateCompressionLevel(compressionLevel);

			// The same checked casts apply to the dictionary size, so a dictSize above
			// int.MaxValue also throws OverflowException.
			return checked((uint) NativeLib.Compress(new Span<byte>(output, (int) outputCapacity), new ReadOnlySpan<byte>(input, (int) inputSize), new ReadOnlySpan<byte>(dict, (int) dictSize), compressionLevel));
		}

		/// <summary>Return the size of the decompressed ZStd buffer, if included in the compressed buffer</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static int? GetDecompressedSize(Slice input)
		{
			return GetDecompressedSize(input.Span);
		}

		/// <summary>Return the size of the decompressed ZStd buffer, if included in the compressed buffer</summary>
		public static int? GetDecompressedSize(ReadOnlySpan<byte> input)
		{
			// The native size query reports 0 both when the frame does not record its content size
			// and when the content is empty, so both cases yield null. A size above int.MaxValue
			// throws OverflowException.
			int n = NativeLib.GetDecompressedSize(input);
			return n == 0 ? default(int?) : n;
		}

		/// <summary>Return the size of the decompressed ZStd buffer, if included in the compressed buffer</summary>
		public static unsafe uint? GetDecompressedSizeUnsafe(byte* input, uint inputSize)
		{
			Contract.PointerNotNull(input);
			// The length cast is checked, so an input longer than int.MaxValue throws
			// OverflowException.
			int n = NativeLib.GetDecompressedSize(new ReadOnlySpan<byte>(input, checked((int) inputSize)));
			return n == 0 ? default(uint?) : (uint) n;
		}

		#endregion

		#region Decompression API...

		/// <summary>Decompress a buffer into a new array</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte[] Decompress([NotNull] byte[] source, int originalSize)
		{
			Contract.NotNull(source);

			return Decompress(source.AsSlice(), originalSize);
		}

		/// <summary>Decompress a buffer into a new array</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static byte[] Decompress(Slice source, int originalSize)
		{
			// A null slice becomes an empty span, which the core overload rejects unless
			// originalSize is 0.
			return Decompress(source.OrEmpty().Span, originalSize);
		}

		/// <summary>Decompress a buffer into a new array</summary>
		public static byte[] Decompress(ReadOnlySpan<byte> source, int originalSize)
		{
			Contract.Positive(originalSize);

			// A zero original size returns an empty array without reading source, so an empty
			// source is rejected only when output is expected.
			if (originalSize == 0) return [ ];
			if (source.Length == 0) throw new InvalidOperationException("Compressed buffer cannot be empty");

			// The destination is exactly originalSize bytes. A frame that expands to more fails in
			// the native call, and one that expands to less is caught by the size check below.
			byte[] res = new byte[originalSize];
			int n = NativeLib.Decompress(res.AsSpan(), source);
			if (n != originalSize) throw new InvalidOperationException($"Decompressed data size ({n:N0}) does not match expected original size ({originalSize:N0})");
			return res;
		}

		/// <summary>Decompress a buffer into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBuffer([NotNull] byte[] compressed, int originalSize)
		{
			Contract.NotNull(compressed);
			byte[]? buffer = null;
			return DecompressBufferInternal(compressed, default, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBuffer([NotNull] byte[] compressed, int originalSize, ref byte[]? buffer)
		{
			Contract.NotNull(compressed);
			return DecompressBufferInternal(compressed, default, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBuffer(Slice compressed, int originalSize)
		{
			byte[]? buffer = null;
			return DecompressBufferInternal(compressed.Span, default, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBuffer(Slice compressed, int originalSize, ref byte[]? buffer)
		{
			return DecompressBufferInternal(compressed.Span, default, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBuffer(ReadOnlySpan<byte> compressed, int originalSize)
		{
			byte[]? buffer = null;
			return DecompressBufferInternal(compressed, dictionary: default, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBuffer(ReadOnlySpan<byte> compressed, int originalSize, ref byte[]? buffer)
		{
			return DecompressBufferInternal(compressed, dictionary: default, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer using a Dictionary into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBufferWithDict([NotNull] byte[] source, byte[] dictionary, int originalSize)
		{
			Contract.NotNull(source);
			Contract.NotNull(dictionary);
			Contract.Positive(originalSize);
			byte[]? buffer = null;
			return DecompressBufferInternal(source, dictionary: dictionary, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer using a Dictionary into a slice that wraps the result</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice DecompressBufferWithDict([NotNull] byte[] source, byte[] dictionary, int originalSize, ref byte[]? buffer)
		{
			Contract.NotNull(source);
			Contract.NotNull(dictionary);
			Contract.Positive(originalSize);
			return DecompressBufferInternal(source, dictionary: dictionary, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer using a Dictionary into a slice that wraps the result</summary>
		public static Slice DecompressBufferWithDict(Slice source, Slice dictionary, int originalSize)
		{
			Contract.Positive(originalSize);
			byte[]? buffer = null;
			return DecompressBufferInternal(source.Span, dictionary.Span, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer using a Dictionary into a slice that wraps the result</summary>
		public static Slice DecompressBufferWithDict(Slice source, Slice dictionary, int originalSize, ref byte[]? buffer)
		{
			Contract.Positive(originalSize);
			return DecompressBufferInternal(source.Span, dictionary.Span, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer using a Dictionary into a slice that wraps the result</summary>
		public static Slice DecompressBufferWithDict(ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, int originalSize)
		{
			Contract.Positive(originalSize);
			byte[]? buffer = null;
			return DecompressBufferInternal(source, dictionary, originalSize, ref buffer);
		}

		/// <summary>Decompress a buffer using a Dictionary into a slice that wraps the result</summary>
		public static Slice DecompressBufferWithDict(ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, int originalSize, ref byte[]? buffer)
		{
			Contract.Positive(originalSize);
			return DecompressBufferInternal(source, dictionary, originalSize, ref buffer);
		}

		private static Slice DecompressBufferInternal(ReadOnlySpan<byte> source, ReadOnlySpan<byte> dictionary, int originalSize, ref byte[]? buffer)
		{
			// Zero expected bytes short-circuits to the default slice before the source is
			// checked, and the buffer is left untouched.
			if (originalSize == 0) return default;
			if (source.Length == 0) throw new InvalidOperationException("Compressed buffer cannot be empty");

			// The reusable buffer may be larger than originalSize, so the destination span is cut
			// to exactly originalSize to keep the size check meaningful.
			var res = Memory.UnsafeHelpers.EnsureCapacity(ref buffer!, originalSize);
			var temp = new Span<byte>(res, 0, originalSize);
			// An empty dictionary falls back to plain decompression.
			int n = dictionary.Length > 0 ? NativeLib.Decompress(temp, source, dictionary) : NativeLib.Decompress(temp, source);
			if (n != originalSize) throw new InvalidOperationException("Decompressed data size does not match expected original size");
			// The returned slice aliases the working buffer, so its contents change on the next
			// call that reuses that buffer.
			return new Slice(res, 0, originalSize);
		}

		/// <summary>Decompress a buffer to a memory location</summary>
		/// <remarks>See ZSTD_decompress() native API</remarks>
		public static int DecompressTo(byte[] input, int offset, int compressedSize, byte[] output, int maxOriginalSize)
		{
			Contract.DoesNotOverflow<byte>(input, offset, compressedSize);
			Contract.DoesNotOverflow<byte>(output, 0, maxOriginalSize);

			// The Span constructors also check offset and length against the arrays. The return
			// value is the number of bytes written, at most maxOriginalSize.
			return NativeLib.Decompress(new Span<byte>(output, 0, maxOriginalSize), new ReadOnlySpan<byte>(input, offset, compressedSize));
		}

		/// <summary>Decompress a buffer to a memory location</summary>
		/// <remarks>See ZSTD_decompress() native API</remarks>
		public static unsafe int DecompressTo(byte* input, int compressedSize, byte* output, int maxOriginalSize)
		{
			Contract.PointerNotNull(input);
			Contract.Positive(compressedSize);
			Contract.PointerNotNull(output);
			Contract.Positive(maxOriginalSize);

			return NativeLib.Decompress(new Span<byte>(output, maxOriginalSize), new ReadOnlySpan<byte>(input, compressedSize));
		}

		/// <summary>Decompress a buffer to a memory location</summary>
		/// <remarks>See ZSTD_decompress() native API</remarks>
		public static unsafe uint DecompressTo(byte* input, uint compressedSize, byte* output, uint maxOriginalSize)
		{
			Contract.PointerNotNull(input);
			Contract.PointerNotNull(output);

			// Casts inside checked: sizes above int.MaxValue throw OverflowException rather than
			// becoming negative span lengths.
			return checked((uint) NativeLib.Decompress(new Span<byte>(output, (int) maxOriginalSize), new ReadOnlySpan<byte>(input, (int) compressedSize)));
		}

		#endregion

		#region Block API...

		/// <summary>Compress a buffer using ZStd's fast block API</summary>
		/// <param name="input">Input buffer that must NOT overlap with the <paramref name="buffer"/></param>
		public static bool TryCompressBlock(Slice input, int compressionLevel, ref byte[]? buffer, out Slice compressed)
		{
			Contract.NotNull(input.Array);

			// Identity of the backing arrays is compared, so two slices of one array are rejected
			// even when their ranges do not overlap.
			if (input.Array == buffer) throw new ArgumentException("Cannot use same buffer for input and output!", nameof(buffer));

			return TryCompressBlock(input.Span, compressionLevel, ref buffer, out compressed);
		}

		/// <summary>Compress a buffer using ZStd's fast block API</summary>
		/// <param name="input">Input buffer that must NOT overlap with the <paramref name="buffer"/></param>
		public static bool TryCompressBlock(ReadOnlySpan<byte> input, int compressionLevel, ref byte[]? buffer, out Slice compressed)
		{
			// Empty input returns false with a default slice and never touches the buffer or the
			// native library.
			if (input.Length == 0)
			{
				compressed = default;
				return false;
			}

			long maxSize = NativeLib.CompressBound(input.Length);
			if (maxSize > int.MaxValue)
			{ // argh!
				throw new InvalidOperationException("Maximum compressed size is too large");
			}

			// Sized for the worst case of the whole input. Per the block rules in NativeLib, a raw
			// block holds at most ZSTD_BLOCKSIZE_MAX (128 KiB), and the native error for larger
			// input is thrown.
			byte[]? chunk = Memory.UnsafeHelpers.EnsureCapacity(ref buffer!, (int) maxSize);

			// A fresh context is created, initialised and freed for every block, so blocks
			// compressed here share no history with one another.
			IntPtr cctx = default;
			try
			{
				NativeLib.CreateCompressionContext(out cctx);
				// The block API requires the context to be initialised before the first block.
				NativeLib.CompressBegin(cctx, compressionLevel);
				int n = NativeLib.CompressBlock(cctx, chunk, input);
				// The slice aliases the working buffer and stays valid only until that buffer is
				// reused.
				compressed = Slice.CreateUnsafe(chunk!, 0, n);
				return true;
			}
			finally
			{
				// Runs on every exit path, including a native error. cctx is still zero if
				// creation failed, and FreeCompressionContext ignores a zero handle.
				NativeLib.FreeCompressionContext(ref cctx);
			}

		}

		/// <summary>Decompress a buffer using ZStd's fast block API</summary>
		public static Slice DecompressBlock(Slice compressed, int originalSize, ref byte[]? buffer)
		{
			Contract.NotNullOrEmpty(compressed);
			Contract.Positive(originalSize);

			if (compressed.Array == buffer) throw new ArgumentException("Cannot use same buffer for input and output!", nameof(buffer));

			// Output capacity is at least originalSize; the size check below still requires
			// exactly originalSize decoded bytes.
			byte[] chunk = Memory.UnsafeHelpers.EnsureCapacity(ref buffer!, originalSize);

			IntPtr dctx = default;
			try
			{
				NativeLib.CreateDecompressionContext(out dctx);
				NativeLib.DecompressBegin(dctx);
				int n = NativeLib.DecompressBlock(dctx, chunk, compressed.Span);
				// Raw blocks carry no content size, so the caller-supplied originalSize is the
				// only check that the whole block was decoded.
				if (n != originalSize)
				{
					throw new InvalidOperationException($"Decompressed block size ({n:N0}) does not match expected original size ({originalSize:N0})");
				}

				return new Slice(chunk, 0, n);
			}
			finally
			{
				NativeLib.FreeDecompressionContext(ref dctx);
			}

		}


		#endregion
	}

}

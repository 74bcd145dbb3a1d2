namespace Renvolia.IO.Compression
{
	using System;
	using Renvolia.Diagnostics.Contracts;

	public static partial class LZ4
	{
		/// <summary>
		/// High-ratio compression with levels 1 to 16. Every method passes the level through
		/// MapLevel, so 0 is never sent to NativeLib in this mode.
		/// </summary>
		public static class HC
		{
			public const int MinLevel = 1;
			/// <summary>
			/// The level used when callers pass 0.
			/// </summary>
			public const int DefaultLevel = 8;
			public const int MaxLevel = 16;

			private static int MapLevel(int level)
			{
				// NativeLib treats level 0 as regular compression. Mapping 0 to a real level keeps
				// the default of these methods in high-ratio mode.
				if (level == 0)
				{
					// Returned as a literal that equals DefaultLevel.
					return 8;
				}
				else if (level < MinLevel || level > MaxLevel)
				{
					// Negative or above-16 levels are rejected here, before any native call. The
					// message gives 0 to 16 because 0 is accepted as the default.
					ThrowHelper.ThrowArgumentOutOfRangeException(nameof(level), level, "Compression level must be between 0 and 16");
				}
				return level;
			}


			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <returns>A new byte array that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			public static byte[] Compress(byte[] source, int level = 0)
			{
				Contract.NotNull(source, nameof(source));
				// No limit is passed, so failure throws and the result is never null.
				return NativeLib.Compress(source, 0, source.Length, maxCompressedSize: null, level: MapLevel(level))!;
			}


			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <returns>A new byte array that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			public static byte[] Compress(Slice source, int level = 0)
			{
				return NativeLib.Compress(source.Array!, source.Offset, source.Count, maxCompressedSize: null, level: MapLevel(level))!;
			}

			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <param name="offset">Offset of the first byte to compress</param>
			/// <param name="count">Number of bytes to compress</param>
			/// <returns>A new byte array that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
			public static byte[] Compress(byte[] source, int offset, int count, int level = 0)
			{
				return NativeLib.Compress(source, offset, count, maxCompressedSize: null, level: MapLevel(level))!;
			}

			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
			/// <param name="compressed">Receive the buffer of compressed bytes, if compression succeeded</param>
			/// <returns>True if compression was successful and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			public static bool TryCompress(byte[] source, int maxCompressedSize, int level, out byte[]? compressed)
			{
				Contract.NotNull(source, nameof(source));
				// null means the output would not fit maxCompressedSize. A bad level throws before
				// compression starts.
				compressed = NativeLib.Compress(source, 0, source.Length, maxCompressedSize, level: MapLevel(level));
				return compressed != null;
			}

			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
			/// <param name="compressed">Receive the buffer of compressed bytes, if compression succeeded</param>
			/// <returns>True if compression was successful and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			public static bool TryCompress(Slice source, int maxCompressedSize, int level, out byte[]? compressed)
			{
				// null means the output would not fit maxCompressedSize. A bad level throws before
				// compression starts.
				compressed = NativeLib.Compress(source.Array!, source.Offset, source.Count, maxCompressedSize, level: MapLevel(level));
				return compressed != null;
			}

			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <param name="offset">Offset of the first byte to compress</param>
			/// <param name="count">Number of bytes to compress</param>
			/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
			/// <param name="compressed">Receive the buffer of compressed bytes, if compression succeeded</param>
			/// <returns>True if compression was successful and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
			public static bool TryCompress(byte[] source, int offset, int count, int maxCompressedSize, int level, out byte[]? compressed)
			{
				// null means the output would not fit maxCompressedSize. A bad level throws before
				// compression starts.
				compressed = NativeLib.Compress(source, offset, count, maxCompressedSize, level: MapLevel(level));
				return compressed != null;
			}

			/// <summary>Compress a block of bytes into a buffer</summary>
			/// <param name="source">Byte array</param>
			/// <returns>A slice that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
			public static Slice CompressBuffer(byte[] source, int level = 0)
			{
				Contract.NotNull(source, nameof(source));
				// For inputs whose bound exceeds 64 KiB, the slice may not span its whole array.
				return NativeLib.CompressBuffer(source, 0, source.Length, maxCompressedSize: null, level: MapLevel(level));
			}

			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <returns>A slice that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
			public static Slice CompressBuffer(Slice source, int level = 0)
			{
				return NativeLib.CompressBuffer(source.Array!, source.Offset, source.Count, maxCompressedSize: null, level: MapLevel(level));
			}

			/// <summary>Compress a block of bytes</summary>
			/// <param name="source">Byte array</param>
			/// <param name="offset">Offset of the first byte to compress</param>
			/// <param name="count">Number of bytes to compress</param>
			/// <returns>A slice that contains the <i>compressed</i> version of <paramref name="source"/>.</returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
			public static Slice CompressBuffer(byte[] source, int offset, int count, int level = 0)
			{
				return NativeLib.CompressBuffer(source, offset, count, maxCompressedSize: null, level: MapLevel(level));
			}

			/// <summary>Compress a block of bytes into a slice</summary>
			/// <param name="source">Byte array</param>
			/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
			/// <param name="compressed">Receive the slice of compressed bytes, if compression succeeded</param>
			/// <returns>True if compression was successful and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			public static bool TryCompressBuffer(byte[] source, int maxCompressedSize, int level, out Slice compressed)
			{
				Contract.NotNull(source, nameof(source));
				compressed = NativeLib.CompressBuffer(source, 0, source.Length, maxCompressedSize, level: MapLevel(level));
				// On failure the slice is empty with a null Array.
				return compressed.Array != null;
			}

			/// <summary>Compress a block of bytes into a slice</summary>
			/// <param name="source">Byte array</param>
			/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
			/// <param name="compressed">Receive the slice of compressed bytes, if compression was successful</param>
			/// <returns>True if compression was successful and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			public static bool TryCompressBuffer(Slice source, int maxCompressedSize, int level, out Slice compressed)
			{
				compressed = NativeLib.CompressBuffer(source.Array!, source.Offset, source.Count, maxCompressedSize, level: MapLevel(level));
				// On failure the slice is empty with a null Array.
				return compressed.Array != null;
			}

			/// <summary>Compress a block of bytes into a slice</summary>
			/// <param name="source">Byte array</param>
			/// <param name="offset">Offset of the first byte to compress</param>
			/// <param name="count">Number of bytes to compress</param>
			/// <param name="maxCompressedSize">Maximum allowed size for the compressed buffer</param>
			/// <param name="compressed">Receive the slice of compressed bytes, if compression succeeded</param>
			/// <returns>True if compression suceeded and produced a buffer of maximum <paramref name="maxCompressedSize"/></returns>
			/// <exception cref="System.ArgumentNullException">If <paramref name="source"/> is null</exception>
			/// <exception cref="System.ArgumentException">If <paramref name="source"/> is too small for the given <i>offset</i> and <i>count</i>.</exception>
			public static bool TryCompressBuffer(byte[] source, int offset, int count, int maxCompressedSize, int level, out Slice compressed)
			{
				compressed = NativeLib.CompressBuffer(source, offset, count, maxCompressedSize, level: MapLevel(level));
				return compressed.Array != null;
			}

		}

	}

}

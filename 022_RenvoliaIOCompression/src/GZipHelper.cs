using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.IO.Compression
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	/// <summary>Helper class that groups common methods for compressing or decompressing data using Gzip</summary>
	public static class GZipHelper
	{
		/// <summary>
		/// Upper bound of 536,870,912 bytes (512 MiB) on the input length accepted by the buffer
		/// methods. Only the input length is checked, not the size the data expands to.
		/// </summary>
		public static readonly int MaximumInMemorySize = 512 * 1024 * 1024;

		/// <summary>Wrap a stream in a new readonly stream that will pass it through a Gzip decompression filter</summary>
		/// <param name="stream">Base stream that will produced the compressed data</param>
		/// <param name="isStreamOwner">If <see langword="true"/>, disposing the returned stream will also dispose the base stream. if <see langword="false"/>, the base stream will remain open.</param>
		/// <returns>Readonly stream that will produce uncompressed data from the gzip stream contents</returns>
		public static Stream WrapInputStream(Stream stream, bool isStreamOwner)
		{
			// leaveOpen is the inverse of ownership: an owner wants the base stream closed
			// together with the wrapper.
			return new GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: !isStreamOwner);
		}

		/// <summary>Wrap a stream in a new writeonly stream that will pass it through a Gzip compression filter</summary>
		/// <param name="stream">Base stream that will receive the compressed data</param>
		/// <param name="isStreamOwner">If <see langword="true"/>, disposing the returned stream will also dispose the base stream. if <see langword="false"/>, the base stream will remain open.</param>
		/// <returns>Writable stream that will compress all incoming data into the base stream cotents</returns>
		public static Stream WrapOutputStream(Stream stream, bool isStreamOwner)
		{
			return new GZipStream(stream, System.IO.Compression.CompressionMode.Compress, leaveOpen: !isStreamOwner);
		}

		public static byte[] CompressBuffer(byte[] source)
		{
			Contract.NotNull(source);
			return CompressBuffer(source, 0, source.Length);
		}

		public static byte[] CompressBuffer(byte[] source, int offset, int length)
		{
			Contract.NotNull(source);
			// Empty input returns an empty array rather than a bare gzip header. DecompressBuffer
			// treats empty input the same way, so the pair round-trips.
			if (length <= 0) return Array.Empty<byte>();
			// if the size of the source is too big, this could lead to an OutOfMemoryException !
			if (length > MaximumInMemorySize) throw new InvalidOperationException($"Data size is too big to be compressed in memory ({length} bytes)");

			using (var destination = new MemoryStream(BitHelpers.AlignPowerOfTwo(length, 16)))
			{

				// The destination must stay open after the gzip stream is disposed. Disposing it
				// writes the final block and trailer, and only then can ToArray read the complete
				// output.
				using (var zs = WrapOutputStream(destination, isStreamOwner: false))
				{
					zs.Write(source, offset, length);
				}
				return destination.ToArray();
			}
		}

		public static byte[] DecompressBuffer(byte[] source)
		{
			Contract.NotNull(source);
			return DecompressBuffer(source, 0, source.Length);
		}

		public static byte[] DecompressBuffer(byte[] source, int offset, int length)
		{
			Contract.NotNull(source);
			if (length <= 0) return Array.Empty<byte>();
			// if the size of the source is too big, this could lead to an OutOfMemoryException !
			if (length > MaximumInMemorySize) throw new InvalidOperationException($"Data size is too big to be decompressed in memory ({length} bytes)");

			using (var destination = new MemoryStream(BitFlobuler.NextPowerOfTwo(length)))
			{

				// Owning the temporary MemoryStream over the source lets it be disposed together
				// with the decompressor.
				using (var zis = WrapInputStream(new MemoryStream(source, offset, length), isStreamOwner: true))
				{
					zis.CopyTo(destination);
				}
				return destination.ToArray();
			}
		}

		public static void CompressTo(Stream source, Stream destination)
		{
			// Disposing the gzip stream completes the compressed output, while destination stays
			// open for the caller.
			using (var zs = WrapOutputStream(destination, isStreamOwner: false))
			{
				source.CopyTo(zs, 4096);
			}
		}

		public static void DecompressFrom(Stream source, Stream destination)
		{
			using (var zis = WrapInputStream(source, isStreamOwner: false))
			{
				zis.CopyTo(destination, 4096);
			}
		}

		public static async Task CompressToAsync(Stream source, Stream destination, CancellationToken cancellationToken)
		{
			using (var zos = WrapOutputStream(destination, isStreamOwner: false))
			{
				await source.CopyToAsync(zos, 4096, cancellationToken);
			}
		}

		public static async Task DecompressFromAsync(Stream source, Stream destination, CancellationToken cancellationToken)
		{
			using (var zis = WrapInputStream(source, isStreamOwner: false))
			{
				await zis.CopyToAsync(destination, 4096, cancellationToken);
			}
		}

	}

}

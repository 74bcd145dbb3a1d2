using System.IO;
using System.IO.Compression;
using Renvolia.Monads;
using Renvolia.Monads.Wrappers;

namespace Renvolia.IO.Compression
{
	/// <summary>Set of well-known compression filters for a stream.</summary>
	public static class CompressionFilters
	{

		/// <summary>Filter that compresses content using the GZip (deflate) transform, with slower and tighter compression.</summary>
		public static IWrapper<Stream, Stream> GzipCompressor => Wrapper.Return((Stream stream) => new GZipStream(stream, System.IO.Compression.CompressionMode.Compress, leaveOpen: false));

		/// <summary>Filter that decompresses content using the GZip (deflate) transform.</summary>
		public static IWrapper<Stream, Stream> GzipDecompressor => Wrapper.Return((Stream stream) => new GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: false));

		/// <summary>Filter that compresses content using the Deflate transform, with slower and tighter compression.</summary>
		public static IWrapper<Stream, Stream> DeflateCompressor => Wrapper.Return((Stream stream) => new DeflateStream(stream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: false));

		/// <summary>Filter that decompresses content using the Deflate transform.</summary>
		public static IWrapper<Stream, Stream> DeflateDecompressor => Wrapper.Return((Stream stream) => new DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: false));

		/// <summary>Filter that compresses content using the Zstandard (ZSTD) transform with a fast but loose compression level of 1.</summary>
		public static IWrapper<Stream, Stream> ZStdCompressor => Wrapper.Return((Stream stream) => new ZStdOutputStream(stream, 1, 65536, 65536, false));

		/// <summary>Filter that compresses content using the Zstandard (ZSTD) transform with a custom compression level.</summary>
		public static IWrapper<Stream, Stream> ZStdCompressorWithLevel(int compressionLevel)
		{
			// Each use of the filter creates a new output stream around the given stream. Every
			// argument except the level matches ZStdCompressor. compressionLevel is passed through
			// as given, so any rule on its range is left to ZStdOutputStream.
			return Wrapper.Return((Stream stream) => new ZStdOutputStream(stream, compressionLevel, 65536, 65536, false));
		}

		/// <summary>Filter that decompresses content using the Zstandard (ZSTD) transform.</summary>
		public static IWrapper<Stream, Stream> ZstdDecompressor => Wrapper.Return((Stream stream) => new ZstdInputStream(stream, 81920, false));
	}

}

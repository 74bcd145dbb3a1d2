/*
 * Compresses and decompresses a body Slice in memory, using gzip framing or raw deflate depending
 * on UseDeflate; two shared instances at optimal compression level are exposed for callers.
 */
namespace Renvolia.Web
{
	using System;
	using System.IO;
	using System.IO.Compression;

	/// <summary>Helpers encoders to handle "content-encoding" and "transfer-encoding" compression</summary>
	public static class DspWebContentEncoders
	{
		public static readonly IDspWebContentEncoder GZip = new GzipWebContentEncoder(CompressionLevel.Optimal, false);

		public static readonly IDspWebContentEncoder Deflate = new GzipWebContentEncoder(CompressionLevel.Optimal, true);
	}

	/// <summary>Helpers encoders to handle "content-encoding" and "transfer-encoding" compression</summary>
	internal sealed class GzipWebContentEncoder : IDspWebContentEncoder
	{

		public CompressionLevel Level { get; }

		public bool UseDeflate { get; }

		public GzipWebContentEncoder(CompressionLevel level, bool deflate)
		{
			this.Level = level;
			this.UseDeflate = deflate;
		}

		public Slice TryCompress(Slice body, bool onlyIfSmaller)
		{
			using var ms = new MemoryStream();

			if (this.UseDeflate)
			{
				// The inner using block disposes the compressor before ms.Length is read, which
				// flushes its final block; leaveOpen keeps ms usable afterwards.
				using (var zip = new DeflateStream(ms, this.Level, leaveOpen: true))
				{
					zip.Write(body.Array, body.Offset, body.Count);
				}
			}
			else
			{
				using (var zip = new GZipStream(ms, this.Level, leaveOpen: true))
				{
					zip.Write(body.Array, body.Offset, body.Count);
				}
			}

			var len = ms.Length;
			// A Slice length is an int, so output longer than int.MaxValue bytes yields Slice.Nil.
			if (len > int.MaxValue) return Slice.Nil;
			// With onlyIfSmaller, a 100-byte body that compresses to 100 bytes or more yields
			// Slice.Nil.
			if (onlyIfSmaller && len >= body.Count) return Slice.Nil;
			// GetBuffer returns the stream's internal array, which can be longer than the written
			// data, so the slice is cut to len bytes.
			return ms.GetBuffer().AsSlice(0, (int) len);
		}

		public Slice Decompress(Slice body)
		{
			using var ms = new MemoryStream();

			if (this.UseDeflate)
			{
				using var zip = new DeflateStream(body.ToSliceStream(), CompressionMode.Decompress, leaveOpen: true);
				zip.CopyTo(ms);
			}
			else
			{
				using var zip = new GZipStream(body.ToSliceStream(), CompressionMode.Decompress, leaveOpen: true);
				zip.CopyTo(ms);
			}

			var len = ms.Length;
			// Unlike TryCompress, oversized output here throws instead of returning Slice.Nil.
			if (len > int.MaxValue) throw new FormatException("Decompressed {} encoded body is too large (> 2GB). Use the Streaming API instead if you need to handle large files!");

			return ms.GetBuffer().AsSlice(0, (int) len);
		}
	}
	
}

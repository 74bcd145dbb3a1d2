/*
 * Adapts ZStd buffer compression to the serializable compressor interface, with a provider that
 * hands out new compressor instances. Compress and Decompress append to the caller's SliceWriter
 * and return how many bytes they added. Pack and Unpack carry only a 32-bit format tag.
 */
using System;
using Renvolia.IO.Compression;
using Renvolia.Memory;

namespace Renvolia.Crypto
{
	using Renvolia.Diagnostics.Contracts;

	public sealed class ZStandardCompressionProvider : ISerializableDataCompressionProvider
	{
		public ISerializableDataCompressor CreateCompressor()
		{
			return new ZStandardCompressor();
		}
	}

	public sealed class ZStandardCompressor : ISerializableDataCompressor, ISecureDataSerializer, ISerializableDataCompressionProvider
	{
		public const uint FORMAT = 2424538216u;


		public int Compress(ref byte[] scratch, ref SliceWriter output, Slice userData)
		{
			var res = output.Position;
			var compressed = ZStd.CompressBuffer(userData, 0, ref scratch);

			output.WriteBytes(compressed);
			// Returns the bytes appended in this call, measured from the writer's earlier
			// position, not the writer's total length.
			return output.Position - res;
		}


		public int Decompress(ref SliceWriter output, Slice compressedData, int originalSize)
		{
			var res = output.Position;
			var decompressed = ZStd.DecompressBuffer(compressedData, originalSize);

			output.WriteBytes(decompressed);
			// Like Compress, this counts only the bytes added in this call.
			return output.Position - res;
		}

		public uint Format => ZStandardCompressor.FORMAT;

		public void Pack(ref SliceWriter writer)
		{
			writer.WriteFixed32(FORMAT);
		}

		public static ZStandardCompressor Unpack(Slice data)
		{
			var reader = new SliceReader(data);
			var format = reader.ReadFixed32();
			// A tag other than FORMAT throws instead of yielding a compressor.
			if (format != FORMAT) throw new InvalidOperationException($"Trying to deserialize Slice as Compressor with Format {format} as {ZStandardCompressor.FORMAT}");
			return new ZStandardCompressor();
		}

		public ISerializableDataCompressor CreateCompressor()
		{
			return new ZStandardCompressor();
		}
	}

}

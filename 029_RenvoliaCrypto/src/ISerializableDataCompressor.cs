/*
 * Pairs a compressor factory with a compressor that also describes its own state through
 * ISecureDataSerializer's Format and Pack; Compress also takes a ref scratch byte array.
 */
namespace Renvolia.Crypto
{
	using Renvolia.Memory;
	public interface ISerializableDataCompressionProvider
	{
		ISerializableDataCompressor CreateCompressor();
	}

	public interface ISerializableDataCompressor : ISecureDataSerializer, ISerializableDataCompressionProvider
	{

		/// <summary>Compress some data</summary>
		int Compress(ref byte[] scratch, ref SliceWriter output, Slice userData);

		/// <summary>Decompress some data</summary>
		int Decompress(ref SliceWriter output, Slice compressedData, int originalSize);
	}
}

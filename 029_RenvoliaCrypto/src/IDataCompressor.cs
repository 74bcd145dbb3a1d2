namespace Renvolia.Crypto
{
	using Renvolia.Memory;

	public interface IDataCompressionProvider
	{

		/// <summary>Create a new instance of the data compressor</summary>
		IDataCompressor CreateCompressor();

	}

	/// <summary>
	/// A compressor is also a provider. Decompress needs the original size, which the caller must
	/// keep.
	/// </summary>
	public interface IDataCompressor : IDataCompressionProvider
	{
		/// <summary>Compress some data</summary>
		int Compress(ref SliceWriter output, Slice userData);

		/// <summary>Decompress some data</summary>
		int Decompress(ref SliceWriter output, Slice compressedData, int originalSize);
	}

}

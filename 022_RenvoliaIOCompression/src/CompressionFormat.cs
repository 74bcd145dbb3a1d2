namespace Renvolia.IO.Compression
{
	/// <summary>Compression applied to a stored buffer</summary>
	public enum CompressionFormat
	{
		/// <summary>The buffer is stored as is</summary>
		NotCompressed = 0,
		/// <summary>The buffer is compressed with LZ4</summary>
		Lz4,
		/// <summary>The buffer is compressed with GZip</summary>
		Gzip,
	}
}

namespace Renvolia.Web
{

	/// <summary>Compression of a body for the "content-encoding" and "transfer-encoding" headers</summary>
	public interface IDspWebContentEncoder
	{
		/// <summary>Returns the compressed body, or <see cref="Slice.Nil"/> if it cannot be compressed (or, with <paramref name="onlyIfSmaller"/>, if it does not get smaller)</summary>
		Slice TryCompress(Slice body, bool onlyIfSmaller);

		Slice Decompress(Slice body);
	}

}

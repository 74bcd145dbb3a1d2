namespace Renvolia.Text
{
	using System.Text;

	/// <summary>Checks of UTF-8 encoded bytes</summary>
	public static class Utf8Encoder
	{
		private static readonly UTF8Encoding Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

		/// <summary>Tests if the bytes are valid UTF-8, and gives the number of characters they decode to</summary>
		public static bool TryGetLength(Slice data, out int length)
		{
			try
			{
				length = data.Count == 0 ? 0 : Strict.GetCharCount(data.Array, data.Offset, data.Count);
				return true;
			}
			catch (DecoderFallbackException)
			{
				length = 0;
				return false;
			}
		}
	}
}

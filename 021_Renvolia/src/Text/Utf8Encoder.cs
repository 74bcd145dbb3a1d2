namespace Renvolia.Text
{
	using System;
	using System.Text;

	/// <summary>Checks of UTF-8 encoded bytes</summary>
	public static class Utf8Encoder
	{
		private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

		/// <summary>Gives the number of characters that the bytes decode to, or false when they are not valid UTF-8</summary>
		public static bool TryGetLength(Slice data, out int length)
		{
			try
			{
				length = Strict.GetCharCount(data.Array, data.Offset, data.Count);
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

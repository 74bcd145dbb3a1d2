using System;

namespace Renvolia.Serialization
{
	/// <summary>Base64 (RFC 4648 §4) and its URL-safe form (§5: '-' and '_' instead of '+' and '/', no padding)</summary>
	public static class Base64Encoding
	{

		public static string ToBase64String(byte[] data) => Convert.ToBase64String(data);

		public static string ToBase64String(Slice data) => Convert.ToBase64String(data.Array ?? Array.Empty<byte>(), data.Offset, data.Count);

		public static string ToBase64UrlString(byte[] data) => ToUrl(Convert.ToBase64String(data));

		public static string ToBase64UrlString(Slice data) => ToUrl(ToBase64String(data));

		private static string ToUrl(string base64)
		{
			return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		public static byte[] FromBase64String(string value) => Convert.FromBase64String(value);

		public static byte[] FromBase64String(ReadOnlySpan<char> value) => Convert.FromBase64String(value.ToString());

		/// <summary>Decodes the URL-safe form; the padding may be there or not</summary>
		public static byte[] FromBase64UrlString(string value)
		{
			var base64 = value.Replace('-', '+').Replace('_', '/');
			switch (base64.Length % 4)
			{
				case 2: base64 += "=="; break;
				case 3: base64 += "="; break;
			}
			return Convert.FromBase64String(base64);
		}

		/// <summary>Number of characters of the encoded form of count bytes</summary>
		public static int GetCharsCount(int count, bool padding)
		{
			return padding ? ((count + 2) / 3) * 4 : (count * 4 + 2) / 3;
		}

	}
}

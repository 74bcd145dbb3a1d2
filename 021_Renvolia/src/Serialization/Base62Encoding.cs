namespace Renvolia.Serialization
{
	using System;
	using System.Text;

	/// <summary>Writes 128-bit numbers in base 62 (or base 36), in short and URL-safe strings</summary>
	public static class Base62Encoding
	{
		private const string MixedCaseDigits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
		private const string LowerCaseDigits = "0123456789abcdefghijklmnopqrstuvwxyz";

		/// <summary>Encodes the 128-bit number <paramref name="hi"/>:<paramref name="lo"/></summary>
		/// <param name="hi">Upper 64 bits</param>
		/// <param name="lo">Lower 64 bits</param>
		/// <param name="options">Alphabet and padding</param>
		public static string Encode(ulong hi, ulong lo, Base62FormattingOptions options)
		{
			string digits = (options & Base62FormattingOptions.LowerCase) != 0 ? LowerCaseDigits : MixedCaseDigits;
			uint radix = (uint) digits.Length;
			// length of the largest 128-bit value in this base
			int width = radix == 62 ? 22 : 25;

			var sb = new StringBuilder(width);
			// long division of the 128-bit number, 32 bits at a time
			uint[] parts = { (uint) (hi >> 32), (uint) hi, (uint) (lo >> 32), (uint) lo };
			while (parts[0] != 0 || parts[1] != 0 || parts[2] != 0 || parts[3] != 0)
			{
				ulong remainder = 0;
				for (int i = 0; i < parts.Length; i++)
				{
					ulong current = (remainder << 32) | parts[i];
					parts[i] = (uint) (current / radix);
					remainder = current % radix;
				}
				sb.Insert(0, digits[(int) remainder]);
			}

			if ((options & Base62FormattingOptions.Fixed) != 0) return sb.ToString().PadLeft(width, '0');
			return sb.Length == 0 ? "0" : sb.ToString();
		}
	}
}

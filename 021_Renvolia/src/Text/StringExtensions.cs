namespace Renvolia.Text
{

	/// <summary>Helpers on strings</summary>
	public static class StringExtensions
	{

		/// <summary>Number of times the character appears in the text</summary>
		public static int CountOccurences(this string text, char c)
		{
			return text == null ? 0 : CountOccurences(text, 0, text.Length, c);
		}

		/// <summary>Number of times the character appears in the count characters starting at offset</summary>
		public static int CountOccurences(this string text, int offset, int count, char c)
		{
			int n = 0;
			for (int i = offset; i < offset + count; i++)
			{
				if (text[i] == c) n++;
			}
			return n;
		}

		/// <summary>Text before the first occurrence of the character, or null if it does not appear</summary>
		public static string SubstringBefore(this string text, char c)
		{
			int p = text.IndexOf(c);
			return p < 0 ? null : text.Substring(0, p);
		}

	}
}

namespace Renvolia.Text
{
	using System.Collections.Generic;
	using System.Text;
	using Renvolia.Memory;

	/// <summary>Table of the strings already decoded, so that the same UTF-8 bytes (a thread or module name repeated by many logs) give the same string instance</summary>
	public sealed class StringTable
	{
		private readonly Dictionary<Slice, string> m_strings = new Dictionary<Slice, string>();

		/// <summary>Returns the string of <paramref name="utf8"/>, decoded once for all equal byte sequences</summary>
		public string Intern(Slice utf8)
		{
			lock (m_strings)
			{
				if (!m_strings.TryGetValue(utf8, out var text))
				{
					text = Encoding.UTF8.GetString(utf8.Array, utf8.Offset, utf8.Count);
					m_strings.Add(utf8.GetBytes().AsSlice(), text);
				}
				return text;
			}
		}
	}
}

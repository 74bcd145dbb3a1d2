using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Renvolia.Serialization.Csv
{
	/// <summary>Reads the lines of a CSV text, one at a time (quoted fields may hold separators, doubled quotes and line breaks)</summary>
	public sealed class CsvReader : IDisposable
	{
		private TextReader? m_reader;
		private readonly char m_separator;
		private readonly char m_quote;
		private string[] m_fields = Array.Empty<string>();
		private readonly StringBuilder m_line = new StringBuilder();

		public CsvReader(CsvTarget target, TextReader reader)
		{
			m_reader = reader ?? throw new ArgumentNullException(nameof(reader));
			m_separator = CsvHelper.GetSeparator(target);
			m_quote = CsvHelper.GetQuote(target);
		}

		/// <summary>True once every line has been read</summary>
		public bool IsEof => m_reader == null || m_reader.Peek() < 0;

		/// <summary>Number of fields of the current line</summary>
		public int FieldsCount => m_fields.Length;

		/// <summary>Field of the current line</summary>
		public string this[int index] => m_fields[index];

		/// <summary>Fields of the current line</summary>
		public string[] GetFields() => m_fields;

		/// <summary>Text of the current line, as read</summary>
		public string CurrentLine => m_line.ToString();

		/// <summary>Reads the next line</summary>
		/// <returns>False at the end of the text</returns>
		public bool ReadNext()
		{
			if (this.IsEof)
			{
				m_fields = Array.Empty<string>();
				m_line.Clear();
				return false;
			}

			var fields = new List<string>();
			var field = new StringBuilder();
			m_line.Clear();
			bool quoted = false;
			int c;
			while ((c = m_reader!.Read()) >= 0)
			{
				char ch = (char) c;
				if (ch != '\n' && ch != '\r') m_line.Append(ch);
				if (quoted)
				{
					if (ch != m_quote) field.Append(ch);
					else if (m_reader.Peek() == m_quote) field.Append((char) m_reader.Read());
					else quoted = false;
				}
				else if (ch == m_quote) quoted = true;
				else if (ch == m_separator)
				{
					fields.Add(field.ToString());
					field.Clear();
				}
				else if (ch == '\n') break;
				else if (ch != '\r') field.Append(ch);
			}
			fields.Add(field.ToString());
			m_fields = fields.ToArray();
			return true;
		}

		public void Dispose()
		{
			m_reader?.Dispose();
			m_reader = null;
		}
	}
}

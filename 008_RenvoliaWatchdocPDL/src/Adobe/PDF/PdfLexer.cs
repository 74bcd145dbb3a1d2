using System;
using Renvolia.Mathematics;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>
	/// Splits the bytes of a PDF document, or of a content stream, into tokens (ISO 32000-1, 7.2).
	/// The values of the tokens are windows on the document, which stays in memory.
	/// </summary>
	public sealed class PdfLexer
	{
		private readonly ReadOnlyMemory<byte> m_data;
		private int m_pos;
		private int m_lastEnd;

		public PdfLexer(IDocumentReader reader, long offset)
		{
			m_data = reader.Length == 0 ? default : reader.GetWindow(0, checked((int)reader.Length), exactly: true);
			SeekAbsolute(offset);
		}

		public long Position => m_pos;

		/// <summary>End of the token read before the last one: the end of the first token of a parser that reads one ahead</summary>
		public long PreviousTokenEnd { get; private set; }

		public void SeekAbsolute(long offset)
		{
			m_pos = m_lastEnd = (int)Math.Min(Math.Max(offset, 0), m_data.Length);
			this.PreviousTokenEnd = m_pos;
		}

		/// <summary>Position of the last occurrence of a keyword in the document, or -1</summary>
		public long LastIndexOf(string keyword)
		{
			var bytes = new byte[keyword.Length];
			for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)keyword[i];
			return m_data.Span.LastIndexOf(bytes);
		}

		/// <summary>Moves past the end of line that follows the stream keyword (CR LF or LF)</summary>
		public void SkipEndOfLine()
		{
			var span = m_data.Span;
			if (m_pos < span.Length && span[m_pos] == '\r') m_pos++;
			if (m_pos < span.Length && span[m_pos] == '\n') m_pos++;
		}

		private static bool IsWhiteSpace(byte c) => c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;

		private static bool IsDelimiter(byte c) => c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';

		/// <summary>False at the end of the data, with an Eof token</summary>
		public bool ReadToken(out PdfToken token)
		{
			this.PreviousTokenEnd = m_lastEnd;
			token = Next();
			m_lastEnd = m_pos;
			return token.Symbol != PdfSymbol.Eof;
		}

		private PdfToken Next()
		{
			var span = m_data.Span;
			while (true)
			{
				while (m_pos < span.Length && IsWhiteSpace(span[m_pos])) m_pos++;
				if (m_pos >= span.Length) return new PdfToken(PdfSymbol.Eof);
				if (span[m_pos] != '%') break;
				while (m_pos < span.Length && span[m_pos] != '\r' && span[m_pos] != '\n') m_pos++;
			}

			int start = m_pos;
			byte c = span[m_pos++];
			switch (c)
			{
				case (byte)'[': return new PdfToken(PdfSymbol.ArrayStart);
				case (byte)']': return new PdfToken(PdfSymbol.ArrayEnd);
				case (byte)'{': return new PdfToken(PdfSymbol.CurlyStart);
				case (byte)'}': return new PdfToken(PdfSymbol.CurlyEnd);
				case (byte)'<':
				{
					if (m_pos < span.Length && span[m_pos] == '<') { m_pos++; return new PdfToken(PdfSymbol.DictStart); }
					int end = span.Slice(m_pos).IndexOf((byte)'>');
					end = end < 0 ? span.Length : m_pos + end;
					var value = span.Slice(m_pos, end - m_pos);
					m_pos = Math.Min(end + 1, span.Length);
					return new PdfToken(PdfSymbol.HexString, value);
				}
				case (byte)'>':
				{
					if (m_pos < span.Length && span[m_pos] == '>') { m_pos++; return new PdfToken(PdfSymbol.DictEnd); }
					return new PdfToken(PdfSymbol.GreaterThan);
				}
				case (byte)'(':
				{
					// balanced parentheses belong to the string, escaped ones do not count
					int depth = 1;
					while (m_pos < span.Length)
					{
						byte b = span[m_pos++];
						if (b == '\\') m_pos++;
						else if (b == '(') depth++;
						else if (b == ')' && --depth == 0) break;
					}
					int end = depth == 0 ? m_pos - 1 : span.Length;
					m_pos = Math.Min(m_pos, span.Length);
					return new PdfToken(PdfSymbol.String, span.Slice(start + 1, Math.Max(end - start - 1, 0)));
				}
				case (byte)'/':
				{
					while (m_pos < span.Length && !IsWhiteSpace(span[m_pos]) && !IsDelimiter(span[m_pos])) m_pos++;
					return new PdfToken(PdfSymbol.Name, span.Slice(start + 1, m_pos - start - 1));
				}
				case (byte)')':
					return new PdfToken(PdfSymbol.Illegal, span.Slice(start, 1));
			}

			while (m_pos < span.Length && !IsWhiteSpace(span[m_pos]) && !IsDelimiter(span[m_pos])) m_pos++;
			var word = span.Slice(start, m_pos - start);
			return TryReadNumber(word, out var number) ? number : new PdfToken(PdfSymbol.Command, word);
		}

		/// <summary>Integers keep their magnitude, with the sign in the symbol; reals keep the raw form of their value</summary>
		private static bool TryReadNumber(ReadOnlySpan<byte> word, out PdfToken token)
		{
			token = default;
			int i = 0;
			bool negative = false;
			if (word[0] == '+' || word[0] == '-') { negative = word[0] == '-'; i = 1; }
			if (i == word.Length) return false;

			ulong integer = 0;
			double fraction = 0, scale = 1;
			bool dot = false, digits = false;
			for (; i < word.Length; i++)
			{
				byte b = word[i];
				if (b == '.' && !dot) { dot = true; continue; }
				if (b < '0' || b > '9') return false;
				digits = true;
				if (dot) { scale /= 10; fraction += (b - '0') * scale; }
				else integer = unchecked(integer * 10 + (ulong)(b - '0'));
			}
			if (!digits) return false;

			if (dot)
			{
				double value = integer + fraction;
				token = new PdfToken(PdfSymbol.Decimal, word, DiyDouble.ToRaw(negative ? -value : value));
			}
			else
			{
				token = new PdfToken(negative && integer != 0 ? PdfSymbol.NegativeInteger : PdfSymbol.Integer, word, integer);
			}
			return true;
		}

		public bool TryReadTokenAsInt32(out int value)
		{
			if (ReadToken(out var token) && (token.Symbol == PdfSymbol.Integer || token.Symbol == PdfSymbol.NegativeInteger))
			{
				value = token.ReadAsInt32();
				return true;
			}
			value = 0;
			return false;
		}

		public bool TryReadTokenAsInt64(out long value)
		{
			if (ReadToken(out var token) && (token.Symbol == PdfSymbol.Integer || token.Symbol == PdfSymbol.NegativeInteger))
			{
				value = token.ReadAsInt64();
				return true;
			}
			value = 0;
			return false;
		}

		public bool TryReadTokenAsOperator(out ReadOnlySpan<byte> value)
		{
			if (ReadToken(out var token) && token.Symbol == PdfSymbol.Command)
			{
				value = token.Value;
				return true;
			}
			value = default;
			return false;
		}
	}
}

/*
 * Expands a text template by replacing each {{…}} placeholder with a value looked up by name in a
 * dictionary, and copies all other text to a TextWriter unchanged. FormatTo walks the characters
 * once with a four-state machine. It flushes the literal text between placeholders through the
 * shared Context cursor and hands each placeholder body to VisitExpression. A body starts with '='
 * to send the value through the encoder, or '!' to write it raw, and may end with ||'text' as a
 * fallback for a missing name. Malformed braces or bad expressions raise a FormatException that
 * gives the line, the column and a marked excerpt of the template.
 */
namespace Renvolia.Web.Templating.Henri
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.IO;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	public static class HenriFormatter
	{
		// this allows to test const/default syntax in the form (param||'default value')
		private static readonly char[] FallbackSeparator = "||".ToCharArray();

		/// <summary>
		/// Scan state shared by FormatTo and the error helpers. Because it is a struct passed by
		/// ref, every helper sees and updates the same instance. Line is 1-based, and LineOffset is
		/// the index just after the last '\n', so a column is offset minus LineOffset. Cursor is
		/// the first character not yet consumed: either the start of the pending literal run or the
		/// start of the current placeholder body.
		/// </summary>
		private struct Context
		{
			public char[] Source;
			public int Line;
			public int LineOffset;
			public int Cursor;
			public IDictionary<string, object> Arguments;
			public Func<object, string> Encoder;
		}

		/// <summary>
		/// Position of the scanner relative to the double braces; OnOpenBracket and OnCloseBracket
		/// mean one brace has been seen and the next character decides what happens.
		/// </summary>
		private enum State
		{
			OutsideExpression = 0,
			OnOpenBracket,
			InsideExpression,
			OnCloseBracket
		}

		/// <summary>
		/// Turns one placeholder body, with its prefix, into output text. Example: the body "= user
		/// || 'guest' " drops '=' and finds || at index 6 of the rest. It then trims "user" as the
		/// key and takes "guest" as the fallback once the quotes are stripped. If "user" is absent,
		/// the result is "guest".
		/// </summary>
		private static string VisitExpression(ref Context env, ArraySegment<char> token)
		{
			bool encode;

			var tok = token.Array;
			int off = token.Offset;
			int cnt = token.Count;
			if (cnt == 0) throw ExpressionError(ref env, token, "Empty expression");
			switch (tok[off])
			{
				case '!': encode = false; break;
				case '=': encode = true; break;
				default: throw ExpressionError(ref env, token, "Invalid expression prefix");
			}
			++off;
			--cnt;
			if (cnt == 0) throw ExpressionError(ref env, token, "Empty expression");

			string expression, fallback = null;
			int fallbackIdxWithin = IndexOf(tok, off, cnt, FallbackSeparator);
			// A match at index 0, with nothing before ||, does not count as a fallback, so the
			// whole body, separator included, becomes the key.
			if (fallbackIdxWithin > 0)
			{ // we have a fallback
				fallback = TrimIfNeeded(tok, off + fallbackIdxWithin + 2, cnt - fallbackIdxWithin - 2);
				if (fallback.Length >= 2 && fallback[0] == '\'' && fallback[fallback.Length - 1] == '\'')
				{ // if surround by single quotes, strip them 
					fallback = fallback.Substring(1, fallback.Length - 2);
				}
				expression = TrimIfNeeded(tok, off, fallbackIdxWithin);
			}
			else
			{
				expression = TrimIfNeeded(tok, off, cnt);
			}
			object result;
			// Failing the lookup is an error only when there is no fallback; a key that exists
			// with a null value counts as found and skips this branch.
			if (!TryEvalExpression(expression, env.Arguments, out result))
			{
				if (fallback == null) throw ExpressionError(ref env, token, "Invalid expression or mispelled variable name");
				result = null;
			}

			// Output
			if (encode)
			{
				// The fallback text is returned as written, without going through the encoder; a
				// null from the encoder becomes an empty string.
				if (result == null && fallback != null)
					return fallback;
				return env.Encoder(result) ?? string.Empty;
			}
			else
			{
				if (result == null)
				{
					return fallback ?? string.Empty;
				}
				// Raw output accepts only string, StringBuilder and IHtmlString; any other
				// non-null value, numbers included, is rejected, so such values need the '='
				// prefix.
				if (result is string)
				{
					return ((string)result);
				}
				if (result is StringBuilder)
				{
					return ((StringBuilder)result).ToString();
				}
#pragma warning disable 612,618
				if (result is System.Web.IHtmlString)
				{
					return ((System.Web.IHtmlString)result).ToHtmlString();
				}
#pragma warning restore 612,618
				throw ExpressionError(ref env, token, "Unsupported literal type " + result.GetType().Name);
			}
		}

		/// <summary>
		/// Evaluation is a plain key lookup on the trimmed text, so a dotted name such as "a.b" is
		/// looked up as that whole string, matched by the dictionary's own comparer.
		/// </summary>
		private static bool TryEvalExpression(string expression, IDictionary<string, object> state, out object result)
		{
			return state.TryGetValue(expression, out result);
		}

		private static string TrimIfNeeded(char[] value, int offset, int count)
		{
			int e = offset + count - 1;
			// trim start
			while (offset <= e && char.IsWhiteSpace(value[offset]))
			{
				++offset;
			}
			// trim end
			while (e >= offset && char.IsWhiteSpace(value[e]))
			{
				--e;
			}
			if (e < offset) return String.Empty;
			return new string(value, offset, e - offset + 1);
		}

		/// <summary>
		/// Finds the first occurrence of search inside value[offset, offset+count) and returns its
		/// start relative to offset, or -1. Example: in "name||'x'" the match completes at i=5 with
		/// j=2, which gives 5-2+1=4.
		/// </summary>
		private static int IndexOf(char[] value, int offset, int count, char[] search)
		{
			int i = 0;
			int j = 0;
			char first = search[0];
			char next = first;
			while (count-- > 0)
			{
				if (value[offset + i] == next)
				{
					++j;
					if (j == search.Length)
					{
						return i - j + 1;
					}
					next = search[j];
				}
				else
				if (j != 0)
				{
					next = first;
					j = 0;
				}
				++i;
			}
			return -1;
		}

		/// <summary>
		/// The object's properties become the argument dictionary through
		/// PropertiesIndexer.ToDictionary, and the dictionary overload does the rest.
		/// </summary>
		public static string Format(string format, object values, Func<object, string>? encoder = null)
		{
			Contract.NotNull(format, nameof(format));
			Contract.NotNull(values, nameof(values));

			return Format(format, PropertiesIndexer.ToDictionary(values), encoder);
		}

		public static string Format(string format, IDictionary<string, object> arguments, Func<object, string>? encoder = null)
		{
			Contract.NotNull(format, nameof(format));
			Contract.NotNull(arguments, nameof(arguments));

			var sb = new StringBuilder(format.Length << 1);
			using (var writer = new StringWriter(sb))
			{
				FormatTo(writer, format, arguments, encoder);
			}
			return sb.ToString();
		}

		public static void FormatTo(TextWriter output, string format, object values, Func<object, string>? encoder = null)
		{
			Contract.NotNull(output, nameof(output));
			Contract.NotNull(values, nameof(values));

			FormatTo(output, format, PropertiesIndexer.ToDictionary(values), encoder);
		}

		/// <summary>
		/// Used when the caller passes no encoder. Strings, StringBuilder and IHtmlString come back
		/// as their own text with no escaping, and null stays null, which VisitExpression turns
		/// into an empty string. All other types go through TypeHelper.ConvertKeyToString.
		/// </summary>
		private static string DefaultEncoder(object value)
		{
			if (value == null) return null;

			// For common cases, shortcut straight to calling ToString:
			var text = value as string;
			if (text != null)
			{
				return text;
			}
			else
			if (value is StringBuilder)
			{
				return ((StringBuilder)value).ToString();
			}
#pragma warning disable 612,618
			else
			if (value is System.Web.IHtmlString)
			{
				return ((System.Web.IHtmlString)value).ToHtmlString();
			}
#pragma warning restore 612,618

			return TypeHelper.ConvertKeyToString(value);
		}

		public static void FormatTo(TextWriter output, string format, IDictionary<string, object> arguments, Func<object, string>? encoder = null)
		{
			Contract.NotNull(output, nameof(output));
			Contract.NotNull(format, nameof(format));
			Contract.NotNull(arguments, nameof(arguments));

			if (encoder == null)
			{
				encoder = (value) => DefaultEncoder(value);
			}

			var source = format.ToCharArray();
			var env = new Context
			{
				Source = source,
				Line = 1,
				Arguments = arguments,
				Encoder = encoder
			};

			State state = State.OutsideExpression;
			for (int i = 0; i < source.Length; i++)
			{
				char ch = source[i];
				// Line and line start are updated for every character in every state, including
				// inside placeholders, so error positions follow multi-line templates.
				if (ch == '\n')
				{
					env.Line++;
					env.LineOffset = i + 1;
				}
				switch (state)
				{

					case State.OutsideExpression:
						if (ch == '{')
						{
							state = State.OnOpenBracket;
						}
						break;

					case State.OnOpenBracket:
						if (ch == '{')
						{ // may be an expression, check previous character
							// Writes the literal text from Cursor up to, but not including, the
							// first brace of the pair. Example: in "ab{{=x}}" the second brace is
							// at i=3 with Cursor 0, so 3-0-1=2 characters, "ab", are written, and
							// Cursor moves to 4.
							if (i > env.Cursor + 1)
							{
								output.Write(source, env.Cursor, i - env.Cursor - 1);
							}
							state = State.InsideExpression;
							env.Cursor = i + 1;
						}
						else
						{ // prev is a single { => regular text
							state = State.OutsideExpression;
						}
						break;

					case State.InsideExpression:
						// Placeholders cannot nest, and their bodies, fallback text included,
						// cannot hold '{' or '}': a brace here either aborts or begins the closing
						// pair.
						if (ch == '{')
						{
							throw ParseError(ref env, i, "You did not close the previoues expression before starting the current one");
						}
						else
						if (ch == '}')
						{
							state = State.OnCloseBracket;
						}
						break;

					case State.OnCloseBracket:
						if (ch == '}')
						{ // expression
							// The body runs from Cursor to the character before the first closing
							// brace. Continuing "ab{{=x}}", i=7 and Cursor 4 give the 2-character
							// body "=x", and Cursor moves past the braces to 8.
							output.Write(VisitExpression(ref env, new ArraySegment<char>(source, env.Cursor, i - env.Cursor - 1)));
							state = State.OutsideExpression;
							env.Cursor = i + 1;
							break;
						}
						else
						if (ch == '{')
						{ // start of a new expression ?
							throw ParseError(ref env, i, "Missing '}' at the end of the previous expression");
						}
						else
						{ // the } was missing at the end of the expression
							throw ParseError(ref env, i, "Missing '}}' at the end current of expression");
						}
					default:
						throw new InvalidOperationException("Invalid state");
				}
			}
			// After the last character an open placeholder is an error; in the other states the
			// remaining text is flushed, including a trailing single '{'.
			switch (state)
			{
				case State.InsideExpression:
					throw ParseError(ref env, source.Length, "Missing '}}' at the end of the last expresssion of the template");
				case State.OnCloseBracket:
					throw ParseError(ref env, source.Length, "Missing '}' at the end of the last expression of the tempalte");
				default:
					if (env.Cursor < source.Length)
					{ // write the tail
						output.Write(source, env.Cursor, source.Length - env.Cursor);
					}
					break;
			}
		}

		/// <summary>
		/// Builds the message for a syntax error at offset. It gives the line and column, then a
		/// one-line excerpt of up to 20 characters on each side, with CR shown as a space and LF as
		/// '_'. Below the excerpt is a marker line padded by the prefix width. For "{{=a{" with
		/// Cursor 2, the '{' at 4 is marked by two spaces, "~~" and '^'.
		/// </summary>
		private static FormatException ParseError(ref Context env, int offset, string message)
		{
			var sb = new StringBuilder();
			sb.Append(string.Format("Parsing error at ({0}, {1}): {2}", env.Line, offset - env.LineOffset, message));
			if (env.Source != null && offset >= 0)
			{
				int x = Math.Max(offset - 20, 0);
				int y = Math.Min(offset + 20, env.Source.Length - 1);
				string prefix = String.Format("line {0}: ", env.Line);
				sb.AppendLine().Append(prefix).Append(new string(env.Source, x, y - x + 1).Replace('\r', ' ').Replace('\n', '_'));
				sb.AppendLine().Append(new string(' ', prefix.Length));
				if (env.Cursor > x)
				{
					sb.Append(new string(' ', env.Cursor - x));
					if (offset - env.Cursor > 0)
						sb.Append(new string('~', offset - env.Cursor));
					sb.Append('^');
				}
				else
				{
					sb.Append(new string('-', offset - x)).Append('^');
				}
			}
			return new FormatException(sb.ToString());
		}

		/// <summary>
		/// Builds the message for a bad placeholder: it quotes the body and underlines it with '~',
		/// or '*' when the body is empty. The excerpt starts at the later of the line start and 40
		/// characters before the body, but never after the opening braces. A "..." prefix marks an
		/// excerpt cut after the line start, and the padding uses the widened prefix length so the
		/// marker stays aligned.
		/// </summary>
		private static FormatException ExpressionError(ref Context env, ArraySegment<char> expression, string message)
		{
			var msg = new StringBuilder();
			msg.Append(string.Format(
				"Evaluation of expression '{0}' failed at ({1}, {2}): {3}",
				new string(expression.Array, expression.Offset, expression.Count),
				env.Line,
				expression.Offset - env.LineOffset,
				message));
			if (env.Source != null)
			{
				int x = Math.Min((Math.Max(env.LineOffset, expression.Offset - 40)), expression.Offset - 2);
				if (x < 0) x = 0;
				int y = Math.Min(expression.Offset + expression.Count + 20, env.Source.Length - 1);
				string prefix = String.Format("line {0}: ", env.Line);
				if (x > env.LineOffset) prefix += "...";
				msg.AppendLine().Append(prefix).Append(new string(env.Source, x, y - x + 1).Replace('\r', ' ').Replace('\n', '_'));
				msg.AppendLine().Append(new string(' ', prefix.Length));
				if (expression.Offset >= x)
				{
					msg.Append(new string(' ', expression.Offset - x));
					if (expression.Count == 0)
						msg.Append('*');
					else
						msg.Append(new string('~', expression.Count));
				}
				else
				{
					msg.Append(new string('-', expression.Offset - x)).Append('^');
				}
			}
			return new FormatException(msg.ToString());
		}

	}
}

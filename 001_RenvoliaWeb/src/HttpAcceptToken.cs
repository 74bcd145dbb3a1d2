/*
 * Turns a comma-separated accept-style header value into tokens with quality scores and picks the
 * best one. SplitAcceptList cuts the raw string into trimmed pieces. TryParse splits each piece at
 * ";q=" into a token, converted by the caller's parser, and a float score. ParseList<T> chains the
 * two and drops empty or rejected pieces. FindBestMatch scans the result for the highest score,
 * and a piece without ";q=" scores 1.0.
 */
namespace Renvolia.Web
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	public static class HttpAcceptToken
	{
		internal static readonly string TokenCoefSeparator = ";q=";

		/// <summary>
		/// Whitespace after each comma is skipped before the next piece starts, and a trailing
		/// comma yields no final empty piece: "a, b,,c," gives "a", "b", "", "c".
		/// </summary>
		public static IEnumerable<string> SplitAcceptList(string accept, bool trim = false)
		{
			if (String.IsNullOrEmpty(accept)) yield break;

			int p = 0;
			while (p < accept.Length)
			{
				int n = accept.IndexOf(',', p);
				if (n < 0) n = accept.Length;
				yield return TrimIfNeeded(accept.Substring(p, n - p));
				p = n + 1;
				while (p < accept.Length && Char.IsWhiteSpace(accept[p])) ++p;
			}
		}

		private static string TrimIfNeeded(string value)
		{
			if (string.IsNullOrEmpty(value)) return value;
			if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1])) return value.Trim();
			return value;
		}

		public static string[] ParseList(string acceptList)
		{
			if (string.IsNullOrEmpty(acceptList)) return Array.Empty<string>();

			return SplitAcceptList(acceptList).ToArray();
		}

		public static IEnumerable<HttpAcceptToken<T>> ParseList<T>(string acceptList, Func<string, T> tokenParser)
			where T : IEquatable<T>
		{
			foreach (var part in SplitAcceptList(acceptList, true))
			{
				if (String.IsNullOrEmpty(part)) continue;

				if (HttpAcceptToken<T>.TryParse(part, tokenParser, out var res))
				{
					yield return res;
				}
			}
		}

		/// <summary>
		/// Returns default when the sequence, after the optional filter, is empty. Only a strictly
		/// higher score replaces the current match, so ties keep the earlier token. The scan stops
		/// at the first score of 1.0 or more.
		/// </summary>
		public static HttpAcceptToken<T> FindBestMatch<T>(IEnumerable<HttpAcceptToken<T>> inputTokens, Func<T, bool> selector = null)
			where T : IEquatable<T>
		{
			Contract.NotNull(inputTokens, nameof(inputTokens));
			if (selector != null)
				inputTokens = inputTokens.Where(token => selector(token.Token));

			using (var iter = inputTokens.GetEnumerator())
			{
				if (!iter.MoveNext())
				{ // "No" media type selected
					return default;
				}

				// max score
				var match = iter.Current;
				float max_score = match.Score;
				if (max_score >= 1.0f)
				{
					return match;
				}

				while(iter.MoveNext())
				{
					var token = iter.Current;
					if (token.Score > max_score)
					{
						max_score = token.Score;
						match = token;
						if (max_score >= 1.0f)
						{
							return match;
						}
					}
				}
				return match;
			}
		}

	}

	public readonly struct HttpAcceptToken<T>
		where T : IEquatable<T>
	{
		public readonly T Token;

		public readonly float Score;

		/// <summary>Default new instance (score 1.0)</summary>
		public HttpAcceptToken(T token)
		{
			this.Token = token;
			this.Score = 1;
		}

		public HttpAcceptToken(T token, float score)
		{
			this.Token = token;
			this.Score = score;
		}

		/// <summary>Returns true if this token is valid</summary>
		public bool IsValid => this.Score != 0;

		public static bool TryParse(string value, Func<string, T> tokenParser, out HttpAcceptToken<T> result)
		{
			Contract.NotNull(tokenParser, nameof(tokenParser));

			if (string.IsNullOrEmpty(value))
			{
				result = default;
				return false;
			}

			float score;
			string token;

			// For "text/html;q=0.8;level=1", p is 9 and the next ';' is at 15, so the score text
			// is Substring(12, 3) = "0.8" and the token is "text/html". Parameters placed before
			// ";q=" stay in the token.
			int p = value.IndexOf(HttpAcceptToken.TokenCoefSeparator, StringComparison.Ordinal);
			if (p < 0)
			{
				token = value;
				score = 1.0f;
			}
			else
			{
				token = value.Substring(0, p);
				int q = value.IndexOf(';', p + 1);
				if (q < 0)
				{ // ;q=....
					score = StringConverters.ToSingle(value.Substring(p + 3));
					// p..........q
				}
				else
				{ // ;q=.....;
					score = StringConverters.ToSingle(value.Substring(p + 3, q - p - 3));
					// p..................q
				}
			}

			var t = tokenParser(token);
			// A parser result that is null or equal to default(T) rejects the whole piece.
			if (t == null || t.Equals(default))
			{
				result = default;
				return false;
			}

			result = new HttpAcceptToken<T>(t, score);
			return true;
		}
	}
}

namespace Renvolia.Serialization.Xml
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;

	/// <summary>Helper class that builds a valid XPath expression</summary>
	public static class XPathEncoder
	{

		/// <summary>Convert a String literal into its equivalent quoted literal XPath token.</summary>
		/// <returns>"ABC" => "'ABC'"</returns>
		/// <remarks>Returns a quoted string literal.</remarks>
		public static string EncodeLiteral(string literal)
		{
			// A null string becomes the unquoted token null, not a quoted literal, so it is never
			// equal to an empty string.
			if (literal == null) return "null";
			if (literal.Length == 0) return "''";

			// Single quotes are tried first. Double quotes are used only when the value contains
			// an apostrophe.
			if (literal.IndexOf('\'') < 0)
			{ // can be safely quoted with '
				return "'" + literal + "'";
			}

			// XPath 1.0 literals have no escape character, so a value holding both quote kinds is
			// built with concat(). Each ' closes the current '...' piece, inserts "'" and reopens.
			// Example: a'b"c becomes concat('a',"'",'b"c').
			if (literal.IndexOf('"') < 0)
			{ // can be safely quoted with ""
				return "\"" + literal + "\"";
			}

			// literal has quotes and double quotes : we need an expression to be able to encode the mix
			//note: there is probably a better way to do it, but it's already there anyway...
			return "concat('" + literal.Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>Convert a String literal into its equivalent quoted literal XPath token.</summary>
		/// <returns>"ABC" => "'ABC'"</returns>
		/// <remarks>Returns a quoted string literal.</remarks>
		public static string EncodeLiteral(ReadOnlySpan<char> literal)
		{
			// There is no null case here: a default span is empty and encodes as ''.
			if (literal.Length == 0) return "''";

			if (literal.IndexOf('\'') < 0)
			{ // can be safely quoted with '
				return "'" + literal.ToString() + "'";
			}

			if (literal.IndexOf('"') < 0)
			{ // can be safely quoted with ""
				return "\"" + literal.ToString() + "\"";
			}

			// literal has quotes and double quotes : we need an expression to be able to encode the mix
			//note: there is probably a better way to do it, but it's already there anyway...
			return "concat('" + literal.ToString().Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>Convert a Boolean literal into its equivalent XPath expression.</summary>
		/// <returns>true => "true", false => "false"</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string EncodeLiteral(bool value)
		{
			return value ? "true" : "false";
		}

		/// <summary>Convert an integer literal into its equivalent XPath expression.</summary>
		/// <returns>13 => "13"</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string EncodeLiteral(int value) 
		{
			return StringConverters.ToString(value);
		}

		/// <summary>Convert a 64 bits integer literal into its equivalent XPath expression.</summary>
		/// <returns>13 => "13"</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string EncodeLiteral(long value) 
		{
			return StringConverters.ToString(value);
		}

		/// <summary>Convert a float literal into its equivalent XPath expression.</summary>
		/// <returns>13.37f => "13.37"</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string EncodeLiteral(float value)
		{
			return StringConverters.ToString(value);
		}

		/// <summary>Convert a float literal into its equivalent XPath expression.</summary>
		/// <returns>13.37f => "13.37"</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static string EncodeLiteral(double value)
		{
			return StringConverters.ToString(value);
		}

		/// <summary>Convert a Guid literal into its equivalent XPath expression.</summary>
		/// <returns>"{b1a64020-321c-425e-b5ba-b95043fae297}" => "'b1a64020-321c-425e-b5ba-b95043fae297'"</returns>
		public static string EncodeLiteral(Guid guid)
		{
			// Guid.Empty encodes as the empty literal '', not as a string of zeros. Other guids
			// use the default format: hex digits and hyphens with no braces, so single quotes
			// always suffice.
			if (guid == Guid.Empty) return "''";
			return "'" + guid.ToString() + "'";
		}

		/// <summary>Append a literal to a Stringbuilder, using the appropriate XPath escaping.</summary>
		/// <remarks>Returns the same StringBuilder.</remarks>
		public static StringBuilder AppendLiteral(StringBuilder sb, string literal)
		{
			// Same rules as EncodeLiteral(string), written into sb and returning it for chaining.
			if (literal == null) return sb.Append("null");

			if (literal.Length == 0) return sb.Append("''");

			if (literal.IndexOf('\'') < 0)
			{ // can be safely quoted with '
				return sb.Append('\'').Append(literal).Append('\'');
			}

			if (literal.IndexOf('"') < 0)
			{ // can be safely quoted with ""
				return sb.Append('"').Append(literal).Append('"');
			}

			// literal has quotes and double quotes : we need an expression to be able to encode the mix
			//note: there is probably a better way to do it, but it's already there anyway...
			return sb.Append("concat('").Append(literal.Replace("'", "',\"'\",'")).Append("')");
		}

		/// <summary>Append a literal to a Stringbuilder, using the appropriate XPath escaping.</summary>
		/// <remarks>Returns the same StringBuilder.</remarks>
		public static StringBuilder AppendLiteral(StringBuilder sb, ReadOnlySpan<char> literal)
		{
			// The span overload has no null case, so an empty or default span appends ''.
			if (literal.Length == 0) return sb.Append("''");

			if (literal.IndexOf('\'') < 0)
			{ // can be safely quoted with '
				return sb.Append('\'').Append(literal.ToString()).Append('\'');
			}

			if (literal.IndexOf('"') < 0)
			{ // can be safely quoted with ""
				return sb.Append('"').Append(literal.ToString()).Append('"');
			}

			// literal has quotes and double quotes : we need an expression to be able to encode the mix
			//note: there is probably a better way to do it, but it's already there anyway...
			return sb.Append("concat('").Append(literal.ToString().Replace("'", "',\"'\",'")).Append("')");
		}

	}

}

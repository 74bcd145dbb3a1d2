namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Numerics;
	using System.Runtime.CompilerServices;
	using Mono.Security;

	/// <summary>Implements a visitor that will decode the ASN.1 encoded digital certificate (based on Mono.Security)</summary>
	public struct Asn1Visitor
	{
		/// <summary>
		/// m_current is the node whose children are read, and m_index is the position of the next
		/// child. The visitor is a struct, so a copy handed to a callback advances only itself and
		/// never the caller's cursor.
		/// </summary>
		private Asn1Token m_current;
		private int m_index;

		public Asn1Visitor(Asn1Token value)
		{
			m_current = value;
			m_index = 0;
		}

		public Asn1Token Parent => m_current;

		private static Asn1Visitor Enter(Asn1Token value)
		{
			return new Asn1Visitor(value);
		}

		/// <summary>
		/// A node without children acts as a one-element sequence holding itself. Index 0 returns
		/// the node, and any further read throws. Reading past the last child of a constructed node
		/// also throws.
		/// </summary>
		private Asn1Token GetCursor()
		{
			if (m_current.Count == 0)
			{
				if (m_index > 0) throw new FormatException("Singleton can only be read once");
				return m_current;
			}

			if (m_index >= m_current.Count) throw new FormatException($"Unexpected end of sequence at {m_index}/{m_current.Count} of {m_current}");

			return m_current[m_index];
		}

		/// <summary>
		/// This follows the same rules as GetCursor but reports the end instead of throwing. The
		/// Optional and If readers rely on it.
		/// </summary>
		private bool TryGetCursor(out Asn1Token cursor)
		{
			if (m_current.Count == 0)
			{
				if (m_index == 0)
				{
					cursor = m_current;
					return true;
				}
			}
			else if (m_index < m_current.Count)
			{
				cursor = m_current[m_index];
				return true;
			}

			cursor = default;
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Asn1Token VerifyTag(Asn1Token token, Asn1Tag tag)
		{
			// This is the inlined fast path. The failure message is built in the non-inlined
			// RejectTag.
			if (tag.Accept(token))
			{
				return token;
			}

			return RejectTag(token, tag);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private Asn1Token RejectTag(Asn1Token token, Asn1Tag tag)
		{
			throw new FormatException($"ASN.1 token {token} does not verify tag {tag} in {m_current}");
		}

		/// <summary>Skip the next value in the block</summary>
		public T Skip<T>(T value)
		{
			// GetCursor makes skipping past the end throw. The argument is returned unchanged, so
			// a skipped field can still yield a placeholder.
			_ = GetCursor();
			++m_index;
			return value;
		}

		/// <summary>Read a boolean value</summary>
		/// <remarks>This only works for the tags "TRUE", "FALSE" or "CONTEXT[0]" (which is always truthy)</remarks>
		public bool ReadBoolean()
		{
			var token = GetCursor();
			bool value = token.ReadBoolean();
			// The index moves only after the read succeeds. When a read throws, the cursor still
			// points at the offending element, and the error reports that position.
			++m_index;
			return value;
		}

		/// <summary>Read a boolean value</summary>
		/// <remarks>This only works for the tags "TRUE", "FALSE" or "CONTEXT[0]" (which is always truthy)</remarks>
		public bool ReadBoolean(Asn1Tag tag)
		{
			var token = GetCursor();
			bool value = VerifyTag(token, tag).ReadBoolean();
			++m_index;
			return value;
		}

		public bool? ReadBooleanOptional()
		{
			// Optional readers return null only when no element is left. A present element that
			// cannot be read this way still throws.
			if (!TryGetCursor(out var token)) return null;
			bool value = token.ReadBoolean();
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a Boolean, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns><see langword="true"/> or <see langword="false"/> if the the tag is present and valid, or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public bool? ReadBooleanIf(Asn1Tag tag, bool? missing = default)
		{
			// On a tag mismatch, If readers return the fallback without advancing, so the next
			// read sees the same element. A matching tag with an unreadable value still throws.
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			bool value = token.ReadBoolean();
			++m_index;
			return value;
		}

		/// <summary>Read an OID</summary>
		public Asn1Oid ReadOid()
		{
			var token = GetCursor();
			var res = token.ReadOid();
			++m_index;
			return res;
		}

		/// <summary>Read an OID</summary>
		public Asn1Oid ReadOid(Asn1Tag tag)
		{
			var token = GetCursor();
			var res = VerifyTag(token, tag).ReadOid();
			++m_index;
			return res;
		}

		public Asn1Oid ReadOidOptional()
		{
			if (!TryGetCursor(out var token)) return null;
			var res = token.ReadOid();
			++m_index;
			return res;
		}

		/// <summary>Read the next tag as an OID, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns>OID. or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public Asn1Oid ReadOidIf(Asn1Tag tag, Asn1Oid missing = null)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			var oid = token.ReadOid();
			++m_index;
			return oid;
		}

		/// <summary>Read a 32-bit signed integer value</summary>
		public int ReadInt32()
		{
			var token = GetCursor();
			var value = token.ReadInt32();
			++m_index;
			return value;
		}

		/// <summary>Read a 32-bit signed integer value, verifying it has the specified tag</summary>
		public int ReadInt32(Asn1Tag tag)
		{
			var token = GetCursor();
			var value = VerifyTag(token, tag).ReadInt32();
			++m_index;
			return value;
		}

		public int? ReadInt32Optional()
		{
			if (!TryGetCursor(out var token)) return null;
			var value = token.ReadInt32();
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a Int32, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns>32-bit signed integer value, or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public int? ReadInt32If(Asn1Tag tag, int? missing = null)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			var value = token.ReadInt32();
			++m_index;
			return value;
		}

		public long ReadInt64()
		{
			var token = GetCursor();
			var value = token.ReadInt64();
			++m_index;
			return value;
		}

		/// <summary>Read a 64-bit signed integer value</summary>
		/// <remarks>This only works for the tags "BOOLEAN" (True => 1, False => 0), "INTEGER", "INTEGER16" or "INTEGER24"</remarks>
		public long? ReadInt64Optional()
		{
			if (!TryGetCursor(out var token)) return null;
			var value = token.ReadInt64();
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a Int64, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns>64-bit signed integer value, or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public long? ReadInt64If(Asn1Tag tag, long? missing = null)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			var value = token.ReadInt64();
			++m_index;
			return value;
		}

		/// <summary>Read a big integer value</summary>
		/// <remarks>This only works for the tags "NUMERIC", "INTEGER" or "BIGINTEGER"</remarks>
		public BigInteger ReadBigInteger()
		{
			var token = GetCursor();
			var value = token.ReadBigInteger();
			++m_index;
			return value;
		}

		/// <summary>Read a big integer value</summary>
		/// <remarks>This only works for the tags "NUMERIC", "INTEGER" or "BIGINTEGER"</remarks>
		public BigInteger? ReadBigIntegerOptional()
		{
			if (!TryGetCursor(out var token)) return null;
			var value = token.ReadBigInteger();
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a BigInteger, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns>Arbitrary precision integer, or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public BigInteger? ReadBigIntegerIf(Asn1Tag tag, long? missing = null)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			var value = token.ReadBigInteger();
			++m_index;
			return value;
		}

		/// <summary>Read an enumerated value as a Int32</summary>
		public int ReadEnumerated()
		{
			var token = GetCursor();
			var value = token.ReadInt32();
			++m_index;
			return value;
		}

		/// <summary>Read an enumerated value as a Int32, verifying it has the specified tag</summary>
		public int ReadEnumerated(Asn1Tag tag)
		{
			var token = GetCursor();
			var value = VerifyTag(token, tag).ReadInt32();
			++m_index;
			return value;
		}

		public int? ReadEnumeratedOptional()
		{
			if (!TryGetCursor(out var token)) return null;
			var value = token.ReadInt32();
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a Int32, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <returns>32-bit signed integer value, or <see langword="null"/> if the tag is missing or invalid.</returns>
		public int? ReadEnumeratedIf(Asn1Tag tag)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return default;

			var value = token.ReadInt32();
			++m_index;
			return value;
		}

		/// <summary>Read an enumerated value as a TEnum</summary>
		public TEnum ReadEnumerated<TEnum>() where TEnum : struct, Enum
		{
			var token = GetCursor();
			// Enum.ToObject does not check that the number is a defined member, so unknown values
			// come through as plain numbers.
			TEnum value = (TEnum) Enum.ToObject(typeof(TEnum), token.ReadUInt64());
			++m_index;
			return value;
		}

		/// <summary>Read an enumerated value as a TEnum, verifying it has the specified tag</summary>
		public TEnum ReadEnumerated<TEnum>(Asn1Tag tag) where TEnum : struct, Enum
		{
			var token = GetCursor();
			TEnum value = (TEnum) Enum.ToObject(typeof(TEnum), VerifyTag(token, tag).ReadUInt64());
			++m_index;
			return value;
		}

		public TEnum? ReadEnumeratedOptional<TEnum>() where TEnum : struct, Enum
		{
			if (!TryGetCursor(out var token)) return null;
			TEnum value = (TEnum) Enum.ToObject(typeof(TEnum), token.ReadUInt64());
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a TEnum, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <returns>Enumerated value, or <see langword="null"/> if the tag is missing or invalid.</returns>
		public TEnum? ReadEnumeratedIf<TEnum>(Asn1Tag tag) where TEnum : struct, Enum
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return default;

			TEnum value = (TEnum) Enum.ToObject(typeof(TEnum), token.ReadUInt64());
			++m_index;
			return value;
		}

		/// <summary>Read a string</summary>
		public string ReadString()
		{
			var token = GetCursor();
			var value = token.ReadString();
			++m_index;
			return value;
		}

		/// <summary>Read a string</summary>
		public string ReadString(Asn1Tag tag)
		{
			var token = GetCursor();
			var value = VerifyTag(token, tag).ReadString();
			++m_index;
			return value;
		}

		public string ReadStringOptional()
		{
			if (!TryGetCursor(out var token)) return null;
			var value = token.ReadString();
			++m_index;
			return value;
		}

		/// <summary>Read the next tag as a string, if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns>String value, or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public string ReadStringIf(Asn1Tag tag, string missing = default)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			var value = token.ReadString();
			++m_index;
			return value;
		}

		/// <summary>Read the bytes of an "OCTETSTRING"</summary>
		public Slice ReadOctetString()
		{
			var token = GetCursor();
			var res = token.GetValueBytes();
			++m_index;
			return res;
		}

		/// <summary>Read the bytes of an "OCTETSTRING", if it matches the specified tag</summary>
		public Slice ReadOctetString(Asn1Tag tag)
		{
			var token = GetCursor();
			var res = VerifyTag(token, tag).GetValueBytes();
			++m_index;
			return res;
		}

		public Slice ReadOctetStringOptional()
		{
			if (!TryGetCursor(out var token)) return default;
			var res = token.GetValueBytes();
			++m_index;
			return res;
		}

		/// <summary>Read the bytes of an "OCTETSTRING", if it matches the specified tag</summary>
		/// <param name="tag">Expected tag</param>
		/// <param name="missing">Value to return if the tag is not present. Default is <see langword="null"/></param>
		/// <returns>Buffer with the value bytes, or <paramref name="missing"/> if the tag is missing or invalid.</returns>
		public Slice? ReadOctetStringIf(Asn1Tag tag, Slice? missing = null)
		{
			if (!TryGetCursor(out var token) || !tag.Accept(token))
				return missing;

			var value = token.GetValueBytes();
			++m_index;
			return value;
		}

		/// <summary>Read a 4- or 16-bytes sequence as an IP Address</summary>
		public IPAddress ReadIpAddress()
		{
			var token = GetCursor();
			// A NULL element stands for "no address" and yields null.
			if (token.TagType == Asn1TagType.NullObj) { ++m_index; return null; }
			var bytes = token.GetValueBytes();
			// prevent out of bound, just in case
			var tmp = bytes.Offset == 0 && bytes.Count == bytes.Array.Length
				? bytes.Array
				: null;
			if (tmp == null)
			{
				// IPAddress takes the whole array as the address. The backing array is reused only
				// when the slice spans all of it; otherwise the bytes are copied out so that
				// neighbouring data is not taken as part of the address.
				tmp = new byte[bytes.Count];
				Array.Copy(bytes.Array, bytes.Offset, tmp, 0, bytes.Count);
			}

			// Only 4 bytes (IPv4) or 16 bytes (IPv6) are accepted. Any other length makes
			// IPAddress throw ArgumentException.
			var ip = new IPAddress(tmp);
			++m_index;
			return ip;
		}

		public static T Read<T>(Mono.Security.ASN1 value, Asn1Tag condition, Func<Asn1Visitor, T> func)
		{
			// This is the entry point for a whole structure. The root tag is checked before the
			// callback sees it, and a mismatched root throws FormatException.
			var root = new Asn1Token(value);
			if (!condition.Accept(root))
			{
				throw new FormatException($"Expected condition {condition} not met for root node: got {root} instead");
			}
			return func(new Asn1Visitor(root));
		}

		public T Read<T>(Asn1Tag condition, Func<Asn1Visitor, T> func)
		{
			var token = GetCursor();
			if (condition.Accept(token)) 
			{
				// The callback gets a new visitor rooted at the matched element, starting at its
				// first child. The outer index moves only after the callback returns.
				T res = func(Enter(token));
				++m_index;
				return res;
			}

			throw new FormatException($"Expected condition {condition} not met at index {m_index}/{m_current.Count}: got {token} instead");
		}

		public T ReadIf<T>(Asn1Tag condition, Func<Asn1Visitor, T> func, T missingValue = default)
		{
			// On a mismatch, ReadIf and TryRead return without advancing. Because GetCursor is
			// used, they still throw when no element is left.
			var token = GetCursor();
			if (condition.Accept(token)) {
				T res = func(Enter(token));
				++m_index;
				return res;
			}

			return missingValue;
		}

		public bool TryRead<T>(Asn1Tag condition, Func<Asn1Visitor, T> func, out T result)
		{
			var token = GetCursor();
			if (condition.Accept(token))
			{
				result = func(Enter(token));
				++m_index;
				return true;
			}

			result = default;
			return false;
		}

		/// <summary>Read an array of T, if it is present and matches the specified tag</summary>
		public T[] ReadArrayIf<T>(Asn1Tag condition, Func<Asn1Visitor, T> func, T[] missingValue = default)
		{
			// Each child is decoded by a fresh visitor rooted at that child. A matching element
			// with no children gives an empty array.
			if (!TryGetCursor(out var token) || !condition.Accept(token)) return missingValue;
			int len = token.Count;
			T[] result = new T[len];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = func(Enter(token[i]));
			}
			++m_index;
			return result;
		}

		/// <summary>Read an array of T, if it is present and is a sequence</summary>
		public T[] ReadArray<T>(Func<Asn1Visitor, T> func)
		{
			var token = GetCursor();
			int len = token.Count;
			// A childless node counts as an empty list only when its type is Sequence. Any other
			// childless node is a singleton and is rejected.
			if (len == 0)
			{
				if (token.TagType == Asn1TagType.Sequence) { ++m_index; return Array.Empty<T>(); }
				throw new FormatException($"Sequence or set expected at index {m_index}/{m_current.Count}: {token} is a singleton");
			}
			T[] result = new T[len];
			for (int i = 0; i < result.Length; i++) {
				result[i] = func(Enter(token[i]));
			}
			++m_index;
			return result;
		}

		public T[] ForEach<T>(Func<Asn1Visitor, T> func)
		{
			// This walks the children of the current node itself, not the element under the
			// cursor.
			int len = m_current.Count;
			if (m_current.Count == 0)
			{
				throw new FormatException($"Sequence or set expected: {m_current} is a singleton");
			}

			T[] result = new T[len];
			var visitor = Enter(m_current);
			for (int i = 0; i < result.Length; i++)
			{
				// A single visitor is moved to child i on each pass. The callback gets a copy, so
				// its reads do not disturb the loop.
				visitor.m_index = i;
				result[i] = func(visitor);
			}
			return result;
		}

		public T Choice<T>(ICollection<KeyValuePair<Asn1Tag, Func<Asn1Visitor, T>>> choices)
		{
			var token = GetCursor();
			// The first matching key wins in the collection's enumeration order. When tags
			// overlap, put the narrower one first.
			foreach (var choice in choices)
			{
				// ReSharper disable once UsePatternMatching
				if (choice.Key.Accept(token)) 
				{
					T res = choice.Value(Enter(token));
					++m_index;
					return res;
				}
			}

			throw new FormatException($"Choice mismatch at index {m_index}/{m_current.Count}: {token} is unexpected");
		}

		public T Choice<T>(Func<Asn1Token, Func<Asn1Visitor, T>> selector)
		{
			var token = GetCursor();
			// The selector sees the raw token rather than a visitor. It returns null to signal
			// that nothing matches.
			var func = selector(token);
			if (func == null) throw new FormatException($"Choice mismatch at index {m_index}/{m_current.Count}: {token} is unexpected");

			var visitor = Enter(token);
			T res = func(visitor);
			++m_index;
			return res;
		}

	}
}

using System;
using System.Text;

namespace Renvolia.IO.Hashing
{

	/// <summary>64-bit FNV-1a (xor, then multiply) hash</summary>
	public static class Fnv1aHash64
	{

		private const ulong Offset = 14695981039346656037UL;

		private const ulong Prime = 1099511628211UL;

		/// <summary>Hashes bytes</summary>
		public static ulong FromBytes(byte[] bytes) => FromBytes(bytes.AsSlice());

		/// <summary>Hashes bytes</summary>
		public static ulong FromBytes(Slice bytes) => Continue(Offset, bytes.Span);

		/// <summary>Hashes the bytes of a string</summary>
		/// <param name="text">String to hash</param>
		/// <param name="caseSensitive">If false, the string is hashed in lowercase (invariant culture)</param>
		/// <param name="encoding">Encoding of the string (UTF-8 by default)</param>
		public static ulong FromString(string text, bool caseSensitive = true, Encoding encoding = null)
		{
			return FromBytes((encoding ?? Encoding.UTF8).GetBytes(caseSensitive ? text : text.ToLowerInvariant()));
		}

		private static ulong Continue(ulong h, ReadOnlySpan<byte> bytes)
		{
			unchecked
			{
				for (int i = 0; i < bytes.Length; i++) h = (h ^ bytes[i]) * Prime;
			}
			return h;
		}

	}

}

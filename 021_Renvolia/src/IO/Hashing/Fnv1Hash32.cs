using System;
using System.Text;

namespace Renvolia.IO.Hashing
{

	/// <summary>32-bit FNV-1 (multiply, then xor) hash</summary>
	public static class Fnv1Hash32
	{

		private const uint Offset = 2166136261;

		private const uint Prime = 16777619;

		/// <summary>Hashes bytes</summary>
		public static uint FromBytes(byte[] bytes) => FromBytes(bytes.AsSlice());

		/// <summary>Hashes bytes</summary>
		public static uint FromBytes(Slice bytes) => Continue(Offset, bytes.Span);

		/// <summary>Hashes the bytes of a string</summary>
		/// <param name="text">String to hash</param>
		/// <param name="caseSensitive">If false, the string is hashed in lowercase (invariant culture)</param>
		/// <param name="encoding">Encoding of the string (UTF-8 by default)</param>
		public static uint FromString(string text, bool caseSensitive = true, Encoding encoding = null)
		{
			return FromBytes((encoding ?? Encoding.UTF8).GetBytes(caseSensitive ? text : text.ToLowerInvariant()));
		}

		private static uint Continue(uint h, ReadOnlySpan<byte> bytes)
		{
			unchecked
			{
				for (int i = 0; i < bytes.Length; i++) h = (h * Prime) ^ bytes[i];
			}
			return h;
		}

	}

}

using System;
using System.Text;

namespace Renvolia.IO.Hashing
{

	/// <summary>64-bit FNV-1 (multiply, then xor) hash</summary>
	public static class Fnv1Hash64
	{

		private const ulong Offset = 14695981039346656037UL;

		private const ulong Prime = 1099511628211UL;

		/// <summary>Hashes bytes</summary>
		public static ulong FromBytes(byte[] bytes) => FromBytes(bytes.AsSlice());

		/// <summary>Hashes bytes</summary>
		public static ulong FromBytes(Slice bytes) => Continue(Offset, bytes.Span);

		/// <summary>Hashes a string</summary>
		/// <param name="text">String to hash</param>
		/// <param name="useLegacyXorProtocol">If true, each UTF-16 char is hashed as one unit; else the UTF-8 bytes of the string are hashed</param>
		public static ulong FromString(string text, bool useLegacyXorProtocol = false)
		{
			if (!useLegacyXorProtocol) return FromBytes(Encoding.UTF8.GetBytes(text));
			ulong h = Offset;
			unchecked
			{
				foreach (char c in text) h = (h * Prime) ^ c;
			}
			return h;
		}

		private static ulong Continue(ulong h, ReadOnlySpan<byte> bytes)
		{
			unchecked
			{
				for (int i = 0; i < bytes.Length; i++) h = (h * Prime) ^ bytes[i];
			}
			return h;
		}

	}

}

using System;
using System.Text;

namespace Renvolia.IO.Hashing
{

	/// <summary>64-bit xxHash (XXH64), computed by System.IO.Hashing</summary>
	public static class XxHash64
	{

		/// <summary>Hashes bytes, with a seed of 0</summary>
		public static ulong FromBytes(Slice bytes) => Continue(0, bytes);

		/// <summary>Hashes the UTF-8 bytes of a string, with a seed of 0</summary>
		public static ulong FromText(string text) => Continue(0, Encoding.UTF8.GetBytes(text).AsSlice());

		/// <summary>Hashes bytes, using <paramref name="seed"/> (such as the hash of the previous chunk) as the seed</summary>
		public static ulong Continue(ulong seed, Slice bytes) => System.IO.Hashing.XxHash64.HashToUInt64(bytes.Span, unchecked((long) seed));

	}

}

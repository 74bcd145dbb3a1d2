using System;
using System.Text;

namespace Renvolia.IO.Hashing
{

	/// <summary>32-bit xxHash (XXH32), computed by System.IO.Hashing</summary>
	public static class XxHash32
	{

		/// <summary>Hashes bytes, with a seed of 0</summary>
		public static uint Compute(Slice bytes) => System.IO.Hashing.XxHash32.HashToUInt32(bytes.Span);

		/// <summary>Hashes bytes, with a seed of 0</summary>
		public static uint Compute(byte[] bytes) => Compute(bytes.AsSlice());

		/// <summary>Hashes the UTF-8 bytes of a string, with a seed of 0</summary>
		public static uint Compute(string text) => Compute(Encoding.UTF8.GetBytes(text).AsSlice());

	}

}

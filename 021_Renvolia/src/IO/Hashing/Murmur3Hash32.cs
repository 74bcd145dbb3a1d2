using System;
using System.Buffers.Binary;

namespace Renvolia.IO.Hashing
{

	/// <summary>32-bit MurmurHash3 (x86 variant)</summary>
	public static class Murmur3Hash32
	{

		private const uint C1 = 0xcc9e2d51;

		private const uint C2 = 0x1b873593;

		/// <summary>Hashes bytes, using <paramref name="seed"/> (such as the hash of the previous chunk) as the seed</summary>
		public static uint Continue(uint seed, byte[] bytes) => Continue(seed, bytes.AsSlice());

		/// <summary>Hashes bytes, using <paramref name="seed"/> (such as the hash of the previous chunk) as the seed</summary>
		public static uint Continue(uint seed, Slice bytes)
		{
			var data = bytes.Span;
			uint h = seed;
			int blocks = data.Length / 4;
			unchecked
			{
				for (int i = 0; i < blocks; i++)
				{
					uint k = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(i * 4));
					h ^= Mix(k);
					h = RotateLeft(h, 13) * 5 + 0xe6546b64;
				}
				uint tail = 0;
				for (int i = data.Length - 1; i >= blocks * 4; i--) tail = (tail << 8) | data[i];
				if ((data.Length & 3) != 0) h ^= Mix(tail);
				h ^= (uint) data.Length;
				h ^= h >> 16;
				h *= 0x85ebca6b;
				h ^= h >> 13;
				h *= 0xc2b2ae35;
				h ^= h >> 16;
			}
			return h;
		}

		private static uint Mix(uint k) => unchecked(RotateLeft(k * C1, 15) * C2);

		private static uint RotateLeft(uint x, int r) => (x << r) | (x >> (32 - r));

	}

}

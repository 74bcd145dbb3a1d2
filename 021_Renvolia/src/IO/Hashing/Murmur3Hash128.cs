/*
 * Hashes a byte slice in 16-byte blocks, each split into two little-endian 64-bit words that are
 * mixed into the running states h1 and h2. The 0 to 15 leftover bytes and the length are then
 * folded in, and each state gets a final avalanche step. The two states are written little-endian
 * into the 16 bytes of the Guid.
 */
using System;
using System.Buffers.Binary;

namespace Renvolia.IO.Hashing
{

	/// <summary>128-bit MurmurHash3 (x64 variant, seed 0), returned as a <see cref="Guid"/></summary>
	public static class Murmur3Hash128
	{

		private const ulong C1 = 0x87c37b91114253d5;

		private const ulong C2 = 0x4cf5ad432745937f;

		/// <summary>Hashes bytes</summary>
		public static Guid FromBytes(byte[] bytes) => FromBytes(bytes.AsSlice());

		/// <summary>Hashes bytes</summary>
		/// <returns>The 16 bytes of the hash (h1 then h2, little-endian), as a <see cref="Guid"/></returns>
		public static Guid FromBytes(Slice bytes)
		{
			var data = bytes.Span;
			ulong h1 = 0, h2 = 0;
			int blocks = data.Length / 16;
			unchecked
			{
				for (int i = 0; i < blocks; i++)
				{
					ulong k1 = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(i * 16));
					ulong k2 = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(i * 16 + 8));
					h1 ^= MixK1(k1);
					h1 = RotateLeft(h1, 27) + h2;
					h1 = h1 * 5 + 0x52dce729;
					h2 ^= MixK2(k2);
					h2 = RotateLeft(h2, 31) + h1;
					h2 = h2 * 5 + 0x38495ab5;
				}
				var tail = data.Slice(blocks * 16);
				ulong t1 = 0, t2 = 0;
				// Builds the tail words little-endian: walking down from the last byte shifts
				// earlier bytes into lower positions, with bytes 8 to 15 going to t2 and 0 to 7 to
				// t1; for example, tail 01 02 03 gives t1 = 0x030201.
				for (int i = tail.Length - 1; i >= 0; i--)
				{
					if (i >= 8) t2 = (t2 << 8) | tail[i]; else t1 = (t1 << 8) | tail[i];
				}
				if (tail.Length > 8) h2 ^= MixK2(t2);
				if (tail.Length > 0) h1 ^= MixK1(t1);
				h1 ^= (ulong) data.Length;
				h2 ^= (ulong) data.Length;
				h1 += h2;
				h2 += h1;
				h1 = FMix(h1);
				h2 = FMix(h2);
				h1 += h2;
				h2 += h1;
			}
			var result = new byte[16];
			BinaryPrimitives.WriteUInt64LittleEndian(result, h1);
			BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(8), h2);
			return new Guid(result);
		}

		private static ulong MixK1(ulong k) => unchecked(RotateLeft(k * C1, 31) * C2);

		private static ulong MixK2(ulong k) => unchecked(RotateLeft(k * C2, 33) * C1);

		private static ulong FMix(ulong k)
		{
			unchecked
			{
				k ^= k >> 33;
				k *= 0xff51afd7ed558ccd;
				k ^= k >> 33;
				k *= 0xc4ceb9fe1a85ec53;
				k ^= k >> 33;
			}
			return k;
		}

		/// <summary>
		/// r is 27, 31 or 33 at every call, so neither shift reaches 64.
		/// </summary>
		private static ulong RotateLeft(ulong x, int r) => (x << r) | (x >> (64 - r));

	}

}

using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Security.Cryptography;

namespace Renvolia.Authentication.LDAP
{
	/// <summary>Generates short numeric codes derived from a domain, a user and a secret</summary>
	/// <remarks>Generate random code for password recovery</remarks>
	public sealed class MiniPinCodeAlgorithm : IPinCodeAlgorithm
	{
		private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

		public MiniPinCodeAlgorithm(int size, string domain, string secret, bool zeroPad = false)
		{
			Contract.NotNullOrWhiteSpace(domain);
			if (size is < MiniPinCodeAlgorithm.MinCodeSize or > MiniPinCodeAlgorithm.MaxCodeSize)
			{
				throw new ArgumentOutOfRangeException(nameof(size), size, $"Code size must be between {MiniPinCodeAlgorithm.MinCodeSize} and {MiniPinCodeAlgorithm.MaxCodeSize}");
			}

			// 10^size, e.g. size 6 gives 1 000 000; size 18 gives 10^18, which a double holds
			// exactly and which still fits in a long.
			this.Mask = checked((long) Math.Pow(10, size));
			this.Size = size;
			this.DomainId = domain;
			this.ZeroPad = zeroPad;
			this.Secret = Utf8.GetBytes(secret).AsSlice();
		}

		/// <summary>Number of digits in the resulting code</summary>
		public int Size { get; }

		public string DomainId { get; }

		public bool ZeroPad { get; }

		private long Mask { get; }

		private Slice Secret { get; }

		public const int MinCodeSize = 1;

		public const int MaxCodeSize = 18; // Up to 2^64 - 1

		public string GenerateCode(long domainSeed, string userId, long userSeed)
		{
			Contract.NotNull(userId);

			// Lowercasing makes user ids that differ only in case produce the same code.
			userId = userId.ToLowerInvariant();

			// 10 bytes is the largest size of a 64-bit varint, one for each seed.
			int bufferSize = checked(Utf8.GetByteCount(this.DomainId) + 10 + Utf8.GetByteCount(userId) + 10 + this.Secret.Count + sizeof(long));

			// pack everything into a single buffer to be hashed
			var writer = new SliceWriter(bufferSize);
			writer.WriteStringUtf8(this.DomainId); // domain id (should have at least one byte)
			// ZigZag keeps small negative seeds short as varints, e.g. -1 becomes 1 and 1 becomes
			// 2.
			writer.WriteVarInt64(ZigZag(domainSeed)); // domain seed
			writer.WriteStringUtf8(userId); // user id (also should have at least one byte)
			writer.WriteVarInt64(ZigZag(userSeed)); // user seed
			writer.WriteBytes(this.Secret); // secret

			Slice input = writer.ToSlice();

			long x;

			// Pinning stops the GC from moving the buffer and leaving a copy that Array.Clear
			// would not reach.
			GCHandle h = default;
			try
			{
				// We can't wipe the secret because its owned by someone else, but at least we're gonna wipe the buffer that we just allocated
				h = GCHandle.Alloc(input.Array, GCHandleType.Pinned);

				// hash it
				x = MiniPinCodeAlgorithm.Hash(input);
			}
			finally
			{
				// wipe it!
				Array.Clear(input.Array, input.Offset, input.Count);
				// The handle is freed even when Hash throws, because h is only allocated once
				// Alloc has succeeded.
				if (h.IsAllocated) h.Free();
			}

			// fold back to keep the (source) entropy
			x = MiniPinCodeAlgorithm.Fold(x, this.Mask);

			// Without ZeroPad the code can be shorter than Size, e.g. a folded value of 42 with
			// size 6 gives "42".
			string s = x.ToString(CultureInfo.InvariantCulture);
			if (this.ZeroPad && s.Length < this.Size)
			{
				s = s.PadLeft(this.Size, '0');
			}
			return s;
		}

		private static ulong ZigZag(long value) => (ulong) ((value << 1) ^ (value >> 63));

		public static long Hash(Slice payload)
		{
			using var hasher = HashAlgorithmHelper.CreateSha256();

			byte[] hash = hasher.ComputeHash(payload.Array, payload.Offset, payload.Count);
			Contract.Debug.Assert(hash.Length >= 32);

			// cut the 256-bit hash into 4 longs and xor them
			// note: we only need 64 bits out of it, so could cut back the SHA-256, but let's not heat up the CPU too much, ok? :)
			var reader = new SliceReader(hash, 0, 32);
			// XOR of the four 64-bit words, so every byte of the SHA-256 digest affects the
			// result.
			ulong x = reader.ReadFixed64() ^ reader.ReadFixed64() ^ reader.ReadFixed64() ^ reader.ReadFixed64();

			Array.Clear(hash, 0, hash.Length);

			return (long) x;
		}

		/// <summary>Fold back an integer by xoring its successive chunks of the mask's size, reducing the digit count</summary>
		/// <param name="x">Source value</param>
		/// <param name="mask">Wanted target value (ex: 1 000 000 000)</param>
		/// <returns>Folded source value, lower than the mask</returns>
		/// <remarks>The mask is usually a power of 10.</remarks>
		public static long Fold(long x, long mask)
		{
			// Math.Abs(long.MinValue) would throw; adding 1 first keeps it in range, so -1 maps to
			// 0 and long.MinValue to long.MaxValue.
			if (x < 0) x = Math.Abs(x + 1);

			long result = 0;
			while (x > 0)
			{
				// e.g. x = 123456789 with mask 1000 gives 789 ^ 456 ^ 123 = 678.
				result ^= x % mask;
				x /= mask;
			}

			// XOR of chunks below a non-power-of-two mask can exceed it, e.g. 999 ^ 24 = 1023 for
			// mask 1000.
			return result % mask;
		}
	}
}

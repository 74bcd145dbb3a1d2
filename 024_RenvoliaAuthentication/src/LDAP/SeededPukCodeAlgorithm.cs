using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Hashing;
using Renvolia.Serialization;
using Renvolia.Tools;

namespace Renvolia.Authentication.LDAP
{
	/// <summary>Version of the TemporaryCode algorithm that uses a specific seed per domain.</summary>
	public sealed class SeededPukCodeAlgorithm : IPukCodeAlgorithm
	{
		// ALGORITHM CONSTANTS

		// Number of HMAC iterations to use when deriving the crypto key for the algorithm
		// - High values of iterations should have a bigger impact on attacks (slower), without an impact on the resulting code space (16M), or uniqueness.
		// - Low values will yield a faster PUK code generation, but will reduce time required to attacks.
		private const int SEEDED_PUK_HMAC_ITERATIONS = 8;

		// Number of hash rounds to use for generating the PUK code
		// - A large number of rounds will bring more entropy to the resulting code, but take more time to generated.
		// - Values should be between 8 and 16, and have the same value than on the client side.
		private const int SEEDED_PUK_ROUNDS = 12; // must be even

		// Maximal value for the RID... This won't change anytime soon but at least it allows us to validate the PUK format
		private const int SEEDED_PUK_MAX_RID = 0x00FF_FFFF; // 16 777 215

		// Number of bytes of the crypto key derive from the seed per PUK code generation.
		// - If this value is updated, it will break compatibility for all previously generated codes, so all codes will need to be regenerated !
		// - Larger values will have a higher cost (almost flat cost) on the server's during the scrambling, without any impact on the client.
		// - For value > "Rounds * 4", the value just loops once in the key (no security gain, useless)
		// - This should have the same value than on the client side.
		private const int SEEDED_PUK_KEY_BITS = 32;
		/// <summary>
		/// Each round XORs 4 key bytes at cryptoIndex 0, 4, ... 44, so the derived key must hold at
		/// least Rounds * 4 bytes.
		/// </summary>
		private const int SEEDED_PUK_CRYPTO_BYTES = SEEDED_PUK_ROUNDS * SEEDED_PUK_KEY_BITS / 8; // 12*32 = 384, or 48 bytes

		// Value shifted per round of scrambling.
		// - If this value is updated, it will break compatibility for all previously generated codes, so all codes will need to be regenerated !
		// - We use a value not too high to favor uniqueness of the RID bits
		// - This should have the same value than on the client side.
		private const int SEEDED_PUK_SHIFT = 7;

		// - We put the resulting number in the 1 billion range to:
		//   - make sure pukCode is > 9 digits
		//   - pukCode is never 0 right justified, so noone will feel compelled to remove the evident 0:
		//   - we make sure that the result is never a fake octal string with a 0 at the front which Java's decimal parser thinks is octal and hence screws up the result
		// - This should have the same value than on the client side.
		private const long SEEDED_PUK_OFFSET = 1000000000L;

		private readonly int m_seed;

		private readonly bool m_cryptographic;

		public SeededPukCodeAlgorithm(int seed, bool cryptographic)
		{
			m_seed = seed;
			m_cryptographic = cryptographic;
		}

		public int Seed => m_seed;

		public bool Cryptographic => m_cryptographic;

		/// <summary>
		/// account is not used. The domain SID is everything before the last '-'. A SID with no '-'
		/// or with a negative RID, including the -1 default, gives null.
		/// </summary>
		public string ToPukCode(string userSid, string account)
		{
			Contract.NotNull(userSid, nameof(userSid));

			// SID = S-1-5-21-539342173-2244587031-436994766-1125
			// We want to convert the last number "-1125" into the PUK

			int p = userSid.LastIndexOf('-');
			if (p < 0) return null;

			string domain = userSid.Substring(0, p);
			int rid = StringConverters.ToInt32(userSid.Substring(p + 1), -1);
			if (rid < 0) return null;

			return ConvertRidToPuk(rid, domain, m_seed, m_cryptographic);
		}

		public string ToUserSid(string pukCode, string domainSid, out int controlValue)
		{
			controlValue = 0;

			if (string.IsNullOrEmpty(pukCode)) return null;
			if (string.IsNullOrEmpty(domainSid)) return null;

			int rid = ConvertPukToRid(pukCode, domainSid, m_seed, m_cryptographic, out controlValue);
			if (rid < 0) return null;

			return domainSid + "-" + rid;
		}

		/// <summary>
		/// account is ignored: the control value depends only on the seed, so every PUK from one
		/// seed carries the same value.
		/// </summary>
		public bool VerifyControlValue(int controlValue, string account)
		{
			return controlValue == ComputeControlValue(m_seed);
		}

		/// <summary>
		/// The RID must fit in 24 bits because the fourth packed byte carries the control value.
		/// </summary>
		public static string ConvertRidToPuk(int userRid, string domainSid, int seed, bool cryptographic)
		{
			if (userRid < 0 || userRid > SEEDED_PUK_MAX_RID)
			{ // PUK too large!
				return null;
			}

			byte controlByte = ComputeControlValue(seed);

			byte[] key = cryptographic ? GetPukSeededDeriveKey(domainSid, seed: seed, keyBytes: SEEDED_PUK_CRYPTO_BYTES) : null;

			int cryptoIndex = 0;
			byte[] arr = BufferPackWithSeed(userRid, controlByte);
			// ScrambleKey masks (byte + shift) with 0xFF, so only the low byte of the seed affects
			// this step, whatever its sign.
			ScrambleKey(arr, seed /* works with both positive and negative seeds */);
#pragma warning disable 618
			// Only the low byte of the FNV hash matters here. The hash must stay the same as on
			// the decoding side, or every issued code changes.
			ScrambleKey(arr, (int) Fnv1Hash32.FromString(domainSid));
#pragma warning restore 618
			for (int round = 0; round < SEEDED_PUK_ROUNDS; ++round)
			{
				// The per-round offset 0, 4, 8 ... makes rounds differ even when no crypto key is
				// used.
				ScrambleKey(arr, cryptoIndex);
				if (cryptographic) XorKey(arr, key, cryptoIndex);
				// LeftShift rotates the 32-bit value b0 b1 b2 b3 (b0 most significant) left by 7
				// bits; RightShift undoes it exactly.
				LeftShift(arr, SEEDED_PUK_SHIFT);

				cryptoIndex += 4;
			}

			// The little-endian read here must match the repacking in ConvertPukToRid.
			uint transformed = arr[0] | (((uint) arr[1]) << 8) | (((uint) arr[2]) << 16) | (((uint) arr[3]) << 24);
			// ConvertPukToRid rejects a code whose last bit does not match the parity of the set
			// bits.
			int checkBit = BitFlobuler.CountBits(transformed) & 1;

			// transformed 0 gives 1000000000; the largest value gives 2 * 4294967295 + 1 + 10^9 =
			// 9589934591, so a code always has 10 digits and no leading zero.
			long puk = (((long) transformed) << 1) + checkBit;
			puk += SEEDED_PUK_OFFSET;

			return puk.ToString(NumberFormatInfo.InvariantInfo);
		}

		public static int ConvertPukToRid(string puk, string domainSid, int seed, bool cryptographic, out int controlValue)
		{
			controlValue = 0;

			// Failures return distinct negative values; ToUserSid treats any negative result as
			// failure.
			if (puk.Length != 10)
			{ // leading zeros, fail!
				return -1;
			}

			if (puk[0] == '0')
			{ // leading zeros, fail!
				return -2;
			}

			var num = StringConverters.ToInt64(puk, -1);
			// Losing -1 as a valid number costs nothing, since every value below the offset is
			// rejected anyway.
			if (num == -1)
			{ // not a number or too large or too small
				return -3;
			}

			if (num < SEEDED_PUK_OFFSET)
			{ // we don't allow smaller values
				return -2;
			}

			// unpack the PUK components
			num -= SEEDED_PUK_OFFSET;                     // This is to prevent octal misinterpretation
			var checkBit = (int)(num & 0x01);             // LSB is check digit
			var val = (uint)(num >> 1);                   // Remainder is the randomized RID

			int hashed = BitFlobuler.CountBits(val);

			// check the bits count
			if ((hashed & 1) != checkBit)
			{
				return -3;
			}

			byte[] key = cryptographic ? GetPukSeededDeriveKey(domainSid, seed: seed, keyBytes: SEEDED_PUK_CRYPTO_BYTES) : null;

			// Decoding starts past the end of the key and decrements first, so rounds use offsets
			// 44, 40 ... 0, each undoing the encoder's steps in reverse order.
			int cryptoIndex = SEEDED_PUK_CRYPTO_BYTES;
			byte[] arr = [
				(byte) (val),
				(byte) (val >> 8),
				(byte) (val >> 16),
				(byte) (val >> 24)
			];

			for (int round = 0; round < SEEDED_PUK_ROUNDS; ++round)
			{
				cryptoIndex -= 4;
				RightShift(arr, SEEDED_PUK_SHIFT);
				if (cryptographic) XorKey(arr, key, cryptoIndex);
				UnscrambleKey(arr, cryptoIndex);
			}
#pragma warning disable 618
			// The domain and seed scrambles are undone in the opposite order to ConvertRidToPuk.
			UnscrambleKey(arr, (int) Fnv1Hash32.FromString(domainSid));
#pragma warning restore 618
			UnscrambleKey(arr, seed);

			BufferUnpackWithSeed(arr, out int rid, out byte cv);
			if (rid < 0)
			{ // hmmmmmm, should not happen ?!? rid was too large???
				return -4;
			}

			controlValue = cv;
			return rid;
		}

		/// <summary>
		/// Depends only on the seed; the lookups cover each of its four bytes.
		/// </summary>
		public static byte ComputeControlValue(int seed)
		{
			return (byte) (s_forward[(seed) & 0xFF] ^ s_reverse[(seed >> 8) & 0xFF] ^ s_forward[(seed >> 16) & 0xFF] ^ s_reverse[(seed >> 24) & 0xFF]);
		}

		/// <summary>
		/// The salt is the seed little-endian followed by those bytes reversed and inverted, e.g.
		/// seed 0x01020304 gives 04 03 02 01 FE FD FC FB. Rfc2898DeriveBytes rejects salts shorter
		/// than 8 bytes. Changing the salt layout, iterations or hash changes every code.
		/// </summary>
		private static byte[] GetPukSeededDeriveKey(string password, int seed, int keyBytes)
		{
			byte[] salt = new byte[8];
			salt[0] = (byte) (seed);
			salt[1] = (byte) (seed >> 8);
			salt[2] = (byte) (seed >> 16);
			salt[3] = (byte) (seed >> 24);
			salt[4] = (byte) (salt[3] ^ 0xFF);
			salt[5] = (byte) (salt[2] ^ 0xFF);
			salt[6] = (byte) (salt[1] ^ 0xFF);
			salt[7] = (byte) (salt[0] ^ 0xFF);
			using (var rgb = new Rfc2898DeriveBytes(password, salt, SEEDED_PUK_HMAC_ITERATIONS))
			{
				return rgb.GetBytes(keyBytes);
			}
		}

		// Cryptographically weak but slowing down reverse engineering by optimizing compilers
		private static void XorKey(byte[] bytes, byte[] key, int p)
		{
			bytes[0] ^= key[p];
			bytes[1] ^= key[p + 1];
			bytes[2] ^= key[p + 2];
			bytes[3] ^= key[p + 3];
		}

		private static void ScrambleKey(byte[] bytes, int shift)
		{
			for (int i = 0; i < bytes.Length; ++i)
			{
				// s_reverse must stay the exact inverse permutation of s_forward, or UnscrambleKey
				// stops restoring these bytes.
				bytes[i] = s_forward[(bytes[i] + shift) & 0xFF];
			}
		}

		private static void UnscrambleKey(byte[] bytes, int shift)
		{
			for (int i = 0; i < bytes.Length; ++i)
			{
				// The cast to byte wraps the subtraction modulo 256, undoing the masked addition
				// in ScrambleKey.
				bytes[i] = (byte) (s_reverse[bytes[i]] - shift);
			}
		}

		private static void LeftShift(byte[] bytes, int shift)
		{
			int shiftRight = 8 - shift;

			byte newB0 = (byte) ((bytes[0] << shift) | (bytes[1] >> shiftRight));
			byte newB1 = (byte) ((bytes[1] << shift) | (bytes[2] >> shiftRight));
			byte newB2 = (byte) ((bytes[2] << shift) | (bytes[3] >> shiftRight));
			byte newB3 = (byte) ((bytes[3] << shift) | (bytes[0] >> shiftRight));

			bytes[0] = newB0;
			bytes[1] = newB1;
			bytes[2] = newB2;
			bytes[3] = newB3;
		}

		private static void RightShift(byte[] bytes, int shift)
		{
			int shiftLeft = 8 - shift;

			byte newB0 = (byte) ((bytes[0] >> shift) | (bytes[3] << shiftLeft));
			byte newB1 = (byte) ((bytes[1] >> shift) | (bytes[0] << shiftLeft));
			byte newB2 = (byte) ((bytes[2] >> shift) | (bytes[1] << shiftLeft));
			byte newB3 = (byte) ((bytes[3] >> shift) | (bytes[2] << shiftLeft));

			bytes[0] = newB0;
			bytes[1] = newB1;
			bytes[2] = newB2;
			bytes[3] = newB3;
		}

		/// <summary>
		/// Only the low 24 bits of value are kept, in slots 0, 2 and 3, with the control value in
		/// slot 1.
		/// </summary>
		private static byte[] BufferPackWithSeed(int value, byte cv)
		{
			return
			[
				(byte) (value),
                 cv,
				(byte) (value >> 8),
				(byte) (value >> 16),
			];
		}

		private static void BufferUnpackWithSeed(byte[] bytes, out int value, out byte cv)
		{
			cv = bytes[1];
			value = bytes[0] | (bytes[2] << 8) | (bytes[3] << 16);
		}

		static readonly byte[] s_forward = [
			0x12, 0xA7, 0x0A, 0x97, 0xE1, 0x8E, 0x7B, 0x78, 0xCA, 0xE0, 0x94, 0x43, 0x2C, 0x08, 0xC9, 0x2F,
			0xFE, 0x68, 0xBB, 0xD1, 0x70, 0xA4, 0x2B, 0xBA, 0x8B, 0x2A, 0x4C, 0xDA, 0x52, 0xB0, 0x0B, 0xCB,
			0xC0, 0x82, 0x76, 0xA6, 0xE4, 0x47, 0xD6, 0xC3, 0x17, 0x18, 0xF3, 0xEB, 0x60, 0xEC, 0x80, 0xB6,
			0xB5, 0x1A, 0xE3, 0xB9, 0x4D, 0x07, 0xED, 0xAC, 0xE5, 0x1B, 0xE2, 0x50, 0x7E, 0x61, 0x72, 0xA3,
			0x13, 0x30, 0x8C, 0x5F, 0xF9, 0x34, 0x35, 0x57, 0x21, 0xB7, 0x4E, 0xD8, 0xC8, 0x59, 0xF0, 0x37,
			0x48, 0x8A, 0x54, 0x5B, 0xE7, 0x06, 0x24, 0x46, 0xB2, 0x25, 0xEE, 0x03, 0x99, 0xE8, 0x51, 0x63,
			0x79, 0x41, 0xE6, 0xDB, 0xF7, 0xCC, 0x0E, 0x9D, 0x85, 0x86, 0x3B, 0xC5, 0x3C, 0xDD, 0xA9, 0xAB,
			0x16, 0xFC, 0xD9, 0x9B, 0xD7, 0x56, 0xA5, 0x8F, 0xA1, 0x05, 0xCE, 0xDE, 0xA2, 0x7C, 0xFB, 0x91,
			0x40, 0xCF, 0x1F, 0xEF, 0x5C, 0x10, 0x45, 0xBE, 0x83, 0xFA, 0xCD, 0xB1, 0x0C, 0x81, 0xD3, 0xAF,
			0xA0, 0xAA, 0x23, 0x3F, 0x28, 0xC6, 0x1D, 0x27, 0x38, 0x58, 0x89, 0x0D, 0xEA, 0xF1, 0x04, 0x09,
			0xC1, 0x5A, 0x53, 0x66, 0x6E, 0x4B, 0x26, 0xD2, 0x9C, 0x42, 0x55, 0xFF, 0x6F, 0x2E, 0x9E, 0x1E,
			0x93, 0x92, 0x98, 0x44, 0x64, 0x7F, 0xD4, 0x20, 0xBF, 0xDC, 0x00, 0x3A, 0x6D, 0x65, 0xB4, 0x62,
			0x84, 0x95, 0x75, 0x3E, 0x9A, 0xBC, 0x7A, 0x4A, 0x14, 0xDF, 0x3D, 0x0F, 0x01, 0x4F, 0xB3, 0x19,
			0xF8, 0xC2, 0x6A, 0xF2, 0x15, 0x11, 0x22, 0xC7, 0x96, 0x31, 0xAD, 0x69, 0x36, 0x39, 0xBD, 0xC4,
			0x88, 0x77, 0xAE, 0x67, 0x5D, 0xF6, 0x32, 0x90, 0xF5, 0xD0, 0x5E, 0x8D, 0x1C, 0xB8, 0xFD, 0x2D,
			0x74, 0x87, 0x6C, 0xD5, 0xA8, 0x33, 0x71, 0xE9, 0x9F, 0x02, 0x49, 0xF4, 0x73, 0x6B, 0x29, 0x7D];

		static readonly byte[] s_reverse = [
			0xBA, 0xCC, 0xF9, 0x5B, 0x9E, 0x79, 0x55, 0x35, 0x0D, 0x9F, 0x02, 0x1E, 0x8C, 0x9B, 0x66, 0xCB,
			0x85, 0xD5, 0x00, 0x40, 0xC8, 0xD4, 0x70, 0x28, 0x29, 0xCF, 0x31, 0x39, 0xEC, 0x96, 0xAF, 0x82,
			0xB7, 0x48, 0xD6, 0x92, 0x56, 0x59, 0xA6, 0x97, 0x94, 0xFE, 0x19, 0x16, 0x0C, 0xEF, 0xAD, 0x0F,
			0x41, 0xD9, 0xE6, 0xF5, 0x45, 0x46, 0xDC, 0x4F, 0x98, 0xDD, 0xBB, 0x6A, 0x6C, 0xCA, 0xC3, 0x93,
			0x80, 0x61, 0xA9, 0x0B, 0xB3, 0x86, 0x57, 0x25, 0x50, 0xFA, 0xC7, 0xA5, 0x1A, 0x34, 0x4A, 0xCD,
			0x3B, 0x5E, 0x1C, 0xA2, 0x52, 0xAA, 0x75, 0x47, 0x99, 0x4D, 0xA1, 0x53, 0x84, 0xE4, 0xEA, 0x43,
			0x2C, 0x3D, 0xBF, 0x5F, 0xB4, 0xBD, 0xA3, 0xE3, 0x11, 0xDB, 0xD2, 0xFD, 0xF2, 0xBC, 0xA4, 0xAC,
			0x14, 0xF6, 0x3E, 0xFC, 0xF0, 0xC2, 0x22, 0xE1, 0x07, 0x60, 0xC6, 0x06, 0x7D, 0xFF, 0x3C, 0xB5,
			0x2E, 0x8D, 0x21, 0x88, 0xC0, 0x68, 0x69, 0xF1, 0xE0, 0x9A, 0x51, 0x18, 0x42, 0xEB, 0x05, 0x77,
			0xE7, 0x7F, 0xB1, 0xB0, 0x0A, 0xC1, 0xD8, 0x03, 0xB2, 0x5C, 0xC4, 0x73, 0xA8, 0x67, 0xAE, 0xF8,
			0x90, 0x78, 0x7C, 0x3F, 0x15, 0x76, 0x23, 0x01, 0xF4, 0x6E, 0x91, 0x6F, 0x37, 0xDA, 0xE2, 0x8F,
			0x1D, 0x8B, 0x58, 0xCE, 0xBE, 0x30, 0x2F, 0x49, 0xED, 0x33, 0x17, 0x12, 0xC5, 0xDE, 0x87, 0xB8,
			0x20, 0xA0, 0xD1, 0x27, 0xDF, 0x6B, 0x95, 0xD7, 0x4C, 0x0E, 0x08, 0x1F, 0x65, 0x8A, 0x7A, 0x81,
			0xE9, 0x13, 0xA7, 0x8E, 0xB6, 0xF3, 0x26, 0x74, 0x4B, 0x72, 0x1B, 0x63, 0xB9, 0x6D, 0x7B, 0xC9,
			0x09, 0x04, 0x3A, 0x32, 0x24, 0x38, 0x62, 0x54, 0x5D, 0xF7, 0x9C, 0x2B, 0x2D, 0x36, 0x5A, 0x83,
			0x4E, 0x9D, 0xD3, 0x2A, 0xFB, 0xE8, 0xE5, 0x64, 0xD0, 0x44, 0x89, 0x7E, 0x71, 0xEE, 0x10, 0xAB];
	}

}

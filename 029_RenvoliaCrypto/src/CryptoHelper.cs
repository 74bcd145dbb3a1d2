using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Crypto
{
	using Renvolia.Diagnostics.Contracts;

	public static class CryptoHelper
	{
		/// <summary>
		/// Strict UTF-8 that writes no byte order mark and throws on invalid input, such as a lone
		/// surrogate, instead of replacing it.
		/// </summary>
		public static readonly UTF8Encoding SecureUtf8Encoding = new UTF8Encoding(false, true);

		private const byte PASSWORD_HASH_HEADER = 0x78;

		/// <summary>
		/// In bits: 16 bytes of salt.
		/// </summary>
		private const int SALT_SIZE = 128;

		/// <summary>
		/// In bits: a 32-byte derived key.
		/// </summary>
		private const int SUBKEY_SIZE = 256;

		private const string DEFAULT_HASH_ALG = nameof(HashAlgorithmName.SHA1); // http://security.stackexchange.com/a/83398/74833

		/// <summary>Maximum number of key derivation iterations (rounds)</summary>
		private const int MAX_ITERATIONS = (1 << 20);

		/// <summary>Checks whether two strings are equal, in constant time.</summary>
		/// <param name="bufA"></param>
		/// <param name="bufB"></param>
		/// <returns>Returns <see langword="true" /> if the two strings are identicals, in constant time.</returns>
		/// <remarks>The comparison will be constant time if the two strings have the same value, or the same length. In all other cases, the comparison time may be made non-constant time.</remarks>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)] // to prevent JIT from skipping when result is discarded
		public static bool AreEqualConstantTime(string bufA, string bufB)
		{
			// A null on either side is never equal, even when both are null.
			if (object.ReferenceEquals(bufA, null) || object.ReferenceEquals(bufB, null))
			{ // either one is null
				return false;
			}

			return AreEqualConstantTime(bufA.AsSpan(), bufB.AsSpan());

		}


		/// <summary>Checks whether two spans are equal, in constant time.</summary>
		/// <param name="bufA"></param>
		/// <param name="bufB"></param>
		/// <returns>Returns <see langword="true" /> if the two spans are identicals, in constant time.</returns>
		/// <remarks>The comparison will be constant time if the two strings have the same value, or the same length. In all other cases, the comparison time may be made non-constant time.</remarks>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)] // to prevent JIT from skipping when result is discarded
		public static bool AreEqualConstantTime(ReadOnlySpan<char> bufA, ReadOnlySpan<char> bufB)
		{
			// The early return reveals whether the lengths match, but not where the contents
			// differ.
			if (bufA.Length != bufB.Length)
			{ // different length => oh well
				return false;
			}

			// so we compare the strings (which have the same length) in constant time
			bool same = true;
			for (int i = 0; i < bufA.Length; i++)
			{
				same &= (bufA[i] == bufB[i]); // no JNZ used here, we keep going no matter what!
			}
			return same;
		}

		/// <summary>Checks whether two buffers are equal, in constant time.</summary>
		/// <param name="bufA"></param>
		/// <param name="bufB"></param>
		/// <returns>Returns <see langword="true" /> if the two buffers are identicals, in constant time.</returns>
		/// <remarks>The comparison will be constant time if the two byte arrays have the same value, or the same length. In all other cases, the comparison time may be made non-constant time.</remarks>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)] // to prevent JIT from skipping when result is discarded
		public static bool AreEqualConstantTime(byte[] bufA, byte[] bufB)
		{
			if (object.ReferenceEquals(bufA, null) || object.ReferenceEquals(bufB, null))
			{ // either one is null
				return false;
			}

			if (bufA.Length != bufB.Length)
			{ // different length => oh well
				return false;
			}

			// so we compare the byte arrays (which have the same length) in constant time
			bool same = true;
			for (int i = 0; i < bufA.Length; i++)
			{
				same &= (bufA[i] == bufB[i]); // no JNZ used here, we keep going no matter what!
			}
			return same;
		}

		/// <summary>Checks whether two buffers are equal, in constant time.</summary>
		/// <param name="bufA"></param>
		/// <param name="bufB"></param>
		public static bool AreEqualConstantTime(Slice bufA, Slice bufB)
		{
			// Compares only the window of each slice, through the offset/count overload.
			return AreEqualConstantTime(bufA.Array, bufA.Offset, bufA.Count, bufB.Array, bufB.Offset, bufB.Count);
		}

		/// <summary>Checks whether two buffers are equal, in constant time.</summary>
		/// <returns>Returns <see langword="true" /> if the two buffers are identicals, in constant time.</returns>
		/// <remarks>The comparison will be constant time if the two byte arrays have the same length. In all other cases, the comparison time may be made non-constant time.</remarks>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)] // to prevent JIT from skipping when result is discarded
		public static bool AreEqualConstantTime(byte[] bufA, int offsetA, int countA, byte[] bufB, int offsetB, int countB)
		{
			// offset + count must lie within each array, otherwise indexing throws partway
			// through.
			if (countA != countB)
			{ // different length => oh well
				return false;
			}

			bool same = true;
			for (int i = 0; i < countA; i++)
			{
				same &= (bufA[offsetA + i] == bufB[offsetB + i]); // no JNZ used here, we keep going no matter what!
			}
			return same;
		}

		/// <summary>
		/// Unsalted SHA-256 of the strict UTF-8 bytes, Base64Url-encoded.
		/// </summary>
		public static string Hash(string value)
		{
			Contract.NotNull(value, nameof(value));

			// Create a SHA256 from CryptoManaged.
			byte[] bytValue = CryptoHelper.SecureUtf8Encoding.GetBytes(value);

			using (var sha256 = Renvolia.Security.Cryptography.HashAlgorithmHelper.CreateSha256())
			{
				bytValue = sha256.ComputeHash(bytValue);
			}

			return Renvolia.Serialization.Base64Encoding.ToBase64UrlString(bytValue);
		}

		/// <summary>
		/// HashSize is in bits, e.g. SHA-256 reports 256, which gives 32.
		/// </summary>
		public static int GetDigestSizeInBytes(this HashAlgorithm hashAlgorithm)
		{
			return hashAlgorithm.HashSize / 8;
		}


		public static int GetBlockSizeInBytes(this SymmetricAlgorithm symmetricAlgorithm)
		{
			return symmetricAlgorithm.BlockSize / 8;
		}

		/// <summary>
		/// Packed layout before Base64Url: a header byte, iterations as 4 bytes at offset 1, the
		/// salt, then the key. With the defaults that is 1 + 4 + 16 + 32 = 53 bytes. Sizes and
		/// algorithm are not stored, so verification must pass the same values.
		/// </summary>
		public static string HashPassword(string password, int iterations, int saltSizeBits = SALT_SIZE, int keySizeBits = SUBKEY_SIZE, string hashAlgorithmName = DEFAULT_HASH_ALG)
		{
			Contract.Requires(((saltSizeBits & 0x7) == 0), "Salt size (in bits) must be a multiple of 8", "(saltSizeBits & 7) == 0");
			Contract.Requires(((keySizeBits & 0x7) == 0), "Key size (in bits) must be a multiple of 8", "(keySizeBits & 7) == 0");

			// how many bytes do we need?
			int saltSizeBytes = saltSizeBits / 8;
			int keySizeBytes = keySizeBits / 8;

			var hashAlgName = new HashAlgorithmName(hashAlgorithmName ?? DEFAULT_HASH_ALG);

			// generate salt and derive key

			byte[] salt, key;
			// This constructor generates a random salt of saltSizeBytes.
			using (var rfc2898 = new Rfc2898DeriveBytes(password, saltSizeBytes, iterations, hashAlgName))
			{
				salt = rfc2898.Salt;
				key = rfc2898.GetBytes(keySizeBytes);
			}
			Contract.Assert(salt != null && salt.Length == saltSizeBytes, "Invalid SALT buffer length", "salt?.Length == saltSizeBytes");
			Contract.Assert(key != null && key.Length == keySizeBytes, "Invalid SUBKEY buffer length", "key?.Length == keySizeBytes");

			// checked makes an overflowing total size throw instead of wrapping.
			byte[] packed = new byte[checked(5 /* HEADER + ITERATIONS */ + saltSizeBytes + keySizeBytes)];

			// write header
			packed[0] = PASSWORD_HASH_HEADER;
			// write iterations
			BitFlobuler.WriteInt32(packed, 1, iterations);
			// write salt
			Buffer.BlockCopy(salt, 0, packed, 5, saltSizeBytes);
			// write key
			Buffer.BlockCopy(key, 0, packed, 5 + saltSizeBytes, keySizeBytes);

			// convert to Base64 strings
			string res = Renvolia.Serialization.Base64Encoding.ToBase64UrlString(packed);

			// clear sensitive data from memory
			Array.Clear(packed, 0, packed.Length);

			return res;
		}

		public static (bool Match, int? Iterations) VerifyHashedPassword(string hashedPassword, string password, int saltSizeBits = SALT_SIZE, int keySizeBits = SUBKEY_SIZE, string hashAlgorithmName = DEFAULT_HASH_ALG)
		{
			Contract.NotNull(hashedPassword, nameof(hashedPassword));
			Contract.NotNull(password, nameof(password));
			Contract.Requires(((saltSizeBits & 0x7) == 0), "Salt size (in bits) must be a multiple of 8", "(saltSizeBits & 7) == 0");
			Contract.Requires(((keySizeBits & 0x7) == 0), "Key size (in bits) must be a multiple of 8", "(keySizeBits & 7) == 0");

			// how many bytes do we need?
			int saltSizeBytes = saltSizeBits / 8;
			int keySizeBytes = keySizeBits / 8;

			var hashAlgName = new HashAlgorithmName(hashAlgorithmName ?? DEFAULT_HASH_ALG);

			byte[] packed = Renvolia.Serialization.Base64Encoding.FromBase64UrlString(hashedPassword);
			// The length is checked against the sizes passed in, so mismatched parameters fail as
			// no match. A null iteration count marks malformed input.
			if (packed.Length != checked(5 /* HEADER + ITERATIONS */ + saltSizeBytes + keySizeBytes) || packed[0] != PASSWORD_HASH_HEADER)
			{ // no match!
				return (false, default(int?));
			}

			int iterations = BitFlobuler.ToInt32(packed, 1);
			// Bounds the stored count before deriving, so a stored value cannot demand more than
			// MAX_ITERATIONS rounds. The count is still returned to the caller.
			if (iterations <= 0 || iterations > MAX_ITERATIONS)
			{
				return (false, iterations);
			}

			// extract salt
			var salt = new byte[saltSizeBytes];
			Buffer.BlockCopy(packed, 5, salt, 0, saltSizeBytes);

			// extract expected key
			var expected = new byte[keySizeBytes];
			Buffer.BlockCopy(packed, 5 + saltSizeBytes, expected, 0, keySizeBytes);

			// re-create derived key
			byte[] actual;
			using (var rfc2898 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgName))
			{
				actual = rfc2898.GetBytes(keySizeBytes);
			}

			// compare
			bool same = AreEqualConstantTime(actual, expected);

			// clear sensitive data from memory
			Array.Clear(salt, 0, salt.Length);
			Array.Clear(actual, 0, actual.Length);

			return (same, iterations);
		}

		/// <summary>
		/// Overwrites every byte with 'X'. The closing volatile write keeps the fill from being
		/// treated as dead stores.
		/// </summary>
		public static void Destroy(byte[] buffer)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				buffer[i] = (byte) 'X';
			}
			if (buffer.Length > 0)
			{
				Volatile.Write(ref buffer[0], (byte) 'X');
			}
		}

		public static void Clear(byte[] buffer)
		{
			Array.Clear(buffer, 0, buffer.Length);
		}
	}
}

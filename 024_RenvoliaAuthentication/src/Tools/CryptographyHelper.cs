namespace Renvolia.Authentication.Tools
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;

	public class CryptographyHelper
	{
		private const string CRYPTO_KEY_HASH_ALGORITHM = @"SHA1";
		private const int CRYPTO_KEY_ITERATIONS = 203;
		private const int CRYPTO_KEY_SIZE_IN_BITS = 256;
		private const int CRYPTO_BLOCK_SIZE_IN_BITS = 128;

		public const string CRYPTO_KEY = "crypto_key";
		public const string CRYPTO_FAILED = "crypto_failed";

		public const string CRYPTO_DEFAULT_KEY_SALT = "SqlCardAuthority";
		public const string CRYPTO_DEFAULT_CARD_SALT = "$CardId$";
		public const string CRYPTO_ENCODED_PREFIX = "¤X¤";

		public static SymmetricAlgorithm BuildAesFromKeyAndIV(Tuple<byte[], byte[]> key)
		{
			var aes = Aes.Create();
			aes.KeySize = CRYPTO_KEY_SIZE_IN_BITS;
			aes.BlockSize = CRYPTO_BLOCK_SIZE_IN_BITS;
			aes.Mode = CipherMode.CBC; // https://blog.mozilla.org/warner/2011/11/29/security-notes-on-allmydata-least-authority-filesystem/
			aes.Key = key.Item1;
			aes.IV = key.Item2;
			return aes;
		}

		public static Tuple<byte[], byte[]> InitializePrivateDbKey(string keyPassword, string keySalt)
		{
			Contract.NotNull(keyPassword, "keyPassword");
			Contract.NotNull(keySalt, "keySalt");

			byte[] pass = !string.IsNullOrEmpty(keyPassword) ? Encoding.UTF8.GetBytes(keyPassword) : null;
			if (pass == null || pass.Length == 0) return null;

			byte[] salt = !string.IsNullOrEmpty(keySalt) ? Encoding.UTF8.GetBytes(keySalt) : null;
			if (salt == null || salt.Length == 0) return null;

			// https://en.wikipedia.org/wiki/PBKDF2: Iteration count Recommendations by Meet in the Middle? http://ieeexplore.ieee.org/xpl/articleDetails.jsp?arnumber=5951268 : At least 1,000 times for any purpose and likely should be much higher.
			// https://www.djangoproject.com/weblog/2013/sep/15/security/: ... Django 1.6 increases the default number of PBKDF2 iterations by 33% to 150,000.
			// http://security.stackexchange.com/questions/3959/recommended-of-iterations-when-using-pkbdf2-sha256 : if you want to target mobile devices, keep it as low as 1000. Otherwise, there is no reason not to use at least 10,000. As Atlas mentions in the comments, there is a tradeoff here that has to do with protecting your user's passwords (high iteration counts) and protecting your service from a DOS (low iteration counts). I would use speed as a tiebreaker.

			using (var pdb = new PasswordDeriveBytes(pass, salt, CRYPTO_KEY_HASH_ALGORITHM, CRYPTO_KEY_ITERATIONS))
			{
				// Derive the new bytes
				byte[] key = pdb.GetBytes(CRYPTO_KEY_SIZE_IN_BITS >> 3);
				byte[] iv = pdb.GetBytes(CRYPTO_BLOCK_SIZE_IN_BITS >> 3);
				return Tuple.Create(key, iv);
			}
		}

		public static string EncryptCardId(string clearTextCardId, string dataSalt, Func<SymmetricAlgorithm> keyGenerator)
		{
			using (var crypto = keyGenerator())
			{
				if (crypto == null) throw new InvalidOperationException("Cannot encrypt Card ID because the private crypto is missing");

				var clearBytes = Encoding.UTF8.GetBytes(clearTextCardId);

				if (!string.IsNullOrEmpty(dataSalt))
				{
					var saltBytes = Encoding.UTF8.GetBytes(dataSalt);
					var tmp = new byte[saltBytes.Length + clearBytes.Length];
					Buffer.BlockCopy(saltBytes, 0, tmp, 0, saltBytes.Length);
					Array.Clear(saltBytes, 0, saltBytes.Length);
					Buffer.BlockCopy(clearBytes, 0, tmp, saltBytes.Length, clearBytes.Length);
					Array.Clear(clearBytes, 0, clearBytes.Length);
					clearBytes = tmp;
				}

				using (var encryptor = crypto.CreateEncryptor(crypto.Key, crypto.IV))
				{
					// https://www.reddit.com/r/crypto/comments/3afsqo/why_would_anyone_ever_use_cbc_mode/ : When you need to define a protocol (IPsec), always use CBC mode. BUT decrypt should preserve order! https://tools.ietf.org/html/rfc3602 #2.4 : CBC encryption is known to be susceptible to malleability attacks. Accordingly, CBC-mode ESP implementations MUST use a strong integrity function that cannot be easily defeated, and the recipient of a packet should check the integrity function before decrypting the packet's ciphertext.

					var cryptedBytes = encryptor.TransformFinalBlock(clearBytes, 0, clearBytes.Length);
					Array.Clear(clearBytes, 0, clearBytes.Length);

					var dbCardId = CRYPTO_ENCODED_PREFIX + Convert.ToBase64String(cryptedBytes);

					return dbCardId;
				}
			}
		}

		public static string DecryptCardId(string encodedDbValue, string dataSalt, Func<SymmetricAlgorithm> keyGenerator, bool mustBeEncrypted = false)
		{
			if (!encodedDbValue.StartsWith(CRYPTO_ENCODED_PREFIX, StringComparison.Ordinal))
			{
				if (mustBeEncrypted)
				{
					throw new CryptographicException("The specified Card ID does not seem to be encrypted and cannot be accepted. Please ensure that the content of the database is encrypted!");
				}
				return encodedDbValue;
			}

			using (var crypto = keyGenerator())
			{
				if (crypto == null) throw new InvalidOperationException("Cannot encrypt Card ID because the private crypto is missing");

				var buffer = Convert.FromBase64String(encodedDbValue.Substring(CRYPTO_ENCODED_PREFIX.Length));
				var saltBytes = !string.IsNullOrEmpty(dataSalt) ? Encoding.UTF8.GetBytes(dataSalt) : null;

				using (var decryptor = crypto.CreateDecryptor(crypto.Key, crypto.IV))
				{
					var tmp = decryptor.TransformFinalBlock(buffer, 0, buffer.Length);
					int p = 0;
					if (saltBytes != null && saltBytes.Length > 0)
					{
						if (!tmp.AsSlice(0, saltBytes.Length).Equals(saltBytes.AsSlice()))
						{
							throw new CryptographicException("Message hash incorrect.");
						}
						p = saltBytes.Length;
					}

					string clearCardId = Encoding.UTF8.GetString(tmp, p, tmp.Length - p);

					return clearCardId;
				}
			}
		}
	}
}

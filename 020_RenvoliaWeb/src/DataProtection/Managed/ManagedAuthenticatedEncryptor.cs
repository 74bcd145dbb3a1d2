/*
 * Implements encrypt-then-MAC. The constructor derives a cipher key and a hash key from the master
 * key with an HMACSHA256 counter construction. Encrypt uses a fresh random IV with CBC and PKCS7,
 * computes a keyed hash over the additional data and then over IV plus cipher text, and writes IV,
 * cipher text and tag in that order. Decrypt checks the length, recomputes and compares the tag,
 * and only then decrypts.
 */
namespace Renvolia.Web.DataProtection.Managed
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using Renvolia.Memory;

	/// <summary>Encrypt-then-MAC: IV, cipher text in CBC mode, then a keyed hash of the additional data, the IV and the cipher text</summary>
	/// <remarks>The keys of the cipher and of the hash are both derived from the master key.</remarks>
	internal sealed class ManagedAuthenticatedEncryptor : IAuthenticatedEncryptor
	{
		private readonly ManagedAuthenticatedEncryptionSettings m_settings;
		private readonly byte[] m_encryptionKey;
		private readonly byte[] m_validationKey;

		public ManagedAuthenticatedEncryptor(ManagedAuthenticatedEncryptionSettings settings, Secret masterKey)
		{
			m_settings = settings;
			var master = masterKey.GetBytes();
			using (var kdf = new HMACSHA256(master))
			{
				// The key size is in bits, so 256 gives a 32-byte key; the distinct labels keep
				// the two derived keys different.
				m_encryptionKey = Derive(kdf, "encryption", settings.EncryptionAlgorithmKeySize / 8);
				// Always 32 bytes, whichever validation algorithm the settings name.
				m_validationKey = Derive(kdf, "validation", 32);
			}
		}

		private static byte[] Derive(HMAC kdf, string label, int length)
		{
			var key = new byte[length];
			int written = 0;
			// Each block is the HMAC of "label:counter" with counter from 1; with 32-byte
			// HMACSHA256 blocks, a 32-byte key takes all of "encryption:1", while a 40-byte key
			// takes 32 bytes from block 1 and 8 from block 2.
			for (int counter = 1; written < length; counter++)
			{
				var block = kdf.ComputeHash(Encoding.ASCII.GetBytes(label + ":" + counter.ToString()));
				int n = Math.Min(block.Length, length - written);
				Buffer.BlockCopy(block, 0, key, written, n);
				written += n;
			}
			return key;
		}

		private static T CreateAlgorithm<T>(Type type) where T : class
		{
			// abstract types (Aes, ...) are created through their static factory
			var instance = type.IsAbstract ? type.GetMethod("Create", Type.EmptyTypes)?.Invoke(null, null) : Activator.CreateInstance(type);
			// A type that cannot be created, or is not of the requested base type, ends here as
			// InvalidOperationException.
			return instance as T ?? throw new InvalidOperationException("Cannot create an algorithm of type " + type.Name);
		}

		private SymmetricAlgorithm CreateCipher()
		{
			var cipher = CreateAlgorithm<SymmetricAlgorithm>(m_settings.EncryptionAlgorithmType);
			cipher.KeySize = m_settings.EncryptionAlgorithmKeySize;
			cipher.Key = m_encryptionKey;
			cipher.Mode = CipherMode.CBC;
			// PKCS7 always adds padding, so the cipher text is a whole number of blocks and at
			// least one; a 16-byte plain text under AES gives 32 bytes.
			cipher.Padding = PaddingMode.PKCS7;
			return cipher;
		}

		private byte[] ComputeMac(Slice additionalData, byte[] buffer, int offset, int count)
		{
			using (var mac = CreateAlgorithm<KeyedHashAlgorithm>(m_settings.ValidationAlgorithmType))
			{
				mac.Key = m_validationKey;
				var aad = additionalData.GetBytesOrEmpty();
				// The additional data is hashed before the body, so the tag binds the payload to
				// its purpose; decrypting with different additional data fails the tag check.
				mac.TransformBlock(aad, 0, aad.Length, null, 0);
				mac.TransformFinalBlock(buffer, offset, count);
				return mac.Hash;
			}
		}

		public int Encrypt(ref SliceWriter output, Slice plaintext, Slice additionalAuthenticatedData, int paddingAfter = 0)
		{
			byte[] iv, cipherText;
			using (var cipher = CreateCipher())
			{
				// A new random IV on each call makes equal plain texts encrypt to different
				// outputs.
				cipher.GenerateIV();
				iv = cipher.IV;
				using (var encryptor = cipher.CreateEncryptor())
				{
					var data = plaintext.GetBytesOrEmpty();
					cipherText = encryptor.TransformFinalBlock(data, 0, data.Length);
				}
			}

			var body = new byte[iv.Length + cipherText.Length];
			Buffer.BlockCopy(iv, 0, body, 0, iv.Length);
			Buffer.BlockCopy(cipherText, 0, body, iv.Length, cipherText.Length);
			var tag = ComputeMac(additionalAuthenticatedData, body, 0, body.Length);

			// Room for paddingAfter is reserved but not written; the return value counts only body
			// and tag.
			output.EnsureBytes(body.Length + tag.Length + paddingAfter);
			output.WriteBytes(body);
			output.WriteBytes(tag);
			return body.Length + tag.Length;
		}

		public int Decrypt(ref SliceWriter output, Slice ciphertext, Slice additionalAuthenticatedData)
		{
			var data = ciphertext.GetBytesOrEmpty();
			int blockSize, tagSize;
			using (var cipher = CreateCipher()) blockSize = cipher.BlockSize / 8;
			using (var mac = CreateAlgorithm<KeyedHashAlgorithm>(m_settings.ValidationAlgorithmType)) tagSize = mac.HashSize / 8;
			// The minimum is IV, one cipher block and the tag: with AES and HMACSHA256 that is 16
			// + 16 + 32 = 64 bytes.
			if (data.Length < blockSize + blockSize + tagSize) throw new CryptographicException("The payload is too short.");

			int bodyLength = data.Length - tagSize;
			var expected = ComputeMac(additionalAuthenticatedData, data, 0, bodyLength);
			// constant time comparison
			int diff = 0;
			// Every byte is compared before deciding, so the time taken does not depend on where
			// the first mismatch lies.
			for (int i = 0; i < tagSize; i++) diff |= expected[i] ^ data[bodyLength + i];
			// The tag is checked before any decryption, so altered bytes never reach the CBC
			// decryptor or its padding check.
			if (diff != 0) throw new CryptographicException("The payload was not authenticated.");

			byte[] plainText;
			using (var cipher = CreateCipher())
			{
				var iv = new byte[blockSize];
				Buffer.BlockCopy(data, 0, iv, 0, blockSize);
				cipher.IV = iv;
				using (var decryptor = cipher.CreateDecryptor())
				{
					// Decrypts only the bytes between the IV and the tag.
					plainText = decryptor.TransformFinalBlock(data, blockSize, bodyLength - blockSize);
				}
			}
			output.WriteBytes(plainText);
			return plainText.Length;
		}
	}

}

/*
 * Wraps an authenticated encryptor so byte slices can be protected and unprotected under a purpose
 * string. Protect writes a two-byte marker and then the encryptor's output, and Unprotect checks
 * that marker before decrypting the rest. The class also acts as its own provider, so child
 * protectors share the encryptor and extend the purpose.
 */
namespace Renvolia.Web.Hosting.DataProtection
{
	using System;
	using System.Collections.Concurrent;
	using System.Security.Cryptography;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Web.DataProtection;
	using Renvolia.Web.DataProtection.Managed;

	public class WatchdocDataProtector : Renvolia.Crypto.IDataProtector, Renvolia.Crypto.IDataProtectionProvider
	{
		public string Purpose { get; }

		public IAuthenticatedEncryptor Encryptor { get; }

		private Slice PurposeBytes { get; }

		public WatchdocDataProtector(IAuthenticatedEncryptor encryptor, string? purpose = null)
		{
			Contract.NotNull(encryptor);
			this.Encryptor = encryptor;
			this.Purpose = purpose ?? string.Empty;
			// The purpose bytes are handed to both Encrypt and Decrypt, so both sides must use the
			// same purpose string.
			this.PurposeBytes = Slice.FromStringUtf8(this.Purpose);
		}

		public static WatchdocDataProtector Create(IAuthenticatedEncryptorDescriptor descriptor, string? purpose = null)
		{
			Contract.NotNull(descriptor);
			return new WatchdocDataProtector(descriptor.CreateEncryptorInstance(), purpose);
		}

		public static WatchdocDataProtector Create(Slice password, string? purpose = null)
		{
			var descriptor = new ManagedAuthenticatedEncryptorDescriptor(new ManagedAuthenticatedEncryptionSettings
			{
				EncryptionAlgorithmType = typeof(Aes), // AES
				EncryptionAlgorithmKeySize = 256, // AES-256
				ValidationAlgorithmType = typeof(HMACSHA256), // HMAC-SHA256

			}, new Secret(password));

			return new WatchdocDataProtector(descriptor.CreateEncryptorInstance(), purpose);
		}

		public Renvolia.Crypto.IDataProtector CreateProtector(string purpose)
		{
			// Purposes chain with a semicolon: "a" then "b" gives "a;b", while an empty purpose
			// then "b" gives just "b".
			return new WatchdocDataProtector(this.Encryptor, this.Purpose.Length == 0 ? purpose : (this.Purpose + ";" + purpose));
		}

		public int Protect(ref SliceWriter output, Slice userData, int paddingAfter = 0)
		{
			// Empty input writes nothing and returns 0, matching Unprotect's empty case.
			if (userData.Count == 0) return 0;

			output.WriteBytes(0x53, 0x4D); // "SM"

			int dec = this.Encryptor.Encrypt(ref output, userData, this.PurposeBytes, paddingAfter);

			// The count covers the two marker bytes plus whatever the encryptor reported writing.
			return 2 + dec;
		}

		public int Unprotect(ref SliceWriter output, Slice protectedData)
		{
			if (protectedData.Count == 0) return 0;
			// Input shorter than 16 bytes is rejected before the header is read.
			if (protectedData.Count < 16) throw new FormatException("Invalid token.");

			var reader = protectedData.ToSliceReader();

			var header = reader.ReadBytes(2);
			if (header[0] != 0x53 || header[1] != 0x4D) // "SM"
				throw new FormatException("Invalid signature.");

			return this.Encryptor.Decrypt(ref output, reader.ReadToEnd(), this.PurposeBytes);
		}

	}
}

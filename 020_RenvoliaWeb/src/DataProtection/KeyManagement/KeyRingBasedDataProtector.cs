/*
 * Wraps data with the key ring's current default key and unwraps it with whichever key the data
 * names. Protected output is a 2-byte big-endian marker, the 16-byte key id, then the encryptor's
 * output, and the UTF-8 purpose is passed to every Encrypt and Decrypt call. Both directions fetch
 * the ring from the provider on each call, so a refreshed ring takes effect at once. The provider
 * class hands out protectors that share its key ring provider.
 */
using System;
using Renvolia.Crypto;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Tools;
namespace Renvolia.Web.DataProtection.KeyManagement
{
#pragma warning disable DX1014

	/// <summary>
	/// <see cref="IDataProtector"/> that will use the default key in the <see cref="IKeyRingProvider"/>.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Purpose={Purpose}")]
	public sealed class KeyRingBasedDataProtector : IDataProtector, IDataProtectionProvider
	{
		private const ushort MAGIC_HEADER = 0xFFF0;

		public string Purpose
		{
			get;
		}
		private IKeyRingProvider KeyRingProvider
		{
			get;
		}
		private Slice PurposeBytes
		{
			get;
		}
		/// <summary>
		/// Purpose bytes are encoded once here and reused by every Protect and Unprotect call.
		/// </summary>
		internal KeyRingBasedDataProtector(IKeyRingProvider keyRingProvider, string purpose)
		{
			this.KeyRingProvider = keyRingProvider;
			Purpose = purpose;
			PurposeBytes = Slice.FromStringUtf8(purpose);
		}
		public IDataProtector CreateProtector(string purpose)
		{
			// Child purposes are joined to the parent with ';': parent "orders" plus "v2" gives
			// "orders;v2", and with a null or empty parent the child purpose is used as is.
			if (!string.IsNullOrEmpty(Purpose))
			{
				purpose = Purpose + ";" + purpose;
			}
			return new KeyRingBasedDataProtector(KeyRingProvider, purpose);
		}
		/// <inheritdoc/>
		public int Protect(ref SliceWriter output, Slice userData, int paddingAfter = 0)
		{
			userData.EnsureSliceIsValid();
			// Empty input writes nothing, not even the header, and reports zero bytes.
			if (userData.Count == 0)
			{
				return 0;
			}
			IKeyRing currentKeyRing = KeyRingProvider.GetCurrentKeyRing();
			Guid defaultKeyId = currentKeyRing.DefaultKeyId;
			IAuthenticatedEncryptor defaultAuthenticatedEncryptor = currentKeyRing.DefaultAuthenticatedEncryptor;
			var num = output.Position;
			// HEADER = MAGIC(2) + KEYID(16)
			output.WriteFixed16BE(0xFFF0);
			var keyIdSpan = output.Allocate(16);
			BitFlobuler.WriteGuid(keyIdSpan.Array, keyIdSpan.Offset, defaultKeyId);
			defaultAuthenticatedEncryptor.Encrypt(ref output, userData, this.PurposeBytes);
			// The count covers header and ciphertext, measured from where the writer stood on
			// entry.
			return output.Position - num;
		}
		/// <inheritdoc/>
		public int Unprotect(ref SliceWriter output, Slice protectedData)
		{
			protectedData.EnsureSliceIsValid();
			if (protectedData.Count == 0)
			{
				return 0;
			}
			// Anything shorter than the 18-byte header cannot hold a key id.
			if (protectedData.Count < 2 + 16)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid header");
			}
			var reader = new SliceReader(protectedData);
			if (reader.ReadFixed16BE() != 0xFFF0)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid magic");
			}
			var keyIdBytes = reader.ReadBytes(16);
			Guid keyId = BitFlobuler.ReadGuidUnsafe(keyIdBytes.Array, keyIdBytes.Offset);
			var payload = reader.ReadToEnd();
			IKeyRing currentKeyRing = KeyRingProvider.GetCurrentKeyRing();
			bool isRevoked;
			// The key id from the header selects the key, so data made under an older default
			// still opens while the ring holds that key unrevoked.
			IAuthenticatedEncryptor encryptor = currentKeyRing.GetAuthenticatedEncryptorByKeyId(keyId, out isRevoked);
			if (encryptor == null || isRevoked)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid key");
			}
			return encryptor.Decrypt(ref output, payload, this.PurposeBytes);
		}
	}

	public sealed class KeyRingBasedDataProtectionProvider : IDataProtectionProvider
	{
		private System.Collections.Generic.Dictionary<Guid, IKey> KeyRing
		{
			get;
		}
			= new System.Collections.Generic.Dictionary<Guid, IKey>();
		public KeyRingBasedDataProtectionProvider(IKeyRingProvider keyRingProvider)
		{
			Contract.NotNull(keyRingProvider, nameof(keyRingProvider));
			this.KeyRingProvider = keyRingProvider;
		}
		private IKeyRingProvider KeyRingProvider
		{
			get;
		}
		public IDataProtector CreateProtector(string purpose)
		{
			return new KeyRingBasedDataProtector(KeyRingProvider, purpose);
		}
	}

#pragma warning restore DX1014 // Do Not Expose Raw 'byte[]' Types In Public Api
}

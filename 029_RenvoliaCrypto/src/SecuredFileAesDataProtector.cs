/*
 * Encrypts and decrypts secured-file data with AES in CBC mode and PKCS7 padding, using a key
 * derived from a master key and an IV built by adding per-call additional data onto a stored base
 * IV. Pack serializes only the format, master key etag and base IVs. Unpack reads them back in the
 * same order and re-derives the key from the master key, fetched by etag, and the file identifier,
 * so the key itself is never written. Encryptor instances from CreateEncryptor do the per-call
 * work.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.IO;
	using System.Linq;
	using System.Security.Cryptography;
	using System.IO.Compression;
	using Renvolia.Serialization;
	using Renvolia.Memory;

	/// <summary>Handles the encryption and decryption of files</summary>
	public sealed class SecuredFileAesDataProtector : ISecuredDataProtector
	{
		/// <summary>Format returned by the protector</summary>
		public const uint FORMAT = 1701413682;

		private Uuid128 MasterKeyEtag { get; }

		/// <summary>
		/// Must have a valid AES key length of 16, 24 or 32 bytes, since assigning it as the AES
		/// key throws otherwise.
		/// </summary>
		private byte[] BaseKey { get; }

		/// <summary>
		/// Its length must equal the 16-byte AES block size, because CombineSlices returns an array
		/// of that same length and it is assigned as the IV.
		/// </summary>
		private byte[] BaseIVs { get; }

		/// <inheritdoc />
		public uint Format { get; } = FORMAT;

		public SecuredFileAesDataProtector(Uuid128 masterKeyEtag, Slice baseKey, Slice baseIVs)
		{
			this.MasterKeyEtag = masterKeyEtag;
			this.BaseKey = baseKey.GetBytes();
			this.BaseIVs = baseIVs.GetBytes();
		}

		/// <inheritdoc />
		public ISecuredDataEncryptor CreateEncryptor() => new Encryptor(this);

		/// <summary>Encrypts and Decrypts a file</summary>
		public sealed class Encryptor : ISecuredDataEncryptor
		{
			private SecuredFileAesDataProtector Protector { get; }

			private Aes CryptoProvider { get; }

			/// <summary>Create a new encryptor</summary>
			/// <param name="protector">Protector that will perform the encryption/decryption</param>
			public Encryptor(SecuredFileAesDataProtector protector)
			{
				this.Protector = protector;
				// One Aes instance is kept per encryptor and reused by Protect, which sets the IV
				// and key again on each call; disposing the encryptor releases it.
				this.CryptoProvider = Aes.Create();
				this.CryptoProvider.Mode = CipherMode.CBC;
			}

			/// <summary>Protect an array of bytes</summary>
			/// <param name="userData">Data to encrypt</param>
			/// <param name="additionalData">Additional data used to modify the encryption (could be empty)</param>
			public int Protect(ref SliceWriter output, Slice userData, Slice additionalData)
			{
				var alg = this.CryptoProvider;
				// The IV depends on the additional data, so the same content with different
				// additional data produces different ciphertext.
				alg.IV = this.Protector.CombineSlices(this.Protector.BaseIVs.AsSpan(), additionalData.Span).GetBytes();
				alg.Key = this.Protector.BaseKey;
				alg.Padding = PaddingMode.PKCS7;
				int pos = output.Position;
				using (var encryptor = alg.CreateEncryptor())
				{
					// The whole input goes through one TransformFinalBlock call, and PKCS7 always
					// pads up to the next multiple of 16, so 30 bytes become 32 and 32 become 48;
					// the return value is the number of bytes appended to output.
					output.WriteBytes(encryptor.TransformFinalBlock(userData.Array, userData.Offset, userData.Count));
				}
				return output.Position - pos;
			}

			/// <summary>UnProtect an array of bytes</summary>
			/// <param name="protectedData">data to decrypt</param>
			/// <param name="additionalData">Additional data use to modify the decryption (could be empty)</param>
			public int Unprotect(ref SliceWriter output, Slice protectedData, Slice additionalData)
			{
				// Decryption must rebuild the IV from the same additional data and use the same
				// key; in CBC a different IV garbles the first 16 bytes of output, and a wrong key
				// usually fails the padding check.
				var alg = new AesCryptoServiceProvider()
				{
					Mode = CipherMode.CBC,
					IV = this.Protector.CombineSlices(this.Protector.BaseIVs.AsSpan(), additionalData.Span).GetBytes(),
					Key = this.Protector.BaseKey,
					Padding = PaddingMode.PKCS7
				};
				int pos = output.Position;
				using (var encryptor = alg.CreateDecryptor())
				{
					output.WriteBytes(encryptor.TransformFinalBlock(protectedData.Array, protectedData.Offset, protectedData.Count));
				}
				return output.Position - pos;
			}

			public void Dispose()
			{
				this.CryptoProvider.Dispose();
			}
		}

		private Slice CombineSlices(ReadOnlySpan<byte> slice, ReadOnlySpan<byte> additionalData)
		{
			// The result always has the base IV's length; additionalData bytes are added from its
			// last byte toward the front, aligned with the base IV's last byte, and the loop stops
			// once the front of the base IV is reached.
			var res = new byte[slice.Length];
			var resSpan = res.AsSpan();
			slice.CopyTo(resSpan);
			byte tmp = 0;
			//we juste iterate on additionalData, because that's the only variant we removed for now
			int i = slice.Length - 1;
			for (int j = additionalData.Length - 1; j > 0; j--)
			{
				if (i < 0)
					break;
				resSpan[i] = SecuredFileAesDataProtector.AddWithCarry(ref tmp, slice[i], additionalData[j]);
				i--;
			}
			//handle carry
			i = slice.Length - 1;
			while (tmp > 0)
			{
				if (i < 0)
					break;
				resSpan[i] = SecuredFileAesDataProtector.AddWithCarry(ref tmp, slice[i], 0);
				i--;
			}

			return res.AsSlice();
		}

		/// <inheritdoc />
		public void Pack(ref SliceWriter writer)
		{
			// Reserves room for the format, the 16-byte etag, the length prefix and the IV bytes,
			// which are then written in exactly that order.
			writer.EnsureBytes(sizeof(uint) + sizeof(uint) + 16 + this.BaseIVs.Length);
			writer.WriteFixed32(this.Format);
			writer.WriteUuid128(this.MasterKeyEtag);
			writer.WriteFixed32(this.BaseIVs.Length);
			writer.WriteBytes(this.BaseIVs);
		}

		/// <summary>Deserialize an encrypt/decrypt struct</summary>
		public static SecuredFileAesDataProtector Unpack(SecuredKeysManager mngr, string identifier, Slice data)
		{
			var reader = new SliceReader(data);
			// Fields are read in the order Pack writes them, and a different format value throws
			// before anything else is read.
			uint format = reader.ReadFixed32();
			if (format != FORMAT)
				throw new InvalidOperationException($"Trying to deserialize Slice as Protector with Format {format} as {FORMAT}");
			var masterKeyEtag = reader.ReadUuid128();
			uint ivsLength = reader.ReadFixed32();
			var baseIVs = reader.ReadBytes((int) ivsLength);
			var masterKey = mngr.GetKeyByEtag(masterKeyEtag);
			// The key is re-derived from the master key and the file identifier, so unpacking with
			// a different identifier gives a different key.
			var baseKey = SecuredFileAesDataProtectionProvider.GetDerivedKey(masterKey, identifier, 1024, masterKey.Count);
			return new SecuredFileAesDataProtector(masterKeyEtag, baseKey, baseIVs);
		}

		internal static byte AddWithCarry(ref byte r, byte a, byte b)
		{//http://stackoverflow.com/questions/29114237/b-a-addition-with-carry-and-without-using-bigger-data-types
			// Returns the low byte of r + a + b and stores (t - 255) truncated to a byte back into
			// r; with r=0, a=200 and b=100, t is 300, the result is 44 and r becomes 45.
			int t = r + a + b;//(((r+a)&255)+b)&255 !!!
			r = (byte)(t - 255);
			return (byte)t;
		}
	}
}

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Tools;

namespace Renvolia.Crypto
{
	using Renvolia.IO;

	public sealed class SecuredFileAesDataProtectionProvider : ISecuredDataProtectionProvider
	{
		/// <summary>
		/// Any change to this value changes every derived key, so data protected before cannot be
		/// unprotected after.
		/// </summary>
		public const int ITERATIONS = 1024;

		public const int IVS_LENGTH = 16;

		public ISecuredDataProtector CreateSecuredProtector(Uuid128 keyEtag, Slice fileKey, string purpose)
		{
			// Fresh random IVs for every protector. GetNonZeroBytes never yields a zero byte.
			return this.GenerateProtector(keyEtag, fileKey, purpose, GenerateIVs(IVS_LENGTH));
		}

		public ISecuredDataProtector CreateSecuredProtector(Uuid128 keyEtag, Slice fileKey, string purpose, Slice IVs)
		{
			return this.GenerateProtector(keyEtag, fileKey, purpose, IVs);
		}

		private SecuredFileAesDataProtector GenerateProtector(Uuid128 keyEtag, Slice fileKey, string purpose, Slice IVs)
		{
			// this will not generate unique key, but we add purpose then it will
			var key = GetDerivedKey(fileKey, purpose, ITERATIONS, fileKey.Count);
			return new SecuredFileAesDataProtector(keyEtag, key, IVs);
		}

		/// <summary>Prepend 0 bytes to make sure we have enough bytes for key  derivation</summary>
		public static byte[] ByteArrayLeftPad(byte[] input, byte padValue, int len)
		{
			var writer = new SliceWriter(len);
			if (input.Length < len)
			{
				// Padding goes in front, so the input ends the result. Inputs longer than len are
				// copied whole, not truncated.
				writer.Skip(len - input.Length, 0);
			}
			writer.WriteBytes(input);

			return writer.GetBytes();
		}

		private Slice GenerateIVs(int count)
		{
			var iv = new byte[count];

			using (var rng = new RNGCryptoServiceProvider())
			{
				rng.GetNonZeroBytes(iv);
			}

			return iv.AsSlice();
		}

		public static Slice GetDerivedKey(Slice key, string purpose, int iteration, int count)
		{
			// Salt must be at least eight bytes in length, so we pad it if needed.
			//  see https://msdn.microsoft.com/en-us/library/53ytye69(v=vs.110).aspx 
			byte[] salt = Encoding.UTF8.GetBytes(purpose);
			// Example: purpose "ab" gives six zero bytes followed by its two bytes.
			if (salt.Length < 8)
			{
				salt = ByteArrayLeftPad(salt, 0, 8);
			}

			using (var db = new Rfc2898DeriveBytes(key.GetBytes(), salt, iteration))
			{
				return db.GetBytes(count).AsSlice();
			}
		}
	}
}

// Stand-in for the user-based security model (RFC 3414) of the Lextm.SharpSnmpLib library, which no
// package registry serves: password-to-key localisation, HMAC authentication and the DES-CBC,
// 3DES-CBC and AES-CFB privacy, on the framework's own cryptography. Only what SnmpV3Connection calls.

namespace Lextm.SharpSnmpLib.Security
{
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using System.Threading;
	using Lextm.SharpSnmpLib.Messaging;

	/// <summary>Authentication protocol of a user</summary>
	public interface IAuthenticationProvider
	{
		/// <summary>Bytes of msgAuthenticationParameters; zero without authentication</summary>
		int DigestLength { get; }

		/// <summary>The key Ku of a password (RFC 3414, A.2)</summary>
		byte[] PasswordToKey(byte[] password);

		/// <summary>The key Kul of Ku localised to an engine</summary>
		byte[] LocalizeKey(byte[] key, byte[] engineId);

		/// <summary>The MAC of a whole message whose msgAuthenticationParameters are zeros</summary>
		byte[] ComputeHash(byte[] message, byte[] engineId);

		/// <summary>The plain hash of the bytes</summary>
		byte[] Hash(byte[] data);
	}

	/// <summary>No authentication</summary>
	public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
	{
		public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();

		public int DigestLength => 0;

		public byte[] PasswordToKey(byte[] password) => Array.Empty<byte>();

		public byte[] LocalizeKey(byte[] key, byte[] engineId) => Array.Empty<byte>();

		public byte[] ComputeHash(byte[] message, byte[] engineId) => Array.Empty<byte>();

		public byte[] Hash(byte[] data) => Array.Empty<byte>();
	}

	/// <summary>HMAC authentication over a hash function (RFC 3414, RFC 7860)</summary>
	public abstract class HashAuthenticationProvider : IAuthenticationProvider
	{
		private readonly Func<HashAlgorithm> m_hash;
		private readonly Func<byte[], HMAC> m_hmac;
		private readonly byte[] m_key;

		protected HashAuthenticationProvider(OctetString phrase, Func<HashAlgorithm> hash, Func<byte[], HMAC> hmac, int digestLength)
		{
			m_hash = hash;
			m_hmac = hmac;
			this.DigestLength = digestLength;
			m_key = PasswordToKey(phrase.GetRaw());
		}

		public int DigestLength { get; }

		public byte[] PasswordToKey(byte[] password)
		{
			if (password.Length == 0) throw new ArgumentException("A password cannot be empty", nameof(password));
			// 1 048 576 bytes of the password repeated, hashed
			var block = new byte[64];
			using (var hash = m_hash())
			{
				for (int n = 0, index = 0; n < 1048576; n += 64)
				{
					for (int i = 0; i < 64; i++) block[i] = password[index++ % password.Length];
					hash.TransformBlock(block, 0, 64, null, 0);
				}
				hash.TransformFinalBlock(block, 0, 0);
				return hash.Hash;
			}
		}

		public byte[] LocalizeKey(byte[] key, byte[] engineId)
		{
			var buffer = new byte[key.Length * 2 + engineId.Length];
			key.CopyTo(buffer, 0);
			engineId.CopyTo(buffer, key.Length);
			key.CopyTo(buffer, key.Length + engineId.Length);
			return Hash(buffer);
		}

		public byte[] Hash(byte[] data)
		{
			using (var hash = m_hash()) return hash.ComputeHash(data);
		}

		public byte[] ComputeHash(byte[] message, byte[] engineId)
		{
			using (var hmac = m_hmac(LocalizeKey(m_key, engineId)))
			{
				var mac = new byte[this.DigestLength];
				Array.Copy(hmac.ComputeHash(message), mac, mac.Length);
				return mac;
			}
		}
	}

	public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
	{
		public MD5AuthenticationProvider(OctetString phrase) : base(phrase, MD5.Create, (key) => new HMACMD5(key), 12) { }
	}

	public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
	{
		public SHA1AuthenticationProvider(OctetString phrase) : base(phrase, SHA1.Create, (key) => new HMACSHA1(key), 12) { }
	}

	public sealed class SHA256AuthenticationProvider : HashAuthenticationProvider
	{
		public SHA256AuthenticationProvider(OctetString phrase) : base(phrase, SHA256.Create, (key) => new HMACSHA256(key), 24) { }
	}

	public sealed class SHA384AuthenticationProvider : HashAuthenticationProvider
	{
		public SHA384AuthenticationProvider(OctetString phrase) : base(phrase, SHA384.Create, (key) => new HMACSHA384(key), 32) { }
	}

	public sealed class SHA512AuthenticationProvider : HashAuthenticationProvider
	{
		public SHA512AuthenticationProvider(OctetString phrase) : base(phrase, SHA512.Create, (key) => new HMACSHA512(key), 48) { }
	}

	/// <summary>Privacy protocol of a user, over its authentication protocol</summary>
	public interface IPrivacyProvider
	{
		IAuthenticationProvider AuthenticationProvider { get; }

		/// <summary>Encrypts a scoped PDU, setting the privacy parameters; null without privacy</summary>
		byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters);

		byte[] Decrypt(byte[] data, SecurityParameters parameters);
	}

	/// <summary>No privacy</summary>
	public sealed class DefaultPrivacyProvider : IPrivacyProvider
	{
		public DefaultPrivacyProvider(IAuthenticationProvider auth)
		{
			this.AuthenticationProvider = auth;
		}

		public IAuthenticationProvider AuthenticationProvider { get; }

		/// <summary>
		/// This stub returns null, where the library's DefaultPrivacyProvider returns the data
		/// unchanged. Forge calls Encrypt only when the header's encryption flag is set, and Flags
		/// never sets that flag for a DefaultPrivacyProvider.
		/// </summary>
		public byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters) => null;

		/// <summary>
		/// This stub throws, where the library's DefaultPrivacyProvider returns the data unchanged.
		/// ParseMessages calls Decrypt only for messages whose encryption flag is set.
		/// </summary>
		public byte[] Decrypt(byte[] data, SecurityParameters parameters) => throw new InvalidOperationException("The user has no privacy");
	}

	/// <summary>A block cipher keyed by the privacy password localised to the engine</summary>
	public abstract class CipherPrivacyProvider : IPrivacyProvider
	{
		private static long s_salt = DateTime.UtcNow.Ticks;
		private readonly byte[] m_key;
		private readonly int m_keyLength;

		protected CipherPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, int keyLength)
		{
			this.AuthenticationProvider = auth;
			m_key = auth.PasswordToKey(phrase.GetRaw());
			m_keyLength = keyLength;
		}

		public IAuthenticationProvider AuthenticationProvider { get; }

		/// <summary>Kul of the privacy password, extended while too short</summary>
		protected byte[] GetKey(byte[] engineId)
		{
			var key = new List<byte>(this.AuthenticationProvider.LocalizeKey(m_key, engineId));
			var last = key.ToArray();
			while (key.Count < m_keyLength)
			{
				last = Extend(key.ToArray(), last, engineId);
				key.AddRange(last);
			}
			return key.GetRange(0, m_keyLength).ToArray();
		}

		/// <summary>The next part of a key: the localised key of the last part taken as a password (draft-reeder-snmpv3-usm-3desede)</summary>
		protected virtual byte[] Extend(byte[] key, byte[] last, byte[] engineId) => this.AuthenticationProvider.LocalizeKey(this.AuthenticationProvider.PasswordToKey(last), engineId);

		protected static byte[] NextSalt(int length)
		{
			var salt = BitConverter.GetBytes(Interlocked.Increment(ref s_salt));
			if (BitConverter.IsLittleEndian) Array.Reverse(salt);
			var result = new byte[length];
			Array.Copy(salt, 8 - length, result, 0, length);
			return result;
		}

		protected static byte[] BigEndian(int value) => new[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value };

		public abstract byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters);

		public abstract byte[] Decrypt(byte[] data, SecurityParameters parameters);
	}

	/// <summary>CBC of an 8-byte block cipher (RFC 3414 8.1.1, draft-reeder-snmpv3-usm-3desede)</summary>
	public abstract class CbcPrivacyProvider : CipherPrivacyProvider
	{
		private readonly Func<SymmetricAlgorithm> m_cipher;
		private readonly int m_cipherKeyLength;

		protected CbcPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, Func<SymmetricAlgorithm> cipher, int cipherKeyLength)
			: base(phrase, auth, cipherKeyLength + 8)
		{
			m_cipher = cipher;
			m_cipherKeyLength = cipherKeyLength;
		}

		public override byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters)
		{
			// salt: engine boots then a local counter
			var salt = BigEndian(parameters.EngineBoots.ToInt32());
			Array.Resize(ref salt, 8);
			Array.Copy(NextSalt(4), 0, salt, 4, 4);
			parameters.PrivacyParameters = new OctetString(salt);
			var data = new byte[(scopedPdu.Length + 7) / 8 * 8];
			scopedPdu.CopyTo(data, 0);
			return Transform(data, parameters, true);
		}

		public override byte[] Decrypt(byte[] data, SecurityParameters parameters)
		{
			if (data.Length % 8 != 0) throw new CryptographicException("The encrypted PDU is not made of whole blocks");
			return Transform(data, parameters, false);
		}

		private byte[] Transform(byte[] data, SecurityParameters parameters, bool encrypt)
		{
			var key = GetKey(parameters.EngineId.GetRaw());
			var salt = parameters.PrivacyParameters.GetRaw();
			if (salt.Length != 8) throw new CryptographicException("The privacy parameters take 8 bytes");
			var iv = new byte[8];
			for (int i = 0; i < 8; i++) iv[i] = (byte) (key[m_cipherKeyLength + i] ^ salt[i]);
			using (var cipher = m_cipher())
			{
				cipher.Mode = CipherMode.CBC;
				cipher.Padding = PaddingMode.None;
				var cipherKey = new byte[m_cipherKeyLength];
				Array.Copy(key, cipherKey, cipherKey.Length);
				using (var transform = encrypt ? cipher.CreateEncryptor(cipherKey, iv) : cipher.CreateDecryptor(cipherKey, iv))
					return transform.TransformFinalBlock(data, 0, data.Length);
			}
		}
	}

	public sealed class DESPrivacyProvider : CbcPrivacyProvider
	{
		public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, DES.Create, 8) { }
	}

	public sealed class TripleDESPrivacyProvider : CbcPrivacyProvider
	{
		public TripleDESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, TripleDES.Create, 24) { }
	}

	/// <summary>AES in 128-bit CFB mode (RFC 3826), on the framework's AES</summary>
	public class BouncyCastleAESPrivacyProvider : CipherPrivacyProvider
	{
		public BouncyCastleAESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : this(phrase, auth, 16) { }

		protected BouncyCastleAESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, int keyLength) : base(phrase, auth, keyLength) { }

		public override byte[] Encrypt(byte[] scopedPdu, SecurityParameters parameters)
		{
			parameters.PrivacyParameters = new OctetString(NextSalt(8));
			return Transform(scopedPdu, parameters, true);
		}

		public override byte[] Decrypt(byte[] data, SecurityParameters parameters) => Transform(data, parameters, false);

		/// <summary>The next part of a key: the hash of the key so far (draft-blumenthal-aes-usm)</summary>
		protected override byte[] Extend(byte[] key, byte[] last, byte[] engineId) => this.AuthenticationProvider.Hash(key);

		private byte[] Transform(byte[] data, SecurityParameters parameters, bool encrypt)
		{
			var salt = parameters.PrivacyParameters.GetRaw();
			if (salt.Length != 8) throw new CryptographicException("The privacy parameters take 8 bytes");
			// IV: engine boots, engine time, then the salt
			var iv = new byte[16];
			BigEndian(parameters.EngineBoots.ToInt32()).CopyTo(iv, 0);
			BigEndian(parameters.EngineTime.ToInt32()).CopyTo(iv, 4);
			salt.CopyTo(iv, 8);
			var result = new byte[data.Length];
			using (var aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				using (var transform = aes.CreateEncryptor(GetKey(parameters.EngineId.GetRaw()), null))
				{
					var stream = new byte[16];
					for (int offset = 0; offset < data.Length; offset += 16)
					{
						transform.TransformBlock(iv, 0, 16, stream, 0);
						int count = Math.Min(16, data.Length - offset);
						for (int i = 0; i < count; i++) result[offset + i] = (byte) (data[offset + i] ^ stream[i]);
						// the next feedback is this block of ciphertext
						Array.Copy(encrypt ? result : data, offset, iv, 0, count);
					}
				}
			}
			return result;
		}
	}

	public sealed class BouncyCastleAES192PrivacyProvider : BouncyCastleAESPrivacyProvider
	{
		public BouncyCastleAES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, 24) { }
	}

	public sealed class BouncyCastleAES256PrivacyProvider : BouncyCastleAESPrivacyProvider
	{
		public BouncyCastleAES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, 32) { }
	}

	/// <summary>The users whose messages can be decoded</summary>
	public sealed class UserRegistry
	{
		private readonly Dictionary<string, IPrivacyProvider> m_users = new Dictionary<string, IPrivacyProvider>();

		public void Add(OctetString userName, IPrivacyProvider provider) => m_users[Convert.ToBase64String(userName.GetRaw())] = provider;

		public IPrivacyProvider Find(OctetString userName) => m_users.TryGetValue(Convert.ToBase64String(userName.GetRaw()), out var provider) ? provider : null;
	}

}

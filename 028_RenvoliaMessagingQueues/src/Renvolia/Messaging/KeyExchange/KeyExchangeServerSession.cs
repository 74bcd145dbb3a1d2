namespace Renvolia.Messaging.KeyExchange
{
	using System;
	using System.Security.Cryptography;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Security.Certificates;
	using Renvolia.Security.Cryptography;

	/// <summary>Represents a server side session with a key exchange</summary>
	public class KeyExchangeServerSession : IDisposable
	{
		private RSA m_privateKey;
		private SymmetricAlgorithm m_sessionAlgorithm;

		/// <summary>Initializes a new session on the server side</summary>
		/// <param name="privateKey">The server's private key</param>
		public KeyExchangeServerSession(AsymmetricAlgorithm privateKey)
		{
			Contract.NotNull(privateKey, nameof(privateKey));

			var rsa = privateKey as RSA;
			if (rsa == null)
			{
				throw new InvalidOperationException("Only RSA private keys are currently supported");
			}

			m_privateKey = rsa;
		}

		/// <summary>Gets the server public key</summary>
		/// <exception cref="ObjectDisposedException">if the server session is already disposed</exception>
		public RSA GetPublicKey()
		{
			if (m_privateKey == null) throw new ObjectDisposedException(GetType().Name);
			return CertificateHelper.ConvertPrivateKeyToPublic(m_privateKey);
		}

		/// <summary>Gets the negotiated session algorithm</summary>
		public SymmetricAlgorithm GetSessionAlgorithm()
		{
			return m_sessionAlgorithm;
		}

		/// <summary>Returns true if the key exchange has succeeded, and if the server and client sides are ready to encrypt/decrypt blobs with the shared session key</summary>
		public bool Ready
		{
			get { return m_sessionAlgorithm != null; }
		}

		/// <summary>Decodes a client challenge that contains the shared key</summary>
		/// <param name="challenge">Encrypted data send by the client</param>
		/// <param name="algorithmName">Name of the algorithm to use for exchanging session key. Must be either 'rijndael' or 'aes'. Must be the same value as the client used when initializing its session.</param>
		public void DecodeChallenge(byte[] challenge, string algorithmName)
		{
			Contract.NotNull(challenge, nameof(challenge));
			if (m_privateKey == null) throw ThrowHelper.ObjectDisposedException(this);

			var formatter = new RSAPKCS1KeyExchangeDeformatter(m_privateKey);

			SymmetricAlgorithm algo;
			switch (algorithmName)
			{
				case "rijndael": algo = Rijndael.Create(); break;
				case "aes": algo = Aes.Create(); break;

				default: throw new InvalidOperationException("Unsupported session algorithm type");
			}

			byte[] blob = formatter.DecryptKeyExchange(challenge);

			// Reconstitue the key and iv from the blob
			var key = new byte[algo.KeySize / 8];
			var iv = new byte[algo.BlockSize / 8];
			if (key.Length + iv.Length != blob.Length)
			{
				throw new InvalidOperationException("Secret size does not fit the exchanged key size. Maybe it is for a different algorithm?");
			}
			Array.Copy(blob, 0, key, 0, key.Length);
			Array.Copy(blob, key.Length, iv, 0, iv.Length);

			algo.Key = key;
			algo.IV = iv;

			m_sessionAlgorithm = algo;
		}

		/// <summary>Encrypts a blob using the shared session key, to send it to the client</summary>
		/// <param name="data">Clear data that needs to be encrypted</param>
		/// <returns>Encrypted data</returns>
		public byte[] Encrypt(byte[] data)
		{
			Contract.NotNull(data, nameof(data));
			if (m_privateKey == null) throw ThrowHelper.ObjectDisposedException(this);
			if (m_sessionAlgorithm == null) throw new InvalidOperationException("Session key has not been exchanged");

			using (var xform = m_sessionAlgorithm.CreateEncryptor())
			{
				return xform.TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>Decrypts a blob using the shared session key, as received from the client</summary>
		/// <param name="data">Encrypted data</param>
		/// <returns>Clear data</returns>
		public byte[] Decrypt(byte[] data)
		{
			Contract.NotNull(data, nameof(data));
			if (m_privateKey == null) throw ThrowHelper.ObjectDisposedException(this);
			if (m_sessionAlgorithm == null) throw new InvalidOperationException("Session key has not been exchanged");

			using (var xform = m_sessionAlgorithm.CreateDecryptor())
			{
				return xform.TransformFinalBlock(data, 0, data.Length);
			}
		}

		/// <summary>Derives a shared secret (derived from the session key)</summary>
		/// <returns>A shared secret that is derived from the session key</returns>
		public byte[] DeriveSharedSecret()
		{
			if (!this.Ready) throw new InvalidOperationException("The shared secret was not obtained successfully");

			using (var hmac = HashAlgorithmHelper.CreateSha1())
			{
				return hmac.ComputeHash(m_sessionAlgorithm.Key);
			}
		}


		/// <summary>Release all ressources used by this session</summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Release all ressources used by this session</summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_sessionAlgorithm?.Dispose();
			}
			m_sessionAlgorithm = null;
			m_privateKey = null;
		}
	}

}

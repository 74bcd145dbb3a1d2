namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;
	using System.Collections.Generic;

	/// <summary>Key ring built from the keys of a key manager</summary>
	internal sealed class KeyRing : IKeyRing
	{
		private readonly Dictionary<Guid, IKey> m_keys = new Dictionary<Guid, IKey>();

		public KeyRing(IKey defaultKey, IEnumerable<IKey> allKeys)
		{
			foreach (var key in allKeys)
			{
				m_keys[key.KeyId] = key;
			}
			// the default key may have been created after the list was read
			m_keys[defaultKey.KeyId] = defaultKey;
			this.DefaultKeyId = defaultKey.KeyId;
		}

		public Guid DefaultKeyId { get; }

		public IAuthenticatedEncryptor DefaultAuthenticatedEncryptor => m_keys[this.DefaultKeyId].CreateEncryptorInstance();

		public IAuthenticatedEncryptor GetAuthenticatedEncryptorByKeyId(Guid keyId, out bool isRevoked)
		{
			if (!m_keys.TryGetValue(keyId, out var key))
			{
				isRevoked = false;
				return null;
			}
			isRevoked = key.IsRevoked;
			return key.CreateEncryptorInstance();
		}
	}

}

/*
 * Represents a stored key whose encryptor is built only on first use. The lambda asks the key
 * manager to deserialize the descriptor from the key's JSON element and then creates the
 * encryptor, and Lazy caches the result.
 */
using System;
using Renvolia.Serialization.Json;
namespace Renvolia.Web.DataProtection.KeyManagement
{
	internal sealed class DeferredKey : KeyBase
	{
		public DeferredKey(Guid keyId, DateTimeOffset creationDate, DateTimeOffset activationDate, DateTimeOffset expirationDate, JsonKeyManager keyManager, JsonObject keyElement)
			: base(keyId, creationDate, activationDate, expirationDate, new Lazy<IAuthenticatedEncryptor>(GetLazyEncryptorDelegate(keyManager, keyElement)))
		{
		}
		private static Func<IAuthenticatedEncryptor> GetLazyEncryptorDelegate(JsonKeyManager manager, JsonObject keyElement)
		{
			return () => manager.DeserializeDescriptorFromKeyElement(keyElement).CreateEncryptorInstance();
		}
	}
}

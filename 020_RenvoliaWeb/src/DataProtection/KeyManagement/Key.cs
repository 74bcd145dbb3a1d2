/*
 * Represents a key whose descriptor is already in hand; the encryptor is created from it on first
 * access and then reused through Lazy.
 */
using System;
namespace Renvolia.Web.DataProtection.KeyManagement
{
	internal sealed class Key : KeyBase
	{
		public Key(Guid keyId, DateTimeOffset creationDate, DateTimeOffset activationDate, DateTimeOffset expirationDate, IAuthenticatedEncryptorDescriptor descriptor)
			: base(keyId, creationDate, activationDate, expirationDate, new Lazy<IAuthenticatedEncryptor>(descriptor.CreateEncryptorInstance))
		{
		}
	}
}

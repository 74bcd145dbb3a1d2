/*
 * Pairs algorithm settings with a master secret and creates a new ManagedAuthenticatedEncryptor on
 * each CreateEncryptorInstance call.
 */
namespace Renvolia.Web.DataProtection.Managed
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Descriptor of a key that uses the managed algorithms</summary>
	public sealed class ManagedAuthenticatedEncryptorDescriptor : IAuthenticatedEncryptorDescriptor
	{

		public ManagedAuthenticatedEncryptorDescriptor(ManagedAuthenticatedEncryptionSettings settings, Secret masterKey)
		{
			Contract.NotNull(settings, nameof(settings));
			Contract.NotNull(masterKey, nameof(masterKey));
			this.Settings = settings;
			this.MasterKey = masterKey;
		}

		public ManagedAuthenticatedEncryptionSettings Settings { get; }

		public Secret MasterKey { get; }

		public IAuthenticatedEncryptor CreateEncryptorInstance()
		{
			// Nothing is cached here, so each call repeats the key derivation from the master key.
			return new ManagedAuthenticatedEncryptor(this.Settings, this.MasterKey);
		}
	}

}

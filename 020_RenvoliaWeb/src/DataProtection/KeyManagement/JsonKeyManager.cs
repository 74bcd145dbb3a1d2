/*
 * Keeps data-protection keys as JSON objects in a repository. Creating a key draws a 64-byte
 * random master secret, records the algorithm settings and dates, saves the object, and returns a
 * key built from it. Listing reads each stored object's id and dates at once and hands the object
 * and this manager to a deferred key, so the descriptor is parsed only later.
 * DeserializeDescriptorFromKeyElement checks the version and rebuilds the settings and secret that
 * a ManagedAuthenticatedEncryptorDescriptor needs.
 */
namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Web.DataProtection.Managed;
	using Renvolia.Web.DataProtection.Repositories;

	/// <summary>Key manager that keeps each key, with its descriptor, as a JSON object in a <see cref="IKeyRepository"/></summary>
	public sealed class JsonKeyManager : IKeyManager
	{
		/// <summary>
		/// Written into each new key object and required to match on reading; an object without
		/// "Version" reads as 0 and is rejected.
		/// </summary>
		private const int CURRENT_VERSION = 1;

		public JsonKeyManager(IKeyRepository repository, ManagedAuthenticatedEncryptionSettings settings = null)
		{
			Contract.NotNull(repository, nameof(repository));
			this.Repository = repository;
			// Null settings fall back to the defaults: Aes with a 256-bit key and HMACSHA256.
			this.Settings = settings ?? new ManagedAuthenticatedEncryptionSettings();
		}

		public IKeyRepository Repository { get; }

		/// <summary>Algorithms of the keys created</summary>
		public ManagedAuthenticatedEncryptionSettings Settings { get; }

		public IReadOnlyCollection<IKey> GetAllKeys()
		{
			// the descriptors are read only when a key is used
			return this.Repository.GetAllKeys()
				.Select(obj => (IKey) new DeferredKey(
					obj.Get<Guid>("Id", required: true),
					obj.Get<DateTimeOffset>("CreationDate", required: true),
					obj.Get<DateTimeOffset>("ActivationDate", required: true),
					obj.Get<DateTimeOffset>("ExpirationDate", required: true),
					this,
					obj))
				.ToList()
				.AsReadOnly();
		}

		public IKey CreateNewKey(DateTimeOffset activationDate, DateTimeOffset expirationDate)
		{
			var keyId = Guid.NewGuid();
			var creationDate = DateTimeOffset.UtcNow;
			Slice secret;
			using (var rng = RandomNumberGenerator.Create())
			{
				// These 64 bytes become the master key; the encryptor derives both its cipher key
				// and its hash key from them, so this length does not fix the cipher key size.
				secret = Slice.Random(rng, 64);
			}

			// Algorithm types are stored by assembly-qualified name so that Type.GetType can
			// resolve them when the key is read back; the secret is stored as Base64.
			var descriptor = new JsonObject
			{
				["EncryptionAlgorithmType"] = this.Settings.EncryptionAlgorithmType.AssemblyQualifiedName,
				["EncryptionAlgorithmKeySize"] = this.Settings.EncryptionAlgorithmKeySize,
				["ValidationAlgorithmType"] = this.Settings.ValidationAlgorithmType.AssemblyQualifiedName,
				["MasterKey"] = secret.ToBase64(),
			};
			var obj = new JsonObject
			{
				["Version"] = CURRENT_VERSION,
				["Id"] = keyId,
				["CreationDate"] = creationDate,
				["ActivationDate"] = activationDate,
				["ExpirationDate"] = expirationDate,
				["Descriptor"] = descriptor,
			};
			// The object is saved before the key is returned, so a key that was handed out is
			// already in the store.
			this.Repository.SaveKey(keyId, obj);

			// The descriptor is parsed back from the object just saved, so a new key goes through
			// the same reading path as a stored one.
			return new Key(keyId, creationDate, activationDate, expirationDate, DeserializeDescriptorFromKeyElement(obj));
		}

		internal IAuthenticatedEncryptorDescriptor DeserializeDescriptorFromKeyElement(JsonObject keyElement)
		{
			Contract.NotNull(keyElement, nameof(keyElement));
			if (keyElement.Get<int>("Version", 0) != CURRENT_VERSION) throw new FormatException("Unsupported key version.");
			if (!keyElement.TryGetObject("Descriptor", out var descriptor)) throw new FormatException("The key has no descriptor.");

			var settings = new ManagedAuthenticatedEncryptionSettings
			{
				EncryptionAlgorithmType = Type.GetType(descriptor.Get<string>("EncryptionAlgorithmType", required: true), throwOnError: true),
				EncryptionAlgorithmKeySize = descriptor.Get<int>("EncryptionAlgorithmKeySize", required: true),
				ValidationAlgorithmType = Type.GetType(descriptor.Get<string>("ValidationAlgorithmType", required: true), throwOnError: true),
			};
			// Secret throws ArgumentException if the decoded master key is empty.
			return new ManagedAuthenticatedEncryptorDescriptor(settings, new Secret(Slice.FromBase64(descriptor.Get<string>("MasterKey", required: true))));
		}
	}

}

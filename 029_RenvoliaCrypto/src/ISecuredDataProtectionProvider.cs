namespace Renvolia.Crypto
{
	using Renvolia.Memory;

	/// <summary>
	/// keyEtag ties data to its key: SecuredKeysManager.GetKeyByEtag returns the key bytes for a
	/// stored etag.
	/// </summary>
	public interface ISecuredDataProtectionProvider
	{
		/// <summary>Create a new instance of the data protector</summary>
		/// <param name="keyEtag">ETag of the master key</param>
		/// <param name="fileKey">The master key associated to the eTag</param>
		/// <param name="purpose">String that specifies the purpose for which you intend to use this data protector and utility</param>
		/// <param name="IVs">Secured file IVs</param>
		ISecuredDataProtector CreateSecuredProtector(Uuid128 keyEtag, Slice fileKey, string purpose, Slice IVs);

		/// <summary>Create a new instance of the data protector</summary>
		/// <param name="keyEtag">ETag of the master key</param>
		/// <param name="fileKey">The master key associated to the eTag</param>
		/// <param name="purpose">String that specifies the purpose for which you intend to use this data protector and utility</param>
		ISecuredDataProtector CreateSecuredProtector(Uuid128 keyEtag, Slice fileKey, string purpose);

	}

	/// <summary>
	/// Same Format and Pack members as ISecureDataSerializer, without deriving from it. Each
	/// encryptor it creates must be disposed.
	/// </summary>
	public interface ISecuredDataProtector
	{
		/// <summary>Custom format identifier (as big-endian)</summary>
		uint Format { get; }

		/// <summary>Append the state of the protector in the specified binary buffer.</summary>
		/// <param name="writer">Target buffer</param>
		void Pack(ref SliceWriter writer);

		/// <summary>Create a new instance of the data encryptor</summary>
		ISecuredDataEncryptor CreateEncryptor();
	}

}

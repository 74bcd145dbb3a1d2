using Renvolia.Serialization.Json;

namespace Renvolia.WES.Models
{
	/// <summary>
	/// Secret configuration response.
	/// </summary>
	public sealed record ResultSecretConfig
	{
		/// <summary>
		/// Is user secret set
		/// </summary>
		[JsonProperty("isUserSecretDefined")]
		public bool IsUserSecretDefined { get; init; }

		/// <summary>
		/// Secret length.
		/// </summary>
		[JsonProperty("secretLength")]
		public int SecretLength { get; init; }

		/// <summary>
		/// Secret.
		/// </summary>
		[JsonProperty("secretType")]
		public SecretType SecretType { get; init; }
	}
}

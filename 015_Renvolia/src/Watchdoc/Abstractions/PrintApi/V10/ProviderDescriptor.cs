using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Service provider (push messaging, SSO, ...) that the Hello end-point offers to clients</summary>
	public class ProviderDescriptor
	{

		/// <summary>Name of the provider (ex: "PubNub")</summary>
		[JsonProperty("provider")]
		public string? Provider { get; set; }

	}

}

using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Settings that a client needs to listen to the PubNub push messages of the server</summary>
	public sealed class PubNubProviderDescriptor : ProviderDescriptor
	{

		[JsonProperty("isPartnerPubNub")]
		public bool IsPartnerPubNub { get; set; }

		[JsonProperty("publishKey")]
		public string? PublishKey { get; set; }

		[JsonProperty("subscribeKey")]
		public string? SubscribeKey { get; set; }

		[JsonProperty("namespace")]
		public string? Namespace { get; set; }

		/// <summary>Channel of the announcements sent to every device</summary>
		[JsonProperty("announcementsChannel")]
		public string? AnnouncementsChannel { get; set; }

	}

}

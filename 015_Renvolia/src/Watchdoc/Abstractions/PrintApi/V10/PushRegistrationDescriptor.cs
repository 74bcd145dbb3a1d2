using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Registration of a device to a push messaging provider: the client sends its tokens, the server answers whether the device is registered</summary>
	public sealed class PushRegistrationDescriptor
	{

		/// <summary>Name of the push provider (ex: "PubNub")</summary>
		[JsonProperty("provider")]
		public string? Provider { get; set; }

		[JsonProperty("deviceToken")]
		public string? DeviceToken { get; set; }

		[JsonProperty("clientToken")]
		public string? ClientToken { get; set; }

		/// <summary>The device was registered by the provider</summary>
		[JsonProperty("success")]
		public bool Success { get; set; }

	}

}

using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Logo of a server, as the Hello end-point returns it</summary>
	public sealed class ServerIconDescriptor
	{

		/// <summary>Content type of the picture (ex: "image/png")</summary>
		[JsonProperty("media")]
		public string? Media { get; set; }

		/// <summary>Bytes of the picture</summary>
		[JsonProperty("data")]
		public byte[]? Data { get; set; }

	}

}

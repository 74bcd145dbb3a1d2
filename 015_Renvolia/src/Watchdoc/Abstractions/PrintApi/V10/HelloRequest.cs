using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the Hello end-point</summary>
	public sealed class HelloRequest
	{
		/// <summary>List of API version supported by this client</summary>
		[JsonProperty("apiVersions")]
		public Dictionary<string, string[]>? ApiVersions { get; set; }

		/// <summary>An optional token sent as part of the Authorization header of this API call (if no any "Authorization: Bearer ..." was sent). Most likely sent when trying to pair a device with this server.</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

	}

}

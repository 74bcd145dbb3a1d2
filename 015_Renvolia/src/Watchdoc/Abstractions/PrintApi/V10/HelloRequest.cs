using System.Collections.Generic;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.GeoSites;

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

		/// <summary>Id of the server that sends this request, when a server asks another one</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>Key of the device favorites known by the client; the server answers with its own prefix</summary>
		[JsonProperty("deviceFavoritesKey")]
		public string? DeviceFavoritesKey { get; set; }

		/// <summary>Location of the user, from which the printing path to each server is computed</summary>
		public GeoSite? UserGeoSite { get; set; }

		/// <summary>Registration of the client to a push messaging provider</summary>
		[JsonProperty("pushRegistration")]
		public PushRegistrationDescriptor? PushRegistration { get; set; }

	}

}

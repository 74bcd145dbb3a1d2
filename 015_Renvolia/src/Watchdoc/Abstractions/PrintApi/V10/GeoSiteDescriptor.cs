using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Location (geosite) known by the server, as the Hello end-point lists it</summary>
	public sealed class GeoSiteDescriptor
	{

		/// <summary>Id of the server in charge of this location</summary>
		[JsonProperty("serverId")]
		public string? ServerId { get; set; }

		[JsonProperty("name")]
		public string? Name { get; set; }

		/// <summary>Directions to reach the location</summary>
		[JsonProperty("directions")]
		public string[]? Directions { get; set; }

		/// <summary>Services offered at this location, by name, with their options</summary>
		[JsonProperty("services")]
		public Dictionary<string, string?>? Services { get; set; }

	}

}

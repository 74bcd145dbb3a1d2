using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Response of the <c>GET /api/v10/drivers</c> end-point</summary>
	public sealed class DriversResponse
	{

		/// <summary>Information about the server that sent this response</summary>
		[JsonProperty("server")]
		public ServerDescriptor? Server { get; set; }

		/// <summary>List of driver packages found on the server</summary>
		[JsonProperty("drivers")]
		public List<DriverPackageDescriptor>? DriverPackages { get; set; }

	}

}

using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Request for the <c>GET /api/v10/drivers</c> end-point</summary>
	public sealed class DriversRequest
	{

		/// <summary>Optional target OS</summary>
		[JsonProperty("os")]
		/// <remarks>Can be "Windows", "MacOS", "Linux" or "Android"</remarks>
		public string? OS { get; set; }

	}

}

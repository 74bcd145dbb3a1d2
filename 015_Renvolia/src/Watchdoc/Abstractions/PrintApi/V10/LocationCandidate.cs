using Renvolia.Serialization.Json;
using System.Diagnostics;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	/// <summary>
	/// The debugger shows only Id and Subnet; Zone is left out of that display.
	/// </summary>
	[DebuggerDisplay("Id={Id}, Subnet={Subnet}")]
	public sealed class LocationCandidate
	{
		/// <summary>Unique internal identifier </summary>
		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Source subnet the location was derived from</summary>
		[JsonProperty("subnet")]
		public string? Subnet { get; set; }
		
		/// <summary>Source zone the location was derived from</summary>
		[JsonProperty("zone")]
		public string? Zone { get; set; }
	}
}

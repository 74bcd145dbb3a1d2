using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Web print service offered by the server</summary>
	public sealed class WebPrintOptionsDescriptor
	{

		/// <summary>Address of the web print service</summary>
		[JsonProperty("uri")]
		public string? Uri { get; set; }

	}

}

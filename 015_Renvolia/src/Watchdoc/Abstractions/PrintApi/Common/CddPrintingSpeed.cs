using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>The printer's printing speed in pages per minute. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#printing_speed"><code>printing_speed</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddPrintingSpeed
{

	/// <summary>The printering speed as number of pages per minute and optionally the media sizes and color types supported by this configuration.</summary>
	[JsonProperty("option")]
	required public CddPrintingSpeedOption[] Options { get; set; }

}

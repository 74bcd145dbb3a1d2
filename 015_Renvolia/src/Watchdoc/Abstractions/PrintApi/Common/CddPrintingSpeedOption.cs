using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Options and parameters for the printer's printing speed. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#cdd_printing_speed"><code>printing_speed</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddPrintingSpeedOption
{

	/// <summary>The printer's printing speed in pages per minute.</summary>
	[JsonProperty("speed_ppm")]
	required public double SpeedPpm { get; set; }

	/// <summary>Color types associated with this printing speed.</summary>
	[JsonProperty("color_type")]
	public string[]? ColorTypes { get; set; }

	/// <summary>Media sizes associated with this printing speed.</summary>
	[JsonProperty("media_size_name")]
	public string[]? MediaSizeNames { get; set; }

}

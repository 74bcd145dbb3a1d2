using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Describes a portion of the printer that performs a common function, such as feeding or stacking paper.</summary>
public sealed class CddMediaPath
{

	/// <summary><code>vendor_id</code>. Printer-defined unique identifier for the media path.</summary>
	[JsonProperty("vendor_id")]
	required public string VendorId { get; set; }

}

using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Parameters of an output bin in the printer. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#output_bin_unit"><code>output_bin_unit</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddOutputBinUnit
{

	/// <summary>Predefined values for <see cref="CddOutputBinUnit.Type"/>.</summary>
	public static class Types
	{

		/// <summary><code>CUSTOM</code>. Custom</summary>
		public const string Custom = "CUSTOM";

		/// <summary>Output bin</summary>
		public const string OutputBin = "OUTPUT_BIN";

		/// <summary>Mailbox</summary>
		public const string Mailbox = "MAILBOX";

		/// <summary>Typically a vertical output stacker</summary>
		public const string Stacker = "STACKER";

	}

	/// <summary>Type of output feed.</summary>
	[JsonProperty("type")]
	required public string Type { get; set; }

	/// <summary>Printer-defined unique identifier for the output bin.</summary>
	[JsonProperty("vendor_id")]
	required public string VendorId { get; set; }

	/// <summary>Designates the priority or sequence order of the output bin used by the printer.</summary>
	[JsonProperty("index")]
	public long? Index { get; set; }

	/// <summary>Display name of the output bin, in English.<br/>
	/// If no localized display name is present, this field is required.</summary>
	[JsonProperty("custom_display_name")]
	public string? CustomDisplayName { get; set; }

	/// <summary>Localized versions of the display name of the output bin.<br/>
	/// This field is optional. Note that the <see cref="CustomDisplayName"/> is required until these are populated.</summary>
	[JsonProperty("custom_display_name_localized")]
	public CddLocalizedString[]? CustomDisplayNameLocalized { get; set; }

}

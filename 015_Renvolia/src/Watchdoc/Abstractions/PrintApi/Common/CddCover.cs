using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Contains information about a printer's cover. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#cover"><code>cover</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddCover
{

	/// <summary>Predefined values for <see cref="CddCover.Type"/>.</summary>
	public static class Types
	{

		/// <summary><code>CUSTOM</code>. Custom</summary>
		public const string Custom = "CUSTOM";

		/// <summary><code>DOOR</code>. Door.</summary>
		public const string Door = "DOOR";

		/// <summary><code>COVER</code>. Cover.</summary>
		public const string Cover = "COVER";

	}

	/// <summary>Predefined value from <see cref="Types"/>. Could be a custom value as defined by the device vendor.</summary>
	[JsonProperty("type")]
	required public string Type { get; set; }

	/// <summary><code>vendor_id</code>. Printer-defined unique identifier for the cover.</summary>
	[JsonProperty("vendor_id")]
	required public string VendorId { get; set; }

	/// <summary><code>index</code>.</summary>
	[JsonProperty("index")]
	public long? Index { get; set; }

	/// <summary>Display name of the cover, in English.<br/>
	/// If no localized display name is present, this field is required.</summary>
	[JsonProperty("custom_display_name")]
	public string? CustomDisplayName { get; set; }

	/// <summary>Localized versions of the display name of the cover.<br/>
	/// This field is optional. Note that the <see cref="CustomDisplayName"/> is required until these are populated.</summary>
	[JsonProperty("custom_display_name_localized")]
	public CddLocalizedString[]? CustomDisplayNameLocalized { get; set; }

}

using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Contains information about a printer's marker region. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#marker"><code>marker</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddMarker
{

	/// <summary>Predefined values for <see cref="CddMarker.Type"/>.</summary>
	public static class Types
	{

		/// <summary><code>CUSTOM</code>. Supply of a custom type.</summary>
		public const string Custom = "CUSTOM";

		/// <summary><code>TONER</code>. Toner cartridge.</summary>
		public const string Toner = "TONER";

		/// <summary><code>INK</code>. Ink cartridge.</summary>
		public const string Ink = "INK";

		/// <summary><code>STAPLES</code>. Staples remaining</summary>
		public const string Staples = "STAPLES";
	}

	/// <summary>Printer-defined unique identifier for the marker.</summary>
	[JsonProperty("vendor_id")]
	required public string VendorId { get; set; }

	/// <summary>Type of marker. See <see cref="Types"/> for predefined values.</summary>
	[JsonProperty("type")]
	required public string Type { get; set; }

	/// <summary>Color of the marker.</summary>
	[JsonProperty("color")]
	public CddMarkerColor? Color { get; set; }

	/// <summary>Display name of the marker, in English.<br/>
	/// If no localized display name is present, this field is required.</summary>
	[JsonProperty("custom_display_name")]
	public string? CustomDisplayName { get; set; }

	/// <summary>Localized versions of the display name of the marker.<br/>
	/// This field is optional. Note that the <see cref="CustomDisplayName"/> is required until these are populated.</summary>
	[JsonProperty("custom_display_name_localized")]
	public CddLocalizedString[]? CustomDisplayNameLocalized { get; set; }

	/// <summary>Creates a new marker.</summary>
	/// <param name="type">supply type</param>
	/// <param name="vendorId">Vendor ID of the marker.</param>
	/// <param name="color">Color of the supply.</param>
	/// <returns>New marker. Be sure to configure a <see cref="CustomDisplayName"/> or <see cref="CustomDisplayNameLocalized"/>.</returns>
	public static CddMarker Create(string type, string vendorId, CddMarkerColor? color = null)
	{
		// Both type and vendor id must be non-blank. Color may be null, which leaves the marker
		// without a color.
		Contract.NotNullOrWhiteSpace(type);
		Contract.NotNullOrWhiteSpace(vendorId);
		// No display name is set here. The caller adds one through WithDisplayName or
		// WithDisplayNameLocalized, because the property docs require one of the two.
		return new()
		{
			Type = type,
			VendorId = vendorId,
			Color = color,
		};
	}

	/// <summary>Creates a new ink marker.</summary>
	/// <param name="vendorId">Vendor ID of this ink cartridge</param>
	/// <param name="color">Color of ink</param>
	/// <returns>New ink marker. Be sure to configure a <see cref="CustomDisplayName"/> or <see cref="CustomDisplayNameLocalized"/>.</returns>
	public static CddMarker Ink(string vendorId, CddMarkerColor color)
		=> new()
		{
			Type = Types.Ink,
			VendorId = vendorId,
			Color = color,
		};

	/// <summary>Creates a new toner marker.</summary>
	/// <param name="vendorId">Vendor ID of this toner</param>
	/// <param name="color">Color of toner cartridge</param>
	/// <returns>New toner marker. Be sure to configure a <see cref="CustomDisplayName"/> or <see cref="CustomDisplayNameLocalized"/>.</returns>
	public static CddMarker Toner(string vendorId, CddMarkerColor color)
		=> new()
		{
			Type = Types.Toner,
			VendorId = vendorId,
			Color = color,
		};

	/// <summary>Creates a new Staples marker</summary>
	/// <param name="vendorId">Vendor ID</param>
	/// <returns>New Staples marker. Be sure to configure a <see cref="CustomDisplayName"/> or <see cref="CustomDisplayNameLocalized"/>.</returns>
	public static CddMarker Staples(string vendorId)
		=> new()
		{
			Type = Types.Staples,
			VendorId = vendorId,
		};

	/// <summary>Creates a new "custom" marker (supply of unknown type)</summary>
	/// <param name="vendorId">Vendor ID</param>
	/// <param name="color">Color of the supply</param>
	/// <param name="displayName">English display name</param>
	/// <returns>New "custom" marker</returns>
	public static CddMarker Custom(string vendorId, CddMarkerColor color, string displayName)
		=> new CddMarker
		{
			Type = Types.Custom,
			VendorId = vendorId,
			Color = color,
		}.WithDisplayName(displayName);

	/// <summary>Creates a new "custom" marker (supply of unknown type)</summary>
	/// <param name="vendorId">Vendor ID</param>
	/// <param name="color">Color of the supply</param>
	/// <param name="displayNames">Localized display names</param>
	/// <returns>New "custom" marker</returns>
	public static CddMarker Custom(string vendorId, CddMarkerColor color, params CddLocalizedString[] displayNames)
		=> new CddMarker
		{
			Type = Types.Custom,
			VendorId = vendorId,
			Color = color,
		}.WithDisplayNameLocalized(displayNames);

	/// <summary>Sets the "custom display name" of the marker.</summary>
	/// <param name="name">New English display name for this marker.</param>
	/// <returns>Returns the same instance, for chaining.</returns>
	/// <remarks>Clears any previously set localized display name.</remarks>
	public CddMarker WithDisplayName(string name)
	{
		// A non-blank English name is required.
		Contract.NotNullOrWhiteSpace(name);
		this.CustomDisplayName = name;
		// Clearing the localized names keeps only one form set, so the last With call wins.
		this.CustomDisplayNameLocalized = null;
		// The marker itself is returned, so the Custom factories can chain on their freshly built
		// instance.
		return this;
	}

	/// <summary>Sets the "custom display name" of the marker, with one or more localizations.</summary>
	/// <param name="names">Collection of <see cref="CddLocalizedString"/> instances to set as the display name.</param>
	/// <returns>Returns the same instance, for chaining.</returns>
	/// <remarks>Clears any previously set display name.</remarks>
	public CddMarker WithDisplayNameLocalized(params CddLocalizedString[] names)
	{
		// With no arguments, params passes an empty array rather than null; this guard is what
		// turns that case away.
		Contract.NotNullOrEmpty(names);
		// The given array is kept by reference. A caller reusing one array for several markers
		// shares it between them.
		this.CustomDisplayNameLocalized = names;
		// Dropping the English name keeps the two forms exclusive, mirroring WithDisplayName.
		this.CustomDisplayName = null;
		return this;
	}

}

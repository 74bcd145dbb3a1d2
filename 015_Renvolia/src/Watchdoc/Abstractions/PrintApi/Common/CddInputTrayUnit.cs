using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>The printer's input tray feed. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#input_tray_unit"><code>input_tray_unit</code> field from the Cloud Device Description</a>.</summary>
public sealed class CddInputTrayUnit
{

	/// <summary>Predefined values for <see cref="CddInputTrayUnit.Type"/>.</summary>
	public static class Types
	{

		/// <summary><code>CUSTOM</code>. Custom tray.</summary>
		public const string Custom = "CUSTOM";

		/// <summary><code>INPUT_TRAY</code>. Input tray.</summary>
		public const string InputTray = "INPUT_TRAY";

		/// <summary><code>BYPASS_TRAY</code>. Bypass tray.</summary>
		public const string BypassTray = "BYPASS_TRAY";

		/// <summary><code>MANUAL_FEED_TRAY</code>. Media is manually added to the printer and the printer may prompt the user with information about the type of media to add.</summary>
		public const string ManualFeedTray = "MANUAL_FEED_TRAY";

		/// <summary><code>LCT</code>. High-volume Large Capacity Tray (LCT) or Tandem LCT.</summary>
		public const string LargeCapacityTray = "LCT";

		/// <summary><code>ENVELOPE_TRAY</code>. Envelope tray.</summary>
		public const string EnvelopeTray = "ENVELOPE_TRAY";

		/// <summary><code>ROLL</code>. Roll feed device.</summary>
		public const string Roll = "ROLL";

	}

	/// <summary>Creates a new instance.</summary>
	/// <param name="type">Specifies the kind of tray.</param>
	/// <param name="vendorId">Printer-defined unique identifier for the feed.</param>
	/// <param name="index">Designates the feed priority or sequence order used by the printer.</param>
	/// <returns></returns>
	public static CddInputTrayUnit Create(string type, string vendorId, long? index = null)
	{
		// Only the type is checked here; the vendor id and index pass through as given. The result
		// has no display name, so a caller using this directly sets one with WithDisplayName or
		// WithDisplayNameLocalized.
		Contract.NotNullOrWhiteSpace(type);

		// Each call returns a new mutable instance, which the With methods below then change in
		// place.
		return new CddInputTrayUnit
		{
			Type = type,
			Index = index,
			VendorId = vendorId,
		};
	}

	/// <summary>
	/// Kind of feed. Predefined values are in Types, but Create accepts any non-blank string.
	/// </summary>
	[JsonProperty("type")]
	required public string Type { get; set; }

	/// <summary>Printer-defined unique identifier for the feed.</summary>
	[JsonProperty("vendor_id")]
	required public string VendorId { get; set; }

	/// <summary>Designates the feed priority or sequence order used by the printer.<br/>
	/// If no index is provided and no other path is picked, the printer picks the main path.</summary>
	[JsonProperty("index")]
	public long? Index { get; set; }

	/// <summary>Display name of the feed, in English.<br/>
	/// If no localized display name is present, this field is required.</summary>
	[JsonProperty("custom_display_name")]
	public string? CustomDisplayName { get; set; }

	/// <summary>Localized versions of the display name of the feed.<br/>
	/// This field is optional. Note that the <see cref="CustomDisplayName"/> is required until these are populated.</summary>
	[JsonProperty("custom_display_name_localized")]
	public CddLocalizedString[]? CustomDisplayNameLocalized { get; set; }

	/// <summary>Creates a new instance representing a custom input tray.</summary>
	/// <param name="vendorId">Printer-defined unique identifier for the feed.</param>
	/// <param name="index"></param>
	/// <param name="displayName"></param>
	/// <returns></returns>
	public static CddInputTrayUnit Custom(string vendorId, long? index, string displayName)
		=> Create(Types.Custom, vendorId, index).WithDisplayName(displayName);

	/// <summary>Creates a new instance representing a custom input tray.</summary>
	/// <param name="vendorId">Printer-defined unique identifier for the feed.</param>
	/// <param name="index"></param>
	/// <param name="displayNames"></param>
	/// <returns></returns>
	public static CddInputTrayUnit Custom(string vendorId, long? index, params CddLocalizedString[] displayNames)
		=> Create(Types.Custom, vendorId, index).WithDisplayNameLocalized(displayNames);

	/// <summary>Creates a new instance representing a standard input tray.</summary>
	/// <param name="vendorId">Printer-defined unique identifier for the feed.</param>
	/// <param name="index"></param>
	/// <returns></returns>
	public static CddInputTrayUnit InputTray(string vendorId, long? index = null) => Create(Types.InputTray, vendorId, index);

	/// <summary>Creates a new instance representing a manual tray.</summary>
	/// <param name="vendorId">Printer-defined unique identifier for the feed.</param>
	/// <param name="index"></param>
	/// <returns></returns>
	public static CddInputTrayUnit ManualFeedTray(string vendorId, long? index = null)
		=> Create(Types.ManualFeedTray, vendorId, index);

	/// <summary>Creates a new instance representing the bypass tray.</summary>
	/// <param name="vendorId">Printer-defined unique identifier for the feed.</param>
	/// <param name="index"></param>
	/// <returns></returns>
	public static CddInputTrayUnit BypassTray(string vendorId, long? index = null) => Create(Types.BypassTray, vendorId, index);

	/// <summary>Sets the "custom display name" of the tray.</summary>
	/// <param name="name">New English display name for this input tray.</param>
	/// <returns>Returns the same instance, for chaining.</returns>
	/// <remarks>Clears any previously set localized display name.</remarks>
	public CddInputTrayUnit WithDisplayName(string name)
	{
		// A non-blank English name is required.
		Contract.NotNullOrWhiteSpace(name);
		this.CustomDisplayName = name;
		// The English and localized names are kept mutually exclusive, so whichever With method
		// ran last decides which one is set.
		this.CustomDisplayNameLocalized = null;
		// Returns this same object, not a copy, so chaining on a shared unit changes it for every
		// holder.
		return this;
	}

	/// <summary>Sets the "custom display name" of the tray, with one or more localizations.</summary>
	/// <param name="names">Collection of <see cref="CddLocalizedString"/> instances to set as the display name.</param>
	/// <returns>Returns the same instance, for chaining.</returns>
	/// <remarks>Clears any previously set display name.</remarks>
	public CddInputTrayUnit WithDisplayNameLocalized(params CddLocalizedString[] names)
	{
		// A call with no arguments gives params an empty array rather than null, and this guard is
		// what rejects that case.
		Contract.NotNullOrEmpty(names);
		// The caller's array is stored without copying, so later edits to that array show up in
		// this unit.
		this.CustomDisplayNameLocalized = names;
		this.CustomDisplayName = null;
		return this;
	}

	/// <summary>Creates a new instance from a standard IPP keyword.</summary>
	/// <param name="keyword">Standard IPP keyword (ex: <c>by-pass-tray</c>)</param>
	/// <param name="culture">Localization culture of the resulting <see cref="CddLocalizedString"/>.</param>
	/// <returns></returns>
	/// <remarks>
	/// <p>This method is mostly intended to be used for drivers that don't natively speak Google Cloud Print, but want to re-use the <see cref="Types"/> and <see cref="CddPrinterDescriptionSection"/> definitions.</p>
	/// <p>For a driver that directly send GCP CDD documents, using the native types should be prefered.</p>
	/// </remarks>
	public static CddInputTrayUnit FromIppKeyword(string keyword, string culture)
	{
		// Only null is checked up front. A blank keyword is caught later by the guard on the
		// display name value, and the culture by the guard on the locale.
		Contract.NotNull(keyword);

		// Only by-pass-tray maps to BYPASS_TRAY, and every other keyword becomes INPUT_TRAY. The
		// keyword doubles as the vendor id, no index is set, and its upper-cased form becomes the
		// only display name. For example, by-pass-tray with culture en gives the display name
		// BY-PASS-TRAY under locale en.
		var tray = keyword switch
		{
			"by-pass-tray" => CddInputTrayUnit.BypassTray(keyword).WithDisplayNameLocalized(CddLocalizedString.Create(culture, keyword.ToUpperInvariant())),
			_ => CddInputTrayUnit.InputTray(keyword).WithDisplayNameLocalized(CddLocalizedString.Create(culture, keyword.ToUpperInvariant())),
		};
		// The English CustomDisplayName is always null on the result, since only the localized
		// form is set.
		return tray;
	}

}

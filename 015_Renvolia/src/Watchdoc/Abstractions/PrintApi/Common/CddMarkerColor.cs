using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Color of a printer's marker. Represents the <code>color</code> field of a <a href="https://developers.google.com/cloud-print/docs/cdd#marker"><code>marker</code> from the Cloud Device Description</a>.</summary>
public sealed class CddMarkerColor
{

	/// <summary>Predefined values for <see cref="CddMarkerColor.Type"/>.</summary>
	public static class Types
	{

		/// <summary><code>CUSTOM</code>. Unlisted color, if none of the other standard values quite fit the bill.</summary>
		public const string Custom = "CUSTOM";

		/// <summary><code>BLACK</code>. black</summary>
		public const string Black = "BLACK";

		/// <summary><code>COLOR</code>. color</summary>
		public const string Color = "COLOR";

		/// <summary><code>CYAN</code>. cyan</summary>
		public const string Cyan = "CYAN";

		/// <summary><code>MAGENTA</code>. magenta</summary>
		public const string Magenta = "MAGENTA";

		/// <summary><code>YELLOW</code>. yellow</summary>
		public const string Yellow = "YELLOW";

		/// <summary><code>LIGHT_CYAN</code>. light cyan</summary>
		public const string LightCyan = "LIGHT_CYAN";

		/// <summary><code>LIGHT_MAGENTA</code>. light magenta</summary>
		public const string LightMagenta = "LIGHT_MAGENTA";

		/// <summary><code>GRAY</code>. gray</summary>
		public const string Gray = "GRAY";

		/// <summary><code>LIGHT_GRAY</code>. light gray</summary>
		public const string LightGray = "LIGHT_GRAY";

		/// <summary><code>PIGMENT_BLACK</code>. pigment black</summary>
		public const string PigmentBlack = "PIGMENT_BLACK";

		/// <summary><code>MATTE_BLACK</code>. matte black</summary>
		public const string MatteBlack = "MATTE_BLACK";

		/// <summary><code>PHOTO_CYAN</code>. photo cyan</summary>
		public const string PhotoCyan = "PHOTO_CYAN";

		/// <summary><code>PHOTO_MAGENTA</code>. photo magenta</summary>
		public const string PhotoMagenta = "PHOTO_MAGENTA";

		/// <summary><code>PHOTO_YELLOW</code>. photo yellow</summary>
		public const string PhotoYellow = "PHOTO_YELLOW";

		/// <summary><code>PHOTO_GRAY</code>. photo gray</summary>
		public const string PhotoGray = "PHOTO_GRAY";

		/// <summary><code>RED</code>. red</summary>
		public const string Red = "RED";

		/// <summary><code>GREEN</code>. green</summary>
		public const string Green = "GREEN";

		/// <summary><code>BLUE</code>. blue</summary>
		public const string Blue = "BLUE";
	}

	/// <summary>Creates a new element of type <paramref name="type"/>.</summary>
	/// <param name="type"></param>
	/// <returns></returns>
	public static CddMarkerColor Create(string type)
	{
		// Any non-blank string is accepted, not only the values in Types. A Custom or
		// vendor-specific color gets no display name here, and this class has no With helper for
		// it. The caller assigns CustomDisplayName or CustomDisplayNameLocalized directly on the
		// returned object, as the property docs require one of them.
		Contract.NotNullOrWhiteSpace(type);
		// A new instance is built on every call, as in the Black, Cyan, Magenta and Yellow
		// shortcuts below. Markers therefore share a color object only when the caller passes the
		// same one twice. The shortcuts skip this guard and write the matching Types constants.
		return new()
		{
			Type = type,
		};
	}

	/// <summary>Creates a new color of type <see cref="Types.Black"/>.</summary>
	/// <returns>New instance of a black color.</returns>
	public static CddMarkerColor Black() => new() { Type = Types.Black };

	/// <summary>Creates a new color of type <see cref="Types.Cyan"/>.</summary>
	/// <returns>New instance of a cyan color.</returns>
	public static CddMarkerColor Cyan() => new() { Type = Types.Cyan };

	/// <summary>Creates a new color of type <see cref="Types.Magenta"/>.</summary>
	/// <returns>New instance of a magenta color.</returns>
	public static CddMarkerColor Magenta() => new() { Type = Types.Magenta };

	/// <summary>Creates a new color of type <see cref="Types.Yellow"/>.</summary>
	/// <returns>New instance of a yellow color.</returns>
	public static CddMarkerColor Yellow() => new() { Type = Types.Yellow };

	/// <summary><code>type</code>. Type of marker color. <see cref="Types"/> for predefined values.</summary>
	[JsonProperty("type")]
	required public string Type { get; set; }

	/// <summary>Display name of the color, in English.<br/>
	/// If no localized display name is present, this field is required.</summary>
	[JsonProperty("custom_display_name")]
	public string? CustomDisplayName { get; set; }

	/// <summary>Localized versions of the display name of the color.<br/>
	/// This field is optional. Note that the <see cref="CustomDisplayName"/> is required until these are populated.</summary>
	[JsonProperty("custom_display_name_localized")]
	public CddLocalizedString[]? CustomDisplayNameLocalized { get; set; }

}

using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>Localized string. Represents <a href="https://developers.google.com/cloud-print/docs/cdd#locstring">CDD: LocalizedString</a>.</summary>
public sealed class CddLocalizedString
{

	/// <summary>Locale of the string.</summary>
	[JsonProperty("locale")]
	public string? Locale { get; set; }

	/// <summary>String value for the locale.</summary>
	[JsonProperty("value")]
	public string? Value { get; set; }

	/// <summary>Creates a new localized string instance.</summary>
	/// <param name="locale">Locale of the string. Must be non-empty.</param>
	/// <param name="value">String value for the <paramref name="locale"/>. Must be non-empty.</param>
	/// <returns>New instance of the localized string.</returns>
	public static CddLocalizedString Create(string locale, string value)
	{
		// Both parts must be non-blank. The locale is stored as given and is not parsed or
		// normalized as a culture name.
		Contract.NotNullOrWhiteSpace(locale);
		Contract.NotNullOrWhiteSpace(value);

		// Each call returns a new, mutable instance.
		return new CddLocalizedString
		{
			Locale = locale,
			Value = value,
		};
	}

}

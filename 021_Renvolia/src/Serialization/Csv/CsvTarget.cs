namespace Renvolia.Serialization.Csv
{
	/// <summary>Flavour of CSV that a file is written for (separator, quote, culture and date format, see <see cref="CsvHelper"/>)</summary>
	public enum CsvTarget
	{
		/// <summary>';' separated, invariant culture, ISO dates</summary>
		Standard = 0,
		/// <summary>Same as <see cref="Standard"/></summary>
		SemicolonSeparated,
		/// <summary>',' separated (RFC 4180), invariant culture, ISO dates</summary>
		Csv,
		/// <summary>',' separated, invariant culture, ISO dates</summary>
		Basic,
		/// <summary>';' separated, numbers and dates in the culture of the server, as a spreadsheet opens them</summary>
		Excel,
		/// <summary>',' separated, as the Lexmark devices import their lists</summary>
		Lexmark,
	}
}

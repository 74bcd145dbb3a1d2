namespace Renvolia.Data.Csv
{

	/// <summary>How a column of a data reader is written into a flat file (the sigil of its column spec)</summary>
	public enum CsvColType
	{
		/// <summary>Text of the field, that a render callback may replace ('$', or no sigil)</summary>
		Literal,
		/// <summary>Value converted to a string</summary>
		String,
		/// <summary>Any non-zero value is true ('?')</summary>
		Boolean,
		/// <summary>Integer value ('#')</summary>
		Integer,
		/// <summary>Floating point value ('%')</summary>
		Float,
		/// <summary>Date and time ('@')</summary>
		DateTime
	}

}

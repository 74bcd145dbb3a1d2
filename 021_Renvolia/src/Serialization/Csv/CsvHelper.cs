namespace Renvolia.Serialization.Csv
{
	using System.Globalization;

	/// <summary>Separator, quote, culture and date format of each <see cref="CsvTarget"/></summary>
	public static class CsvHelper
	{
		public static char GetSeparator(CsvTarget target)
		{
			switch (target)
			{
				case CsvTarget.Csv:
				case CsvTarget.Basic:
				case CsvTarget.Lexmark:
					return ',';
				default:
					return ';';
			}
		}

		public static char GetQuote(CsvTarget target)
		{
			return '"';
		}

		public static CultureInfo GetCulture(CsvTarget target)
		{
			return target == CsvTarget.Excel ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
		}

		/// <summary>Format of the dates (for <see cref="System.DateTime.ToString(string, System.IFormatProvider)"/>)</summary>
		public static string GetDateFormat(CsvTarget target)
		{
			return target == CsvTarget.Excel ? "G" : "yyyy-MM-dd HH:mm:ss";
		}
	}
}

namespace Renvolia.Monitoring.Common
{
	/// <summary>
	/// Stores counter unit values, used on GeoSite definition
	/// </summary>
	public enum CounterUnit
	{
		/// <summary>
		/// Implicit values by position: click 0, page 1, sheet 2, cm2 3, sheetA4Equivalent 4,
		/// pageA4Equivalent 5.
		/// </summary>
		click,
		page,
		sheet,

		/// <summary> square centimeter </summary>
		cm2,

		/// <summary> Used for conversion between A3, A4 and big format </summary>
		sheetA4Equivalent,

		/// <summary> Used for conversion between A3, A4 and big format </summary>
		pageA4Equivalent
	}
}

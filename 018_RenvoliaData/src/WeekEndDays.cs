namespace Renvolia.Data
{

	/// <summary>
	/// Which pair of days counts as the weekend; None means no day is a weekend.
	/// </summary>
	public enum WeekEndDays
	{
		/// <summary>No weekends</summary>
		None = 0,
		/// <summary>Weekends are saturday and sunday (Western Europe)</summary>
		SaturdaySunday = 1,
		/// <summary>Weekends are thursday and friday (Israel)</summary>
		ThursdayFriday = 2,
		/// <summary>Weekends are friday and saturday (Middle East)</summary>
		FridaySaturday = 3
	}
}

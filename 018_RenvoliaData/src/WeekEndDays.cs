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
		FridaySaturday = 3,

		// the server's configuration and the graphs name the same pairs in their own words
		NoWeekEnd = None,
		Saturday_Sunday = SaturdaySunday,
		Thursday_Friday = ThursdayFriday,
		Friday_Saturday = FridaySaturday,
		SaturdayAndSunday = SaturdaySunday,
		ThursdayAndFriday = ThursdayFriday,
		FridayAndSaturday = FridaySaturday
	}
}

namespace Renvolia.Charting
{

	/// <summary>Defines the type of the X axis</summary>
	public enum GraphRangeType
	{
		/// <summary>No subdivision</summary>
		None = 0,

		/// <summary>Hour of last day</summary>
		Hours = 1,

		/// <summary>Day of week (or days of month)</summary>
		WeekDays = 2,

		/// <summary>Days of month</summary>
		Days = 3,

		/// <summary>Months of year (or months)</summary>
		Months = 4,

		/// <summary>Hour of last month</summary>
		MonthHours = 5,

		/// <summary>Weeks of the last month</summary>
		MonthWeeks = 6,

		/// <summary>Day of last year</summary>
		YearDays = 7,

		/// <summary>Weeks of last year</summary>
		YearWeeks = 8,

		/// <summary>Years</summary>
		Years = 9,

		// Names under which the charts ask for the ranges above (the statistics' views, the graphs' label switch)
		Blank = None,
		H24 = Hours,
		LastWeek = Hours,
		W7D = WeekDays,
		LastMonth = WeekDays,
		Month = Days,
		LastMonthByDay = Days,
		Year = Months,
		LastYear = Months,
		Month30D = MonthHours,
		LastYearByMonth = MonthHours,
		Year365D = YearDays,
		Yearly = YearDays,
		LastMonthByWeek = YearDays,
		Year52W = YearWeeks,
		LastMonthByWeek4 = YearWeeks,
		LastYearByYear = Years,
	}
}

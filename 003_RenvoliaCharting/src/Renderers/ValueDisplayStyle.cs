namespace Renvolia.Charting.Renderers
{

	/// <summary>
	/// GraphLinePlot only checks for None. Any other value prints the raw number in invariant
	/// culture.
	/// </summary>
	public enum ValueDisplayStyle
	{
		/// <summary>Do not show any value</summary>
		None = 0,

		/// <summary>Show raw number</summary>
		Value = 1,

		/// <summary>Show number of bytes</summary>
		Bytes = 2,

		/// <summary>Show number of seconds</summary>
		Seconds = 3,

		/// <summary>Show number of hours</summary>
		Hours = 4,

		/// <summary>Show percentage</summary>
		Percent = 5,

		/// <summary>Show number/10 000</summary>
		PerTenThousand = 6,

		/// <summary>Show number of distinct values</summary>
		Distinct = 7,

		/// <summary>Show thousands of a stacked size</summary>
		StackedBySizeDecimalK = 8,

		/// <summary>Stacked disk sizes, relative to the whole (combined with a size style)</summary>
		StackedRelativeDiskSize = 16,

		// Names under which the charts ask for the styles above
		Bar = Value,
		VBar = Value,
		Height = Value,
		YValue = Value,
		YCenterValue = Value,
		BoolColors = Value,
		StackedBySizeDecimal = Value,
		Duration = Seconds,
		HMap = Hours,
	}

}

namespace Renvolia.Charting
{
	/// <summary>
	/// Explicit numbers fix each name's integer value. Primary is 0 and the default.
	/// </summary>
	public enum GraphColor
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2,
		Other = 3,
		Yellow = 4,
		Green = 5,
		Red = 6,
		Blue = 7,
		Orange = 8,
		Violet = 9,
		Olive = 10,
		PaleYellow = 11,
		PaleGreen = 12,
		PaleRed = 13,
		PaleBlue = 14,
		PaleOrange = 15,
		PaleViolet = 16,
		PaleOlive = 17,
		PureBlack = 18,
		PureCyan = 19,
		PureMagenta = 20,
		PureYellow = 21,
		PaleYellowDashed = 22,
		PaleGreenDashed = 23,
		PaleBlueDashed = 24,
		PaleRedDashed = 25,
		Gray = 26,
		PaleGray = 27,
	}

}

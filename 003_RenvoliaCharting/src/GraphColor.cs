/*
 * Lists 28 distinct palette entries numbered 0 to 27, then groups of alias names that reuse those
 * numbers. An alias and its target are the same value at run time, so they compare equal. A switch
 * statement cannot give them separate cases.
 */
namespace Renvolia.Charting
{
	public enum GraphColor
	{
		Primary = 0,
		Secondary = 1,
		Tertiary = 2,
		Other = 3,
		Sun = 4,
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

		// Names under which the charts ask for the colors above
		Yellow = PureYellow,
		/// <summary>
		/// The plain names Black, Cyan and Magenta resolve to the Pure* entries (18 to 20). The
		/// Strip* names resolve to the Pale*Dashed entries (22 to 25).
		/// </summary>
		Black = PureBlack,
		Cyan = PureCyan,
		Magenta = PureMagenta,
		StripYellow = PaleYellowDashed,
		StripGreen = PaleGreenDashed,
		StripBlue = PaleBlueDashed,
		StripRed = PaleRedDashed,
		/// <summary>
		/// The Dark* names fall onto the plain entries, so DarkGreen is Green (5).
		/// </summary>
		DarkYellow = Sun,
		DarkGreen = Green,
		DarkRed = Red,
		DarkBlue = Blue,
		DarkGray = Gray,
		LightGray = PaleGray,
		/// <summary>
		/// White, NoFill and the later Unknown all collapse onto Other (3), so code that receives 3
		/// cannot tell which was asked for.
		/// </summary>
		White = Other,
		NoFill = Other,

		// Status colors
		Success = Green,
		/// <summary>
		/// Success_ and Warning_ are the pale partners of Success and Warning: PaleGreen (12)
		/// against Green (5), and PaleOrange (15) against Orange (8).
		/// </summary>
		Success_ = PaleGreen,
		Warning = Orange,
		Warning_ = PaleOrange,
		Warning__ = PaleYellow,
		Error = Red,
		Neutral = Gray,
		Neutral_ = PaleGray,
		Save = Violet,
		Blue_ = PaleBlue,
		Unknown = Other,

		// Finishing colors
		Duplex = Green,
		Simplex = Orange,
		OddPage = PaleGray,
		Optimum = PaleGreen,
		Potential = PaleBlue,
		Incoming = PaleOrange,
		Details = Blue,
	}

}

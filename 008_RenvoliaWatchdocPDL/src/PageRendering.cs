namespace Renvolia.Watchdoc.PDL
{

	/// <summary>Orientation of a page</summary>
	public enum PageOrientation
	{
		/// <summary>
		/// Portrait = 0 is the default. The JSPF builders never write it, and the JSPF reader falls
		/// back to it.
		/// </summary>
		Portrait = 0,
		Landscape = 1,
		ReversePortrait = 2,
		ReverseLandscape = 3,
	}

	/// <summary>Purpose of a page rendering</summary>
	public enum PageRenderingPurpose
	{
		Undefined = -1,
		Review = 0,
		Thumbnail = 1,
		Browse = 2,
		StandardDisplay = 3,
	}

	/// <summary>Quality of a page rendering</summary>
	public enum PageRenderingQuality
	{
		UltraLowQuality = 0,
		LowQuality = 1,
		MediumQuality = 2,
		HighQuality = 3,
		UltraHighQuality = 4,
		UltimateQuality = 5,
		PageCoverage = 6,
	}

}

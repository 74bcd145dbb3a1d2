namespace Renvolia.Charting.Renderers
{
	/// <summary>
	/// Line is 0 and the default. Centered modes compare values with the average.
	/// </summary>
	public enum SparkLineRenderMode
	{
		/// <summary>Lines</summary>
		Line = 0,

		/// <summary>Bars</summary>
		Bars = 1,

		/// <summary>Bars compared to the average</summary>
		CenteredBars = 2,

		/// <summary>Spectro</summary>
		Spectro = 3,

		/// <summary>Spectro compared to the average</summary>
		CenteredSpectro = 4,

		// Names under which the charts ask for the modes above
		SingleSpectrometer = Line,
		Spectrometer = Spectro,
		TwoSpectrometers = CenteredSpectro,
		CSpectro = CenteredSpectro,
		TwoBarGraphs = CenteredBars,
		Center = CenteredBars,
	}
}

namespace Renvolia.Watchdoc.Core
{
	/// <summary>Options of the PageMediaType feature of a print ticket, named as the Print Schema keywords (psk:)</summary>
	public enum PageMediaType
	{
		None = 0,
		AutoSelect,
		Archival,
		BackPrintFilm,
		Bond,
		CardStock,
		Continuous,
		EnvelopePlain,
		EnvelopeWindow,
		Fabric,
		HighResolution,
		Label,
		MultiLayerForm,
		MultiPartForm,
		Photographic,
		PhotographicFilm,
		PhotographicGlossy,
		PhotographicHighGloss,
		PhotographicMatte,
		PhotographicSatin,
		PhotographicSemiGloss,
		Plain,
		Screen,
		ScreenPaged,
		Stationery,
		TabStockFull,
		TabStockPreCut,
		Transparency,
		TShirtTransfer,
	}
}

namespace Renvolia.Watchdoc.Telemetry.Models
{
	/// <summary>Page printed on a queue once it is installed</summary>
	public enum PrintTestPageMode
	{
		/// <summary>No page is printed</summary>
		None = 0,
		/// <summary>The page that the configuration chooses</summary>
		Default,
		/// <summary>The driver's test page</summary>
		TestPage,
		/// <summary>A page holding the queue's QR code</summary>
		QrCodePage,
	}
}

/*
 * Gives each printer-description attribute its own numeric code from 0x00 to 0x2e; the trailing
 * comments show sample values for some entries.
 */
namespace Renvolia.Spooling.IPP
{
	public enum PrinterDescriptionAttributes
	{
		/// <summary>
		/// Members are not declared in value order, so Enum.GetValues returns them in a different
		/// order, starting with PrtStateMessage.
		/// </summary>
		IppVersionsSupported = 0x0e, //'1.1'
        CharsetSupported = 0x02, //'utf-8'
        OperationsSupported = 0x15,
        PrtUriSupported = 0x23,
		CharsetConfigured = 0x2c,
		LanguageConfigured = 0x0c,
		MultDocsJobsSupported = 0x20,
		PrtIsAcceptingJobs = 0x12,
		PrtMakeAndModel = 0x06, //'HP LaserJet 4200L',
		PrtMessageFromOperator = 0x10,
		PrtMoreInfo = 0x2a,
		PrtInfo = 0x28,
		PrtMoreInfoManufacturer = 0x2d,
		PrtDriverInstaller = 0x18,
		PrtName = 0x0f,   //'LPort1'
		PrtLocation = 0x0b,    // This information may be used for routing or tracking the job « .
		PrtState = 0x1a,
		PrtStateReason = 0x2b,
		/// <summary>
		/// PrtStateMessage holds zero, so it is what default(PrinterDescriptionAttributes) yields.
		/// </summary>
		PrtStateMessage = 0x00,
		QueuedJobCount = 0x22,
		ColorSupported = 0x13,   //0
		RefUriSchemesSupported = 0x21, //none
		PdlOverrideSupported = 0x2e, //attempted
		PrtUptime = 0x14,
		PrtCurrentTime = 0x07, //Wed Nov 22 15:20:36 2006
		MultipleOperationTimeout = 0x26,
		CompressionSupported = 0x04, // none
		JobSizeKoSupported = 0x29, // 2147483
		JobImpressionsSupported = 0x01, // 2147483,
		JobMediaSheetsSupported = 0x08,
		DocFormatDefault = 0x27, //"application/octet-stream"
		DocFormatSupported = 0x1b,
		GeneratedLanguageSupported = 0x19, //'de'
		UriSecuritySupported = 0x11,
		UriAuthSupported = 0x25,
		/// <summary>
		/// Unlike its neighbours this value is written in decimal; 5 equals 0x05, which no other
		/// member uses.
		/// </summary>
		PagesPerMinute = 5,
		PagePerMinuteColor = 0x1f
	}
}

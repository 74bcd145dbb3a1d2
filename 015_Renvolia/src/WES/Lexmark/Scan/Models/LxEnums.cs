namespace Renvolia.WES.Lexmark.Scan.Models
{
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

#pragma warning disable 1591

	public enum LxAlgorithm
	{
		ePDF_ENCRYPTION_OFF = 0,
		ePDF_ENCRYPTION_RC4 = 1,
		ePDF_ENCRYPTION_AES = 2
	}

	//source: ScanBitdepth
	public enum LxBitdepth
	{
		/// <summary>bitdepth 1 for black and white, 8bit for grayscale, 24bit for full color.</summary>
		d_1bMono = 1,
		/// <summary>
		/// Each value is the bit depth itself: 1, 8 or 24.
		/// </summary>
		d_8bGrayscale = 8,
		d_24bColor = 24
	}

	//source: ScanColor
	public enum LxColor
	{
		/// <summary>color scan to produce color output (auto/multi-pass: only detect color pages).</summary>
		Color = 1,

		/// <summary>mono/grayscale scan to produce mono output.</summary>
		Mono = 0,
		/// <summary>
		/// Value 2 is unused, and the default 0 is Mono.
		/// </summary>
		Auto = 3,
	}

	//source: ScanColorDropout
	public enum LxColorDropout
	{
		/// <summary>(default)</summary>
		NoColorDropout = 0,
		colorDropoutRedThreshold = 1,
		colorDropoutGreenThreshold = 2,
		colorDropoutBlueThreshold = 3
	}
	//source: ScanCompression
	public enum LxCompression
	{
		/// <summary>
		/// auto is -1, so a default value is eCCITT_G4, not auto.
		/// </summary>
		auto = -1,
		eCCITT_G4 = 0,
		eJPEG = 1,
		ePACKBITS = 2,
		eZLIB = 3,
		eNO_COMPRESS = 4,
		eLZW = 5,
		ePNG = 10,
		eMRC = 12
	}

	//source: ScanContentType
	public enum LxContentType
	{
		eTEXT_MODE = 0,
		eMIXED_MODE = 1,
		ePHOTO_MODE = 2,
		ePHOTO_CONTONE_MODE = 3,
		eGRAPHICS_MODE = 8
	}

#pragma warning restore 1591
}

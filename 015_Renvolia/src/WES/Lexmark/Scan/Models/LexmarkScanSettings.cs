/*
 * A plain settings model with no logic of its own. BuildReverseLookupTable in the scan controller
 * reads its public properties by reflection: each property's name, with the first letter
 * lowercased, becomes a lookup key, and the property's type decides the entry's tag. Adding,
 * renaming or retyping a property therefore changes that table directly. Keeping each derived name
 * equal to a LexmarkScanTokens value keeps the two in step.
 */
namespace Renvolia.WES.Lexmark.Scan.Models
{
    public class LexmarkScanSettings
    {
		public LxAlgorithm Algorithm { get; set; }

		public LxOnOff AutoContrastEnhanceOcr { get; set; }

		public LxOnOff AutoRotateOcr { get; set; }

		public Minus4ToPlus4 BackgroundRemoval { get; set; }

		/// <summary>
		/// A string property gets the "string" tag and no value list, as PdfPassword does further
		/// down.
		/// </summary>
		public string Binding { get; set; }

		public LxOnOff BlankPageRemoval { get; set; }

		public int BlankPageThreshold { get; set; }

		public LxColor Color { get; set; }

		/// <summary>
		/// The derived key is "bitdepth", which equals the BitDepth token even though that field is
		/// capitalised differently.
		/// </summary>
		public LxBitdepth Bitdepth { get; set; }

		public LxCompression Compression { get; set; } // EJ2

		/// <summary>
		/// These four give keys such as "edgeEraseBottom", while their tokens use the dotted form
		/// "edgeErase.bottom".
		/// </summary>
		public int EdgeEraseBottom { get; set; } // EJ2

		public int EdgeEraseLeft { get; set; } // EJ2

		public int EdgeEraseRight { get; set; } // EJ2

		public int EdgeEraseTop { get; set; } // EJ2

		public LxFaxResolution FaxResolution { get; set; } // EJ2

		public LxFileFormat FileFormat { get; set; } // EJ2

		public LxImageComposition ImageComposition { get; set; } //EJ2

		public LxMultipageTiff MultiPageTiff { get; set; } // EJ2

		public LxScanDuplex ScanDuplex { get; set; } // EJ2

		/// <summary>
		/// ScanRecovery is a bool tagged "bool". It is separate from the enum-typed
		/// ScannerJamRecovery further down, and each gets its own key.
		/// </summary>
		public bool ScanRecovery { get; set; } // EJ2

		public int Sharpness { get; set; } // EJ2

		public LxPaperSource Source { get; set; } // EJ2

		public bool UseFaxResolution { get; set; } //EJ2

		public Minus4ToPlus4 ColorBalanceBlue { get; set; }

		public Minus4ToPlus4 ColorBalanceGreen { get; set; }

		public Minus4ToPlus4 ColorBalanceRed { get; set; }

		public LxColorDropout ColorDropout { get; set; }

		/// <summary>
		/// The three dropout thresholds are byte, so they get the "byte" tag rather than "int".
		/// </summary>
		public byte ColorDropoutBlueThreshold { get; set; }

		public byte ColorDropoutGreenThreshold { get; set; }

		public byte ColorDropoutRedThreshold { get; set; }

		public Minus4ToPlus4 ColorTemperature { get; set; }

		public LxContentType ContentType { get; set; }

		public int Contrast { get; set; }

		/// <summary>
		/// Each OCR language is a separate LxOnOff property and therefore a separate lookup key,
		/// for example "croatianOcrLanguage".
		/// </summary>
		public LxOnOff CroatianOcrLanguage { get; set; }

		public LxOnOff CzechOcrLanguage { get; set; }

		public LxOnOff DanishOcrLanguage { get; set; }

		public LxOnOff DutchOcrLanguage { get; set; }

		public LxOnOff FinnishOcrLanguage { get; set; }

		public LxOnOff FrenchOcrLanguage { get; set; }

		public LxOnOff GermanOcrLanguage { get; set; }

		public LxOnOff GreekOcrLanguage { get; set; }

		public LxOnOff HungarianOcrLanguage { get; set; }

		public LxOnOff ItalianOcrLanguage { get; set; }

		public LxOnOff JapaneseOcrLanguage { get; set; }

		public LxOnOff KoreanOcrLanguage { get; set; }

		public LxOnOff NorwegianOcrLanguage { get; set; }

		public LxOnOff PolishOcrLanguage { get; set; }

		public LxOnOff PortugueseOcrLanguage { get; set; }

		public LxOnOff RomanianOcrLanguage { get; set; }

		public LxOnOff RussianOcrLanguage { get; set; }

		public LxOnOff SerbianOcrLanguage { get; set; }

		public LxOnOff SimpleChineseOcrLanguage { get; set; }

		public LxOnOff SlovakOcrLanguage { get; set; }

		public LxOnOff SlovenianOcrLanguage { get; set; }

		public LxOnOff SpanishOcrLanguage { get; set; }

		public LxOnOff SwedishOcrLanguage { get; set; }

		public LxOnOff TradChineseOcrLanguage { get; set; }

		public LxOnOff TurkishOcrLanguage { get; set; }

		public int Darkness { get; set; }

		public bool Deskew { get; set; }

		/// <summary>
		/// The doubled name gives the key "despeckleOcrOcr", which is exactly the value of the
		/// DespeckleOcr token. Renaming only the property would break that match.
		/// </summary>
		public LxOnOff DespeckleOcrOcr { get; set; }

		public LxDocumentSource DocumentSource { get; set; }

		public LxEdgeToEdge EdgeToEdge { get; set; }

		public LxOnOff InverseDetectionOcr { get; set; }

		public LxOnOff InvertImage { get; set; }

		public LxJobBuild JobBuild { get; set; }

		public int JpegQuality { get; set; }

		public LxMonoBitdepth MonoBitdepth { get; set; }

		public LxOnePageCopy OnePageCopy { get; set; }

		public LxOrientation Orientation { get; set; }

		public LxOriginalMediaSize OriginalMediaSize { get; set; }

		public string PdfPassword { get; set; }

		public LxPdfVersion PdfVersion { get; set; }

		public LxResolution Resolution { get; set; }

		public LxRestartJob RestartJob { get; set; }

		public LxScannerJamRecovery ScannerJamRecovery { get; set; }

		public bool ScanPreview { get; set; }

		/// <summary>
		/// The scan window corners are plain ints tagged "int", and nothing here checks that the
		/// bottom-right corner lies past the top-left.
		/// </summary>
		public int ScanWindowBottomRightX { get; set; }

		public int ScanWindowBottomRightY { get; set; }

		public int ScanWindowTopLeftX { get; set; }

		public int ScanWindowTopLeftY { get; set; }

		public LxSearchablePdf SearchablePdf { get; set; }

		public Minus4ToPlus4 ShadowDetail { get; set; }

		public bool ShowBackButton { get; set; }

		public bool UseScanWindow { get; set; }
	}
}

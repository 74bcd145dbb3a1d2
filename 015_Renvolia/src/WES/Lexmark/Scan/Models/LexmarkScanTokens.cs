/*
 * Holds the setting names as strings. Each is the form of a LexmarkScanSettings property name with
 * the first letter lowercased, so it equals the key BuildReverseLookupTable derives from that
 * property. The fields are static readonly rather than const, so other assemblies read the values
 * at run time instead of copying them in at compile time. The first block is sorted alphabetically
 * by value, and the second holds the EJ2 group.
 */
namespace Renvolia.WES.Lexmark.Scan.Models
{
    public static class LexmarkScanTokens
    {
		public static readonly string Algorithm = "algorithm";
		public static readonly string AutoContrastEnhanceOcr = "autoContrastEnhanceOcr";
		public static readonly string AutoRotateOcr = "autoRotateOcr";
		public static readonly string BackgroundRemoval = "backgroundRemoval";
		public static readonly string Binding = "binding";
		public static readonly string BlankPageRemoval = "blankPageRemoval";
		public static readonly string BlankPageThreshold = "blankPageThreshold";
		/// <summary>
		/// Color is a separate setting from bit depth, which has its own bitdepth and monoBitdepth
		/// tokens, each backed by its own property.
		/// </summary>
		public static readonly string Color = "color";
		public static readonly string ColorBalanceBlue = "colorBalanceBlue";
		public static readonly string ColorBalanceGreen = "colorBalanceGreen";
		public static readonly string ColorBalanceRed = "colorBalanceRed";
		public static readonly string ColorDropout = "colorDropout";
		public static readonly string ColorDropoutBlueThreshold = "colorDropoutBlueThreshold";
		public static readonly string ColorDropoutGreenThreshold = "colorDropoutGreenThreshold";
		public static readonly string ColorDropoutRedThreshold = "colorDropoutRedThreshold";
		public static readonly string ColorTemperature = "colorTemperature";
		public static readonly string ContentType = "contentType";
		public static readonly string Contrast = "contrast";
		public static readonly string CroatianOcrLanguage = "croatianOcrLanguage";
		public static readonly string CzechOcrLanguage = "czechOcrLanguage";
		public static readonly string DanishOcrLanguage = "danishOcrLanguage";
		public static readonly string Darkness = "darkness";
		public static readonly string Deskew = "deskew";
		/// <summary>
		/// The field is named DespeckleOcr, but its value keeps the doubled "despeckleOcrOcr" to
		/// match the DespeckleOcrOcr property. Code keyed on this token must use the value, not the
		/// field name.
		/// </summary>
		public static readonly string DespeckleOcr = "despeckleOcrOcr";
		public static readonly string DocumentSource = "documentSource";
		public static readonly string DutchOcrLanguage = "dutchOcrLanguage";
		public static readonly string EdgeToEdge = "edgeToEdge";
		public static readonly string FinnishOcrLanguage = "finnishOcrLanguage";
		public static readonly string FrenchOcrLanguage = "frenchOcrLanguage";
		public static readonly string GermanOcrLanguage = "germanOcrLanguage";
		public static readonly string GreekOcrLanguage = "greekOcrLanguage";
		/// <summary>
		/// No LexmarkScanSettings property has this name, so the reverse lookup table never holds a
		/// "hardDriveInstalled" key. The same is true of supportsBackgroundProcessing below.
		/// </summary>
		public static readonly string HardDriveInstalled = "hardDriveInstalled";
		public static readonly string HungarianOcrLanguage = "hungarianOcrLanguage";
		public static readonly string InverseDetectionOcr = "inverseDetectionOcr";
		public static readonly string InvertImage = "invertImage";
		public static readonly string ItalianOcrLanguage = "italianOcrLanguage";
		public static readonly string JapaneseOcrLanguage = "japaneseOcrLanguage";
		public static readonly string JobBuild = "jobBuild";
		/// <summary>
		/// jpegQuality maps to an int property, so its entry carries the "int" tag and no value
		/// list.
		/// </summary>
		public static readonly string JpegQuality = "jpegQuality";
		public static readonly string KoreanOcrLanguage = "koreanOcrLanguage";
		public static readonly string MonoBitdepth = "monoBitdepth";
		public static readonly string NorwegianOcrLanguage = "norwegianOcrLanguage";
		public static readonly string OnePageCopy = "onePageCopy";
		public static readonly string Orientation = "orientation";
		public static readonly string OriginalMediaSize = "originalMediaSize";
		/// <summary>
		/// pdfPassword is the key of a string property, so the lookup table lists it with the
		/// "string" tag and no value list.
		/// </summary>
		public static readonly string PdfPassword = "pdfPassword";
		public static readonly string PdfVersion = "pdfVersion";
		public static readonly string PolishOcrLanguage = "polishOcrLanguage";
		public static readonly string PortugueseOcrLanguage = "portugueseOcrLanguage";
		public static readonly string Resolution = "resolution";
		public static readonly string RestartJob = "restartJob";
		public static readonly string RomanianOcrLanguage = "romanianOcrLanguage";
		public static readonly string RussianOcrLanguage = "russianOcrLanguage";
		public static readonly string ScannerJamRecovery = "scannerJamRecovery";
		public static readonly string ScanPreview = "scanPreview";
		public static readonly string ScanWindowBottomRightX = "scanWindowBottomRightX";
		public static readonly string ScanWindowBottomRightY = "scanWindowBottomRightY";
		public static readonly string ScanWindowTopLeftX = "scanWindowTopLeftX";
		public static readonly string ScanWindowTopLeftY = "scanWindowTopLeftY";
		public static readonly string SearchablePdf = "searchablePdf";
		public static readonly string SerbianOcrLanguage = "serbianOcrLanguage";
		public static readonly string ShadowDetail = "shadowDetail";
		public static readonly string ShowBackButton = "showBackButton";
		public static readonly string SimpleChineseOcrLanguage = "simpleChineseOcrLanguage";
		public static readonly string SlovakOcrLanguage = "slovakOcrLanguage";
		public static readonly string SlovenianOcrLanguage = "slovenianOcrLanguage";
		public static readonly string SpanishOcrLanguage = "spanishOcrLanguage";
		public static readonly string SupportsBackgroundProcessing = "supportsBackgroundProcessing";
		public static readonly string SwedishOcrLanguage = "swedishOcrLanguage";
		public static readonly string TradChineseOcrLanguage = "tradChineseOcrLanguage";
		public static readonly string TurkishOcrLanguage = "turkishOcrLanguage";
		public static readonly string UseScanWindow = "useScanWindow";

		// Ej2 tokens
		public static readonly string BitDepth = "bitdepth";
		/// <summary>
		/// This group matches the properties marked EJ2 in LexmarkScanSettings. BitDepth, just
		/// above, gives "bitdepth", the same key the Bitdepth property produces.
		/// </summary>
		public static readonly string Compression = "compression";
		/// <summary>
		/// These four are the only dotted tokens, so they differ from the keys "edgeEraseBottom"
		/// and so on that the EdgeErase properties produce. Their field names also use EraseFrame
		/// rather than EdgeErase.
		/// </summary>
		public static readonly string EraseFrameBottom = "edgeErase.bottom";
		public static readonly string EraseFrameLeft = "edgeErase.left";
		public static readonly string EraseFrameRight = "edgeErase.right"; 
		public static readonly string EraseFrameTop = "edgeErase.top";
		public static readonly string FaxResolution = "faxResolution";
		public static readonly string FileFormat = "fileFormat";
		public static readonly string ImageComposition = "imageComposition";
		public static readonly string MultiPageTiff = "multiPageTiff";
		public static readonly string ScanDuplex = "scanDuplex";
		/// <summary>
		/// scanRecovery and the first block's scannerJamRecovery are separate tokens for separate
		/// properties.
		/// </summary>
		public static readonly string ScanRecovery = "scanRecovery";
		public static readonly string Sharpness = "sharpness";
		/// <summary>
		/// "source" and "documentSource" both exist, backed by the LxPaperSource and
		/// LxDocumentSource properties respectively.
		/// </summary>
		public static readonly string Source = "source";
		/// <summary>
		/// This pairs with faxResolution. UseFaxResolution is a bool, so its lookup entry is tagged
		/// "bool".
		/// </summary>
		public static readonly string UseFaxResolution = "useFaxResolution";
	}
}

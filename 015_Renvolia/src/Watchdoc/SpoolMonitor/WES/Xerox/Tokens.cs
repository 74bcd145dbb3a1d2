/*
 * Holds one string per scan setting of the Xerox scanner. Each string equals its own field name,
 * and every one matches a property name of XeroxScanModel. That lets code refer to a setting by
 * name without writing the literal by hand.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.WES.Xerox
{
	/// <summary>
	/// The class is static and has only readonly fields, so it holds no state that can change.
	/// </summary>
	public static class Tokens
	{
		/// <summary>
		/// nameof gives the text "ColorMode". Renaming a field therefore changes the string it
		/// holds too, and any stored or compared text has to follow.
		/// </summary>
		public static readonly string ColorMode = nameof(ColorMode);
		public static readonly string Sides = nameof(Sides);
		public static readonly string DocumentImageMode = nameof(DocumentImageMode);
		public static readonly string OriginalSubType = nameof(OriginalSubType);
		public static readonly string AutoExposure = nameof(AutoExposure);
		public static readonly string ContrastType = nameof(ContrastType);
		public static readonly string ContrastManualValue = nameof(ContrastManualValue);
		public static readonly string Darkness = nameof(Darkness);
		public static readonly string Resolution = nameof(Resolution);
		public static readonly string Sharpness = nameof(Sharpness);
		public static readonly string Saturation = nameof(Saturation);
		public static readonly string EdgeEraseBottom = nameof(EdgeEraseBottom);
		public static readonly string EdgeEraseTop = nameof(EdgeEraseTop);
		public static readonly string EdgeEraseRight = nameof(EdgeEraseRight);
		public static readonly string EdgeEraseLeft = nameof(EdgeEraseLeft);
		public static readonly string SideEdgeEraseUnits = nameof(SideEdgeEraseUnits);
		/// <summary>
		/// MediaSizeType, XDimension and YDimension are linked by the model's rules: a Value media
		/// size needs both dimensions.
		/// </summary>
		public static readonly string MediaSizeType = nameof(MediaSizeType);
		public static readonly string XDimension = nameof(XDimension);
		public static readonly string YDimension = nameof(YDimension);
		public static readonly string InputOrientation = nameof(InputOrientation);
		public static readonly string BitsPerPixel = nameof(BitsPerPixel);
		public static readonly string CompressionCompatibility = nameof(CompressionCompatibility);
		public static readonly string CompressionQuality = nameof(CompressionQuality);
		public static readonly string OptimizedForFastWebView = nameof(OptimizedForFastWebView);
		public static readonly string SearchableText = nameof(SearchableText);
		public static readonly string SourceDocumentLanguages = nameof(SourceDocumentLanguages);
		public static readonly string DocumentFormat = nameof(DocumentFormat);
		/// <summary>
		/// This string is just the setting name "MasterPassword" and holds no password value.
		/// </summary>
		public static readonly string MasterPassword = nameof(MasterPassword);
	}
}

/*
 * Holds one scan job's settings as plain settable properties, read by the rules in
 * KyoceraConstraintsHelper. Only ImageQuality and HCPDFImageQuality are nullable; for them null
 * means no quality was chosen, which those rules require for some file formats and forbid for
 * others. The other properties have no checks here.
 */
using System;

namespace Renvolia.WES.Kyocera
{
	public sealed class KyoceraScanModel
	{
		public FileFormat FileFormat { get; set; }

		public OnOff AutoCropping { get; set; }

		public OnOffUnknown ContinuousScan { get; set; }

		public ScanColorMode ScanColorMode { get; set; }

		public ScanImageDensity ScanImageDensity { get; set; }

		public ScanOrgImageType ScanOrgImageType { get; set; }

		public ScanOrgOrientation ScanOrgOrientation { get; set; }

		public ScanResolution ScanResolution { get; set; }

		public ScanSides ScanSides { get; set; }

		public ScanSkipBlankPage ScanSkipBlankPage { get; set; }

		public OnOff Centering { get; set; }

		public OnOff ClippingOutsideErase { get; set; }

		public MultiFeedDetectionMode MultiFeedDetectionMode { get; set; }

		public OnOff MultiPageFormMode { get; set; }

		public OnOff StapleDetectionMode { get; set; }

		public CombineSetting CombineSetting { get; set; }

		public OnOff PreventBleedThrough { get; set; }

		public OnOff PreviewMode { get; set; }

		public SendFileSeparation SendFileSeparation { get; set; }

		public AutoOffUnknown BackgroundDensityAdjMode { get; set; }

		public AutoOffUnknown ScanMagnifyRatio { get; set; }

		public MediaSizes MediaSizeName { get; set; }

		public Orientation Orientation { get; set; }

		public Boolean AutoScanSize { get; set; }

		public MixedSizeMode MixedSizeMode { get; set; }

		public Boolean MixedSizeSameWidth { get; set; }

		public BorderEraseMode BorderEraseMode { get; set; }

		public Int32 BorderEraseLeft { get; set; }

		public Int32 BorderEraseRight { get; set; }

		public Int32 BorderEraseTop { get; set; }

		public Int32 BorderEraseBottom { get; set; }

		public Int32 BorderEraseBook { get; set; }

		public Int32 BorderEraseAll { get; set; }

		public SharpnessMode SharpnessMode { get; set; }

		public SharpnessAccent SharpnessAccent { get; set; }

		public SharpnessWhole SharpnessWhole { get; set; }

		public PdfCompatibility PDFCompatibility { get; set; }

		/// <summary>
		/// Must be null for HCPDF, PPTX, XLSX and DOCX, and non-null for PDF, XPS, OPENXPS, TIFF
		/// and JPEG.
		/// </summary>
		public ImageQuality? ImageQuality { get; set; }

		/// <summary>
		/// Must be set when FileFormat is HCPDF and null for any other format.
		/// </summary>
		public HcpdfImageQuality? HCPDFImageQuality { get; set; }

		public PdfEditAllowLevel PDFEditAllowLevel { get; set; }

		public PdfPrintAllowLevel PDFPrintAllowLevel { get; set; }

		public Boolean PDFCopyPermission { get; set; }

		public OOXmlImageMode OOXMLImageMode { get; set; }

		public PdfALevel PDFALevel { get; set; }

		/// <summary>
		/// Must be false when AutoCropping is ON.
		/// </summary>
		public Boolean OCR { get; set; }

		public Boolean OcrAutoRotate { get; set; }

		public Language Language { get; set; }

		public Boolean PdfSignature { get; set; }

		/// <summary>
		/// A reference type, so it may be null when no password is given.
		/// </summary>
		public string PdfPassword { get; set; }

	}
}

#pragma warning disable 1591

namespace Renvolia.WES.KonicaMinolta.Scan.Models
{
	using System;

	/// <summary>
	/// Every enum in this file starts at 1, so a default value 0 matches none of them. A member
	/// without a number takes the previous value plus one, so inserting a member shifts all that
	/// follow.
	/// </summary>
	public enum AutoManualEnum
	{
		/// <summary>Auto</summary>
		Auto = 1,
		/// <summary>Manual</summary>
		Manual = 2
	}

	/// <summary>
	/// The level is the value minus 7. BgRemovalMinus6Light is 1, giving -6; BgRemovalZero is 7,
	/// giving 0; BgRemovalPLus4 is 11, giving +4.
	/// </summary>
	public enum BgRemovalLevel
	{
		/// <summary>Bg Removal(-6:Light)</summary>
		BgRemovalMinus6Light = 1,
		/// <summary>Bg Removal(-5:Light)</summary>
		BgRemovalMinus5 = 2,
		/// <summary>Bg Removal(-4:Light)</summary>
		BgRemovalMinus4 = 3,
		/// <summary>Bg Removal(-3:Light)</summary>
		BgRemovalMinus3 = 4,
		/// <summary>Bg Removal(-2: Light)</summary>
		BgRemovalMinus2 = 5,
		/// <summary>Bg Removal(-1:Light)</summary>
		BgRemovalMinus1 = 6,
		/// <summary>Bg Removal(0)</summary>
		BgRemovalZero = 7,
		/// <summary>Bg Removal(+1:Dark)</summary>
		BgRemovalPlus1 = 8,
		/// <summary>Bg Removal(+2:Dark)</summary>
		BgRemovalPlus2Dark = 9,
		/// <summary>Bg Removal(+3:Dark)</summary>
		BgRemovalPlus3 = 10,
		/// <summary>Bg Removal(+4:Dark)</summary>
		BgRemovalPLus4 = 11
	}
	public enum BgRemovalType
	{
		/// <summary>End Erase</summary>
		BleedRemoval = 1,
		/// <summary>Paper Color Adjustment</summary>
		PaperDiscolorationAdjustment
	}

	public enum BookOutputMethod
	{
		/// <summary>Spread</summary>
		Spread = 1,
		/// <summary>Separation</summary>
		Separation,
		/// <summary>Cover Front</summary>
		FrontCover,
		/// <summary>Cover Front&amp;Back</summary>
		FrontAndBackCover
	}

	public enum ChangePermissionLevel
	{
		/// <summary>
		/// Disallow All Changes
		/// </summary>
		DisallowChangePerm = 1,
		/// <summary>
		/// Page Insertion
		/// </summary>
		PageInsertion = 2,
		/// <summary>
		/// Create/Delete Notes Fields
		/// </summary>
		CreateNodes = 3,
		/// <summary>
		/// Page Extraction
		/// </summary>
		PageExtraction = 4,
		/// <summary>
		/// Create/Fill Form Fields
		/// </summary>
		FormField = 5,
		/// <summary>
		/// Page Layout
		/// </summary>
		PageLayout = 6,
	}

	/// <summary>
	/// The level is the value minus 5. DensityMinus4Light is 1, giving -4; DensityZero is 5;
	/// DensityPlus4Dark is 9, giving +4.
	/// </summary>
	public enum DensityLevel
	{
		/// <summary>Density(-4:Light)</summary>
		DensityMinus4Light = 1,
		/// <summary>Density(-3)</summary>
		DensityMinus3 = 2,
		/// <summary>Density(-2)</summary>
		DensityMinus2 = 3,
		/// <summary>Density(-1)</summary>
		DensityMinus1 = 4,
		/// <summary>Density(0)</summary>
		DensityZero = 5,
		/// <summary>Density(+1)</summary>
		DensityPlus1 = 6,
		/// <summary>Density(+2)</summary>
		DensityPlus2 = 7,
		/// <summary>Density(+3)</summary>
		DensityPlus3 = 8,
		/// <summary>Density(+4:Dark)</summary>
		DensityPlus4Dark = 9
	}

	/// <summary>Enable is 1, as the despeckle and signature settings send an enabled value</summary>
	public enum EnableBooleanValue
	{
		/// <summary>Enable</summary>
		Enable = 1
	}

	public enum EncryptionLevel
	{
		/// <summary>Low(40bit RC4)</summary>
		Low = 1,
		/// <summary>High 1(128bit RC4)</summary>
		High1,
		/// <summary>High 2(128bit AES)</summary>
		High2
	}

	public enum EncryptionTarget
	{
		/// <summary>All</summary>
		All = 1,
		/// <summary>Other Than MetaData</summary>
		OtherThanMeta
	}

	public enum EncryptionTypes
	{
		/// <summary>Password</summary>
		Password = 1,
		/// <summary>Digital ID</summary>
		DigitalId
	}

	/// <summary>
	/// PDF to Tiff take 1 to 4, then numbering resumes at 8, so 5 to 7 are unused. CompactXps ends
	/// at 12.
	/// </summary>
	public enum FileTypeValue
	{
		/// <summary>PDF</summary>
		PDF = 1,
		/// <summary>CompactPDF</summary>
		CompactPDF,
		/// <summary>JPEG</summary>
		Jpeg,
		/// <summary>TIFF</summary>
		Tiff,
		/// <summary>PPTX</summary>
		PPTX = 8,
		/// <summary>DOCX</summary>
		DOCX,
		/// <summary>XLSX</summary>
		XLSX,
		/// <summary>XPS</summary>
		XPS,
		/// <summary>CompactXPS</summary>
		CompactXps
	}

	/// <summary>
	/// Only A3Sef is numbered, and the rest count up by one. For example, Foolscap is 22 and
	/// A6SefLef is 41, so a member added or moved renumbers everything after it.
	/// </summary>
	public enum FixedFormSize
	{
		/// <summary>A3</summary>
		A3Sef = 1,
		/// <summary>A4</summary>
		A4Sef,
		A4Lef,
		A5Sef,
		A5Lef,
		A6Sef,
		B4Sef,
		B5Sef,
		B5Lef,
		B6Sef,
		Sz11x17Sef,
		Sz8Halfx14Sef,
		Sz8Halfx11Sef,
		Sz8Halfx11Lef,
		Sz7Halfx10HalfSef,
		Sz7Halfx10HalfLef,
		Sz5Halfx8HalfSef,
		Sz5Halfx8HalfLef,
		Sz8KSef,
		Sz16KSef,
		Sz16KLef,
		Foolscap,
		PostcardSef,
		A6CardSef,
		Sz4x6Sef,
		PostcardLef,
		A6CardLef,
		Sz4x6Lef,
		Sz8Halfx11,
		SPFolio,
		Sz8x10Half,
		Sz16K,
		Sz32K,
		Sz8Halfx13Half,
		Sz8Halfx13,
		Sz8Quartx13,
		Sz8Halfx13Quart,
		Sz8x10,
		Postcard,
		B5,
		A6SefLef
	}

	public enum FrameEraseType
	{
		/// <summary>AEntire Frame</summary>
		EntireFrame = 1,
		/// <summary>Separate Size</summary>
		Separate = 2
	}
	public enum ImgTransfertProtocol
	{
		/// <summary>FTP</summary>
		FTP = 1,
		/// <summary>WEBDAV</summary>
		WebDav,
	}

	/// <summary>
	/// A default instance has a null AppId and AppNo 0.
	/// </summary>
	public struct KmApplicationRegistration
	{
		public string AppId;
		public uint AppNo;
	}

	public enum KmJobType
	{
		/// <summary>Print</summary>
		Print = 1,
		/// <summary>ScanTransmission</summary>
		ScanTransmission,
		/// <summary>BoxTransmission</summary>
		BoxTransmission
	}

	public enum KmScanBindingSettings
	{
		/// <summary>Auto Binding</summary>
		AutoBinding = 1,
		/// <summary>Book(Left Bind)</summary>
		LeftBind,
		/// <summary>Book(Top Bind)</summary>
		TopBind,
	}

	/// <summary>
	/// This is not a flags enum. AutoColor is its own value 6, not Black | Grayscale, and 3 and 5
	/// are unused.
	/// </summary>
	public enum KmScanColorSettings
	{
		/// <summary>Full Color</summary>
		FullColor = 1,
		/// <summary>Black</summary>
		Black = 2,
		/// <summary>Grayscale</summary>
		Grayscale = 4,
		/// <summary>Auto Color</summary>
		AutoColor = 6,
	}

	public enum KmScanDirection
	{
		/// <summary>Top Direction</summary>
		TopDirection = 1,
		/// <summary>Bottom Direction</summary>
		BottomDirection = 2,
		/// <summary>Left Direction</summary>
		LeftDirection = 3,
		/// <summary>Right Direction</summary>
		RightDirection = 4
	}

	public enum KmScanDuplexSettings
	{
		/// <summary>Single-Sided</summary>
		Simplex = 1,
		/// <summary>Double-Sided</summary>
		Duplex = 2,
		/// <summary>Cover+Double-Sided</summary>
		CoverAndDuplex = 3,
	}

	/// <summary>
	/// Values are positions, not dpi: Res300x300 is 3 and Res600x600 is 5.
	/// </summary>
	public enum KmScanResolution
	{
		/// <summary>200x100 dpi</summary>
		Res200x100 = 1,
		/// <summary>200x200 dpi</summary>
		Res200x200 = 2,
		/// <summary>300x300 dpi</summary>
		Res300x300 = 3,
		/// <summary>400x400 dpi</summary>
		Res400x400 = 4,
		/// <summary>600x600 dpi</summary>
		Res600x600 = 5
	}

	public enum MixedOriginal
	{
		/// <summary>DO Not</summary>
		DoNot = 1,
		/// <summary>Same Width Originals</summary>
		SameWidthOriginals = 2,
		/// <summary>Differ Width Originals</summary>
		DifferentWidthOriginals = 3
	}

	public enum OcrOutputMethod
	{
		/// <summary>Text Prioritized</summary>
		TextPrioritized = 1,
		/// <summary>Image Priority</summary>
		ImagePriority = 2,
		/// <summary>Image and Text</summary>
		ImageAndText = 3,
		/// <summary>Text Only</summary>
		TextOnly = 4
	}

	/// <summary>On is 2, as the PDF encryption, extraction and separate scan settings send an on value</summary>
	public enum OnOffValue
	{
		/// <summary>On</summary>
		On = 2
	}

	public enum OpeningMethod
	{
		/// <summary>Lef</summary>
		LeftOpening = 1,

		/// <summary>Right</summary>
		RightOpening
	}



	public enum OriginalType
	{
		/// <summary>Text</summary>
		Text = 1,

		/// <summary>Text+Photo Printed</summary>
		TextAndPhotoPrinted,

		/// <summary>Photo Printed</summary>
		PhotoPrinted,

		/// <summary>Dot Matrix Original</summary>
		DotMatrixOriginal,

		/// <summary>Copied Paper</summary>
		CopiedPaper,

		/// <summary>Barcode or Form</summary>
		BarCodeOrContract
	}

	public enum PageSettingsValue
	{
		/// <summary>Multi-Page File</summary>
		MultiPage = 1,

		/// <summary>One-Page File</summary>
		PageSeparation
	}

	public enum PasswordTypes
	{
		/// <summary>Encryption Password</summary>
		EncryptionPassword = 1,

		/// <summary>Document Permission Password</summary>
		DocumentPermissionPassword
	}

	public enum PdfViewMode
	{
		/// <summary>Restrictions(PDF/A-1a(ISO 19005-1 Level A)</summary>
		PdfA1a = 1,

		/// <summary>Restrictions(PDF/A-1b(ISO 19005-1 Level B)</summary>
		PdfA1b
	}

	/// <summary>
	/// Values run from LSef at 1 to Sz2Quartx3QuartLef at 14. The Sef of each size is odd and its
	/// Lef is the next even number.
	/// </summary>
	public enum PhotoSize
	{
		/// <summary>L Sef</summary>
		LSef = 1,

		/// <summary>L Lef</summary>
		LLef,

		/// <summary>E Sef</summary>
		ESef,

		/// <summary>E Lef</summary>
		ELef,

		/// <summary>13x18cm Sef</summary>
		Sz13x18Sef,

		/// <summary>13x18cm Lef</summary>
		Sz13x18Lef,

		/// <summary>10x15cm Sef</summary>
		Sz10x15Sef,

		/// <summary>10x15cm Lef</summary>
		Sz10x15Lef,

		/// <summary>9x13cm Sef</summary>
		Sz9x13Sef,

		/// <summary>9x13cm Lef</summary>
		Sz9x13Lef,

		/// <summary>3.5x5in Sef</summary>
		Sz3x5Sef,

		/// <summary>3.5x5in Lef</summary>
		Sz3x5Lef,

		/// <summary>2.5x3.5in Sef</summary>
		Sz2Quartx3QuartSef,

		/// <summary>2.5x3.5in Lef</summary>
		Sz2Quartx3QuartLef,


	}

	public enum PhotoType
	{
		/// <summary>Restrictions(Text or Photo on PhotoPrinted)</summary>
		TextOrPhotoOnPhotoPaper = 1,

		/// <summary>Restrictions(Photo on PhotoPrinted)</summary>
		PhotoOnPhotoPaper
	}

	/// <summary>
	/// Values rise with what is allowed, from DisallowPrinting at 1 to Allow at 3.
	/// </summary>
	public enum PrintingAllowedLevel
	{
		/// <summary>Disallow Printing</summary>
		DisallowPrinting = 1,

		/// <summary>Allow Low Resolution</summary>
		LowResolution,

		/// <summary>Allow</summary>
		Allow
	}

	/// <summary>
	/// CustomSize sits at 255, well apart from the others.
	/// </summary>
	public enum ScanSize
	{
		/// <summary>Auto</summary>
		AutoSize = 1,

		/// <summary>Standard</summary>
		StandardSize = 2,

		/// <summary>Photo</summary>
		PhotoSize = 3,

		/// <summary>Custom</summary>
		CustomSize = 255
	}

	public enum SignatureType
	{
		SHA1 = 1,

		SHA256 = 2
	}


#pragma warning restore 1591
}

/*
 * Numbered option values for scan and document settings, from color mode, resolution, density and
 * sides to file format, PDF security and media size. Each enum stands alone, and the same member
 * name often has different numbers: OFF is 2 in AutoOffUnknown, 1 in CombineSetting and 0 in
 * OnOff. An integer cast between these enums therefore changes meaning. UNKNOWN is 0 in some enums
 * and last in others, which decides what default(T) reads as.
 */
#pragma warning disable 1591

namespace Renvolia.WES.Kyocera
{
	using System;

	public enum AutoOffUnknown
	{
		UNKNOWN = 0,
		AUTO = 1,
		OFF = 2,
	}

	/// <summary>
	/// UNKNOWN is 5, after the real modes, so default(BorderEraseMode) is BOOK.
	/// </summary>
	public enum BorderEraseMode
	{
		BOOK = 0,
		OFF = 1,
		FULL_SCAN = 2,
		INDIVIDUAL = 3,
		SHEET = 4,
		UNKNOWN = 5,
	}

	public enum CombineSetting
	{
		TWO_IN_ONE = 0,
		OFF = 1,
		UNKNOWN = 2,
	}

	/// <summary>
	/// No UNKNOWN member, so default(FileFormat) is PDF.
	/// </summary>
	public enum FileFormat
	{
		PDF = 0,
		XLSX = 1,
		PPTX = 2,
		DOCX = 3,
		XPS = 4,
		JPEG = 5,
		OPENXPS = 6,
		TIFF = 7,
		HCPDF = 8,
	}

	public enum HcpdfImageQuality
	{
		HCPDF_IMAGE_QUALITY_COMPRESSION = 0,
		HCPDF_IMAGE_QUALITY_NORMAL = 1,
		HCPDF_IMAGE_QUALITY_QUALITY = 2,
		IMAGE_QUALITY_UNAVAILABLE = 3,
		IMAGE_QUALITY_UNKNOWN = 4,
	}

	/// <summary>
	/// 0 and 1 are the unavailable and unknown states, so the levels run from IMAGE_QUALITY_1=2 to
	/// IMAGE_QUALITY_5=6; HcpdfImageQuality puts those states last.
	/// </summary>
	public enum ImageQuality
	{
		IMAGE_QUALITY_UNAVAILABLE = 0,
		IMAGE_QUALITY_UNKNOWN = 1,
		IMAGE_QUALITY_1 = 2,
		IMAGE_QUALITY_2 = 3,
		IMAGE_QUALITY_3 = 4,
		IMAGE_QUALITY_4 = 5,
		IMAGE_QUALITY_5 = 6,
	}

	/// <summary>
	/// Numbered 0 to 23 in alphabetical order of the names, with no unknown value.
	/// </summary>
	public enum Language
	{
		CATALAN = 0,
		CHINESE_SIMPLIFIED = 1,
		CHINESE_TRADITIONAL = 2,
		CZECH = 3,
		DANISH = 4,
		DUTCH = 5,
		ENGLISH = 6,
		FINNISH = 7,
		FRENCH = 8,
		GERMAN = 9,
		GREEK = 10,
		HUNGARIAN = 11,
		ITALIAN = 12,
		JAPANESE = 13,
		KOREAN = 14,
		NORWEGIAN = 15,
		POLISH = 16,
		PORTUGUESE_BRAZIL = 17,
		PORTUGUESE_PORTUGAL = 18,
		ROMANIAN = 19,
		RUSSIAN = 20,
		SPANISH = 21,
		SWEDISH = 22,
		TURKISH = 23,
	}

	/// <summary>Document Medium Type</summary>
	/// <remarks>topLevelItemMap#cmnMediaSizes</remarks>
	public enum MediaSizes
	{
		/// <summary>
		/// Values run 0 to 44 without gaps, with UNKNOWN last at 45.
		/// </summary>
		BUSINESS = 0,
		COMMERCIAL6 = 1,
		COMMERCIAL9 = 2,
		COMPUTER_FORM = 3,
		CUSTOM_1 = 4,
		CUSTOM_2 = 5,
		CUSTOM_3 = 6,
		CUSTOM_4 = 7,
		EXECUTIVE = 8,
		FOLIO = 9,
		FOOLSCAP = 10,
		INTERNAL_C5 = 11,
		INTERNAL_DL = 12,
		ISO_A3 = 13,
		ISO_A3_WIDE = 14,
		ISO_A4 = 15,
		ISO_A5 = 16,
		ISO_A6 = 17,
		ISO_B4 = 18,
		ISO_B5 = 19,
		ISO_C4 = 20,
		JAPANESE_DOUBLE_POSTCARD = 21,
		JAPANESE_POSTCARD = 22,
		JIS_B4 = 23,
		JIS_B5 = 24,
		JIS_B6 = 25,
		JIS_YOU_2 = 26,
		JIS_YOU_4 = 27,
		KAKUGATA_2 = 28,
		LEDGER = 29,
		LEDGER_WIDE = 30,
		LONG_ORIGINAL = 31,
		MONARCH = 32,
		NA_LEGAL = 33,
		NAGAGATA_3 = 34,
		NA_LETTER = 35,
		NAGAGATA_4 = 36,
		OFICIO_II = 37,
		OFICIO_MEXICO = 38,
		SRA3 = 39,
		STATEMENT = 40,
		TYPE_12x18 = 41,
		TYPE_16K = 42,
		TYPE_8K = 43,
		YOUNAGA_3 = 44,
		UNKNOWN = 45,
	}

	public enum MixedSizeMode
	{
		MIXED_SIZE = 0,
		SAME_SIZE = 1,
		OFF = 2,
		UNKNOWN = 3,
	}

	/// <summary>
	/// 0 is STOP_DETECTED_PAGE, so an unset field reads as detection on, not OFF.
	/// </summary>
	public enum MultiFeedDetectionMode
	{
		STOP_DETECTED_PAGE = 0,
		OFF = 1,
	}

	public enum OnOff
	{
		OFF = 0,
		ON = 1,
	}

	/// <summary>
	/// OFF is 2 here but 0 in OnOff; ON is 1 in both.
	/// </summary>
	public enum OnOffUnknown
	{
		UNKNOWN = 0,
		ON = 1,
		OFF = 2,
	}

	/// <summary>Document directivity</summary>
	public enum Orientation
	{
		E = 0,
		R = 1,
		UNKNOWN = 2,
	}

	public enum OOXmlImageMode
	{
		CHARACTER_PRIORITY = 0,
		IMAGE_AND_CHARACTER = 1,
		IMAGE_PRIORITY = 2,
		UNKNOWN = 3,
	}

	/// <summary>
	/// OFF is 0, so default(PdfALevel) is OFF; the levels are not in version order, since PDFA_2A=2
	/// comes before PDFA_1B=3.
	/// </summary>
	public enum PdfALevel
	{
		OFF = 0,
		PDFA_1A = 1,
		PDFA_2A = 2,
		PDFA_1B = 3,
		PDFA_2B = 4,
		PDFA_2U = 5,
		UNKNOWN = 6,
	}

	public enum PdfCompatibility
	{
		ACROBAT_4_0 = 0,
		ACROBAT_5_0 = 1,
		UNVAILABLE = 2,
		UNKNOWN = 3,
	}

	public enum PdfEditAllowLevel
	{
		ANY_EXCEPT_EXTRACTING_PAGES = 0,
		COMMENTING = 1,
		INS_DEL_ROT_PAGES = 2,
		NOT_ALLOWED = 3,
		PAGE_LAYOUT_EXCEPT_EXTRACTING_PAGES = 4,
		UNAVAILABLE = 5,
		UNKNOWN = 6,
	}

	public enum PdfPrintAllowLevel
	{
		ALLOWED = 0,
		ALLOWED_ONLY_LOW_RESOLUTION = 1,
		NOT_AVAILABLE = 2,
		UNAVAILABLE = 3,
		UNKNOWN = 4,
	}
	public enum ScanColorMode
	{
		UNKNOWN = 0,
		AUTO_COLOR_GRAYSCALE = 1,
		AUTO_COLOR_MONOCHROME = 2,
		AUTO_COLOR = 3,
		FULL_COLOR = 4,
		GRAYSCALE = 5,
		MONOCHROME = 6,
	}

	/// <summary>
	/// NORMAL=0 and UNKNOWN=1 come first. A value v from 2 to 9 is darker by (10-v)/2, and v from
	/// 10 to 17 is lighter by (v-9)/2; for example, 6 gives DARKER_2_0 and 12 gives LIGHTER_1_5.
	/// </summary>
	public enum ScanImageDensity
	{
		NORMAL = 0,
		UNKNOWN = 1,
		DARKER_4_0 = 2,
		DARKER_3_5 = 3,
		DARKER_3_0 = 4,
		DARKER_2_5 = 5,
		DARKER_2_0 = 6,
		DARKER_1_5 = 7,
		DARKER_1_0 = 8,
		DARKER_0_5 = 9,
		LIGHTER_0_5 = 10,
		LIGHTER_1_0 = 11,
		LIGHTER_1_5 = 12,
		LIGHTER_2_0 = 13,
		LIGHTER_2_5 = 14,
		LIGHTER_3_0 = 15,
		LIGHTER_3_5 = 16,
		LIGHTER_4_0 = 17,
	}

	public enum ScanOrgImageType
	{
		LIGHT_TEXT = 0,
		MAP = 1,
		IMG_TYPE_OCR = 2,
		PHOTO = 3,
		PRINTPHOTO = 4,
		TEXT = 5,
		TEXT_PHOTO = 6,
		UNKNOWN = 7,
	}

	public enum ScanOrgOrientation
	{
		AUTO = 0,
		TOP_EDGE_LEFT = 1,
		TOP_EDGE_TOP = 2,
		UNKNOWN = 3,
	}

	/// <summary>
	/// No UNKNOWN member, so default(ScanResolution) is TYPE_200x100.
	/// </summary>
	public enum ScanResolution
	{
		TYPE_200x100 = 0,
		TYPE_200x200 = 1,
		TYPE_200x400 = 2,
		TYPE_300x300 = 3,
		TYPE_400x400 = 4,
		TYPE_600x600 = 5,
	}

	public enum ScanSides
	{
		UNKNOWN = 0,
		ONE_SIDED = 1,
		BOOK_LEFT_BIND = 2,
		BOOK_RIGHT_BIND = 3,
		TWO_SIDED_LONG_EDGE = 4,
		TWO_SIDED_SHORT_EDGE = 5,
	}

	public enum ScanSkipBlankPage
	{
		HIGH = 0,
		MIDDLE = 1,
		LOW = 2,
		OFF = 3,
		UNKNOWN = 4,
	}

	public enum SendFileSeparation
	{
		EACH_PAGE = 0,
		OFF = 1,
		UNKNOWN = 2,
	}

	public enum SharpnessAccent
	{
		ACCENT_0 = 0,
		ACCENT_1 = 1,
		ACCENT_2 = 2,
		ACCENT_3 = 3,
		UNKNOWN = 4,
	}

	public enum SharpnessMode
	{
		ACCENT = 0,
		WHOLE = 1,
	}

	public enum SharpnessWhole
	{
		WHOLE_0 = 0,
		WHOLE_1 = 1,
		WHOLE_2 = 2,
		WHOLE_3 = 3,
		WHOLE_4 = 4,
		WHOLE_5 = 5,
		WHOLE_6 = 6,
		UNKNOWN = 7,
	}

}
#pragma warning restore 1591

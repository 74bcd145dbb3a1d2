using System;

namespace Renvolia.Monitoring.Common
{
	/// <summary>Page Source: http://www.iana.org/assignments/ianaprinter-mib</summary>
	public enum PrtOutputPageDeliveryOrientationTC
	{
		/// <summary>
		/// Numbers are MIB codes, not a count: 1 and 2 have no member, so casting them yields an
		/// unnamed value whose ToString is the digit.
		/// </summary>
		unknown = 0,
		faceUp = 3,
		faceDown = 4
	}

	/// <summary>Page Source: http://www.iana.org/assignments/ianaprinter-mib</summary>
	public enum PrtOutputStackingOrderTC
	{
		/// <summary>
		/// No member is 0, so default(PrtOutputStackingOrderTC) and a zeroed field are unnamed
		/// values; unknown is 2.
		/// </summary>
		unknown = 2,
		firstToLast = 3,
		lastToFirst = 4
	}

	/// <summary>RFC 1759</summary>
	public enum InkColor
	{
		/// <summary>
		/// UNKNOWN is 0, so an unset field reads as UNKNOWN.
		/// </summary>
		UNKNOWN = 0,
		BLACK = 1,
		CYAN = 2,
		MAGENTA = 3,
		YELLOW = 4,
		WHITE = 5,
		RED = 6,
		GREEN = 7,
		BLUE = 8,
		GREY = 9
	}

	/// <summary>Page Source: http://www.iana.org/assignments/ianaprinter-mib</summary>
	public enum SupplyFunction
	{
		/// <summary>
		/// Code 4 has no member; casting it gives an unnamed value.
		/// </summary>
		none = 0,
		marker = 1,
		waste = 2,
		maintenancePart = 3,
		water = 5,
		auxilarySupply = 6
	}

	/// <summary>
	/// According to the index of supply, we know what will be the content of the remaining given by device.
	/// Source: http://www.iana.org/assignments/ianaprinter-mib/ianaprinter-mib
	/// </summary>
	/// <remarks>
	/// We found that HP have defined a non standard behavior for markers that have unspecified level count.
	/// Indeed, they return a value > 0 instead of -3 because it seems more in phase with the SNMP standard definition
	/// of this property... that should be considered as a higher-level to unavailable supply.
	/// Friendly note: you must be kidding with yourself, guys! ;-)
	/// Source: http://h17007.www1.hp.com/docs/pcsbdownloads/4HW01235/hp_peripheral_mib_consolidated_ref_guide.pdf
	///
	/// Note: we probably should reconsider this strategy because SNMP devices strictly implementing the RFC,
	/// previously reported unavailable supply as waste because of this, for example, Lexmark C752.
	/// </remarks>
	public enum ValueFiability
	{
		/// <summary>
		/// An unset field or default(ValueFiability) reads as fromDevice, since that member is 0.
		/// </summary>
		fromDevice = 0,
		calculated = 1,
		estimated = 2,
		probablyWrong = 3,
		positiveValue = 4,
		infinite = 5,
		unknown = 6,
		weird = 7,
		nearZero = 8
	}

	/// <summary>Copied from "media-size-name" with keywords converted to Legal13 etc. and dashes replaced by underscores</summary>
    public enum PageSize
    {
        /// <summary>
        /// None (0), Unknown (99) and Other (255) are three separate values. Other sits outside the
        /// 1–163 run, so new sizes can continue from 164 without meeting it.
        /// </summary>
        None = 0,
        Other = 255,
        Legal13 = 1,
        p16K = 2,
        Square85 = 3,
        p8K = 4,
        A0 = 5,
        A1 = 6,
        A2 = 7,
        A3 = 8,
        A3Plus = 9,
        A4 = 10,
        A4Plus = 11,
        A5 = 12,
        A5Plus = 13,
        A6 = 14,
        A7 = 15,
        A8 = 16,
        A9 = 17,
        A10 = 18,
        B0JIS = 19,
        B1JIS = 20,
        B2JIS = 21,
        B3JIS = 22,
        B4JIS = 23,
        B5JIS = 24,
        B5Envelope = 25,
        B6JIS = 26,
        B7JIS = 27,
        B8JIS = 28,
        B9JIS = 29,
        B10JIS = 30,
        C4 = 31,
        C5 = 32,
        C6 = 33,
        Catalog = 34,
        Com9 = 35,
        Com10 = 36,
        COMP = 37,
        CSize = 38,
        DL = 39,
        DSize = 40,
        Envelopes = 41,
        EnvelopeY4 = 42,
        ESize = 43,
        Executive = 44,
        Folio = 45,
        Foolscap = 46,
        Hagaki = 47,
        IndexCard3x5 = 48,
        IndexCard4x6 = 49,
        IndexCard5x7 = 50,
        IndexCard5x8 = 51,
        ISOJIS2A0 = 52,
        ISOJIS4A0 = 53,
        ISORA3 = 54,
        ISOSRA3 = 55,
        ISORA4 = 56,
        ISOSRA4 = 57,
        JapaneseEnv2 = 58,
        JapanesePostcardWithTab = 59,
        JapaneseEnvLong3 = 60,
        JapaneseEnvLong4 = 61,
        JapanesePostcardDble = 62,
        JapanesePostcardSngl = 63,
        JISExecutive = 64,
        Large = 65,
        Ledger = 66,
        LedgerW = 67,
        Legal = 68,
        LegalA4L = 69,
        Letter = 70,
        LetterP = 71,
        Monarch = 72,
        Env10 = 73,
        OrganizerJ = 74,
        OrganizerK = 75,
        OrganizerL = 76,
        OrganizerM = 77,
        Photo10x15 = 78,
        Photo2ESizeCard = 79,
        Photo2LSizeCard = 80,
        PhotoCabinet = 81,
        PhotoESizeCard = 82,
        PhotoLSizeCard = 83,
        PhotoKGSizeCard = 84,
        PostA6 = 85,
        PRC16K184x260 = 86,
        PRC16K195x270 = 87,
        PRC8K260x368 = 88,
        PRC8K270x390 = 89,
        ROC16K = 90,
        ROC8K = 91,
        Small = 92,
        Statement = 93,
        StatementW = 94,
        SuperB = 95,
        TabloidExtra = 96,
        USEnvelopeA2 = 97,
        US13x19 = 98,
        Unknown = 99,
        m220x330 = 100,
        na13x19 = 101,
        na12x18 = 102,
        na11x15 = 103,
        na11x14 = 104,
        na9x11 = 105,
        na10x14 = 106,
        na8x10Half = 107,
        na8x10 = 108,
        na2Quarterx3Quarter = 109,
        Invoice = 110,
        na12Quarterx18 = 111,
        Kai8 = 112,
        Kai8P = 113,
        Kai16 = 114,
        Kai16P = 115,
        Kai32 = 116,
        Kai32P = 117,
        RA0 = 118,
        RA1 = 119,
        RA2 = 120,
        RA3 = 121,
        RA4 = 122,
        SRA0 = 123,
        SRA1 = 124,
        SRA2 = 125,
        SRA3 = 126,
        SRA4 = 127,
        Choukei3 = 128,
        Choukei4 = 129,
        Kakukei2 = 130,
        Youkei1 = 131,
        Youkei2 = 132,
        Youkei4 = 133,
        Youkei6 = 134,
        metric13x18 = 135,
        metric10x15 = 136,
        metric9x13 = 137,
        B4Wide = 138,
        B5Wide = 139,
        na5Halfx8HalfWide = 140,
        HalfLetter = 141,
        UsB = 142,
        Whagaki = 143,
        LSize = 144,
        na4x6 = 145,
        na5x7 = 146,
        na5x8 = 147,
        na10x12 = 148,
        Hivision = 149,
        Kakukei20 = 150,
        Youkei3 = 151,
        GovLetter = 152,
        GovLegal = 153,
        F4 = 154,
        Banner1 = 155,
        Banner2 = 156,
        IntIndexCard = 157,
        UsIdCard = 158,
        Env9 = 159,
        C0 = 160,
        C1 = 161,
        C2 = 162,
        C3 = 163
    }

	public enum PaperSizeCategory
	{
		/// <summary>
		/// Several names share 0, 2 and 3; Enum.ToString and Enum.GetName on such a value may
		/// return any of the aliases, so compare values, not names.
		/// </summary>
		[Obsolete("Use 'PaperSize.any' instead")]
		irrelevant = 0x0,

		any = 0x0,

		[Obsolete("Use 'PaperSize.any' instead")]
		notRelevant = 0x0,

		[Obsolete("Use 'PaperSize.any' instead")]
		notRelevent = 0x0,

		verySmallSize = 0x1, //CommonSizeFormat.SIZE_MS

		[Obsolete("Use 'PaperSize.small' instead")]
		smallSize = 0x2, //CommonSizeFormat.SIZE_S
		small = 0x2,

		[Obsolete("Use 'PaperSize.large' instead")]
		bigSize = 0x3, //CommonSizeFormat.SIZE_L
		large = 0x3,

		veryBigSize = 0x4, //CommonSizeFormat.SIZE_ML

		/// <summary>
		/// all is the plain value 5, not a union: there is no [Flags], and OR-ing 1 to 4 gives 7.
		/// </summary>
		all = 0x5,

		other = 0x6 // Set with PageSize.Other
	}
}

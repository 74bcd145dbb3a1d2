/*
 * Holds shared IppKeyword instances for standard media size names, each in the form
 * class_name_widthxheight plus a unit. IppKeyword's lookup table lists every one of them, so
 * parsing or returning one of these strings yields these same instances.
 */
namespace Renvolia.Printing.Ipp
{

	/// <summary>Media size names that have been standardized</summary>
	public static class IppMediaFormats
	{
		/// <summary>
		/// ISO sizes are given in millimetres, width first, e.g. 210x297mm for A4.
		/// </summary>
		public static readonly IppKeyword IsoA3 = new("iso_a3_297x420mm");
		public static readonly IppKeyword IsoA4 = new("iso_a4_210x297mm");
		public static readonly IppKeyword IsoA5 = new("iso_a5_148x210mm");
		public static readonly IppKeyword IsoA6 = new("iso_a6_105x148mm");
		public static readonly IppKeyword IsoB4 = new("iso_b4_250x353mm");
		public static readonly IppKeyword IsoB5 = new("iso_b5_176x250mm");
		public static readonly IppKeyword IsoB6 = new("iso_b6_125x176mm");
		public static readonly IppKeyword IsoC5 = new("iso_c5_162x229mm");
		public static readonly IppKeyword IsoC6 = new("iso_c6_114x162mm");
		public static readonly IppKeyword IsoDl = new("iso_dl_110x220mm");
		public static readonly IppKeyword IsoSrA3 = new("iso_sra3_320x450mm");
		public static readonly IppKeyword IsoSrA4 = new("iso_sra4_225x320mm");

		/// <summary>
		/// North American sizes are given in inches and may use decimal fractions, e.g. 8.5x11in.
		/// </summary>
		public static readonly IppKeyword NaArchB = new("na_arch-b_12x18in");
		public static readonly IppKeyword NaExecutive = new("na_executive_7.25x10.5in");
		public static readonly IppKeyword NaFoolscap = new("na_foolscap_8.5x13in");
		public static readonly IppKeyword NaGovtLegal = new("na_govt-legal_8x13in");
		public static readonly IppKeyword NaGovtLetter = new("na_govt-letter_8x10in");
		public static readonly IppKeyword NaInvoice = new("na_invoice_5.5x8.5in");
		public static readonly IppKeyword NaLedger = new("na_ledger_11x17in");
		public static readonly IppKeyword NaLegal = new("na_legal_8.5x14in");
		public static readonly IppKeyword NaLetter = new("na_letter_8.5x11in");
		public static readonly IppKeyword NaMonarch = new("na_monarch_3.875x7.5in");
		public static readonly IppKeyword NaNumber10 = new("na_number-10_4.125x9.5in");
		public static readonly IppKeyword NaOficio = new("na_oficio_8.5x13.4in");
	}

}

/*
 * Models a printer's media size capability for JSON: the supported options go under the key
 * "option", and four nullable integers give the widest, tallest, narrowest and shortest media in
 * microns. Create wraps an option array as given, and Add returns a fresh instance with one option
 * appended rather than changing the current one. The nested Names class holds string constants,
 * grouped by region; they carry no sizes themselves, only the identifiers written into the JSON.
 */
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes media size capability</summary>
	[PublicAPI]
	public sealed class CddMediaSize
	{
		/// <summary>
		/// Defines all the media type options that the printer supports. Options are listed without a default value. The client is responsible for defaulting to some media size in case printer does not support any media size the client knows.
		/// </summary>
		[JsonProperty("option")]
		public CddMediaSizeOption[] Options { get; set; }

		/// <summary>Describes the width of the largest media that the printer supports.</summary>
		[JsonProperty("max_width_microns")]
		public int? MaxWidthMicrons { get; set; }

		/// <summary>Describes the height of the tallest media that the printer supports.</summary>
		[JsonProperty("max_height_microns")]
		public int? MaxHeightMicrons { get; set; }

		/// <summary>Describes the width of the narrowest media that the printer supports.</summary>
		[JsonProperty("min_width_microns")]
		public int? MinWidthMicrons { get; set; }

		/// <summary>Describes the height of the shortest media that the printer supports.</summary>
		[JsonProperty("min_height_microns")]
		public int? MinHeightMicrons { get; set; }

		/// <summary>Adds a new media size option and returns an update option object.</summary>
		public CddMediaSize Add(CddMediaSizeOption option)
		{
			// A null option is ignored and the same instance comes back, not a copy, so callers
			// can chain Add on values that may be null.
			if (option == null) return this;

			// Options must already hold an array here, since its Length is read directly. The new
			// array is one slot longer: with three options it gets four, indices 0 to 2 filled by
			// the copy and index 3 by the new option.
			var tmp = new CddMediaSizeOption[this.Options.Length + 1];
			// CopyTo copies references, so the option objects are shared between the old and new
			// capability, and changing one option's fields shows in both.
			this.Options.CopyTo(tmp, 0);
			tmp[tmp.Length - 1] = option;

			// Only Options is set on the result, so the four micron bounds of this instance are
			// not carried over and must be set again if needed. This instance keeps its original
			// array.
			return new CddMediaSize() { Options = tmp };
		}

		/// <summary>Creates a media size capability with the given options.</summary>
		public static CddMediaSize Create(params CddMediaSizeOption[] options)
		{
			// No check is made on options. Called with no arguments, params yields an empty array
			// that Add can later grow, while an explicit null is stored as it is.
			return new CddMediaSize() { Options = options };
		}

		/// <summary>Media size names for <see cref="CddMediaSizeOption.Name"/></summary>
		public static class Names
		{
			#region North America

			/// <summary>
			/// These are const fields, so their values are compiled into every calling assembly,
			/// and changing a value needs those callers rebuilt. CUSTOM is the only name here
			/// without a region prefix.
			/// </summary>
			public const string Custom = "CUSTOM";

			/// <summary>
			/// Every other North America name carries the NA_ prefix in both identifier and value.
			/// The order within the region has no effect on the values.
			/// </summary>
			public const string NaIndex3X5 = "NA_INDEX_3X5";
			public const string NaPersonal = "NA_PERSONAL";
			public const string NaMonarch = "NA_MONARCH";
			public const string NaNumber9 = "NA_NUMBER_9";
			public const string NaIndex4X6 = "NA_INDEX_4X6";
			public const string NaNumber10 = "NA_NUMBER_10";
			public const string NaA2 = "NA_A2";
			public const string NaNumber11 = "NA_NUMBER_11";
			public const string NaNumber12 = "NA_NUMBER_12";
			public const string Na5X7 = "NA_5X7";
			public const string NaIndex5X8 = "NA_INDEX_5X8";
			public const string NaNumber14 = "NA_NUMBER_14";
			public const string NaInvoice = "NA_INVOICE";
			public const string NaIndex4X6Ext = "NA_INDEX_4X6_EXT";
			public const string Na6X9 = "NA_6X9";
			public const string NaC5 = "NA_C5";
			public const string Na7X9 = "NA_7X9";
			public const string NaExecutive = "NA_EXECUTIVE";
			public const string NaGovtLetter = "NA_GOVT_LETTER";
			public const string NaGovtLegal = "NA_GOVT_LEGAL";
			public const string NaQuarto = "NA_QUARTO";
			public const string NaLetter = "NA_LETTER";
			public const string NaFanfoldEur = "NA_FANFOLD_EUR";
			public const string NaLetterPlus = "NA_LETTER_PLUS";
			public const string NaFoolscap = "NA_FOOLSCAP";
			public const string NaLegal = "NA_LEGAL";
			public const string NaSuperA = "NA_SUPER_A";
			public const string Na9X11 = "NA_9X11";
			public const string NaArchA = "NA_ARCH_A";
			public const string NaLetterExtra = "NA_LETTER_EXTRA";
			public const string NaLegalExtra = "NA_LEGAL_EXTRA";
			public const string Na10X11 = "NA_10X11";
			public const string Na10X13 = "NA_10X13";
			public const string Na10X14 = "NA_10X14";
			public const string Na10X15 = "NA_10X15";
			public const string Na11X12 = "NA_11X12";
			public const string NaEdp = "NA_EDP";
			public const string NaFanfoldUS = "NA_FANFOLD_US";
			public const string Na11X15 = "NA_11X15";
			public const string NaLedger = "NA_LEDGER";
			public const string NaEurEdp = "NA_EUR_EDP";
			public const string NaArchB = "NA_ARCH_B";
			public const string Na12X19 = "NA_12X19";
			public const string NaBPlus = "NA_B_PLUS";
			public const string NaSuperB = "NA_SUPER_B";
			public const string NaC = "NA_C";
			public const string NaArchC = "NA_ARCH_C";
			public const string NaD = "NA_D";
			public const string NaArchD = "NA_ARCH_D";
			public const string NaAsmeF = "NA_ASME_F";
			public const string NaWideFormat = "NA_WIDE_FORMAT";
			public const string NaE = "NA_E";
			public const string NaArchE = "NA_ARCH_E";
			public const string NaF = "NA_F";

			#endregion

			#region China

			/// <summary>
			/// China names use ROC_ and PRC_ values, with each identifier spelling the same number
			/// as its string.
			/// </summary>
			public const string Roc16K = "ROC_16K";
			public const string Roc8K = "ROC_8K";
			public const string Prc16K = "PRC_16K";
			public const string Prc32K = "PRC_32K";
			public const string Prc1 = "PRC_1";
			public const string Prc2 = "PRC_2";
			public const string Prc3 = "PRC_3";
			public const string Prc4 = "PRC_4";
			public const string Prc5 = "PRC_5";
			public const string Prc6 = "PRC_6";
			public const string Prc7 = "PRC_7";
			public const string Prc8 = "PRC_8";
			public const string Prc10 = "PRC_10";

			#endregion

			#region Japan

			/// <summary>
			/// OM_ values are split between this region and the Japan/China region below, so a
			/// search for an OM_ name must cover both.
			/// </summary>
			public const string OmJuuroKuKai = "OM_JUURO_KU_KAI";
			public const string OmPaKai = "OM_PA_KAI";
			public const string OmDaiPaKai = "OM_DAI_PA_KAI";

			#endregion

			#region ISO

			/// <summary>
			/// ISO A names run from the smallest sheet upward, with _EXTRA, _TAB and multiple-sheet
			/// names such as ISO_A4X3 placed next to their base size.
			/// </summary>
			public const string IsoA10 = "ISO_A10";
			public const string IsoA9 = "ISO_A9";
			public const string IsoA8 = "ISO_A8";
			public const string IsoA7 = "ISO_A7";
			public const string IsoA6 = "ISO_A6";
			public const string IsoA5 = "ISO_A5";
			public const string IsoA5Extra = "ISO_A5_EXTRA";
			public const string IsoA4 = "ISO_A4";
			public const string IsoA4Tab = "ISO_A4_TAB";
			public const string IsoA4Extra = "ISO_A4_EXTRA";
			public const string IsoA3 = "ISO_A3";
			public const string IsoA4X3 = "ISO_A4X3";
			public const string IsoA4X4 = "ISO_A4X4";
			public const string IsoA4X5 = "ISO_A4X5";
			public const string IsoA4X6 = "ISO_A4X6";
			public const string IsoA4X7 = "ISO_A4X7";
			public const string IsoA4X8 = "ISO_A4X8";
			public const string IsoA4X9 = "ISO_A4X9";
			public const string IsoA3Extra = "ISO_A3_EXTRA";
			public const string IsoA2 = "ISO_A2";
			public const string IsoA3X3 = "ISO_A3X3";
			public const string IsoA3X4 = "ISO_A3X4";
			public const string IsoA3X5 = "ISO_A3X5";
			public const string IsoA3X6 = "ISO_A3X6";
			public const string IsoA3X7 = "ISO_A3X7";
			public const string IsoA1 = "ISO_A1";
			public const string IsoA2X3 = "ISO_A2X3";
			public const string IsoA2X4 = "ISO_A2X4";
			public const string IsoA2X5 = "ISO_A2X5";
			public const string IsoA0 = "ISO_A0";
			public const string IsoA1X3 = "ISO_A1X3";
			public const string IsoA1X4 = "ISO_A1X4";
			/// <summary>
			/// The identifier puts the 2 before the A, as Iso2A0, mirroring the value ISO_2A0.
			/// </summary>
			public const string Iso2A0 = "ISO_2A0";
			public const string IsoA0X3 = "ISO_A0X3";
			/// <summary>
			/// ISO B names, including the combined ISO_B6C4, are strings distinct from the JIS B
			/// names further down, even where the number matches.
			/// </summary>
			public const string IsoB10 = "ISO_B10";
			public const string IsoB9 = "ISO_B9";
			public const string IsoB8 = "ISO_B8";
			public const string IsoB7 = "ISO_B7";
			public const string IsoB6 = "ISO_B6";
			public const string IsoB6C4 = "ISO_B6C4";
			public const string IsoB5 = "ISO_B5";
			public const string IsoB5Extra = "ISO_B5_EXTRA";
			public const string IsoB4 = "ISO_B4";
			public const string IsoB3 = "ISO_B3";
			public const string IsoB2 = "ISO_B2";
			public const string IsoB1 = "ISO_B1";
			public const string IsoB0 = "ISO_B0";
			/// <summary>
			/// ISO C names follow the same smallest-to-largest order, with combined names such as
			/// ISO_C7C6 next to their first size.
			/// </summary>
			public const string IsoC10 = "ISO_C10";
			public const string IsoC9 = "ISO_C9";
			public const string IsoC8 = "ISO_C8";
			public const string IsoC7 = "ISO_C7";
			public const string IsoC7C6 = "ISO_C7C6";
			public const string IsoC6 = "ISO_C6";
			public const string IsoC6C5 = "ISO_C6C5";
			public const string IsoC5 = "ISO_C5";
			public const string IsoC4 = "ISO_C4";
			public const string IsoC3 = "ISO_C3";
			public const string IsoC2 = "ISO_C2";
			public const string IsoC1 = "ISO_C1";
			public const string IsoC0 = "ISO_C0";
			/// <summary>
			/// ISO_DL and the RA and SRA names close the ISO region. Identifiers keep the value's
			/// letter case, so the name is IsoSRA0 rather than IsoSra0.
			/// </summary>
			public const string IsoDL = "ISO_DL";
			public const string IsoRA2 = "ISO_RA2";
			public const string IsoSRA2 = "ISO_SRA2";
			public const string IsoRA1 = "ISO_RA1";
			public const string IsoSRA1 = "ISO_SRA1";
			public const string IsoRA0 = "ISO_RA0";
			public const string IsoSRA0 = "ISO_SRA0";

			#endregion

			#region JIS

			/// <summary>
			/// JIS B names use the JIS_ prefix, so a comparison against ISO_B5 will not match
			/// JIS_B5.
			/// </summary>
			public const string JisB10 = "JIS_B10";
			public const string JisB9 = "JIS_B9";
			public const string JisB8 = "JIS_B8";
			public const string JisB7 = "JIS_B7";
			public const string JisB6 = "JIS_B6";
			public const string JisB5 = "JIS_B5";
			public const string JisB4 = "JIS_B4";
			public const string JisB3 = "JIS_B3";
			public const string JisB2 = "JIS_B2";
			public const string JisB1 = "JIS_B1";
			public const string JisB0 = "JIS_B0";
			public const string JisExec = "JIS_EXEC";
			
			#endregion

			#region Japan/China

			/// <summary>
			/// The Japan/China region mixes JPN_ and OM_ values under one heading.
			/// </summary>
			public const string JpnHagaki = "JPN_HAGAKI";
			public const string JpnYou4 = "JPN_YOU4";
			public const string JpnChou2 = "JPN_CHOU2";
			public const string JpnChou3 = "JPN_CHOU3";
			public const string JpnChou4 = "JPN_CHOU4";
			public const string JpnOufuku = "JPN_OUFUKU";
			public const string JpnKahu = "JPN_KAHU";
			public const string JpnKaku2 = "JPN_KAKU2";
			public const string OmSmallPhoto = "OM_SMALL_PHOTO";
			/// <summary>
			/// The identifier ObeldaVian does not follow the value's own wording. The string
			/// written to JSON is OM_ITALIAN, so code should compare against the constant rather
			/// than against its name.
			/// </summary>
			public const string ObeldaVian = "OM_ITALIAN";
			public const string OmPostfix = "OM_POSTFIX";
			public const string OmLargePhoto = "OM_LARGE_PHOTO";
			public const string OmFolio = "OM_FOLIO";
			public const string OmFolioSp = "OM_FOLIO_SP";
			/// <summary>
			/// OM_INVITE is the last name. New names can be added to any region without affecting
			/// existing values.
			/// </summary>
			public const string OmInvite = "OM_INVITE";

			#endregion
		}
	}
}

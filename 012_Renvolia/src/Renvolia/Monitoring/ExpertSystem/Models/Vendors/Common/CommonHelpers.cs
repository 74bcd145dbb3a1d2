/*
 * Holds a static catalogue of paper, envelope and photo sizes, with lookups by size code and by
 * name. It also maps size codes onto the older PageSize enumeration and reconciles a device's
 * total, mono and colour page counters. KnownMedia is the single source: at type initialization
 * its entries are expanded into KnownMediaPerSize, with one key per code, and into MediaByName,
 * with one key per name ignoring case. The A4, A3, Letter and Legal shortcuts are then read from
 * the code table. ConvertNewPageSizeToLegacyPageSize is a fixed switch that does not consult these
 * tables. TryFixTotalMonoColorCounters fills in a missing counter when two are known, or derives a
 * zero colour counter for devices without colour, and passes those cases through a
 * CheckTotalMonoColorCounters overload.
 */
using System;
using System.Collections.Generic;

using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Rules;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common
{
	#region Using Directives

	#endregion

	/// <summary>
	/// Everything here is static, so the tables are built once, when the type is first used; an
	/// exception in any field initializer below surfaces as a TypeInitializationException and
	/// leaves every member of the class unusable.
	/// </summary>
	public static class CommonHelpers
	{
		#region Public Members

		#region Fields

		/// <summary>
		/// Each entry gives one or more names, a width and height, and one or more MediaSizeCode
		/// values; an entry with several codes, such as C6 which also serves the UK C6 envelope and
		/// Youkei 2, is shared by all of them. No code, and no name ignoring case, may appear in
		/// two entries, because the tables below are filled with Dictionary.Add. Most entries list
		/// the shorter side first, but Ledger, Tabloid Extra, DL, both banners and Compliment Slip
		/// list the longer side first. The tables are built from this list once, so entries added
		/// later do not appear in them.
		/// </summary>
		public static List<MediaSize> KnownMedia = new List<MediaSize>
		{
			MediaSize.Create("Unknown", 0, 0, MediaSizeCode.Unknown),
			MediaSize.Create("4A0", 1682, 2378, MediaSizeCode.DIN_4A0),
			MediaSize.Create("2A0", 1189, 1682, MediaSizeCode.DIN_2A0),
			MediaSize.Create("A0", 841, 1189, MediaSizeCode.ISO_A0, 16),
			MediaSize.Create("A1", 594, 841, MediaSizeCode.ISO_A1, 8),
			MediaSize.Create("A2", 420, 594, MediaSizeCode.ISO_A2, 4),
			MediaSize.Create("A3", 297, 420, MediaSizeCode.ISO_A3, 2),
			MediaSize.Create("A4", 210, 297, MediaSizeCode.ISO_A4, 1),
			MediaSize.Create("A5", 148, 210, MediaSizeCode.ISO_A5),
			MediaSize.Create("A6", 105, 148, MediaSizeCode.ISO_A6),
			MediaSize.Create("A7", 74, 105, MediaSizeCode.ISO_A7),
			MediaSize.Create("A8", 52, 74, MediaSizeCode.ISO_A8),
			MediaSize.Create("A9", 37, 52, MediaSizeCode.ISO_A9),
			MediaSize.Create("A10", 26, 37, MediaSizeCode.ISO_A10),
			MediaSize.Create("B0", 1000, 1414, MediaSizeCode.ISO_B0),
			MediaSize.Create("B1", 707, 1000, MediaSizeCode.ISO_B1),
			MediaSize.Create("B2", 500, 707, MediaSizeCode.ISO_B2),
			MediaSize.Create("B3", 353, 500, MediaSizeCode.ISO_B3),
			MediaSize.Create("B4", 250, 353, MediaSizeCode.ISO_B4),
			MediaSize.Create("B5", 176, 250, MediaSizeCode.ISO_B5),
			MediaSize.Create("B6", 125, 176, MediaSizeCode.ISO_B6),
			MediaSize.Create("B7", 88, 125, MediaSizeCode.ISO_B7),
			MediaSize.Create("B8", 62, 88, MediaSizeCode.ISO_B8),
			MediaSize.Create("B9", 44, 62, MediaSizeCode.ISO_B9),
			MediaSize.Create("B10", 31, 44, MediaSizeCode.ISO_B10),
			MediaSize.Create("C0", 917, 1297, new[] { MediaSizeCode.ISO_C0, MediaSizeCode.UK_ENVELOPE_C0 }),
			MediaSize.Create("C1", 648, 917, new[] { MediaSizeCode.ISO_C1, MediaSizeCode.UK_ENVELOPE_C1 }),
			MediaSize.Create("C2", 458, 648, new[] { MediaSizeCode.ISO_C2, MediaSizeCode.UK_ENVELOPE_C2 }),
			MediaSize.Create("C3", 324, 458, new[] { MediaSizeCode.ISO_C3, MediaSizeCode.UK_ENVELOPE_C3 }),
			MediaSize.Create("C4", 229, 324, new[] { MediaSizeCode.ISO_C4, MediaSizeCode.UK_ENVELOPE_C4 }),
			MediaSize.Create("C5", 162, 229, new[] { MediaSizeCode.ISO_C5, MediaSizeCode.UK_ENVELOPE_C5 }),
			MediaSize.Create(new[] { "C6", "Youkei 2" }, 114, 162, new[] { MediaSizeCode.ISO_C6, MediaSizeCode.UK_ENVELOPE_C6, MediaSizeCode.JPN_YOU2 }),
			MediaSize.Create("C7", 81, 114, new[] { MediaSizeCode.ISO_C7, MediaSizeCode.UK_ENVELOPE_C7 }),
			MediaSize.Create("C8", 57, 81, new[] { MediaSizeCode.ISO_C8, MediaSizeCode.UK_ENVELOPE_C8 }),
			MediaSize.Create("C9", 40, 57, new[] { MediaSizeCode.ISO_C9, MediaSizeCode.UK_ENVELOPE_C9 }),
			MediaSize.Create("C10", 28, 40, new[] { MediaSizeCode.ISO_C10, MediaSizeCode.UK_ENVELOPE_C10 }),
			MediaSize.Create("RA0", 860, 1220, MediaSizeCode.ISO_RA0),
			MediaSize.Create("RA1", 610, 860, MediaSizeCode.ISO_RA1),
			MediaSize.Create("RA2", 430, 610, MediaSizeCode.ISO_RA2),
			MediaSize.Create("RA3", 305, 430, MediaSizeCode.ISO_RA3),
			MediaSize.Create("RA4", 215, 305, MediaSizeCode.ISO_RA4),
			MediaSize.Create("SRA0", 900, 1280, MediaSizeCode.ISO_SRA0),
			MediaSize.Create("SRA1", 640, 900, MediaSizeCode.ISO_SRA1),
			MediaSize.Create("SRA2", 450, 640, MediaSizeCode.ISO_SRA2),
			MediaSize.Create("SRA3", 320, 450, MediaSizeCode.ISO_SRA3),
			MediaSize.Create("SRA4", 225, 320, MediaSizeCode.ISO_SRA4),
			MediaSize.Create("JIS_B0", 1030, 1456, MediaSizeCode.JIS_B0),
			MediaSize.Create("JIS_B1", 728, 1030, MediaSizeCode.JIS_B1),
			MediaSize.Create("JIS_B2", 515, 728, MediaSizeCode.JIS_B2),
			MediaSize.Create("JIS_B3", 364, 515, MediaSizeCode.JIS_B3),
			MediaSize.Create("JIS_B4", 257, 364, MediaSizeCode.JIS_B4),
			MediaSize.Create("JIS_B5", 182, 257, MediaSizeCode.JIS_B5),
			MediaSize.Create("JIS_B6", 128, 182, MediaSizeCode.JIS_B6),
			MediaSize.Create("JIS_B7", 91, 128, MediaSizeCode.JIS_B7),
			MediaSize.Create("JIS_B8", 64, 91, MediaSizeCode.JIS_B8),
			MediaSize.Create("JIS_B9", 45, 64, MediaSizeCode.JIS_B9),
			MediaSize.Create("JIS_B10", 32, 45, MediaSizeCode.JIS_B10),
			MediaSize.Create("JIS_B11", 22, 32, MediaSizeCode.JIS_B11),
			MediaSize.Create("JIS_B12", 16, 22, MediaSizeCode.JIS_B12),
			MediaSize.Create("Hagaki", 100, 148, MediaSizeCode.JPN_HAGAKI),
			MediaSize.Create("Kakukei 2", 240, 332, MediaSizeCode.JPN_KAKU2),
			MediaSize.Create("Choukei 3", 120, 235, MediaSizeCode.JPN_CHOU3),
			MediaSize.Create("Choukei 4", 90, 205, MediaSizeCode.JPN_CHOU4),
			MediaSize.Create("Youkei 1", 120, 176, MediaSizeCode.JPN_YOU1),
			MediaSize.Create("Youkei 3", 98, 148, MediaSizeCode.JPN_YOU3),
			MediaSize.Create("Youkei 4", 105, 235, MediaSizeCode.JPN_YOU4),
			MediaSize.Create(new[] { "Oufuku", "Hagaki double" }, 148, 200, new[] { MediaSizeCode.JPN_OUFUKU, MediaSizeCode.JPN_HAGAKI_DOUBLE }),
			MediaSize.Create(new[] { "JIS Executive", "Government Legal" }, 216, 330, new[] { MediaSizeCode.JIS_EXEC, MediaSizeCode.NA_GOVT_LEGAL }),
			MediaSize.Create(new[] { "Foolscap folio", "Foolscap", "Folio" }, 203, 330, MediaSizeCode.NA_FOOLSCAP),
			MediaSize.Create("Letter", 216, 279, MediaSizeCode.NA_LETTER),
			MediaSize.Create("Legal", 216, 356, MediaSizeCode.NA_LEGAL),
			MediaSize.Create(new[] { "Ledger", "Tabloid", "ANSI B" }, 432, 279, MediaSizeCode.NA_LEDGER),
			MediaSize.Create(new[] { "Monarch", "Executive" }, 184, 267, MediaSizeCode.NA_MONARCH),
			MediaSize.Create("Tabloid Extra", 457, 296, MediaSizeCode.NA_TABLOID_EXTRA),
			MediaSize.Create(new[] { "Junior Legal", "Index card 5x8" }, 127, 203, new[] { MediaSizeCode.NA_JUNIOR_LEGAL, MediaSizeCode.NA_INDEX_5X8 }),
			MediaSize.Create(new[] { "Half Letter", "Statement", "Memo", "Stationery" }, 140, 216, MediaSizeCode.NA_HALF_LETTER),
			MediaSize.Create("Government Letter", 203, 267, MediaSizeCode.NA_GOVT_LETTER),
			MediaSize.Create("Index card 3x5", 76, 127, MediaSizeCode.NA_INDEX_3X5),
			MediaSize.Create(new[] { "Index card 4x6", "4R" }, 102, 152, new[] { MediaSizeCode.NA_INDEX_4X6, MediaSizeCode.US_PHOTO_4R }),
			MediaSize.Create(new[] { "Index card 5x7", "5R" }, 127, 178, new[] { MediaSizeCode.NA_INDEX_5X7, MediaSizeCode.US_PHOTO_5R }),
			MediaSize.Create(new[] { "Super B", "A3 Wide" }, 330, 483, MediaSizeCode.US_PHOTO_SUPER_B),
			MediaSize.Create(new[] { "3R", "L Size" }, 89, 127, MediaSizeCode.US_PHOTO_3R),
			MediaSize.Create("8R", 203, 254, MediaSizeCode.US_PHOTO_8R),
			MediaSize.Create("10R", 254, 305, MediaSizeCode.US_PHOTO_10R),
			MediaSize.Create("11R", 279, 356, MediaSizeCode.US_PHOTO_11R),
			MediaSize.Create("Cabinet", 108, 165, MediaSizeCode.US_PHOTO_CABINET),
			MediaSize.Create("E Size", 83, 117, MediaSizeCode.JPN_PHOTO_E),
			MediaSize.Create("DSC Size", 89, 119, MediaSizeCode.JPN_PHOTO_DSC),
			MediaSize.Create("DL", 220, 110, MediaSizeCode.UK_ENVELOPE_DL),
			MediaSize.Create(new[] { "Commercial 10", "Envelope 10" }, 105, 241, MediaSizeCode.US_COMERCIAL_10),
			MediaSize.Create("Commercial 10½", 105, 241, MediaSizeCode.US_COMERCIAL_1012),
			MediaSize.Create("PRC_16K", 146, 215, MediaSizeCode.PRC_16K),
			MediaSize.Create("ROC_16K", 195, 270, MediaSizeCode.ROC_16K),
			MediaSize.Create("ROC_8K", 270, 390, MediaSizeCode.ROC_8K),
			MediaSize.Create(new[] { "Photo Wide", "Hivision" }, 101, 180, MediaSizeCode.PHOTO_WIDE),
			MediaSize.Create("F4", 210, 330, MediaSizeCode.ASIA_F4),
			MediaSize.Create("Oficio", 216, 340, MediaSizeCode.SA_OFICIO),
			MediaSize.Create("PRC16K184x260", 184, 260, MediaSizeCode.UNKNOWN_184X260),
			MediaSize.Create("PRC8K260x368", 260, 368, MediaSizeCode.UNKNOWN_260X368),
			MediaSize.Create("Banner1", 495.3, 297.18, MediaSizeCode.UNKNOWN_495X297),
			MediaSize.Create("Banner2", 1188.72, 297.18, MediaSizeCode.UNKNOWN_1189X297),

			MediaSize.Create("FLS2", 209.550, 330.200, MediaSizeCode.FLS_2),
			MediaSize.Create("FLS3", 215.900, 330.200, MediaSizeCode.FLS_3),
			MediaSize.Create("FLS4", 220.000, 330.000, MediaSizeCode.FLS_4),
			MediaSize.Create("LetterPlus", 215.900, 322.326, MediaSizeCode.UNKNOWN_LETTER_PLUS),
			MediaSize.Create("8⅛x13¼", 206.375, 336.550, MediaSizeCode.UNKNOWN_8_EIGHTHX13_QUARTER),
			MediaSize.Create("12¼x18", 311.100, 457.200, MediaSizeCode.UNKNOWN_12_QUARTERX18),
			MediaSize.Create("9x11", 228.600, 279.400, MediaSizeCode.UNKNOWN_228600X279400),
			MediaSize.Create("2¼x3¼", 57.150, 82.550, MediaSizeCode.UNKNOWN_57150x82550),
			MediaSize.Create("Monarch Envelope", 98.425, 190.500, MediaSizeCode.UNKNOWN_98425X190500),
			MediaSize.Create("Metric_13x18", 130.000, 180.000, MediaSizeCode.UNKNOWN_130000X180000),
			MediaSize.Create("Metric_10x15", 100.000, 150.000, MediaSizeCode.UNKNOWN_100000X150000),
			MediaSize.Create("Metric_9x13", 90.000, 130.000, MediaSizeCode.UNKNOWN_90000X130000),
			MediaSize.Create("A3W", 305.000, 457.000, MediaSizeCode.UNKNOWN_305_457),
			MediaSize.Create(new[] { "LDW", "Ledger Wide" }, 330.200, 457.200, MediaSizeCode.UNKNOWN_12x18),
			MediaSize.Create("85SQ", 215.900, 215.900, MediaSizeCode.UNKNOWN_85SQ),
			MediaSize.Create("Compliment Slip", 210, 99, MediaSizeCode.COMPLIMENT_SLIP),
		};

		/// <summary>
		/// Must stay below KnownMedia: static field initializers run in textual order, so placed
		/// above it ComputeMediaCodeTable would iterate a null list and throw.
		/// </summary>
		public static readonly Dictionary<MediaSizeCode, MediaSize> KnownMediaPerSize = ComputeMediaCodeTable();
		/// <summary>
		/// Keys compare ignoring case, so "letter" and "LETTER" both find the Letter entry, and
		/// aliases such as "Tabloid" or "ANSI B" return the same MediaSize as "Ledger".
		/// </summary>
		public static readonly Dictionary<string, MediaSize> MediaByName = ComputeMediaNameTable();

		/// <summary>
		/// These shortcuts need KnownMediaPerSize to be built first, so they must stay below it;
		/// the indexer throws KeyNotFoundException if any of these four codes is removed from
		/// KnownMedia.
		/// </summary>
		public static readonly MediaSize A4 = KnownMediaPerSize[MediaSizeCode.ISO_A4];
		public static readonly MediaSize A3 = KnownMediaPerSize[MediaSizeCode.ISO_A3];
		public static readonly MediaSize Letter = KnownMediaPerSize[MediaSizeCode.NA_LETTER];
		public static readonly MediaSize Legal = KnownMediaPerSize[MediaSizeCode.NA_LEGAL];

		#endregion

		#endregion

		#region Methods

		/// <summary>
		/// Several codes collapse onto one legacy value, for example US_COMERCIAL_10 and
		/// US_COMERCIAL_1012 both give Com10. Any code without a case, including ISO B0 to B4, the
		/// ISO C sizes, the DIN sizes and most photo sizes, returns PageSize.Unknown, the same as
		/// MediaSizeCode.Unknown, so a caller cannot tell an unmapped size from an unknown one.
		/// </summary>
		public static PageSize ConvertNewPageSizeToLegacyPageSize(MediaSizeCode pageSize)
		{
			switch (pageSize)
			{
				case MediaSizeCode.Unknown:
					return PageSize.Unknown;
				case MediaSizeCode.ISO_A0:
					return PageSize.A0;
				case MediaSizeCode.ISO_A1:
					return PageSize.A1;
				case MediaSizeCode.ISO_A2:
					return PageSize.A2;
				case MediaSizeCode.ISO_A3:
					return PageSize.A3;
				case MediaSizeCode.ISO_A4:
					return PageSize.A4;
				case MediaSizeCode.ISO_A5:
					return PageSize.A5;
				case MediaSizeCode.ISO_A6:
					return PageSize.A6;
				case MediaSizeCode.ISO_A7:
					return PageSize.A7;
				case MediaSizeCode.ISO_A8:
					return PageSize.A8;
				case MediaSizeCode.ISO_A9:
					return PageSize.A9;
				case MediaSizeCode.ISO_A10:
					return PageSize.A10;
				case MediaSizeCode.ISO_B5:
					return PageSize.B5Envelope; //WARNING: B5 has two sizes: 182 x 257 mm Envelope, 176 x 250 Envelope
				case MediaSizeCode.JIS_B0:
					return PageSize.B0JIS;
				case MediaSizeCode.JIS_B1:
					return PageSize.B1JIS;
				case MediaSizeCode.JIS_B2:
					return PageSize.B2JIS;
				case MediaSizeCode.JIS_B3:
					return PageSize.B3JIS;
				case MediaSizeCode.JIS_B4:
					return PageSize.B4JIS;
				case MediaSizeCode.JIS_B5:
					return PageSize.B5JIS;
				case MediaSizeCode.JIS_B6:
					return PageSize.B6JIS;
				case MediaSizeCode.JIS_B7:
					return PageSize.B7JIS;
				case MediaSizeCode.JIS_B8:
					return PageSize.B8JIS;
				case MediaSizeCode.JIS_B9:
					return PageSize.B9JIS;
				case MediaSizeCode.JIS_B10:
					return PageSize.B10JIS;
				case MediaSizeCode.ROC_8K:
					return PageSize.ROC8K;
				case MediaSizeCode.ROC_16K:
					// ROC_16K goes to the 195 x 270 legacy value, which matches the dimensions
					// KnownMedia gives for ROC_16K.
					return PageSize.PRC16K195x270;
				case MediaSizeCode.UNKNOWN_184X260:
					return PageSize.PRC16K184x260;
				case MediaSizeCode.UNKNOWN_260X368:
					return PageSize.PRC8K260x368;
				case MediaSizeCode.UNKNOWN_495X297:
					return PageSize.Banner1;
				case MediaSizeCode.UNKNOWN_1189X297:
					return PageSize.Banner2;
				case MediaSizeCode.ISO_RA0:
					return PageSize.RA0;
				case MediaSizeCode.ISO_RA1:
					return PageSize.RA1;
				case MediaSizeCode.ISO_RA2:
					return PageSize.RA2;
				case MediaSizeCode.ISO_RA3:
					return PageSize.RA3;
				case MediaSizeCode.ISO_RA4:
					return PageSize.RA4;
				case MediaSizeCode.ISO_SRA0:
					return PageSize.SRA0;
				case MediaSizeCode.ISO_SRA1:
					return PageSize.SRA1;
				case MediaSizeCode.ISO_SRA2:
					return PageSize.SRA2;
				case MediaSizeCode.ISO_SRA3:
					return PageSize.SRA3;
				case MediaSizeCode.ISO_SRA4:
					return PageSize.SRA4;
				case MediaSizeCode.NA_HALF_LETTER:
					return PageSize.HalfLetter;
				case MediaSizeCode.NA_FOOLSCAP:
					return PageSize.Foolscap;
				case MediaSizeCode.NA_GOVT_LETTER:
					return PageSize.GovLetter;
				case MediaSizeCode.NA_GOVT_LEGAL:
					return PageSize.GovLegal;
				case MediaSizeCode.NA_INDEX_3X5:
					return PageSize.IndexCard3x5;
				case MediaSizeCode.NA_INDEX_4X6:
					return PageSize.IndexCard4x6;
				case MediaSizeCode.NA_INDEX_5X8:
					return PageSize.IndexCard5x8;
				case MediaSizeCode.NA_LEDGER:
					return PageSize.Ledger;
				case MediaSizeCode.NA_LEGAL:
					return PageSize.Legal;
				case MediaSizeCode.NA_LETTER:
					return PageSize.Letter;
				case MediaSizeCode.NA_MONARCH:
					return PageSize.Monarch;
				case MediaSizeCode.NA_TABLOID_EXTRA:
					return PageSize.TabloidExtra;
				case MediaSizeCode.JIS_EXEC:
					return PageSize.JISExecutive;
				// JPN_CHOU30 and JPN_CHOU31 are mapped here although no KnownMedia entry carries
				// them, as are JPN_YOU6, US_COMERCIAL_9 and US_PHOTO_KGD further down.
				case MediaSizeCode.JPN_CHOU3:
				case MediaSizeCode.JPN_CHOU30:
				case MediaSizeCode.JPN_CHOU31:
					return PageSize.Choukei3;
				case MediaSizeCode.JPN_CHOU4:
				case MediaSizeCode.JPN_CHOU40:
					return PageSize.Choukei4;
				case MediaSizeCode.JPN_YOU1:
					return PageSize.Youkei1;
				case MediaSizeCode.JPN_YOU2:
					return PageSize.Youkei2;
				case MediaSizeCode.JPN_YOU3:
					return PageSize.Youkei3;
				case MediaSizeCode.JPN_YOU4:
					return PageSize.Youkei4;
				case MediaSizeCode.JPN_YOU6:
					return PageSize.Youkei6;
				case MediaSizeCode.JPN_HAGAKI:
					return PageSize.Hagaki;
				case MediaSizeCode.JPN_HAGAKI_DOUBLE:
					return PageSize.Whagaki;
				case MediaSizeCode.JPN_KAKU2:
					return PageSize.Kakukei2;
				case MediaSizeCode.UK_ENVELOPE_DL:
					return PageSize.DL;
				// Only the UK envelope codes C0 to C6 are mapped; ISO_C0 to ISO_C6 share the same
				// KnownMedia entries but fall to the default and return Unknown.
				case MediaSizeCode.UK_ENVELOPE_C0:
					return PageSize.C0;
				case MediaSizeCode.UK_ENVELOPE_C1:
					return PageSize.C1;
				case MediaSizeCode.UK_ENVELOPE_C2:
					return PageSize.C2;
				case MediaSizeCode.UK_ENVELOPE_C3:
					return PageSize.C3;
				case MediaSizeCode.UK_ENVELOPE_C4:
					return PageSize.C4;
				case MediaSizeCode.UK_ENVELOPE_C5:
					return PageSize.C5;
				case MediaSizeCode.UK_ENVELOPE_C6:
					return PageSize.C6;
				case MediaSizeCode.US_COMERCIAL_9:
					return PageSize.Com9;
				case MediaSizeCode.US_COMERCIAL_10:
					return PageSize.Com10;
				case MediaSizeCode.US_COMERCIAL_1012:
					return PageSize.Com10;
				case MediaSizeCode.US_PHOTO_3R:
					return PageSize.LSize;
				case MediaSizeCode.US_PHOTO_KGD:
					return PageSize.PhotoKGSizeCard;
				case MediaSizeCode.US_PHOTO_SUPER_B:
					return PageSize.SuperB;
				case MediaSizeCode.ASIA_F4:
					return PageSize.F4;
				case MediaSizeCode.PHOTO_WIDE:
					return PageSize.Hivision;
				default:
					return PageSize.Unknown;
			}
		}

		/// <summary>
		/// Returns a (Total, Mono, Color) triple from counters that may each be missing. For a
		/// colour-capable device it keeps Total = Mono + Color by computing the one absent counter
		/// when the other two are present. With only one counter present, it returns that counter
		/// alone and leaves the others as None. For a device without colour, the color argument is
		/// ignored: the colour result is 0 whenever total or mono is known, and a single known
		/// counter is copied into the other.
		/// </summary>
		public static (CounterValue Total, CounterValue Mono, CounterValue Color) TryFixTotalMonoColorCounters(CounterValue total, CounterValue mono, CounterValue color, bool isColorCapable)
		{
			if (isColorCapable)
			{
				// scanner that can scan some colours may report missing counters so we need to fix this

				// For color capable device the rule is:
				// Total = Color + Mono
				// Color = Total - Mono
				// Mono = Total - Color
				// All counters are optional and can be missing.

				if (total.HasValue && mono.HasValue && color.HasValue)
				{
					// All three present: the three-argument check hands them back as reported.
					return CheckTotalMonoColorCounters(total, mono, color);
				}
				if (!total.HasValue && !mono.HasValue && !color.HasValue)
				{
					return (CounterValue.None, CounterValue.None, CounterValue.None);
				}
				// Only total known: nothing can be derived from it alone, so mono and colour stay
				// None.
				if (total.HasValue && !mono.HasValue && !color.HasValue)
				{
					return (total, CounterValue.None, CounterValue.None);
				}
				// Reached only when at least one counter is known and it is not total alone, so
				// here colour is the sole known value and is returned by itself.
				if (!total.HasValue && !mono.HasValue)
				{
					return (CounterValue.None, CounterValue.None, color);
				}
				// Likewise, mono is the sole known value here.
				if (!total.HasValue && !color.HasValue)
				{
					return (CounterValue.None, mono, CounterValue.None);
				}
				// From here exactly two counters are present. If total is the absent one, mono and
				// colour are both known and total becomes their sum in the final return, e.g. 60 +
				// 40 = 100.
				if (total.HasValue)
				{
					// With total and mono known, colour = total - mono, e.g. 100 and 60 give 40;
					// otherwise colour is known and mono = total - colour, e.g. 100 and 30 give
					// 70.
					if (mono.HasValue)
					{
						return CheckTotalMonoColorCounters(total, mono, new CounterValue((int) total - (int) mono));
					}
					//color.HasValue == true
					return CheckTotalMonoColorCounters(total, new CounterValue((int) total - (int) color), color);
				}
				//mono.HasValue == true && color.HasValue == true
				return CheckTotalMonoColorCounters(new CounterValue((int) (mono + color)), mono, color);
			}
			else
			{
				// Without colour, the code treats total and mono as the same count, so the
				// two-argument check compares them and colour comes back as 0.
				if (total.HasValue && mono.HasValue)
				{
					return CheckTotalMonoColorCounters(total, mono);
				}
				if (!total.HasValue && !mono.HasValue)
				{
					return (CounterValue.None, CounterValue.None, CounterValue.None);
				}
				// Only total known: it is copied into mono, giving a difference of 0, so total 500
				// yields (500, 500, 0); the final return does the same when only mono is known.
				if (total.HasValue)
				{
					return CheckTotalMonoColorCounters(total, total);
				}
				//mono.HasValue == true
				return CheckTotalMonoColorCounters(mono, mono);
			}
		}

		/// <summary>
		/// Always returns colour 0. diff is total minus mono: when the two differ by exactly one,
		/// the lower counter is raised to meet the higher, so total 99 with mono 100, and total 100
		/// with mono 99, both give (100, 100, 0). A difference of 0, or of two or more in either
		/// direction, is returned as reported.
		/// </summary>
		private static (CounterValue Total, CounterValue Mono, CounterValue Color) CheckTotalMonoColorCounters(CounterValue total, CounterValue mono)
		{
			var diff = (int) total - (int) mono;

			switch (diff)
			{
				case -1:
					return (++total, mono, (CounterValue) 0);
				case 0:
					return (total, mono, (CounterValue) 0);
				case 1:
					return (total, ++mono, (CounterValue) 0);
				default:
					return (total, mono, (CounterValue) 0);
			}
		}

		/// <summary>
		/// Returns the three counters exactly as given, so for colour-capable devices the only
		/// change is the missing counter the caller derived before this call.
		/// </summary>
		private static (CounterValue Total, CounterValue Mono, CounterValue Color) CheckTotalMonoColorCounters(CounterValue total, CounterValue mono, CounterValue color)
		{
			var monoColor = new CounterValue((int) (mono + color));
			var _total = new CounterValue((int) total - (int) color);
			var _mono = new CounterValue((int) total - (int) mono);

			return (total, mono, color);
		}

		#region Private Methods

		/// <summary>
		/// Adds one key for every code of every entry, so an entry with three codes, such as C6, is
		/// reachable by each of them. Dictionary.Add throws ArgumentException on a repeated code,
		/// which during static initialization stops the whole class from loading. KnownMedia.Count
		/// is only the initial capacity; entries with several codes make the table grow past it.
		/// </summary>
		private static Dictionary<MediaSizeCode, MediaSize> ComputeMediaCodeTable()
		{
			var table = new Dictionary<MediaSizeCode, MediaSize>(KnownMedia.Count);
			foreach (var media in KnownMedia)
			{
				foreach (var code in media.Codes)
				{
					table.Add(code, media);
				}
			}
			return table;
		}

		/// <summary>
		/// Uses the same expansion over names, but with OrdinalIgnoreCase, so two names differing
		/// only in letter case, such as "Letter" and "letter", count as duplicates and make Add
		/// throw.
		/// </summary>
		private static Dictionary<string, MediaSize> ComputeMediaNameTable()
		{
			var table = new Dictionary<string, MediaSize>(KnownMedia.Count, StringComparer.OrdinalIgnoreCase);
			foreach (var media in KnownMedia)
			{
				foreach (var name in media.Names)
				{
					table.Add(name, media);
				}
			}

			return table;
		}

		#endregion

		#endregion
	}
}

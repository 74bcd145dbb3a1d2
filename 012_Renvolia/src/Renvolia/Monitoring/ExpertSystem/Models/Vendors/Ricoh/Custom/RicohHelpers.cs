/*
 * Turns the rows of a Ricoh engine counter table into the program's Counter objects, and holds
 * lookup tables for toner colours and numeric model ids. HandleEngineCounterTable is the entry
 * point: it gives the same row list to three independent passes and joins their output in a fixed
 * order. The first pass maps each row code through RicohCountersIndexer. The other two passes pick
 * out specific codes (610, 611, 700/840, 701/841, 872 to 874, 904) and derive page, duplex, scan
 * and fax-out counters from them, using RicohGetCounter when a value may come from several rows.
 * The static tables are built once at type initialization, and nothing here writes to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentAndBackendCommons.Shared.Supplies;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Counters;
using Renvolia.Monitoring.ExpertSystem.Rules;
using CounterUnit = Renvolia.Monitoring.Common.CounterUnit;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Ricoh.Custom
{
	public static partial class RicohHelpers
	{
		/// <summary>
		/// Extension that maps an engine toner type to the generic marker colour. The mono black
		/// and the four-colour black both give MarkerColor.Black, so the colour alone cannot tell
		/// which engine type it came from.
		/// </summary>
		public static MarkerColor ConvertRicohTonerTypeToSupplyColor(this RicohEngineTonerType type)
		{
			switch (type)
			{
				case RicohEngineTonerType.Unknown:
					return MarkerColor.Unknown;
				case RicohEngineTonerType.BlackTonerMono:
					return MarkerColor.Black;
				case RicohEngineTonerType.RedTonerMono:
					return MarkerColor.Red;
				case RicohEngineTonerType.CyanToner4Color:
					return MarkerColor.Cyan;
				case RicohEngineTonerType.MagentaToner4Color:
					return MarkerColor.Magenta;
				case RicohEngineTonerType.YellowToner4Color:
					return MarkerColor.Yellow;
				case RicohEngineTonerType.BlackToner4Color:
					return MarkerColor.Black;
				// Only the explicit Unknown member gives MarkerColor.Unknown. Any other value not
				// listed, such as an integer cast to the enum without a matching member, throws
				// NotSupportedException instead of falling back to Unknown.
				default:
					throw new NotSupportedException($"The type {type} is not supported");
			}
		}

		/// <summary>
		/// Maps numeric ids to model strings. The keys have gaps (12 and 15 are absent, for
		/// example), and many ids share one value: 1, 2 and 3 all give "M001". Because it is filled
		/// by a collection initializer, a repeated key would make Dictionary.Add throw while the
		/// type initializes, which breaks every member of the class.
		/// </summary>
		private static Dictionary<int, string> RicohModelIdCorrespondance { get; } = new Dictionary<int, string>
		{
			{ 1, "M001" }, { 2, "M001" }, { 3, "M001" }, { 4, "M101" }, { 5, "M101" }, { 6, "M004" }, { 7, "M004" }, { 8, "M004" }, { 9, "M104" }, { 10, "M104" }, { 11, "M005" },
			{ 13, "M009" }, { 14, "M009" }, { 16, "M109" }, { 17, "M007" }, { 18, "M007" }, { 19, "M107" }, { 20, "M107" }, { 21, "M107" }, { 22, "M003" }, { 23, "M103" }, { 24, "M010" },
			{ 25, "M010" }, { 26, "M110" }, { 27, "M110" }, { 28, "M005" }, { 29, "M105" }, { 30, "M002" }, { 31, "M002" }, { 32, "M002" }, { 33, "M102" }, { 34, "M102" }, { 35, "M011" },
			{ 36, "M111" }, { 37, "M008" }, { 38, "M008" }, { 39, "M108" }, { 40, "M108" }, { 43, "M006" }, { 44, "M012" }, { 45, "M012" }, { 46, "M012" }, { 47, "M112" }, { 48, "M112" },
			{ 49, "M013" }, { 50, "M013" }, { 51, "M113" }, { 52, "M113" }, { 53, "M005" }, { 55, "M014" }, { 56, "M014" }, { 57, "M014" }, { 58, "M114" }, { 60, "M015" }, { 61, "M015" },
			{ 62, "M015" }, { 63, "M115" }, { 64, "M019" }, { 65, "M019" }, { 66, "M119" }, { 67, "M119" }, { 68, "M119" }, { 69, "M016" }, { 70, "M017" }, { 74, "M008" }, { 75, "M008" },
			{ 81, "M030" }, { 82, "M020" }, { 83, "M020" }, { 84, "M120" }, { 85, "M120" }, { 86, "M120" }, { 87, "M012" }, { 88, "M012" }, { 89, "M012" }, { 90, "M112" }, { 91, "M112" },
			{ 92, "M018" }, { 93, "M018" }, { 94, "M021" }, { 95, "M021" }, { 96, "M121" }, { 97, "M121" }, { 98, "M023" }, { 99, "M023" }, { 100, "M123" }, { 102, "M014-ME" },
			{ 103, "M024" }, { 104, "M124" }, { 105, "M127" }, { 106, "M025" }, { 107, "M127" }, { 108, "M025" }, { 109, "M025" }, { 110, "M127" }, { 114, "M122" }, { 115, "M026" },
			{ 116, "M126" }, { 117, "M126" }, { 118, "M033" }, { 119, "M133" }, { 120, "M033" }, { 121, "M133" }, { 122, "M032" }, { 123, "M132" }, { 124, "M032" }, { 125, "M132" },
			{ 126, "M028" }, { 127, "M128" }, { 128, "M031" }, { 129, "M131" }, { 130, "M029" }, { 131, "M111" }, { 132, "M111" }, { 133, "M021" }, { 134, "M121" }, { 135, "M034" },
			{ 136, "M128" }, { 137, "M031" }, { 138, "M031" }, { 140, "M135" }, { 142, "M135" }, { 143, "M032" }, { 144, "M017" }, { 145, "M132" }, { 146, "M036" }, { 147, "M136" },
			{ 148, "M036" }, { 149, "M136" }, { 150, "M035" }, { 152, "M027" }, { 153, "M027" }, { 154, "M027" }, { 155, "M037" }, { 156, "M037" }, { 157, "M137" }, { 158, "M037" },
			{ 159, "M137" }, { 160, "M038" }, { 161, "M138" }, { 162, "M038" }, { 163, "M138" }, { 165, "M129" }, { 166, "M018" }, { 168, "M141" }, { 169, "M141" }, { 170, "M041" },
			{ 171, "M141" }, { 172, "M042" }, { 173, "M142" }, { 174, "M040" }, { 175, "M140" }, { 176, "M032" }, { 177, "M139" }, { 178, "M139" }, { 179, "M139" }, { 180, "M143" },
			{ 181, "M043" }, { 182, "M143" }, { 183, "M043" }, { 184, "M043" }, { 185, "M143" }, { 186, "M045" }, { 187, "M145" }, { 188, "M045" }, { 189, "M145" }, { 190, "M044" },
			{ 191, "M144" }, { 192, "M044" }, { 193, "M144" }, { 194, "M044" }, { 195, "M144" }, { 196, "M146" }, { 197, "M046" }, { 198, "M146" }, { 199, "M047" }, { 200, "M147" },
			{ 201, "M048" }, { 202, "M048" }, { 203, "M148" }, { 204, "M049" }, { 205, "M149" }, { 206, "M151" }, { 207, "M151" }, { 208, "M152" }, { 209, "M153" }, { 210, "M153" },
			{ 211, "M154" }, { 212, "M154" }, { 213, "M055" }, { 215, "M155" }, { 216, "M055" }, { 218, "M155" }, { 219, "M056" }, { 220, "M056" }, { 221, "M056" }, { 222, "M057" },
			{ 223, "M050" }, { 224, "M159" }, { 225, "M159" }, { 226, "M160" }, { 227, "M158" }, { 230, "M066" }, { 231, "M166" }, { 232, "M066" }, { 233, "M166" }, { 234, "M063" },
			{ 235, "M163" }, { 236, "M063" }, { 237, "M163" }, { 238, "M065" }, { 239, "M165" }, { 240, "M065" }, { 241, "M165" }, { 245, "M061" }, { 246, "M161" }, { 247, "M064" },
			{ 248, "M164" }, { 249, "M171" }, { 250, "M067" }, { 251, "M167" }, { 252, "M067" }, { 253, "M167" }, { 254, "M072" }, { 255, "M172" }, { 256, "M072" }, { 257, "M172" },
			{ 258, "M073" }, { 259, "M173" }, { 260, "M073" }, { 261, "M173" }, { 262, "M143" }, { 263, "M143" }, { 264, "M143" }, { 265, "M043" }, { 266, "M043" }, { 269, "M056" },
			{ 270, "M056" }, { 271, "M144" }, { 272, "M144" }, { 273, "M144" }, { 274, "M174" }, { 275, "M074" }, { 276, "M174" }, { 277, "M174" }, { 278, "M174" }, { 279, "M075" },
			{ 280, "M175" }, { 281, "M075" }, { 282, "M175" }, { 283, "M078" }, { 284, "M078" }, { 286, "M078" }, { 287, "M076" }, { 288, "M176" }, { 289, "M076" }, { 290, "M176" },
			{ 291, "M076" }, { 292, "M176" }, { 293, "M080" }, { 294, "M180" }, { 295, "M079" }, { 296, "M179" }, { 297, "M179" }, { 298, "M079" }, { 299, "M179" }, { 300, "M079" },
			{ 301, "M179" }, { 302, "M181" }, { 308, "M082" }, { 309, "M082" }, { 310, "M082" }, { 311, "M182" }, { 312, "M083" }, { 313, "M183" }, { 314, "M083" }, { 315, "M183" },
			{ 322, "M074" }, { 323, "M165" }, { 324, "M165" }, { 325, "M163" }, { 326, "M163" }, { 327, "M184" }, { 328, "M184" }, { 329, "M189" }, { 330, "M089" }, { 331, "M189" },
			{ 332, "M185" }, { 333, "M185" }, { 338, "M088" }, { 339, "M188" }, { 342, "M086" }, { 343, "M186" }, { 344, "M086" }, { 345, "M186" }, { 346, "M087" }, { 347, "M187" },
			{ 348, "M087" }, { 349, "M187" }, { 354, "M190" }, { 355, "M090" }, { 356, "M190" }, { 357, "M191" }, { 358, "M191" }, { 359, "M071" }, { 360, "M192" }, { 361, "M093" },
			{ 362, "M093" }, { 363, "M193" }, { 366, "M181" }, { 368, "M194" }, { 369, "M094" }, { 370, "M194" }, { 371, "M094" }, { 372, "M194" }, { 373, "M098" }, { 374, "M198" },
			{ 375, "M098" }, { 376, "M198" }, { 377, "M098" }, { 378, "M198" }, { 380, "M095" }, { 381, "M195" }, { 382, "M095" }, { 383, "M195" }, { 384, "M097" }, { 385, "M197" },
			{ 386, "M097" }, { 387, "M197" }, { 388, "M096" }, { 389, "M196" }, { 390, "M096" }, { 391, "M196" }, { 392, "M096" }, { 393, "M196" }, { 394, "M096" }, { 395, "M196" },
			{ 398, "M099" }, { 399, "M199" }, { 401, "ME003" }, { 402, "ME004" }, { 403, "M099" }, { 404, "M100" }, { 413, "MD001" }, { 414, "ME001" }, { 415, "MD002" }, { 416, "ME002" },
			{ 417, "MD002" }, { 418, "ME002" }, { 433, "MD005" }, { 434, "ME005" }, { 435, "MD005" }, { 436, "ME005" }
		};

		/// <summary>
		/// Maps engine counter codes to counter keys. A null entry marks a listed code that
		/// HandleRicohFunctionCounters deliberately turns into nothing, and an unlisted code is
		/// skipped the same way. Some codes share an identical key: 10, 800 and 900 are all
		/// total/all/click. A table holding several of them therefore yields several counters with
		/// the same key. A duplicate code in this initializer would throw during type
		/// initialization.
		/// </summary>
		private static Dictionary<int, CounterKey?> RicohCountersIndexer { get; } = new Dictionary<int, CounterKey?>
		{
			{ 10, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 200, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 201, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 202, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoAndTwoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 203, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 300, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 301, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 302, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 400, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 401, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 402, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoAndTwoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 403, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 600, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 601, null },
			{ 602, null },
			{ 603, null },

			{ 604, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 605, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 606, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 607, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 608, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 609, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 610, new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page) },
			{ 611, new CounterKey(FunctionType.total, PaperSizeCategory.smallSize, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.page) },

			{ 612, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 613, null },

			{ 614, null },

			{ 617, null },

			{ 620, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 621, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 622, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 623, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 630, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 631, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 640, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 641, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoAndTwoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 642, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 643, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 644, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 650, new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 651, new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 652, new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 653, new CounterKey(FunctionType.hddPrint, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },

			{ 660, null },
			{ 661, null },
			{ 662, null },
			{ 664, null },
			{ 665, null },

			{ 666, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 667, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 668, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 669, null },
			{ 670, null },
			{ 671, new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.page) },
			{ 672, new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.page) },

			{ 700, new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.page) },
			{ 701, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.duplex, Coverage.unknown, CounterUnit.sheet) },
			{ 702, null },
			{ 703, new CounterKey(FunctionType.total, PaperSizeCategory.veryBigSize, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.page) },
			{ 704, null },
			{ 705, null },
			{ 706, null },
			{ 707, null },
			{ 710, null },
			{ 711, null },
			{ 712, null },
			{ 713, null },
			{ 714, null },
			{ 715, null },
			{ 716, null },
			{ 717, null },
			{ 718, null },
			{ 719, null },
			{ 720, null },
			{ 721, null },
			{ 724, null },
			{ 725, null },
			{ 726, null },
			{ 727, null },
			{ 728, null },
			{ 729, null },
			{ 730, null },
			{ 731, null },
			{ 732, null },
			{ 733, null },
			{ 734, null },
			{ 735, null },
			{ 738, null },
			{ 739, null },
			{ 740, null },
			{ 741, null },
			{ 742, null },
			{ 743, null },
			{ 744, null },
			{ 745, null },
			{ 746, null },
			{ 747, null },
			{ 750, null },
			{ 751, null },
			{ 752, null },
			{ 753, null },
			{ 754, null },
			{ 755, null },
			{ 756, null },
			{ 757, null },
			{ 758, null },
			{ 759, null },
			{ 760, null },
			{ 761, null },
			{ 762, null },
			{ 763, null },
			{ 764, null },
			{ 765, null },
			{ 766, null },
			{ 767, null },
			{ 768, null },
			{ 769, null },
			{ 770, null },
			{ 771, null },
			{ 772, null },
			{ 773, null },
			{ 774, null },
			{ 775, null },
			{ 776, null },
			{ 777, null },
			{ 778, null },
			{ 779, null },
			{ 780, null },
			{ 781, null },
			{ 782, null },
			{ 783, null },
			{ 784, null },
			{ 785, null },
			{ 786, null },
			{ 787, null },
			{ 788, null },
			{ 789, null },
			{ 790, null },
			{ 791, null },
			{ 792, null },
			{ 793, null },
			{ 794, null },
			{ 795, null },
			{ 796, null },
			{ 797, null },
			{ 798, null },
			{ 799, null },
			{ 800, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 810, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 811, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 812, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 813, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 820, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.fourColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 821, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 822, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 823, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.twoColors, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 830, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 831, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.monoColor, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 840, new CounterKey(FunctionType.total, PaperSizeCategory.bigSize, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.page) },
			{ 841, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.duplex, Coverage.unknown, CounterUnit.sheet) },
			{ 842, new CounterKey(FunctionType.total, PaperSizeCategory.veryBigSize, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.page) },
			{ 850, null },
			{ 851, null },
			{ 852, null },
			{ 853, null },
			{ 854, null },
			{ 855, null },
			{ 856, null },
			{ 860, null },
			{ 861, null },
			{ 862, null },
			{ 870, null },
			{ 871, new CounterKey(FunctionType.scanSent, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 872, new CounterKey(FunctionType.faxOut, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 873, new CounterKey(FunctionType.scan, PaperSizeCategory.irrelevant, PageSize.None, ColorType.color, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 874, new CounterKey(FunctionType.scan, PaperSizeCategory.irrelevant, PageSize.None, ColorType.bw, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 900, new CounterKey(FunctionType.total, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 901, new CounterKey(FunctionType.copy, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 902, new CounterKey(FunctionType.faxIn, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 903, new CounterKey(FunctionType.print, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 904, new CounterKey(FunctionType.scan, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 905, new CounterKey(FunctionType.scanToHDD, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 906, new CounterKey(FunctionType.other, PaperSizeCategory.irrelevant, PageSize.None, ColorType.all, DuplexMode.both, Coverage.unknown, CounterUnit.click) },
			{ 1200, null },
			{ 1201, null },
			{ 1202, null },
			{ 1203, null },
			{ 1206, null },
			{ 1207, null },
			{ 1208, null },
			{ 1209, null },
			{ 1210, null },
			{ 1211, null },
			{ 1212, null },
			{ 1213, null },
			{ 1255, null },
			{ 1226, null },
			{ 1227, null },
			{ 1228, null },
			{ 1231, null },
			{ 1232, null },
			{ 1233, null },
			{ 1234, null },
			{ 1235, null },
			{ 1236, null },
			{ 1237, null },
			{ 1238, null },
			{ 1500, null },
			{ 1501, null },
			{ 1502, null },
			{ 1503, null },
			{ 1504, null },
			{ 1505, null },
			{ 1506, null },
			{ 1507, null },
			{ 1508, null },
			{ 1509, null },
			{ 1510, null },
			{ 1511, null },
			{ 1512, null },
			{ 1513, null },
			{ 1514, null },
			{ 1515, null },
			{ 1516, null },
			{ 1517, null },
			{ 1600, null },
			{ 1601, null },
			{ 1602, null },
			{ 1603, null },
			{ 1604, null },
			{ 1605, null },
			{ 1606, null },
			{ 1607, null },
			{ 1608, null },
			{ 1609, null },
			{ 1613, null },
			{ 1614, null },
			{ 1615, null },
			{ 1700, null }
		};

		/// <summary>
		/// Extension entry point, callable on a null list, which gives an empty result. Each of the
		/// three passes checks the input again and scans it on its own. Their lists are appended in
		/// a fixed order: indexed function counters, then page counters, then scan, duplex and
		/// fax-out. No merging or de-duplication happens, so one key may appear more than once.
		/// </summary>
		public static List<Counter> HandleEngineCounterTable(this List<RicohEngineCounterTable>? counters, bool isColorCapable)
		{
			// Capacity follows the input size, or 0 for null. Nothing is added before the early
			// return, so the caller gets a new empty list and never null.
			var result = new List<Counter>(counters?.Count ?? 0);
			if (counters == null || counters.Count == 0)
			{
				return result;
			}

			var firstCheck = HandleRicohFunctionCounters(counters, isColorCapable);

			var secondCheck = HandleRicohSmallAndLargeCounters(counters, isColorCapable);

			var finalCheck = HandleScanAndFaxOutAndRemainingCounters(counters, isColorCapable);

			result.AddRange(firstCheck);
			result.AddRange(secondCheck);
			result.AddRange(finalCheck);

			return result;
		}

		/// <summary>
		/// Emits one counter for each row whose code RicohCountersIndexer maps to a key. Codes mapped
		/// to null, unlisted codes and rows without a value give nothing, and colour keys are left
		/// out on a device that is not colour capable.
		/// </summary>
		public static List<Counter> HandleRicohFunctionCounters(List<RicohEngineCounterTable>? counters, bool isColorCapable)
		{
			var result = new List<Counter>(counters?.Count ?? 0);
			if (counters == null || counters.Count == 0)
			{
				return result;
			}

			foreach (var counter in counters)
			{
				// A row is skipped when its code or value is missing, when its code is not in
				// RicohCountersIndexer, or when its code maps to null. The pattern-variable key is
				// only usable after the TryGetValue check succeeds.
				if (counter.Type == null || counter.Value == null || !RicohCountersIndexer.TryGetValue(counter.Type.Value, out var key) || key == null) continue;
				// On a device that is not colour capable, any key whose IsColor reports colour is
				// dropped. Colour keys are kept on a colour device.
				if (!isColorCapable && key.Value.IsColor) continue;
				// The row's raw value is stored unchanged under the mapped key. There is no
				// scaling or halving here, unlike the large-page split in
				// HandleRicohSmallAndLargeCounters.
				result.Add(new Counter(key.Value, counter.Value.Value, ValueFiability.fromDevice));
			}
			return result;
		}

		/// <summary>
		/// Builds page counters from the large-page row (700 or 840) and rows 610 and 611. The
		/// output depends on whether the device is colour capable. If no large-page value is found,
		/// the result is empty and rows 610 and 611 are ignored even when they are present.
		/// </summary>
		public static List<Counter> HandleRicohSmallAndLargeCounters(List<RicohEngineCounterTable>? counters, bool isColorCapable)
		{
			var result = new List<Counter>(counters?.Count ?? 0);
			if (counters == null || counters.Count == 0)
			{
				return result;
			}

			// By its use below, row 610 feeds the large-page colour split and row 611 the
			// small-page colour count, matching how RicohCountersIndexer maps 610 to bigSize and
			// 611 to smallSize. SingleOrDefault gives null when the code is absent and throws
			// InvalidOperationException when the table holds two rows with the same code.
			var smallCounter = counters.SingleOrDefault(c => c.Type == 610);
			var largeCounter = counters.SingleOrDefault(c => c.Type == 611);

			// The order of the codes matters: when 700 and 840 both exist with different values,
			// RicohGetCounter prefers the 700 row.
			var printer = RicohGetCounter(new[] { 700, 840 }, counters);

			var hasAtLeastOneNewCounter = counters.Any(x => x.Type >= 1800);

			#region Pages Counter

			// The null check covers both a missing row and a row with no value. Everything below,
			// including the 610 and 611 handling, happens only inside this branch.
			if (printer?.Value != null)
			{
				// The whole large-page total is always emitted first, whether or not the colour
				// split below succeeds.
				result.Add(new Counter(CounterKey.Pages.Large(), printer.Value!.Value, ValueFiability.fromDevice));

				if (isColorCapable)
				{
					if (smallCounter?.Value != null)
					{
						// The property pattern is false when Increment is null as well as when
						// DoubleCountA3 is false. In both cases row 610 gives no colour or mono
						// split.
						if (smallCounter.Increment is { DoubleCountA3: true })
						{
							// Row 610 counts each large colour page twice, so it is halved.
							// Example: printer total 1000 and row 610 = 300 give division 150 and
							// remainder 0.
							var division = Math.DivRem(smallCounter.Value!.Value, 2, out var remainder);

							// An odd value such as 301 leaves remainder 1. Neither the colour nor
							// the mono large counter is then added, so the result keeps only the
							// total.
							if (remainder == 0)
							{
								result.Add(new Counter(CounterKey.Pages.Large().InColor(), division, ValueFiability.fromDevice));

								// Mono is whatever the total leaves after the halved colour count.
								// In the example, 1000 - 150 = 850. The subtraction is not
								// clamped, so a halved 610 value above the total would give a
								// negative mono count.
								result.Add(new Counter(CounterKey.Pages.Large().InMonochrome(), printer.Value!.Value - division, ValueFiability.fromDevice));
							}
						}
					}

					// Row 611 is taken as-is, without halving. It is added independently of
					// whether the 610 split above succeeded.
					if (largeCounter?.Value != null)
					{
						result.Add(new Counter(CounterKey.Pages.Small().InColor(), largeCounter.Value!.Value, ValueFiability.fromDevice));
					}
				}
				else
				{
					// On a monochrome device, every large page counted by 700/840 is reported as
					// monochrome, with the same value as the total.
					result.Add(new Counter(CounterKey.Pages.Large().InMonochrome(), printer.Value!.Value, ValueFiability.fromDevice));
				}
			}

			#endregion
			return result;
		}

		/// <summary>
		/// Emits the scan total, mono and colour counters, plus duplex sheets and fax-out clicks.
		/// The three scan counters are added unconditionally. Duplex and fax-out are added only
		/// when they have a positive value.
		/// </summary>
		public static List<Counter> HandleScanAndFaxOutAndRemainingCounters(List<RicohEngineCounterTable>? counters, bool isColorCapable)
		{
			var result = new List<Counter>(counters?.Count ?? 0);
			if (counters == null || counters.Count == 0)
			{
				return result;
			}

			// Duplex sheets come from code 701 or 841, resolved by RicohGetCounter with the same
			// preference for the first listed code as the large-page lookup.
			var duplexCounter = RicohGetCounter(new[] { 701, 841 }, counters);
			var scanCounter = RicohGetCounter(new[] { 904 }, counters);

			counters.SingleOrDefault(x => x.Type == 870);
			counters.SingleOrDefault(x => x.Type == 871);

			// These three lookups use SingleOrDefault, so a table with two rows for 872, 873 or
			// 874 throws instead of choosing one.
			var faxOutCounter = counters.SingleOrDefault(x => x.Type == 872);
			var scanCounterColorOld = counters.SingleOrDefault(x => x.Type == 873);
			var scanCounterBlackOld = counters.SingleOrDefault(x => x.Type == 874);

			// Arguments go in the order total (904), mono (874), colour (873), each wrapped even
			// when the row is missing or has a null value. The tuple is read back as Item1 =
			// total, Item2 = mono, Item3 = colour. Swapping 873 and 874 here would swap the
			// emitted mono and colour scan counts.
			var fixedCounters =
				CommonHelpers.TryFixTotalMonoColorCounters(new CounterValue(scanCounter?.Value),
					new CounterValue(scanCounterBlackOld?.Value),
					new CounterValue(scanCounterColorOld?.Value),
					true);

			#region Scan Counter

			// All three scan counters are added even when none of rows 904, 873 or 874 exist, each
			// taking whatever GetValueOrZero returns for its slot.
			result.Add(new Counter(CounterKey.Clicks.Scan(), fixedCounters.Item1.GetValueOrZero(), ValueFiability.fromDevice));
			result.Add(new Counter(CounterKey.Clicks.Scan().InMonochrome(), fixedCounters.Item2.GetValueOrZero(), ValueFiability.fromDevice));
			result.Add(new Counter(CounterKey.Clicks.Scan().InColor(), fixedCounters.Item3.GetValueOrZero(), ValueFiability.fromDevice));

			#endregion

			// The lifted comparison is false for a null row, a null value, zero or a negative
			// value. Only a positive duplex count produces a counter, unlike the scan counters
			// above.
			if (duplexCounter?.Value > 0)
			{
				result.Add(new Counter(CounterKey.Sheets.Total().InDuplex(), duplexCounter.Value!.Value, ValueFiability.fromDevice));
			}

			// The same positive-only rule applies to fax out. A device reporting 0 fax-out clicks
			// gets no fax-out counter at all.
			if (faxOutCounter?.Value > 0)
			{
				result.Add(new Counter(CounterKey.Clicks.FaxOut(), faxOutCounter.Value!.Value, ValueFiability.fromDevice));
			}

			return result;
		}

		/// <summary>
		/// Picks one row for a counter that the table may report under several codes, or several
		/// times under one code. It returns null when nothing matches. When there are several
		/// candidates and they disagree, it prefers the earliest one that differs from the last
		/// candidate.
		/// </summary>
		private static RicohEngineCounterTable? RicohGetCounter(int[] codes, List<RicohEngineCounterTable> counters)
		{
			var potentialCounter = new List<RicohEngineCounterTable>();

			// Candidates are collected in the order of codes, then in table order within each
			// code. A code with one match adds that row, a code with several adds them all, and a
			// code with none adds nothing.
			foreach (var code in codes)
			{
				var tmp = counters.Where(c => c.Type == code).ToList();
				if (tmp.Count == 1)
				{
					potentialCounter.Add(tmp.SingleOrDefault());
				}
				else
				{
					potentialCounter.AddRange(tmp);
				}
			}

			// Zero or one candidate skips the comparison and falls through to the final return.
			if (potentialCounter.Count > 1)
			{
				// The reference row is the last candidate, which is a row of the last listed code
				// that was found (840 or 841 in the callers here).
				var core = potentialCounter[potentialCounter.Count - 1];

				var coreInc = core.Increment?.Value;

				// Removals are made on a copy because removing from potentialCounter while the
				// foreach walks it would throw InvalidOperationException.
				var potentialCounterNoDup = new List<RicohEngineCounterTable>(potentialCounter);

				foreach (var potential in potentialCounter)
				{
					var tmpInc = potential.Increment?.Value;
					// A candidate matches the reference when both its value and its increment
					// value are equal, with null equal to null. The reference always matches
					// itself, so it is always removed from the copy.
					if (potential.Value == core.Value && tmpInc == coreInc)
					{
						potentialCounterNoDup.Remove(potential);
					}
				}

				// Example with codes {700, 840}. If 700 = 5000 and 840 = 5000 with equal
				// increments, every candidate is removed and the 840 row is returned. If 700 =
				// 4800 and 840 = 5000, the 700 row remains and is returned.
				return potentialCounterNoDup.Count == 0 ? core : potentialCounterNoDup.FirstOrDefault();
			}

			// This gives the single candidate, or null when no row matched any of the codes.
			return potentialCounter.FirstOrDefault();
		}
	}
}

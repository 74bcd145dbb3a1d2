/*
 * Translates raw Epson printer data into the monitoring model's types: supply descriptions into
 * supply model strings, Epson counter units into the common counter unit, SNMP values into
 * nullable integers, and per-paper-size usage into a list of Counter objects. The paper-size path
 * does most of the work: each EpsonPaperSize entry is matched by name against KnownEpsonMedia, and
 * its counts are summed into large-format, small-format and per-media totals. Mono, duplex and
 * sheet figures are then derived by subtraction and emitted. The only shared state is the static
 * media table, which these methods only read, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Counters;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom
{
	public static class EpsonHelpers
	{
		/// <summary>
		/// Maps the paper size names an Epson device reports to common MediaSize entries, ignoring
		/// case, so "a4" and "A4" hit the same entry. Several names share one entry, and catch-all
		/// names such as "Auto", "Custom" or "Others" map to the Unknown size. Each value is read
		/// from CommonHelpers.KnownMediaPerSize once, when the class is first initialized.
		/// </summary>
		internal static Dictionary<string, MediaSize> KnownEpsonMedia = new Dictionary<string, MediaSize>(StringComparer.OrdinalIgnoreCase)
		{
			{ "A3", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3] },
			{ "A4", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4] },
			{ "A5", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5] },
			{ "A6", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6] },
			{ "International B5", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B5] },
			{ "A3/Legal", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3] },
			{ "A3/Ledger", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3] },
			{ "A4/Letter", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4] },
			{ "B4/Legal", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEGAL] },
			{ "A6/HAGAKI", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6] },
			{ "B4", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B4] },
			{ "B5", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B5] },
			{ "B6", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B6] },
			{ "HAGAKI", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_HAGAKI] },
			{ "WHAGAKI", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_HAGAKI_DOUBLE] },
			{ "KAKUKEI 2", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_KAKU2] },
			{ "KAKUKEI 20", CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C4] },
			{ "CHOKEI 3", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_CHOU3] },
			{ "CHOKEI 4", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_CHOU4] },
			{ "YOKEI 1", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU1] },
			{ "YOKEI 2", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU2] },
			{ "YOKEI 3", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU3] },
			{ "YOKEI 4", CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU4] },
			{ "Ledger", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER] },
			{ "Monarch", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_MONARCH] },
			{ "Exective", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_MONARCH] },
			{ "Executive", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_MONARCH] },
			{ "Half Letter", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER] },
			{ "US B", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER] },
			{ "Government Letter", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_GOVT_LETTER] },
			{ "Letter", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER] },
			{ "Government Legal", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_GOVT_LEGAL] },
			{ "Legal", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEGAL] },
			{ "3x5in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_3X5] },
			{ "5x8in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_5X8] },
			{ "A3 Wide", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_SUPER_B] },
			{ "L size", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_3R] },
			{ "4x6in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_4R] },
			{ "5x7in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_5R] },
			{ "8x10in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_8R] },
			{ "10x12in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_10R] },
			{ "11x14in", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_11R] },
			{ "DL", CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_DL] },
			{ "C4", CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C4] },
			{ "C5", CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C5] },
			{ "C6", CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_C6] },
			{ "#10", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_1012] },
			{ "Commercial 10", CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_1012] },
			{ "16:9 Wide", CommonHelpers.KnownMediaPerSize[MediaSizeCode.PHOTO_WIDE] },
			{ "F4", CommonHelpers.KnownMediaPerSize[MediaSizeCode.ASIA_F4] },
			{ "All Size", CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown] },
			{ "Envelope", CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown] },
			{ "Others", CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown] },
			{ "Other", CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown] },
			{ "Auto", CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown] },
			{ "Custom", CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown] }
		};

		/// <summary>
		/// Returns the last space-separated word of a supply description when it contains at least
		/// four numeric characters, otherwise null. For example, "Black T6942" gives "T6942", while
		/// "Black XL" and a one-word description without spaces both give null.
		/// </summary>
		public static string GetSupplyModelFromDesc(string desc)
		{
			if (string.IsNullOrEmpty(desc))
			{
				return null;
			}

			// A description without any space is rejected, so a bare model string such as "T6942"
			// on its own returns null.
			var idx = desc.LastIndexOf(' ');
			if (idx == -1)
			{
				return null;
			}

			// With a trailing space, idx is the last index and lastWord is empty, so the digit
			// count is 0 and null is returned.
			var lastWord = desc.Substring(idx + 1);

			// Sometimes, the model is written in this manner :
			// 'Noir (Epson T6942 HC)'
			// So we check if the last word holds at least 4 digits
			// Higher security would be to actually check if this last
			// word is an actual supply model from the oem_catalog, but this would require
			// a lot of changes (models should not be aware of models classes)
			var countDigits = lastWord.Count(char.IsNumber);
			// char.IsNumber also counts non-ASCII numeric characters, not only '0' to '9'. Four is
			// the threshold: "T694" passes, "T69" does not.
			if (countDigits >= 4)
			{
				return lastWord;
			}

			return null;
		}

		/// <summary>
		/// Maps the three Epson counter units one to one onto the common CounterUnit: sheets to
		/// sheet, impressions to page, cycle to click. A null input throws ArgumentNullException,
		/// and any other enum value throws NotSupportedException instead of returning a default, so
		/// callers get an exception for an unmapped unit.
		/// </summary>
		public static CounterUnit ConvertEpsonCounterUnitToBravevoUnit(EpsonCounterUnitTC? counterUnit)
		{
			// Better safe than sorry, throw an exception to receive a notification
			if (counterUnit == null)
			{
				throw new ArgumentNullException("counterUnit", "counterUnit cannot be null");
			}
			switch (counterUnit)
			{
				case EpsonCounterUnitTC.sheets:
					return CounterUnit.sheet;
				case EpsonCounterUnitTC.impressions:
					return CounterUnit.page;
				case EpsonCounterUnitTC.cycle:
					return CounterUnit.click;
				default:
					throw new NotSupportedException($"The unit {counterUnit} is not supported !");
			}
		}

		/// <summary>
		/// Extension on an SNMP data block that reads it as a 32-bit integer. Null stays null and
		/// -2 becomes 0.
		/// </summary>
		public static int? GetEpsonCounterValue(this ISnmpDataBlock pdu)
		{
			// Only -2 is rewritten below; any other negative value is returned unchanged.
			var result = pdu.GetValueAsInt32();

			if (result == null)
			{
				return null;
			}

			// -2 means : supported, value not available
			return result == -2 ? 0 : result;
		}

		/// <summary>
		/// Builds counters from per-paper-size entries. Returns an empty list for null input, and
		/// also for an input with no positive counts, because every add below is guarded by a
		/// positive total. Counters are added in a fixed order: large-format, small-format, overall
		/// simplex/duplex and sheets, then per-media counters.
		/// </summary>
		public static List<Counter> ComputeCountersFromPaperSize(List<EpsonPaperSize> paperSizeCounters)
		{
			var countersList = new List<Counter>();

			if (paperSizeCounters == null)
			{ 
				return countersList;
			}

			// Running totals over all entries. The derived mono and duplex values below are
			// computed once the loop has finished.
			int total_prints = 0;
			int simplex_prints = 0;
			int duplex_prints = 0;
			int large_prints = 0;
			int large_color = 0;
			int large_simplex = 0;
			int large_color_simplex = 0;
			int large_mono = 0;
			int large_mono_simplex = 0;
			int large_mono_duplex = 0;
			int large_color_duplex = 0;
			int large_duplex = 0;
			int small_prints = 0;
			int small_color = 0;
			int small_simplex = 0;
			int small_color_simplex = 0;
			int small_mono = 0;
			int small_mono_simplex = 0;
			int small_mono_duplex = 0;
			int small_color_duplex = 0;
			int small_duplex = 0;
			// Per-media totals keyed by MediaSizeCode, so entries whose names map to the same size
			// (for example "A4" and "A4/Letter") are merged into one bucket.
			Dictionary<MediaSizeCode, (int MediaTotal, int MediaBw, int MediaColor)> mediaCounters = new Dictionary<MediaSizeCode, (int MediaTotal, int MediaBw, int MediaColor)>();

			foreach (var tmp in paperSizeCounters)
			{
				MediaSize media;
				// An unlisted name falls back to the Unknown media size rather than being skipped,
				// so its counts still reach the totals. A null Name makes TryGetValue throw
				// ArgumentNullException.
				if (KnownEpsonMedia.TryGetValue(tmp.Name, out media) == false)
				{
					media = CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
				}

				// Null counts add 0, so an entry with missing values still contributes to the
				// large/small split below with zeros.
				total_prints += tmp.Count ?? 0;
				simplex_prints += tmp.SimplexCount ?? 0;
				// Gather prints per media
				if (tmp.Count.HasValue)
				{
					// Only entries with a positive Count create or update a per-media bucket.
					if (tmp.Count.Value > 0)
					{
						int mediaColor = 0;
						int mediaBw = 0;
						bool hasMixedPrint = false;

						// Color and mono per media are filled only when both process and spot
						// color counts are positive. Otherwise both stay 0 and only the media
						// total is recorded. Example: Count 100, process 30, spot 10 gives color
						// 40 and mono 60. The same Count with spot 0 gives color 0 and mono 0.
						if (tmp.ProcessColorCount.HasValue && tmp.ProcessColorCount.Value > 0)
						{
							if (tmp.SpotColorCount.HasValue && tmp.SpotColorCount.Value > 0)
							{
								hasMixedPrint = true;
								mediaColor = tmp.ProcessColorCount.GetValueOrDefault() + tmp.SpotColorCount.GetValueOrDefault();
							}
						}

						if (hasMixedPrint)
						{
							// Mono is the remainder after both color counts. The values are safe
							// to read here because hasMixedPrint guarantees both counts are
							// present.
							mediaBw = tmp.Count.Value - (tmp.ProcessColorCount.Value + tmp.SpotColorCount.Value);
						}

						if (mediaCounters.ContainsKey(media.Code))
						{
							// The tuple is a value type, so the dictionary returns a copy. The
							// updated copy must be written back on the next lines, or the
							// additions would be lost.
							var mediaCounter = mediaCounters[media.Code];
							mediaCounter.MediaTotal += tmp.Count.Value;
							mediaCounter.MediaBw += mediaBw;
							mediaCounter.MediaColor += mediaColor;
							mediaCounters[media.Code] = mediaCounter;
						}
						else
						{
							mediaCounters.Add(media.Code, (tmp.Count.Value, mediaBw, mediaColor));
						}
					}
				}

				// Unlike the per-media figures, the large/small color sums add process and spot
				// counts whenever each one is present, even if the other is missing or zero.
				if (media.IsLargeFormat)
				{
					large_prints += tmp.Count ?? 0;
					large_color += (tmp.ProcessColorCount ?? 0) + (tmp.SpotColorCount ?? 0);
					large_simplex += tmp.SimplexCount ?? 0;
					large_color_simplex += (tmp.ProcessColorSimplexCount ?? 0) + (tmp.SpotColorSimplexCount ?? 0);
				}
				else
				{
					small_prints += tmp.Count ?? 0;
					small_color += (tmp.ProcessColorCount ?? 0) + (tmp.SpotColorCount ?? 0);
					small_simplex += tmp.SimplexCount ?? 0;
					small_color_simplex += (tmp.ProcessColorSimplexCount ?? 0) + (tmp.SpotColorSimplexCount ?? 0);
				}
			}

			// Mono and duplex figures are derived by subtraction from the totals. Example for
			// large format: prints 100, color 40, simplex 70, color simplex 30 gives mono 60, mono
			// simplex 40, mono duplex 20, color duplex 10 and duplex 30.
			large_mono = large_prints - large_color;
			large_mono_simplex = large_simplex - large_color_simplex;
			large_mono_duplex = large_mono - large_mono_simplex;
			large_color_duplex = large_color - large_color_simplex;
			large_duplex = large_prints - large_simplex;
			small_mono = small_prints - small_color;
			small_mono_simplex = small_simplex - small_color_simplex;
			small_mono_duplex = small_mono - small_mono_simplex;
			small_color_duplex = small_color - small_color_simplex;
			small_duplex = small_prints - small_simplex;

			// The whole large-format group is emitted only when there were large prints. Inside
			// it, the mono count is added unconditionally, so it can be 0, while every other
			// counter needs a positive value.
			if (large_prints > 0)
			{
				countersList.Add(Counter.Make(CounterKey.Pages.Large(), large_prints, ValueFiability.fromDevice));

				countersList.Add(Counter.Make(CounterKey.Pages.Large().InMonochrome(), large_mono, ValueFiability.fromDevice));

				if (large_color > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InColor(), large_color, ValueFiability.fromDevice));
				}

				// Simplex/Duplex
				if (large_simplex > 0)
				{
					// A simplex sheet holds one page, so the sheet count equals the page count and
					// keeps the device reliability.
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InSimplex(), large_simplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Large().InSimplex(), large_simplex, ValueFiability.fromDevice));
				}
				if (large_duplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InDuplex(), large_duplex, ValueFiability.fromDevice));
					// Duplex sheets are estimated as half the duplex pages. Math.Round uses
					// banker's rounding by default, so 15 pages (7.5) gives 8 sheets but 13 pages
					// (6.5) gives 6.
					countersList.Add(Counter.Make(CounterKey.Sheets.Large().InDuplex(), Math.Round(large_duplex / 2d), ValueFiability.estimated));
				}
				
				// Monochrome : Simplex/Duplex
				if (large_mono_simplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InMonochrome().InSimplex(), large_mono_simplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Large().InMonochrome().InSimplex(), large_mono_simplex, ValueFiability.fromDevice));
				}
				if (large_mono_duplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InMonochrome().InDuplex(), large_mono_duplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Large().InMonochrome().InDuplex(), Math.Round(large_mono_duplex / 2d), ValueFiability.estimated));
				}

				// Color : Simplex/Duplex
				if (large_color_simplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InColor().InSimplex(), large_color_simplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Large().InColor().InSimplex(), large_color_simplex, ValueFiability.fromDevice));
				}

				if (large_color_duplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Large().InColor().InDuplex(), large_color_duplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Large().InColor().InDuplex(), Math.Round(large_color_duplex / 2d), ValueFiability.estimated));
				}
			}

			// Mirrors the large-format block with the small-format totals, using the same guards
			// and the same halving for duplex sheets.
			if (small_prints > 0)
			{
				countersList.Add(Counter.Make(CounterKey.Pages.Small(), small_prints, ValueFiability.fromDevice));

				countersList.Add(Counter.Make(CounterKey.Pages.Small().InMonochrome(), small_mono, ValueFiability.fromDevice));

				if (small_color > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InColor(), small_color, ValueFiability.fromDevice));
				}

				// Simplex/Duplex
				if (small_simplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InSimplex(), small_simplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Small().InSimplex(), small_simplex, ValueFiability.fromDevice));

				}
				if (small_duplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InDuplex(), small_duplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Small().InDuplex(), Math.Round(small_duplex / 2d), ValueFiability.estimated));
				}

				// Monochrome : Simplex/Duplex
				if (small_mono_simplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InMonochrome().InSimplex(), small_mono_simplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Small().InMonochrome().InSimplex(), small_mono_simplex, ValueFiability.fromDevice));
				}

				if (small_mono_duplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InMonochrome().InDuplex(), small_mono_duplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Small().InMonochrome().InDuplex(), Math.Round(small_mono_duplex / 2d), ValueFiability.estimated));
				}

				// Color : Simplex/Duplex
				if (small_color_simplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InColor().InSimplex(), small_color_simplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Small().InColor().InSimplex(), small_color_simplex, ValueFiability.fromDevice));
				}

				if (small_color_duplex > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.Small().InColor().InDuplex(), small_color_duplex, ValueFiability.fromDevice));
					countersList.Add(Counter.Make(CounterKey.Sheets.Small().InColor().InDuplex(), Math.Round(small_color_duplex / 2d), ValueFiability.estimated));
				}
			}

			// Overall duplex pages are total minus simplex. They are marked calculated because the
			// device reports no such value directly.
			duplex_prints = total_prints - simplex_prints;
			if (duplex_prints > 0)
			{
				countersList.Add(Counter.Make(CounterKey.Pages.Total().InDuplex(), duplex_prints, ValueFiability.calculated));
				countersList.Add(Counter.Make(CounterKey.Sheets.Total().InDuplex(), Math.Round(duplex_prints / 2d), ValueFiability.estimated));
				// Total sheets equal half the duplex pages, rounded, plus one sheet per simplex
				// page. Example: 30 duplex and 70 simplex pages give 15 + 70 = 85 sheets.
				countersList.Add(Counter.Make(CounterKey.Sheets.Total(), Math.Round(duplex_prints / 2d) + simplex_prints, ValueFiability.estimated));
			}

			if (simplex_prints > 0)
			{
				countersList.Add(Counter.Make(CounterKey.Pages.Total().InSimplex(), simplex_prints, ValueFiability.fromDevice));
				countersList.Add(Counter.Make(CounterKey.Sheets.Total().InSimplex(), simplex_prints, ValueFiability.fromDevice));

				// Add an estimated sheets if duplex pages are not available, but simplex counter has some printed pages
				if (duplex_prints == 0)
				{
					// Sheets.Total is added at most once: by the duplex block when duplex pages
					// are positive, or here when there are none. If simplex exceeds total, duplex
					// is negative and neither block adds it.
					countersList.Add(Counter.Make(CounterKey.Sheets.Total(), simplex_prints, ValueFiability.estimated));
				}
			}

			// Finally add media sizes counters
			foreach (var epsonMedia in mediaCounters)
			{
				// Per-media counters use the legacy page size code, converted from the new
				// MediaSizeCode key. Total, mono and color are each added only when positive, so a
				// bucket without both color kinds yields only its total.
				var legacyMediaCode = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(epsonMedia.Key);

				// We use the global 'Media' counter key
				// Total
				if (epsonMedia.Value.MediaTotal > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.In(legacyMediaCode), epsonMedia.Value.MediaTotal, ValueFiability.fromDevice));
				}

				// BW
				if (epsonMedia.Value.MediaBw > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.In(legacyMediaCode).InMonochrome(), epsonMedia.Value.MediaBw, ValueFiability.fromDevice));
				}

				// Color
				if (epsonMedia.Value.MediaColor > 0)
				{
					countersList.Add(Counter.Make(CounterKey.Pages.In(legacyMediaCode).InColor(), epsonMedia.Value.MediaColor, ValueFiability.fromDevice));
				}
			}

            return countersList;
		}

	}
}

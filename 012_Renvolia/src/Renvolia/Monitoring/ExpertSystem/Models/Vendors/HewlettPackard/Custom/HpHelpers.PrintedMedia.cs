/*
 * Merges HP printed-media usage counters into one record per media size. Mono/total rows and color
 * rows that share a size are combined, and their counts become sheet, side and click totals.
 * GenerateHpPrintedMergedTable2 keys the result by the HP size. GenerateHpPrintedMergedTable
 * converts each size with ConvertHpMediaSizeToBravevoMediaSize and sums rows that land on the same
 * key. Both methods change their inputs: blank or zero charges are written back onto the mono
 * rows, and matched color rows are removed from the caller's color list. FixHpPrintedMedia then
 * fills gaps in a merged table in place, deriving a missing part from the other two.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.PrintedMediaUsage;
	using Renvolia.Monitoring.ExpertSystem.Rules;

	public static partial class HpHelpers
	{

		/// <summary>
		/// Builds one merged entry per HP media size. Each mono/total row is paired with at most
		/// one color row of the same size. Color rows that found no partner are then added as
		/// color-only entries.
		/// </summary>
		public static Dictionary<HpMediaSize, HpPrintedMediaMerged> GenerateHpPrintedMergedTable2(List<HpPrintedMediaUsage> monoAndTotalCounters, List<HpPrintedMediaColorUsage> colorCounters)
		{
			var dict = new Dictionary<HpMediaSize, HpPrintedMediaMerged>();
			// When both lists are null or empty, the empty dictionary is returned and nothing else
			// runs.
			if ((monoAndTotalCounters != null && monoAndTotalCounters.Count > 0) || (colorCounters != null && colorCounters.Count > 0))
			{
				// A color list without any mono/total rows is not accepted: control goes to the
				// else branch, which throws.
				if (monoAndTotalCounters != null && monoAndTotalCounters.Count > 0)
				{
					// Computed once before the loop; matched color rows are removed along the way,
					// but this flag keeps its starting value.
					var haveColorCounters = colorCounters != null && colorCounters.Count > 0;
					foreach (var counter in monoAndTotalCounters)
					{
						// A charge of zero counts as missing. The looked-up charge is stored on
						// the caller's row, not only on the merged entry.
						if (counter.SimplexCharge == null || counter.SimplexCharge == 0)
						{
							counter.SimplexCharge = GetMatchingChargeForHpMedia(counter.MediaSize).Item1;
						}

						if (counter.DuplexCharge == null || counter.DuplexCharge == 0)
						{
							counter.DuplexCharge = GetMatchingChargeForHpMedia(counter.MediaSize).Item2;
						}

						var entry = new HpPrintedMediaMerged();


						if (haveColorCounters)
						{
							// SingleOrDefault throws if two color rows carry the same media size,
							// so each size may appear at most once in the color list.
							var matchingColorCounter = colorCounters.SingleOrDefault(c => c.MediaSize == counter.MediaSize);
							if (matchingColorCounter != null)
							{
								entry.DuplexColor = new(matchingColorCounter.DuplexCount);
								entry.SimplexColor = new(matchingColorCounter.SimplexCount);
								entry.DimplexColor = new(matchingColorCounter.DimplexCount);
								// A duplex sheet has two printed sides. With 10 simplex and 5
								// duplex sheets, TotalSheetColor is 15 and TotalSideColor is 10 +
								// 2 × 5 = 20.
								entry.TotalSheetColor = entry.SimplexColor + entry.DuplexColor;
								entry.TotalSideColor = entry.SimplexColor + (2 * entry.DuplexColor.GetValueOrZero());

								if (matchingColorCounter.TotalCharge.HasValue)
								{
									entry.TotalClickColor = matchingColorCounter.TotalCharge;
								}
								else
								{
									// With no device-reported color charge, color clicks are
									// priced with the mono row's simplex and duplex rates. For
									// example, 10 simplex at rate 1 plus 5 duplex at rate 2 gives
									// 20.
									var val = CounterValue.None;
									if (counter.SimplexCharge.HasValue)
									{
										val += entry.SimplexColor.GetValueOrZero() * counter.SimplexCharge.Value;
									}
									if (counter.DuplexCharge.HasValue)
									{
										val += entry.DuplexColor.GetValueOrZero() * counter.DuplexCharge.Value;
									}

									entry.TotalClickColor = val;
								}

								// Removing the matched row from the caller's list leaves only
								// unmatched color rows for the loop after this one. This is why
								// the caller's list is shorter afterwards.
								colorCounters.Remove(matchingColorCounter);
							}
						}

						entry.DuplexMono = new(counter.DuplexCount);
						entry.SimplexMono = new(counter.SimplexCount);
						entry.DimplexMono = new(counter.DimplexCount);
						entry.SimplexCharge = counter.SimplexCharge;
						entry.DuplexCharge = counter.DuplexCharge;
						// When no color row matched, the color fields are still unset at this
						// point, so the totals here rest on the mono values alone.
						entry.SimplexTotal = entry.SimplexMono + entry.SimplexColor;
						entry.DuplexTotal = entry.DuplexMono + entry.DuplexColor;
						entry.TotalSheetMono = entry.SimplexMono + entry.DuplexMono;
						entry.TotalSideMono = entry.SimplexMono + (2 * entry.DuplexMono.GetValueOrZero());
						entry.DimplexTotal = entry.DimplexMono + entry.DimplexColor;

						var totalClickMono = CounterValue.None;
						if (counter.SimplexCharge != null)
						{
							totalClickMono += entry.SimplexMono.GetValueOrZero() * counter.SimplexCharge.Value;
						}
						if (counter.DuplexCharge != null)
						{
							totalClickMono += entry.DuplexMono.GetValueOrZero() * counter.DuplexCharge.Value;
						}
						entry.TotalClickMono = totalClickMono;

						//count total sheet
						entry.TotalSheet = entry.TotalSheetMono + entry.TotalSheetColor;
						entry.TotalSide = entry.TotalSideMono + entry.TotalSideColor;

						//count total clicks
						if (counter.CombinedTotal != null)
						{
							// A combined total reported by the device takes precedence over the
							// sum of computed mono and color clicks.
							entry.TotalClick = counter.CombinedTotal;
						}
						else
						{
							entry.TotalClick = entry.TotalClickMono + entry.TotalClickColor;
						}

						// Dictionary.Add throws if two mono/total rows share a media size.
						dict.Add(counter.MediaSize, entry);
					}
					if (haveColorCounters)
					{
						// Only color rows that matched no mono/total size remain here, so each
						// becomes a color-only entry.
						foreach (var counter in colorCounters)
						{
							var entry = new HpPrintedMediaMerged();

							//Convert mediaSize from HpMediaSize to MediaSize
							var mediaSize = ConvertHpMediaSizeToBravevoMediaSize(counter.MediaSize);



							entry.DuplexColor = new(counter.DuplexCount);
							entry.SimplexColor = new(counter.SimplexCount);
							entry.DimplexColor = new(counter.DimplexCount);
							entry.TotalSheetColor = entry.SimplexColor + entry.DuplexColor;
							entry.TotalSideColor = entry.SimplexColor + (2 * entry.DuplexColor.GetValueOrZero());
							// Color-only rows have no mono row to supply rates, so color clicks
							// are set only when the device reports TotalCharge.
							if (counter.TotalCharge.HasValue)
							{
								entry.TotalClickColor = counter.TotalCharge;
							}
							// The entry is new, so these totals start from their default values
							// and receive only the color part.
							entry.DuplexTotal += entry.DuplexColor;
							entry.SimplexTotal += entry.SimplexColor;
							entry.DimplexTotal += entry.DimplexColor;

							//count total sheet
							entry.TotalSheet = entry.TotalSheetColor;
							entry.TotalSide = entry.TotalSideColor;
							// TotalClick follows TotalClickColor and stays unset when no
							// TotalCharge was reported.
							entry.TotalClick = entry.TotalClickColor;
							dict.Add(counter.MediaSize, entry);

						}

					}
				}
				else
				{
					if (System.Diagnostics.Debugger.IsAttached)
						System.Diagnostics.Debugger.Break();
					// Before throwing, an attached debugger is halted on this path.
					throw new NotSupportedException("The printMediaTotal table is missing !");
				}

			}

			return dict;


		}

		/// <summary>
		/// Same pairing and totals as GenerateHpPrintedMergedTable2. The key here is the converted
		/// media size, so several HP sizes may map to one key, and their entries are summed instead
		/// of failing on a duplicate key.
		/// </summary>
		public static Dictionary<MediaSize, HpPrintedMediaMerged> GenerateHpPrintedMergedTable(List<HpPrintedMediaUsage> monoAndTotalCounters, List<HpPrintedMediaColorUsage> colorCounters)
		{

			var dict = new Dictionary<MediaSize, HpPrintedMediaMerged>();
			if ((monoAndTotalCounters != null && monoAndTotalCounters.Count > 0) || (colorCounters != null && colorCounters.Count > 0))
			{
				if (monoAndTotalCounters != null && monoAndTotalCounters.Count > 0)
				{
					var haveColorCounters = colorCounters != null && colorCounters.Count > 0;
					foreach (var counter in monoAndTotalCounters)
					{
						if (counter.SimplexCharge == null || counter.SimplexCharge == 0)
						{
							counter.SimplexCharge = GetMatchingChargeForHpMedia(counter.MediaSize).Item1;
						}

						if (counter.DuplexCharge == null || counter.DuplexCharge == 0)
						{
							counter.DuplexCharge = GetMatchingChargeForHpMedia(counter.MediaSize).Item2;
						}

						var entry = new HpPrintedMediaMerged();

						if (haveColorCounters)
						{
							// The pairing still uses the HP size, before conversion. A color row
							// pairs only with a mono row of the identical HP size, even when two
							// sizes would convert to the same key.
							var matchingColorCounter = colorCounters.SingleOrDefault(c => c.MediaSize == counter.MediaSize);
							if (matchingColorCounter != null)
							{
								entry.DuplexColor = new(matchingColorCounter.DuplexCount);
								entry.SimplexColor = new(matchingColorCounter.SimplexCount);
								entry.DimplexColor = new(matchingColorCounter.DimplexCount);
								entry.TotalSheetColor = entry.SimplexColor + entry.DuplexColor;
								entry.TotalSideColor = entry.SimplexColor + (2 * entry.DuplexColor.GetValueOrZero());

								if (matchingColorCounter.TotalCharge.HasValue)
								{
									entry.TotalClickColor = matchingColorCounter.TotalCharge;
								}
								else
								{
									var val = CounterValue.None;
									if (counter.SimplexCharge.HasValue)
									{
										val += entry.SimplexColor.GetValueOrZero() * counter.SimplexCharge.Value;
									}
									if (counter.DuplexCharge.HasValue)
									{
										val += entry.DuplexColor.GetValueOrZero() * counter.DuplexCharge.Value;
									}

									entry.TotalClickColor = val;
								}

								colorCounters.Remove(matchingColorCounter);
							}
						}

						entry.DuplexMono = new(counter.DuplexCount);
						entry.SimplexMono = new(counter.SimplexCount);
						entry.DimplexMono = new(counter.DimplexCount);
						entry.SimplexCharge = counter.SimplexCharge;
						entry.DuplexCharge = counter.DuplexCharge;
						entry.SimplexTotal = entry.SimplexMono + entry.SimplexColor;
						entry.DuplexTotal = entry.DuplexMono + entry.DuplexColor;
						entry.TotalSheetMono = entry.SimplexMono + entry.DuplexMono;
						entry.TotalSideMono = entry.SimplexMono + (2 * entry.DuplexMono.GetValueOrZero());
						entry.DimplexTotal = entry.DimplexMono + entry.DimplexColor;

						var totalClickMono = CounterValue.None;
						if (counter.SimplexCharge != null)
						{
							totalClickMono += entry.SimplexMono.GetValueOrZero() * counter.SimplexCharge.Value;

						}
						if (counter.DuplexCharge != null)
						{
							totalClickMono += entry.DuplexMono.GetValueOrZero() * counter.DuplexCharge.Value;
						}
						entry.TotalClickMono = totalClickMono;

						//count total sheet
						entry.TotalSheet = entry.TotalSheetMono + entry.TotalSheetColor;
						entry.TotalSide = entry.TotalSideMono + entry.TotalSideColor;

						//count total clicks
						if (counter.CombinedTotal != null)
						{
							entry.TotalClick = counter.CombinedTotal;
						}
						else
						{
							entry.TotalClick = entry.TotalClickMono + entry.TotalClickColor;
						}

						//Convert mediaSize from HpMediaSize to MediaSize
						var mediaSize = ConvertHpMediaSizeToBravevoMediaSize(counter.MediaSize);
						// When an earlier HP size already filled this key, every count and total
						// is added field by field. For example, two rows with 10 and 4 simplex
						// mono sheets give 14. The charges of the first entry stay as they were
						// and are not combined.
						if (dict.ContainsKey(mediaSize))
						{
							dict[mediaSize].DuplexColor += entry.DuplexColor;
							dict[mediaSize].SimplexColor += entry.SimplexColor;
							dict[mediaSize].DimplexColor += entry.DimplexColor;
							dict[mediaSize].DuplexMono += entry.DuplexMono;
							dict[mediaSize].SimplexMono += entry.SimplexMono;
							dict[mediaSize].DimplexMono += entry.DimplexMono;
							dict[mediaSize].DuplexTotal += entry.DuplexTotal;
							dict[mediaSize].SimplexTotal += entry.SimplexTotal;
							dict[mediaSize].DimplexTotal += entry.DimplexTotal;
							dict[mediaSize].TotalSheetColor += entry.TotalSheetColor;
							dict[mediaSize].TotalSheetMono += entry.TotalSheetMono;
							dict[mediaSize].TotalSheet += entry.TotalSheet;
							dict[mediaSize].TotalSideColor += entry.TotalSideColor;
							dict[mediaSize].TotalSideMono += entry.TotalSideMono;
							dict[mediaSize].TotalSide += entry.TotalSide;
							dict[mediaSize].TotalClickColor += entry.TotalClickColor;
							dict[mediaSize].TotalClickMono += entry.TotalClickMono;
							dict[mediaSize].TotalClick += entry.TotalClick;
						}
						else
						{
							// The first HP size that maps to a key provides the stored entry
							// object, and later sizes add into it.
							dict.Add(mediaSize, entry);
						}
					}
					if (haveColorCounters)
					{
						foreach (var counter in colorCounters)
						{
							var entry = new HpPrintedMediaMerged();

							//Convert mediaSize from HpMediaSize to MediaSize
							var mediaSize = ConvertHpMediaSizeToBravevoMediaSize(counter.MediaSize);



							entry.DuplexColor = new(counter.DuplexCount);
							entry.SimplexColor = new(counter.SimplexCount);
							entry.DimplexColor = new(counter.DimplexCount);
							entry.TotalSheetColor = entry.SimplexColor + entry.DuplexColor;
							entry.TotalSideColor = entry.SimplexColor + (2 * entry.DuplexColor.GetValueOrZero());
							if (counter.TotalCharge.HasValue)
							{
								entry.TotalClickColor = counter.TotalCharge;
							}
							entry.DuplexTotal += entry.DuplexColor;
							entry.SimplexTotal += entry.SimplexColor;
							entry.DimplexTotal += entry.DimplexColor;

							//count total sheet
							entry.TotalSheet = entry.TotalSheetColor;
							entry.TotalSide = entry.TotalSideColor;
							entry.TotalClick = entry.TotalClickColor;
							// A leftover color row whose converted size is already present adds
							// only its color fields and the overall totals. Its mono fields are
							// left untouched.
							if (dict.ContainsKey(mediaSize))
							{
								dict[mediaSize].DuplexColor += entry.DuplexColor;
								dict[mediaSize].SimplexColor += entry.SimplexColor;
								dict[mediaSize].DimplexColor += entry.DimplexColor;
								dict[mediaSize].DuplexTotal += entry.DuplexTotal;
								dict[mediaSize].SimplexTotal += entry.SimplexTotal;
								dict[mediaSize].DimplexTotal += entry.DimplexTotal;
								dict[mediaSize].TotalSheetColor += entry.TotalSheetColor;
								dict[mediaSize].TotalSideColor += entry.TotalSideColor;
								dict[mediaSize].TotalClickColor += entry.TotalClickColor;
								dict[mediaSize].TotalSheet += entry.TotalSheet;
								dict[mediaSize].TotalSide += entry.TotalSide;
								dict[mediaSize].TotalClick += entry.TotalClick;

							}
							else
							{
								dict.Add(mediaSize, entry);
							}
						}

					}
				}
				else
				{
					if (System.Diagnostics.Debugger.IsAttached)
						System.Diagnostics.Debugger.Break();
					throw new NotSupportedException("The printMediaTotal table is missing !");
				}

			}

			return dict;
		}

		/// <summary>
		/// Fills missing values in a merged table keyed by HP media size. Each entry is an object
		/// reached through the dictionary, so the changes land in the table itself.
		/// </summary>
		public static void FixHpPrintedMedia(bool? isColorCapable, Dictionary<HpMediaSize, HpPrintedMediaMerged> counters)
		{
			// For each of duplex, simplex and dimplex, the rule is the same: a missing total
			// becomes mono plus color when both are known, and a missing part becomes the total
			// minus the other part.
			foreach (var pair in counters)
			{
				var value = pair.Value;

				//DUPLEX
				if (!value.DuplexTotal.HasValue)
				{
					if (value.DuplexMono.HasValue && value.DuplexColor.HasValue)
					{
						value.DuplexTotal = value.DuplexMono + value.DuplexColor;
					}
				}
				else
				{
					if (!value.DuplexMono.HasValue)
					{
						// For example, a DuplexTotal of 100 with a DuplexColor of 30 yields a
						// DuplexMono of 70.
						value.DuplexMono = (CounterValue)((int)value.DuplexTotal - (int)value.DuplexColor);
					}
					// This runs after the mono fill. When mono was derived just above, color is
					// already set and is not recomputed.
					if (!value.DuplexColor.HasValue)
					{
						value.DuplexColor = (CounterValue)((int)value.DuplexTotal - (int)value.DuplexMono);
					}
				}

				//SIMPLEX
				if (!value.SimplexTotal.HasValue)
				{
					if (value.SimplexMono.HasValue && value.SimplexColor.HasValue)
					{
						value.SimplexTotal = value.SimplexMono + value.SimplexColor;
					}
				}
				else
				{
					if (!value.SimplexMono.HasValue)
					{
						// Same subtraction as for duplex. For example, a SimplexTotal of 50 with a
						// SimplexColor of 20 yields a SimplexMono of 30.
						value.SimplexMono = (CounterValue)((int)value.SimplexTotal - (int)value.SimplexColor);
					}
					if (!value.SimplexColor.HasValue)
					{
						value.SimplexColor = (CounterValue)((int)value.SimplexTotal - (int)value.SimplexMono);
					}
				}

				//DIMPLEX
				if (!value.DimplexTotal.HasValue)
				{
					if (value.DimplexMono.HasValue && value.DimplexColor.HasValue)
					{
						value.DimplexTotal = value.DimplexMono + value.DimplexColor;
					}
				}
				else
				{
					if (!value.DimplexMono.HasValue)
					{
						// Same subtraction again, applied to the dimplex counts.
						value.DimplexMono = (CounterValue)((int)value.DimplexTotal - (int)value.DimplexColor);
					}
					if (!value.DimplexColor.HasValue)
					{
						value.DimplexColor = (CounterValue)((int)value.DimplexTotal - (int)value.DimplexMono);
					}
				}

				// COMPUTED
				if (!value.TotalSheet.HasValue)
				{
					// The sheet totals are filled only when absent, so values set during merging
					// are kept as they were.
					value.TotalSheet = value.DuplexTotal + value.SimplexTotal;
				}
				if (!value.TotalSheetMono.HasValue)
				{
					value.TotalSheetMono = value.DuplexMono + value.SimplexMono;
				}
				if (!value.TotalSheetColor.HasValue)
				{
					value.TotalSheetColor = value.DuplexColor + value.SimplexColor;
				}
				// A click total of zero is treated as missing and is recomputed from totals and
				// rates. For example, 50 simplex at rate 1 plus 100 duplex at rate 2 gives 250.
				if (!value.TotalClick.HasValue || value.TotalClick == 0)
				{
					value.TotalClick = new((int?)((value.SimplexTotal * value.SimplexCharge) + (value.DuplexTotal * value.DuplexCharge)));
				}
			}
		}
	}
}

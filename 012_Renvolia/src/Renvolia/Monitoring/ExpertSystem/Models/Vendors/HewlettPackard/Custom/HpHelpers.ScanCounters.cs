/*
 * Turns a list of HP scan-accounting entries, each holding simplex and duplex scan counts and
 * charges for one media size, into a flat list of Counter objects. HandleScanCounters first sums
 * every entry into device-wide sheet, click and page totals. It then walks the entries once,
 * emitting per-size counters and building large- and small-format subtotals, and finally emits
 * those subtotals. Sheets count scanned media, pages count each duplex sheet as two, and clicks
 * multiply a count by its per-side charge. Per-size sheet and page counters are marked as read
 * from the device; all other counters are marked as calculated.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters;
	using Renvolia.Monitoring.ExpertSystem.Rules;

	public static partial class HpHelpers
	{
		/// <summary>Handles the processing of scan counters.</summary>
		/// <remarks>
		/// <para>The following counters are generated:</para>
		/// <list type="table">
		/// <item>
		/// <term>Counters.ScanSimplex</term>
		/// <description>Sum(Format(1, hpScanAccounting1, hpScanAccountingN) and Side(1))</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanDuplex</term>
		/// <description>Sum(Format(1, hpScanAccounting1, hpScanAccountingN) and Side(2))</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanImpressions</term>
		/// <description>Sum(ScanSimplex, ScanDuplex)</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanClicks</term>
		/// <description>Sum{FOR i in hpScanAccounting => Price(Side(1) for hpScanAccountingI) OR Price(Side(2)) for hpScanAccountingI}</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanClicksSimplex</term>
		/// <description>Sum{FOR i in hpScanAccounting => Price(Side(1) for hpScanAccountingI}</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanClicksDuplex</term>
		/// <description>Sum{FOR i in hpScanAccounting => Price(Side(2) for hpScanAccountingI}</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanPages</term>
		/// <description>Sum(Sides(1, hpScanAccounting1, hpScanAccountingN) + (2 * Sides(2, hpScanAccounting1, hpScanAccountingN)</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanSheets/Pages Duplex/Simplex Large/Small (Size) Scan</term>
		/// <description>Sum{FOR i in hpScanAccounting => IF Side(1) == Simplex => Format(1, hpScanAccountingI) => Size(hpScanAccountingI) => 1, ELSE => Simplex() / 2, Size(hpScanAccountingI), 0}</description>
		/// </item>
		/// <item>
		/// <term>Counters.ScanClicks Simplex/Duplex Large/Small (Size) Scan</term>
		/// <description>Sum{FOR i in hpScanAccounting => IF Side(1) == Simplex => Format(1, hpScanAccountingI) => Size(hpScanAccountingI) => Price(Side(1) for hpScanAccountingI, ELSE => Price(Side(2) for hpScanAccountingI,</description>
		/// </item>
		/// </list>
		/// </remarks>
		public static List<Counter> HandleScanCounters(List<HpScanAccounting> counters)
		{
			// The capacity is only a starting size; the list can end up much longer than the
			// input, because each entry can add up to six counters and the totals add more.
			var listOfCounters = new List<Counter>(counters.Count);

			// The large and small sheet totals are assigned only after the loop, from the per-side
			// subtotals.
			CounterValue countersCalcScanSheetsLarge = CounterValue.None;
			CounterValue countersCalcScanSheetsSmall = CounterValue.None;
			CounterValue countersCalcScanSheetsLargeDuplex = CounterValue.None;
			CounterValue countersCalcScanSheetsLargeSimplex = CounterValue.None;
			CounterValue countersCalcScanSheetsSmallDuplex = CounterValue.None;
			CounterValue countersCalcScanSheetsSmallSimplex = CounterValue.None;

			// A null count adds zero to the sum. With an empty input both sums are zero, so
			// whether these totals are emitted depends on how CounterValue treats zero. Example:
			// entries with simplex 10 and 4, duplex null and 5, give simplex 14 and duplex 5.
			var countersScanSimplex = new CounterValue(counters.Sum(x => x.ScannedMediaSimplexCount ?? 0));
			var countersScanDuplex = new CounterValue(counters.Sum(x => x.ScannedMediaDuplexCount ?? 0));
			// GetValueOrZero lets a missing side count as zero, so the impressions total is the
			// plain sum of the two sides (14 + 5 = 19 in the example above).
			var countersScanImpressions = (CounterValue)(countersScanSimplex.GetValueOrZero() + countersScanDuplex.GetValueOrZero());

			// Each total is added only when it carries a value. The order of adds here fixes the
			// order of counters in the returned list.
			if (countersScanDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Scan().InDuplex(), (double)countersScanDuplex, ValueFiability.calculated));
			}
			if (countersScanSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Scan().InSimplex(), (double)countersScanSimplex, ValueFiability.calculated));
			}
			if (countersScanImpressions.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Scan(), (double)countersScanImpressions, ValueFiability.calculated));
			}

			// A null count or a null charge makes that entry contribute zero. Example: simplex 10
			// at charge 1 and duplex 5 at charge 2 give 10 simplex clicks and 10 duplex clicks.
			var countersScanClicksSimplex = new CounterValue(counters.Sum(x => (x.ScannedMediaSimplexCount ?? 0) * (x.ScannedMediaSimplexCharge ?? 0)));
			var countersScanClicksDuplex = new CounterValue(counters.Sum(x => (x.ScannedMediaDuplexCount ?? 0) * (x.ScannedMediaDuplexCharge ?? 0)));
			// Continuing the example, the total is 10 + 10 = 20 clicks.
			var countersScanClicks = (CounterValue)(countersScanClicksSimplex.GetValueOrZero() + countersScanClicksDuplex.GetValueOrZero());
			if (countersScanClicksDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Scan().InDuplex(), (double)countersScanClicksDuplex, ValueFiability.calculated));
			}
			if (countersScanClicksSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Scan().InSimplex(), (double)countersScanClicksSimplex, ValueFiability.calculated));
			}
			if (countersScanClicks.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Scan(), (double)countersScanClicks, ValueFiability.calculated));
			}

			// Despite its name, this value holds duplex pages: every duplex sheet is counted
			// twice, so 5 duplex sheets give 10 pages.
			var countersScanClicksSimplexClickDuplex = new CounterValue(counters.Sum(x => (x.ScannedMediaDuplexCount ?? 0) * 2));
			var countersScanClicksSimplexPageSimplex = new CounterValue(counters.Sum(x => (x.ScannedMediaSimplexCount ?? 0)));
			// The page total is duplex pages plus simplex sheets, so the example gives 10 + 10 =
			// 20 pages. The duplex and simplex sheet totals above gave only 5 + 10 = 15.
			var countersScanClicksSimplexPages = (CounterValue)(countersScanClicksSimplexClickDuplex.GetValueOrZero() + countersScanClicksSimplexPageSimplex.GetValueOrZero());
			if (countersScanClicksSimplexClickDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Scan().InDuplex(), (double)countersScanClicksSimplexClickDuplex, ValueFiability.calculated));
			}
			if (countersScanClicksSimplexPageSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Scan().InSimplex(), (double)countersScanClicksSimplexPageSimplex, ValueFiability.calculated));
			}
			if (countersScanClicksSimplexPages.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Scan(), (double)countersScanClicksSimplexPages, ValueFiability.calculated));
			}

			// The click, page and sheet subtotals start as None. Only entries with a positive
			// count on that side add to them.
			CounterValue countersCalcScanClicksLargeDuplex = CounterValue.None;
			CounterValue countersCalcScanClicksLargeSimplex = CounterValue.None;
			CounterValue countersCalcScanClicksSmallDuplex = CounterValue.None;
			CounterValue countersCalcScanClicksSmallSimplex = CounterValue.None;

			// The large and small page totals, like the sheet totals, are filled in after the
			// loop.
			CounterValue countersCalcScanPagesLarge = CounterValue.None;
			CounterValue countersCalcScanPagesSmall = CounterValue.None;
			CounterValue countersCalcScanPagesLargeDuplex = CounterValue.None;
			CounterValue countersCalcScanPagesLargeSimplex = CounterValue.None;
			CounterValue countersCalcScanPagesSmallDuplex = CounterValue.None;
			CounterValue countersCalcScanPagesSmallSimplex = CounterValue.None;

			// Entries are not grouped by size. If two entries map to the same legacy size, each
			// one adds its own counters with the same key, and nothing here merges them.
			foreach (var counter in counters)
			{
				// The HP size is converted twice. The first result supplies IsLargeFormat, which
				// picks the subtotal bucket. The legacy size derived from its Code becomes the
				// size part of each per-size key.
				var mediaSize = ConvertHpMediaSizeToBravevoMediaSize(counter.MediaSize);
				var calcMediaSize = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(mediaSize.Code);

				// Null and zero or negative counts are skipped, so an entry with no simplex scans
				// adds no simplex counters and leaves the simplex subtotals unchanged.
				if (counter.ScannedMediaSimplexCount != null && counter.ScannedMediaSimplexCount > 0)
				{
					// For simplex scans, sheets and pages are the same number.
					listOfCounters.Add(new Counter(CounterKey.Sheets.Scan().In(calcMediaSize).InSimplex(), counter.ScannedMediaSimplexCount.Value, ValueFiability.fromDevice));
					listOfCounters.Add(new Counter(CounterKey.Pages.Scan().In(calcMediaSize).InSimplex(), counter.ScannedMediaSimplexCount.Value, ValueFiability.fromDevice));

					// The per-size click counter is emitted only when a positive charge is
					// present. A zero or null charge adds no click counter for this size.
					if (counter.ScannedMediaSimplexCharge > 0 && counter.ScannedMediaSimplexCharge != null)
					{
						listOfCounters.Add(new Counter(CounterKey.Clicks.Scan().In(calcMediaSize).InSimplex(), counter.ScannedMediaSimplexCount.Value * counter.ScannedMediaSimplexCharge.Value, ValueFiability.calculated));
					}

					// IsLargeFormat on the converted size alone decides whether this entry feeds
					// the large or the small subtotals.
					if (mediaSize.IsLargeFormat)
					{
						countersCalcScanPagesLargeSimplex += counter.ScannedMediaSimplexCount.Value;
						countersCalcScanSheetsLargeSimplex += counter.ScannedMediaSimplexCount.Value;
						// Here the charge stays nullable, so the product is null when the charge
						// is null. CounterValue's addition operator decides how such a value
						// combines with the running subtotal.
						countersCalcScanClicksLargeSimplex += counter.ScannedMediaSimplexCount.Value * counter.ScannedMediaSimplexCharge;
					}
					else
					{
						countersCalcScanPagesSmallSimplex += counter.ScannedMediaSimplexCount.Value;
						countersCalcScanSheetsSmallSimplex += counter.ScannedMediaSimplexCount.Value;
						countersCalcScanClicksSmallSimplex += counter.ScannedMediaSimplexCount.Value * counter.ScannedMediaSimplexCharge;
					}
				}

				// Same filter as the simplex branch: only positive duplex counts produce counters
				// or feed subtotals.
				if (counter.ScannedMediaDuplexCount != null && counter.ScannedMediaDuplexCount > 0)
				{
					listOfCounters.Add(new Counter(CounterKey.Sheets.Scan().In(calcMediaSize).InDuplex(), counter.ScannedMediaDuplexCount.Value, ValueFiability.fromDevice));
					// Each duplex sheet yields two pages, so 5 duplex sheets give 10 pages, while
					// the sheet counter above stays at 5.
					listOfCounters.Add(new Counter(CounterKey.Pages.Scan().In(calcMediaSize).InDuplex(), counter.ScannedMediaDuplexCount.Value * 2, ValueFiability.fromDevice));

					// The duplex click counter uses the sheet count, not the page count, so 5
					// sheets at charge 2 give 10 clicks.
					if (counter.ScannedMediaDuplexCharge > 0 && counter.ScannedMediaDuplexCharge != null)
					{
						listOfCounters.Add(new Counter(CounterKey.Clicks.Scan().In(calcMediaSize).InDuplex(), counter.ScannedMediaDuplexCount.Value * counter.ScannedMediaDuplexCharge.Value, ValueFiability.calculated));
					}

					if (mediaSize.IsLargeFormat)
					{
						// Duplex page subtotals use count times two, matching the per-size page
						// counter. The sheet subtotal on the next line uses the raw count.
						countersCalcScanPagesLargeDuplex += counter.ScannedMediaDuplexCount.Value * 2;
						countersCalcScanSheetsLargeDuplex += counter.ScannedMediaDuplexCount.Value;
						// As on the simplex side, a null duplex charge makes this product null,
						// and CounterValue's addition decides the outcome.
						countersCalcScanClicksLargeDuplex += counter.ScannedMediaDuplexCount.Value * counter.ScannedMediaDuplexCharge;
					}
					else
					{
						countersCalcScanPagesSmallDuplex += counter.ScannedMediaDuplexCount.Value * 2;
						countersCalcScanSheetsSmallDuplex += counter.ScannedMediaDuplexCount.Value;
						countersCalcScanClicksSmallDuplex += counter.ScannedMediaDuplexCount.Value * counter.ScannedMediaDuplexCharge;
					}
				}
			}

			// The combined large-format click total is built only if at least one side accumulated
			// something. It is then emitted only if the cast result carries a value.
			if (countersCalcScanClicksLargeDuplex.HasValue || countersCalcScanClicksLargeSimplex.HasValue)
			{
				// A missing side counts as zero. Example: large simplex clicks 10 and large duplex
				// clicks None give a large total of 10.
				CounterValue countersScanClicksLarge = (CounterValue)(countersCalcScanClicksLargeDuplex.GetValueOrZero() + countersCalcScanClicksLargeSimplex.GetValueOrZero());
				if (countersScanClicksLarge.HasValue)
				{
					listOfCounters.Add(new Counter(CounterKey.Clicks.Large().Scan(), (double)countersScanClicksLarge, ValueFiability.calculated));
				}
			}

			if (countersCalcScanClicksSmallDuplex.HasValue || countersCalcScanClicksSmallSimplex.HasValue)
			{
				CounterValue countersScanClicksSmall = (CounterValue)(countersCalcScanClicksSmallDuplex.GetValueOrZero() + countersCalcScanClicksSmallSimplex.GetValueOrZero());

				if (countersScanClicksSmall.HasValue)
				{
					listOfCounters.Add(new Counter(CounterKey.Clicks.Small().Scan(), (double)countersScanClicksSmall, ValueFiability.calculated));
				}
			}

			// Per-side size-class click counters are emitted independently of the combined total,
			// so one side may appear while the other is absent.
			if (countersCalcScanClicksLargeSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Large().Scan().InSimplex(), (double)countersCalcScanClicksLargeSimplex, ValueFiability.calculated));
			}

			if (countersCalcScanClicksLargeDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Large().Scan().InDuplex(), (double)countersCalcScanClicksLargeDuplex, ValueFiability.calculated));
			}

			if (countersCalcScanClicksSmallSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Small().Scan().InSimplex(), (double)countersCalcScanClicksSmallSimplex, ValueFiability.calculated));
			}

			if (countersCalcScanClicksSmallDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Clicks.Small().Scan().InDuplex(), (double)countersCalcScanClicksSmallDuplex, ValueFiability.calculated));
			}

			// Sheet subtotals follow the same pattern as clicks: a combined large or small total,
			// then per-side values. Duplex sheets count once each here.
			if (countersCalcScanSheetsLargeDuplex.HasValue || countersCalcScanSheetsLargeSimplex.HasValue)
			{
				countersCalcScanSheetsLarge = (CounterValue)(countersCalcScanSheetsLargeDuplex.GetValueOrZero() + countersCalcScanSheetsLargeSimplex.GetValueOrZero());
				if (countersCalcScanSheetsLarge.HasValue)
				{
					listOfCounters.Add(new Counter(CounterKey.Sheets.Large().Scan(), (double)countersCalcScanSheetsLarge, ValueFiability.calculated));
				}
			}

			if (countersCalcScanSheetsSmallDuplex.HasValue || countersCalcScanSheetsSmallSimplex.HasValue)
			{
				countersCalcScanSheetsSmall = (CounterValue)(countersCalcScanSheetsSmallDuplex.GetValueOrZero() + countersCalcScanSheetsSmallSimplex.GetValueOrZero());

				if (countersCalcScanSheetsSmall.HasValue)
				{
					listOfCounters.Add(new Counter(CounterKey.Sheets.Small().Scan(), (double)countersCalcScanSheetsSmall, ValueFiability.calculated));
				}
			}

			// These per-side sheet counters read the loop subtotals directly, without recomputing
			// them.
			if (countersCalcScanSheetsLargeSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Large().Scan().InSimplex(), (double)countersCalcScanSheetsLargeSimplex, ValueFiability.calculated));
			}

			if (countersCalcScanSheetsLargeDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Large().Scan().InDuplex(), (double)countersCalcScanSheetsLargeDuplex, ValueFiability.calculated));
			}

			if (countersCalcScanSheetsSmallSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Small().Scan().InSimplex(), (double)countersCalcScanSheetsSmallSimplex, ValueFiability.calculated));
			}

			if (countersCalcScanSheetsSmallDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Sheets.Small().Scan().InDuplex(), (double)countersCalcScanSheetsSmallDuplex, ValueFiability.calculated));
			}

			// Page subtotals already include the doubling of duplex sheets. Example: 10 large
			// simplex and 5 large duplex sheets give 10 + 10 = 20 large pages.
			if (countersCalcScanPagesLargeDuplex.HasValue || countersCalcScanPagesLargeSimplex.HasValue)
			{
				countersCalcScanPagesLarge = (CounterValue)(countersCalcScanPagesLargeDuplex.GetValueOrZero() + countersCalcScanPagesLargeSimplex.GetValueOrZero());
				if (countersCalcScanPagesLarge.HasValue)
				{
					listOfCounters.Add(new Counter(CounterKey.Pages.Large().Scan(), (double)countersCalcScanPagesLarge, ValueFiability.calculated));
				}
			}

			if (countersCalcScanPagesSmallDuplex.HasValue || countersCalcScanPagesSmallSimplex.HasValue)
			{
				countersCalcScanPagesSmall = (CounterValue)(countersCalcScanPagesSmallDuplex.GetValueOrZero() + countersCalcScanPagesSmallSimplex.GetValueOrZero());

				if (countersCalcScanPagesSmall.HasValue)
				{
					listOfCounters.Add(new Counter(CounterKey.Pages.Small().Scan(), (double)countersCalcScanPagesSmall, ValueFiability.calculated));
				}
			}

			// Per-side page counters are emitted last, each only when its own subtotal carries a
			// value.
			if (countersCalcScanPagesLargeSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Large().Scan().InSimplex(), (double)countersCalcScanPagesLargeSimplex, ValueFiability.calculated));
			}

			if (countersCalcScanPagesLargeDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Large().Scan().InDuplex(), (double)countersCalcScanPagesLargeDuplex, ValueFiability.calculated));
			}

			if (countersCalcScanPagesSmallSimplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Small().Scan().InSimplex(), (double)countersCalcScanPagesSmallSimplex, ValueFiability.calculated));
			}

			if (countersCalcScanPagesSmallDuplex.HasValue)
			{
				listOfCounters.Add(new Counter(CounterKey.Pages.Small().Scan().InDuplex(), (double)countersCalcScanPagesSmallDuplex, ValueFiability.calculated));
			}

			// The list holds the device-wide totals first, then the per-size counters in input
			// order, then the size-class click, sheet and page counters.
			return listOfCounters;
		}
	}
}

/*
 * Turns HP per-media-size printed media counters into a flat list of Counter metrics.
 * FixHpPrintedMedia completes each size's record first. It derives a missing total from its mono
 * and colour parts, or a missing part from the total and the other part, then fills the sheet
 * totals and a click total from the charges. HandlePrintCounters walks the same dictionary and
 * emits per-size sheet and click counters keyed by legacy page size. It also sums them into
 * large-format, small-format and overall page, sheet and click counters. The second method reads
 * fields the first one fills, so calling FixHpPrintedMedia first lets derived values reach the
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.PrintedMediaUsage;
using Renvolia.Monitoring.ExpertSystem.Rules;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	public static partial class HpHelpers
	{
		/// <summary>
		/// Completes each media size's counters with the rule total = mono + colour, applied to
		/// duplex, simplex and dimplex sheets. Example: DuplexTotal 100 with DuplexColor 30 and no
		/// DuplexMono gives DuplexMono 70. No total with mono 70 and colour 30 gives DuplexTotal
		/// 100. A field that already has a value is kept as it is.
		/// </summary>
		public static void FixHpPrintedMedia(bool? isColorCapable, Dictionary<MediaSize, HpPrintedMediaMerged> counters)
		{
			foreach (KeyValuePair<MediaSize, HpPrintedMediaMerged> item in counters)
			{
				HpPrintedMediaMerged hpPrintedMedia = item.Value;
				// With no total from the device, one is built only when both parts are known;
				// otherwise the total stays empty.
				if (!hpPrintedMedia.DuplexTotal.HasValue)
				{
					if (hpPrintedMedia.DuplexMono.HasValue && hpPrintedMedia.DuplexColor.HasValue)
					{
						hpPrintedMedia.DuplexTotal = hpPrintedMedia.DuplexMono + hpPrintedMedia.DuplexColor;
					}
				}
				else
				{
					// A missing part is the total minus the other part. The mono part is filled
					// first, so the colour check below already sees it set.
					if (!hpPrintedMedia.DuplexMono.HasValue)
					{
						hpPrintedMedia.DuplexMono = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)((int)hpPrintedMedia.DuplexTotal - (int)hpPrintedMedia.DuplexColor);
					}
					if (!hpPrintedMedia.DuplexColor.HasValue)
					{
						hpPrintedMedia.DuplexColor = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)((int)hpPrintedMedia.DuplexTotal - (int)hpPrintedMedia.DuplexMono);
					}
				}
				// Same derivation for single-sided sheets.
				if (!hpPrintedMedia.SimplexTotal.HasValue)
				{
					if (hpPrintedMedia.SimplexMono.HasValue && hpPrintedMedia.SimplexColor.HasValue)
					{
						hpPrintedMedia.SimplexTotal = hpPrintedMedia.SimplexMono + hpPrintedMedia.SimplexColor;
					}
				}
				else
				{
					if (!hpPrintedMedia.SimplexMono.HasValue)
					{
						hpPrintedMedia.SimplexMono = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)((int)hpPrintedMedia.SimplexTotal - (int)hpPrintedMedia.SimplexColor);
					}
					if (!hpPrintedMedia.SimplexColor.HasValue)
					{
						hpPrintedMedia.SimplexColor = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)((int)hpPrintedMedia.SimplexTotal - (int)hpPrintedMedia.SimplexMono);
					}
				}
				// Same derivation for the dimplex counters; the sheet totals below do not use
				// them.
				if (!hpPrintedMedia.DimplexTotal.HasValue)
				{
					if (hpPrintedMedia.DimplexMono.HasValue && hpPrintedMedia.DimplexColor.HasValue)
					{
						hpPrintedMedia.DimplexTotal = hpPrintedMedia.DimplexMono + hpPrintedMedia.DimplexColor;
					}
				}
				else
				{
					if (!hpPrintedMedia.DimplexMono.HasValue)
					{
						hpPrintedMedia.DimplexMono = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)((int)hpPrintedMedia.DimplexTotal - (int)hpPrintedMedia.DimplexColor);
					}
					if (!hpPrintedMedia.DimplexColor.HasValue)
					{
						hpPrintedMedia.DimplexColor = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)((int)hpPrintedMedia.DimplexTotal - (int)hpPrintedMedia.DimplexMono);
					}
				}
				// Sheet totals are computed after the three blocks above, so they use any totals
				// or parts derived there. Dimplex sheets are not added in.
				if (!hpPrintedMedia.TotalSheet.HasValue)
				{
					hpPrintedMedia.TotalSheet = hpPrintedMedia.DuplexTotal + hpPrintedMedia.SimplexTotal;
				}
				if (!hpPrintedMedia.TotalSheetMono.HasValue)
				{
					hpPrintedMedia.TotalSheetMono = hpPrintedMedia.DuplexMono + hpPrintedMedia.SimplexMono;
				}
				if (!hpPrintedMedia.TotalSheetColor.HasValue)
				{
					hpPrintedMedia.TotalSheetColor = hpPrintedMedia.DuplexColor + hpPrintedMedia.SimplexColor;
				}
				// A stored click total of zero is treated like a missing one and recomputed from
				// the charges. Example: SimplexTotal 100 at SimplexCharge 1 and DuplexTotal 40 at
				// DuplexCharge 2 gives 100 + 80 = 180.
				if (!hpPrintedMedia.TotalClick.HasValue || hpPrintedMedia.TotalClick == 0)
				{
					hpPrintedMedia.TotalClick = new Renvolia.Monitoring.ExpertSystem.Rules.CounterValue((int?)((hpPrintedMedia.SimplexTotal * hpPrintedMedia.SimplexCharge) + (hpPrintedMedia.DuplexTotal * hpPrintedMedia.DuplexCharge)));
				}
			}
		}

		/// <summary>
		/// Converts the per-size records into Counter metrics. Per-size sheet counts are marked
		/// fromDevice; clicks and every aggregate are marked calculated. Each aggregate starts as
		/// CounterValue.None and is added to the list only if it HasValue after the loop, so an
		/// accumulator that nothing was added to produces no metric.
		/// </summary>
		public static List<Counter> HandlePrintCounters(Dictionary<MediaSize, HpPrintedMediaMerged> counters)
		{
			// The capacity is only a starting size; each media size can add many counters.
			List<Counter> metrics = new List<Counter>(counters.Count);
			// Page accumulators split by IsLargeFormat; after the loop their sums give the overall
			// page counts.
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue largeTotalPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue largeMonoPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue largeColorPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue smallTotalPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue smallMonoPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue smallColorPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalMonoPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalColorPages = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			// Sums the duplex mono and colour sheets across sizes and is reported under the duplex
			// sheets key.
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalSheets = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue simplexSheets = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			// Cross-size click totals by side mode, fed from the per-size click values computed in
			// the loop.
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue duplexClicks = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue duplexClicksMono = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue duplexClicksColor = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue simplexClicks = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue simplexClicksMono = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue simplexClicksColor = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			// Overall click totals, summed from each record's own TotalClick fields rather than
			// from the charges.
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalClicks = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalClicksMono = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			Renvolia.Monitoring.ExpertSystem.Rules.CounterValue totalClicksColor = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
			foreach (KeyValuePair<MediaSize, HpPrintedMediaMerged> item in counters)
			{
				// Per-size counters are keyed by the legacy PageSize converted from the media size
				// code. The large/small split uses the media size itself.
				PageSize legacyCode = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(item.Key.Code);
				HpPrintedMediaMerged hpPrintedMedia = item.Value;
				// Click accumulators for this size's duplex sheets. They are reset on each pass,
				// so each size is reported on its own before being summed into the cross-size
				// totals.
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue perPageClick = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue perPageClickMono = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue perPageClickColor = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				if (hpPrintedMedia.DuplexMono.HasValue)
				{
					totalSheets += hpPrintedMedia.DuplexMono.Value;
					metrics.Add(new Counter(CounterKey.Sheets.Total().InMonochrome().In(legacyCode).InDuplex(), hpPrintedMedia.DuplexMono.Value, ValueFiability.fromDevice));
					// A click is the charge times the sheet count. With DuplexCharge 2 and
					// DuplexMono 10 the mono click is 20, and it is also added into perPageClick.
					if (hpPrintedMedia.DuplexCharge.HasValue)
					{
						Renvolia.Monitoring.ExpertSystem.Rules.CounterValue duplexPerPageClickMono = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)hpPrintedMedia.DuplexCharge.Value * (int)hpPrintedMedia.DuplexMono;
						perPageClickMono += duplexPerPageClickMono;
						perPageClick += perPageClickMono;
					}
				}
				if (hpPrintedMedia.DuplexColor.HasValue)
				{
					totalSheets += hpPrintedMedia.DuplexColor.Value;
					metrics.Add(new Counter(CounterKey.Sheets.Total().InColor().In(legacyCode).InDuplex(), hpPrintedMedia.DuplexColor.Value, ValueFiability.fromDevice));
					// With the same charge and DuplexColor 5 the colour click is 10, so
					// perPageClick ends at 30, built from both parts.
					if (hpPrintedMedia.DuplexCharge.HasValue)
					{
						Renvolia.Monitoring.ExpertSystem.Rules.CounterValue duplexPerPageClickColor = (Renvolia.Monitoring.ExpertSystem.Rules.CounterValue)hpPrintedMedia.DuplexCharge.Value * (int)hpPrintedMedia.DuplexColor;
						perPageClickColor += duplexPerPageClickColor;
						perPageClick += perPageClickColor;
					}
				}
				// The device's duplex total is reported only when it equals mono plus colour, with
				// a missing part counted as zero. A total that does not match is left out.
				if (hpPrintedMedia.DuplexTotal.HasValue && (hpPrintedMedia.DuplexTotal == hpPrintedMedia.DuplexMono.GetValueOrZero() + hpPrintedMedia.DuplexColor.GetValueOrZero()))
				{
					metrics.Add(new Counter(CounterKey.Sheets.Total().In(legacyCode).InDuplex(), hpPrintedMedia.DuplexTotal.Value, ValueFiability.fromDevice));
				}
				// Per-size click counters are added here and also feed the cross-size duplex click
				// totals.
				if (perPageClick.HasValue)
				{
					duplexClicks += perPageClick;
					metrics.Add(new Counter(CounterKey.Clicks.Total().In(legacyCode).InDuplex(), (double)perPageClick, ValueFiability.calculated));
				}
				if (perPageClickMono.HasValue)
				{
					duplexClicksMono += perPageClickMono;
					metrics.Add(new Counter(CounterKey.Clicks.Total().In(legacyCode).InDuplex().InMonochrome(), (double)perPageClickMono, ValueFiability.calculated));
				}
				if (perPageClickColor.HasValue)
				{
					duplexClicksColor += perPageClickColor;
					metrics.Add(new Counter(CounterKey.Clicks.Total().In(legacyCode).InDuplex().InColor(), (double)perPageClickColor, ValueFiability.calculated));
				}
				// Simplex clicks use separate accumulators built the same way from SimplexCharge.
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue perPageClickSimplex = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue perPageClickMonoSimplex = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue perPageClickColorSimplex = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				if (hpPrintedMedia.SimplexMono.HasValue)
				{
					simplexSheets += hpPrintedMedia.SimplexMono.Value;
					metrics.Add(new Counter(CounterKey.Sheets.Total().InMonochrome().In(legacyCode).InSimplex(), hpPrintedMedia.SimplexMono.Value, ValueFiability.fromDevice));
					if (hpPrintedMedia.SimplexCharge.HasValue)
					{
						var simplexPerPageClickMono = hpPrintedMedia.SimplexCharge.Value * hpPrintedMedia.SimplexMono.Value;
						perPageClickMonoSimplex += simplexPerPageClickMono;
						perPageClickSimplex += perPageClickMonoSimplex;
					}
				}
				if (hpPrintedMedia.SimplexColor.HasValue)
				{
					simplexSheets += hpPrintedMedia.SimplexColor.Value;
					metrics.Add(new Counter(CounterKey.Sheets.Total().InColor().In(legacyCode).InSimplex(), hpPrintedMedia.SimplexColor.Value, ValueFiability.fromDevice));
					if (hpPrintedMedia.SimplexCharge.HasValue)
					{
						var simplexPerPageClickColor = hpPrintedMedia.SimplexCharge.Value * hpPrintedMedia.SimplexColor.Value;
						perPageClickColorSimplex += simplexPerPageClickColor;
						perPageClickSimplex += perPageClickColorSimplex;
					}
				}
				// Same consistency check as for duplex: the simplex total is reported only when it
				// matches its parts.
				if (hpPrintedMedia.SimplexTotal.HasValue && (hpPrintedMedia.SimplexTotal == hpPrintedMedia.SimplexMono.GetValueOrZero() + hpPrintedMedia.SimplexColor.GetValueOrZero()))
				{
					metrics.Add(new Counter(CounterKey.Sheets.Total().In(legacyCode).InSimplex(), hpPrintedMedia.SimplexTotal.Value, ValueFiability.fromDevice));
				}
				if (perPageClickSimplex.HasValue)
				{
					simplexClicks += perPageClickSimplex;
					metrics.Add(new Counter(CounterKey.Clicks.Total().In(legacyCode).InSimplex(), (double)perPageClickSimplex, ValueFiability.calculated));
				}
				if (perPageClickMonoSimplex.HasValue)
				{
					simplexClicksMono += perPageClickMonoSimplex;
					metrics.Add(new Counter(CounterKey.Clicks.Total().In(legacyCode).InSimplex().InMonochrome(), (double)perPageClickMonoSimplex, ValueFiability.calculated));
				}
				if (perPageClickColorSimplex.HasValue)
				{
					simplexClicksColor += perPageClickColorSimplex;
					metrics.Add(new Counter(CounterKey.Clicks.Total().In(legacyCode).InSimplex().InColor(), (double)perPageClickColorSimplex, ValueFiability.calculated));
				}
				// Dimplex sheets are summed per size only. No clicks are derived from them and
				// nothing is carried into the cross-size totals.
				Renvolia.Monitoring.ExpertSystem.Rules.CounterValue dimplexSheets = Renvolia.Monitoring.ExpertSystem.Rules.CounterValue.None;
				if (hpPrintedMedia.DimplexMono.HasValue)
				{
					dimplexSheets += hpPrintedMedia.DimplexMono.Value;
					metrics.Add(new Counter(CounterKey.Sheets.Total().In(legacyCode).InMonochrome().In(DuplexMode.dimplex), (double)hpPrintedMedia.DimplexMono, ValueFiability.fromDevice));
				}
				if (hpPrintedMedia.DimplexColor.HasValue)
				{
					dimplexSheets += hpPrintedMedia.DimplexColor.Value;
					metrics.Add(new Counter(CounterKey.Sheets.Total().In(legacyCode).InColor().In(DuplexMode.dimplex), (double)hpPrintedMedia.DimplexColor, ValueFiability.fromDevice));
				}
				if (dimplexSheets.HasValue)
				{
					metrics.Add(new Counter(CounterKey.Sheets.Total().In(legacyCode).In(DuplexMode.dimplex), (double)dimplexSheets, ValueFiability.fromDevice));
				}
				// Pages count printed sides, so each duplex sheet counts twice. Example:
				// SimplexTotal 100 and DuplexTotal 40 add 100 + 2 × 40 = 180 pages, and a missing
				// counter counts as zero.
				if (item.Key.IsLargeFormat)
				{
					largeTotalPages += hpPrintedMedia.SimplexTotal.GetValueOrZero() + (2d * hpPrintedMedia.DuplexTotal.GetValueOrZero());
					largeMonoPages += hpPrintedMedia.SimplexMono.GetValueOrZero() + (2d * hpPrintedMedia.DuplexMono.GetValueOrZero());
					largeColorPages += hpPrintedMedia.SimplexColor.GetValueOrZero() + (2d * hpPrintedMedia.DuplexColor.GetValueOrZero());
				}
				else
				{
					smallTotalPages += hpPrintedMedia.SimplexTotal.GetValueOrZero() + (2d * hpPrintedMedia.DuplexTotal.GetValueOrZero());
					smallMonoPages += hpPrintedMedia.SimplexMono.GetValueOrZero() + (2d * hpPrintedMedia.DuplexMono.GetValueOrZero());
					smallColorPages += hpPrintedMedia.SimplexColor.GetValueOrZero() + (2d * hpPrintedMedia.DuplexColor.GetValueOrZero());
				}
				// Click totals come straight from each record, including any TotalClick computed
				// by FixHpPrintedMedia. That method does not derive TotalClickMono or
				// TotalClickColor.
				totalClicks += hpPrintedMedia.TotalClick;
				totalClicksMono += hpPrintedMedia.TotalClickMono;
				totalClicksColor += hpPrintedMedia.TotalClickColor;
			}
			// Large-format and small-format page totals are emitted separately, then combined
			// below.
			if (largeTotalPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().Large(), (double)largeTotalPages, ValueFiability.calculated));
			}
			if (largeMonoPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().Large().InMonochrome(), (double)largeMonoPages, ValueFiability.calculated));
			}
			if (largeColorPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().Large().InColor(), (double)largeColorPages, ValueFiability.calculated));
			}
			if (smallTotalPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().Small(), (double)smallTotalPages, ValueFiability.calculated));
			}
			if (smallMonoPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().Small().InMonochrome(), (double)smallMonoPages, ValueFiability.calculated));
			}
			if (smallColorPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().Small().InColor(), (double)smallColorPages, ValueFiability.calculated));
			}
			// The overall page counts are the large and small sums, converted to int.
			totalPages = new Renvolia.Monitoring.ExpertSystem.Rules.CounterValue((int)(largeTotalPages + smallTotalPages));
			totalMonoPages = new Renvolia.Monitoring.ExpertSystem.Rules.CounterValue((int)(largeMonoPages + smallMonoPages));
			totalColorPages = new Renvolia.Monitoring.ExpertSystem.Rules.CounterValue((int)(largeColorPages + smallColorPages));
			if (totalPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total(), (double)totalPages, ValueFiability.calculated));
			}
			if (totalMonoPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().InMonochrome(), (double)totalMonoPages, ValueFiability.calculated));
			}
			if (totalColorPages.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Pages.Total().InColor(), (double)totalColorPages, ValueFiability.calculated));
			}
			// Cross-size sheet and click totals follow, each added only if it gathered a value.
			if (totalSheets.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Sheets.Total().InDuplex(), (double)totalSheets, ValueFiability.calculated));
			}
			if (simplexSheets.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Sheets.Total().InSimplex(), (double)simplexSheets, ValueFiability.calculated));
			}
			if (totalClicks.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total(), (double)totalClicks, ValueFiability.calculated));
			}
			if (totalClicksMono.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InMonochrome(), (double)totalClicksMono, ValueFiability.calculated));
			}
			if (totalClicksColor.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InColor(), (double)totalClicksColor, ValueFiability.calculated));
			}
			if (duplexClicks.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InDuplex(), (double)duplexClicks, ValueFiability.calculated));
			}
			if (duplexClicksMono.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InDuplex().InMonochrome(), (double)duplexClicksMono, ValueFiability.calculated));
			}
			if (duplexClicksColor.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InDuplex().InColor(), (double)duplexClicksColor, ValueFiability.calculated));
			}
			if (simplexClicks.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InSimplex(), (double)simplexClicks, ValueFiability.calculated));
			}
			if (simplexClicksMono.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InSimplex().InMonochrome(), (double)simplexClicksMono, ValueFiability.calculated));
			}
			if (simplexClicksColor.HasValue)
			{
				metrics.Add(new Counter(CounterKey.Clicks.Total().InSimplex().InColor(), (double)simplexClicksColor, ValueFiability.calculated));
			}
			return metrics;
		}
	}
}

/*
 * Turns a list of merged HP print meters into a flat list of Counter objects. Meters are first
 * grouped by their converted media size. Within each group the Print, Copy, Fax and Total sections
 * are summed, and each section's Total has its Blank count folded in. While grouping, the loop
 * also keeps running sums split into large-format and small-format buckets for every section and
 * colour type. The grouped map and the bucket sums then feed a fixed sequence of Add calls:
 * per-operation totals first, then per-media-size counters, then the large and small bucket
 * totals, and finally the overall page totals.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters;
	using Renvolia.Monitoring.ExpertSystem.Rules;

	[SuppressMessage("ReSharper", "ArrangeThisQualifier")]
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	[SuppressMessage("ReSharper", "UseStringInterpolation")]
	public static partial class HpHelpers
	{
		/// <summary>
		/// Builds the result in two phases. The loop fills the per-size dictionary and the 32
		/// bucket accumulators. After the loop, the code reads those structures and appends
		/// counters in a fixed order. Each aggregate counter is tagged ValueFiability.calculated,
		/// and each per-media-size counter is tagged ValueFiability.fromDevice.
		/// </summary>
		public static List<Counter> ConvertPrintMetersToBravevoCounters(List<HpPrintMeterMerged> counters)
		{
			// The list returned to the caller. The order of the Add calls below is the order the
			// counters appear in it. The initial capacity is only a sizing hint, because the
			// output usually holds more counters than there are input meters.
			var oldCounters = new List<Counter>(counters.Count);
			// Keyed by the converted MediaSize, not the HP size. Two input meters whose HP sizes
			// convert to the same MediaSize end up in one merged entry, and so do repeated meters
			// for the same HP size.
			var convertedCounters = new Dictionary<MediaSize, HpPrintMeterMerged>(counters.Count);

			// Overall large-format sums for the Total section, one per colour type. Every
			// accumulator starts at CounterValue.None, so a bucket that no meter reaches keeps
			// that initial value and is judged by HasValue before it is emitted.
			CounterValue grandTotalLarge = CounterValue.None;
			CounterValue grandMonoLarge = CounterValue.None;
			CounterValue grandColorLarge = CounterValue.None;
			CounterValue grandBlankLarge = CounterValue.None;

			CounterValue grandTotalSmall = CounterValue.None;
			CounterValue grandMonoSmall = CounterValue.None;
			CounterValue grandColorSmall = CounterValue.None;
			CounterValue grandBlankSmall = CounterValue.None;

			// Print, copy and fax accumulators follow the same layout: four colour types, each
			// split into large and small buckets.
			CounterValue printTotalLarge = CounterValue.None;
			CounterValue printMonoLarge = CounterValue.None;
			CounterValue printColorLarge = CounterValue.None;
			CounterValue printBlankLarge = CounterValue.None;

			CounterValue printTotalSmall = CounterValue.None;
			CounterValue printMonoSmall = CounterValue.None;
			CounterValue printColorSmall = CounterValue.None;
			CounterValue printBlankSmall = CounterValue.None;

			CounterValue copyTotalLarge = CounterValue.None;
			CounterValue copyMonoLarge = CounterValue.None;
			CounterValue copyColorLarge = CounterValue.None;
			CounterValue copyBlankLarge = CounterValue.None;

			CounterValue copyTotalSmall = CounterValue.None;
			CounterValue copyMonoSmall = CounterValue.None;
			CounterValue copyColorSmall = CounterValue.None;
			CounterValue copyBlankSmall = CounterValue.None;

			CounterValue faxTotalLarge = CounterValue.None;
			CounterValue faxMonoLarge = CounterValue.None;
			CounterValue faxColorLarge = CounterValue.None;
			CounterValue faxBlankLarge = CounterValue.None;

			CounterValue faxTotalSmall = CounterValue.None;
			CounterValue faxMonoSmall = CounterValue.None;
			CounterValue faxColorSmall = CounterValue.None;
			CounterValue faxBlankSmall = CounterValue.None;

			foreach (HpPrintMeterMerged counter in counters)
			{
				// Every later step uses this converted size: the dictionary key, the large/small
				// decision and the legacy page size emitted per media size.
				MediaSize convertedMediaSize = ConvertHpMediaSizeToBravevoMediaSize(counter.HpMediaSize);

				// A later meter with an already-seen size is added onto the stored entry. The
				// stored entry is replaced with a new object rather than modified in place.
				if (convertedCounters.ContainsKey(convertedMediaSize))
				{
					// The four existing sections are read into locals before the dictionary slot
					// is overwritten, because the initializer below needs the old values.
					CounterValues existingPrint = convertedCounters[convertedMediaSize].Print;
					CounterValues existingCopy = convertedCounters[convertedMediaSize].Copy;
					CounterValues existingFax = convertedCounters[convertedMediaSize].Fax;
					CounterValues existingTotal = convertedCounters[convertedMediaSize].Total;

					// Mono, Color and Blank are plain sums, but each Total adds the incoming Blank
					// on top of the incoming Total. Example: stored Print.Total 105 and Blank 5,
					// incoming Total 20 and Blank 1 give Total 105+20+1=126 and Blank 6. These
					// sums use the CounterValue + operator, so missing values are handled however
					// that operator defines.
					convertedCounters[convertedMediaSize] = new HpPrintMeterMerged
					{
						Print = new CounterValues
						{
							Total = existingPrint.Total + counter.Print.Total + counter.Print.Blank,
							Mono = existingPrint.Mono + counter.Print.Mono,
							Color = existingPrint.Color + counter.Print.Color,
							Blank = existingPrint.Blank + counter.Print.Blank,
						},
						Copy = new CounterValues
						{
							Total = existingCopy.Total + counter.Copy.Total + counter.Copy.Blank,
							Mono = existingCopy.Mono + counter.Copy.Mono,
							Color = existingCopy.Color + counter.Copy.Color,
							Blank = existingCopy.Blank + counter.Copy.Blank,
						},
						Fax = new CounterValues
						{
							Total = existingFax.Total + counter.Fax.Total + counter.Fax.Blank,
							Mono = existingFax.Mono + counter.Fax.Mono,
							Color = existingFax.Color + counter.Fax.Color,
							Blank = existingFax.Blank + counter.Fax.Blank,
						},
						Total = new CounterValues
						{
							Total = existingTotal.Total + counter.Total.Total + counter.Total.Blank,
							Mono = existingTotal.Mono + counter.Total.Mono,
							Color = existingTotal.Color + counter.Total.Color,
							Blank = existingTotal.Blank + counter.Total.Blank,
						}
					}; // Replace the existing entry with the merged entry
				}
				else
				{
					// This is new.
					var newEntry = new HpPrintMeterMerged
					{
						Print = new CounterValues
						{
							Total = (CounterValue) (counter.Print.Total.GetValueOrZero() + counter.Print.Blank.GetValueOrZero()),
							Mono = counter.Print.Mono,
							Color = counter.Print.Color,
							Blank = counter.Print.Blank,
						},
						Copy = new CounterValues
						{
							Total = (CounterValue) (counter.Copy.Total.GetValueOrZero() + counter.Copy.Blank.GetValueOrZero()),
							Mono = counter.Copy.Mono,
							Color = counter.Copy.Color,
							Blank = counter.Copy.Blank,
						},
						Fax = new CounterValues
						{
							Total = (CounterValue) (counter.Fax.Total.GetValueOrZero() + counter.Fax.Blank.GetValueOrZero()),
							Mono = counter.Fax.Mono,
							Color = counter.Fax.Color,
							Blank = counter.Fax.Blank,
						},
						Total = new CounterValues
						{
							Total = (CounterValue) (counter.Total.Total.GetValueOrZero() + counter.Total.Blank.GetValueOrZero()),
							Mono = counter.Total.Mono,
							Color = counter.Total.Color,
							Blank = counter.Total.Blank,
						}
					};
					// For a first-seen size, Total is computed with GetValueOrZero on both terms,
					// so a missing Total or Blank counts as zero. Example: Print.Total 100 with
					// Blank 5 is stored as Total 105. Mono, Color and Blank are copied unchanged.
					convertedCounters.Add(convertedMediaSize, newEntry);
				}

				// These buckets add up the raw values of the current meter, not the merged
				// dictionary entry. Each meter counts exactly once, in the large or the small
				// bucket of its converted size.
				if (convertedMediaSize.IsLargeFormat)
				{
					// Update the totals.
					grandTotalLarge = grandTotalLarge + (counter.Total.Total + counter.Total.Blank);
					// As in the dictionary, only the Total bucket folds in Blank. Mono, Color and
					// Blank accumulate their own values unchanged.
					grandMonoLarge = grandMonoLarge + counter.Total.Mono;
					grandColorLarge = grandColorLarge + counter.Total.Color;
					grandBlankLarge = grandBlankLarge + counter.Total.Blank;

					// Print, copy and fax buckets repeat the Total-section pattern for their own
					// sections of the meter.
					printTotalLarge = printTotalLarge + (counter.Print.Total + counter.Print.Blank);
					printMonoLarge = printMonoLarge + counter.Print.Mono;
					printColorLarge = printColorLarge + counter.Print.Color;
					printBlankLarge = printBlankLarge + counter.Print.Blank;

					copyTotalLarge = copyTotalLarge + (counter.Copy.Total + counter.Copy.Blank);
					copyMonoLarge = copyMonoLarge + counter.Copy.Mono;
					copyColorLarge = copyColorLarge + counter.Copy.Color;
					copyBlankLarge = copyBlankLarge + counter.Copy.Blank;

					faxTotalLarge = faxTotalLarge + (counter.Fax.Total + counter.Fax.Blank);
					faxMonoLarge = faxMonoLarge + counter.Fax.Mono;
					faxColorLarge = faxColorLarge + counter.Fax.Color;
					faxBlankLarge = faxBlankLarge + counter.Fax.Blank;
				}
				else
				{
					// Update the totals.
					grandTotalSmall = grandTotalSmall + (counter.Total.Total + counter.Total.Blank);
					// Every size whose IsLargeFormat is false lands here, so the small buckets
					// also take in any size that is not flagged large.
					grandMonoSmall = grandMonoSmall + counter.Total.Mono;
					grandColorSmall = grandColorSmall + counter.Total.Color;
					grandBlankSmall = grandBlankSmall + counter.Total.Blank;

					printTotalSmall = printTotalSmall + (counter.Print.Total + counter.Print.Blank);
					printMonoSmall = printMonoSmall + counter.Print.Mono;
					printColorSmall = printColorSmall + counter.Print.Color;
					printBlankSmall = printBlankSmall + counter.Print.Blank;

					copyTotalSmall = copyTotalSmall + (counter.Copy.Total + counter.Copy.Blank);
					copyMonoSmall = copyMonoSmall + counter.Copy.Mono;
					copyColorSmall = copyColorSmall + counter.Copy.Color;
					copyBlankSmall = copyBlankSmall + counter.Copy.Blank;

					faxTotalSmall = faxTotalSmall + (counter.Fax.Total + counter.Fax.Blank);
					faxMonoSmall = faxMonoSmall + counter.Fax.Mono;
					faxColorSmall = faxColorSmall + counter.Fax.Color;
					faxBlankSmall = faxBlankSmall + counter.Fax.Blank;
				}
			}

			// Add prints first...
			CounterValue totalPrints = new CounterValue(convertedCounters.Sum(x => x.Value.Print.Total.GetValueOrZero()));
			// Summed over the merged dictionary with missing values read as zero. This differs
			// from the bucket accumulators, which add CounterValue values directly.
			CounterValue totalPrintsMono = new CounterValue(convertedCounters.Sum(x => x.Value.Print.Mono.GetValueOrZero()));
			CounterValue totalPrintsColor = new CounterValue(convertedCounters.Sum(x => x.Value.Print.Color.GetValueOrZero()));
			CounterValue totalPrintsBlank = new CounterValue(convertedCounters.Sum(x => x.Value.Print.Blank.GetValueOrZero()));
			// Each aggregate is emitted only when HasValue is true. The double cast turns the
			// CounterValue into the number stored in the Counter.
			if (totalPrints.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print(), (double) totalPrints, ValueFiability.calculated));
			}
			if (totalPrintsMono.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().InMonochrome(), (double) totalPrintsMono, ValueFiability.calculated));
			}
			if (totalPrintsColor.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().InColor(), (double) totalPrintsColor, ValueFiability.calculated));
			}
			if (totalPrintsBlank.HasValue)
			{
				// Blank pages are keyed with ColorType.blank, while mono and color use the
				// InMonochrome and InColor shortcuts.
				oldCounters.Add(new Counter(CounterKey.Pages.Print().In(ColorType.blank), (double) totalPrintsBlank, ValueFiability.calculated));
			}

			// Add copies second...
			CounterValue totalCopies = new CounterValue(convertedCounters.Sum(x => x.Value.Copy.Total.GetValueOrZero()));
			// Copy aggregates are built the same way as the print ones, from the Copy section of
			// each merged entry.
			CounterValue totalCopiesMono = new CounterValue(convertedCounters.Sum(x => x.Value.Copy.Mono.GetValueOrZero()));
			CounterValue totalCopiesColor = new CounterValue(convertedCounters.Sum(x => x.Value.Copy.Color.GetValueOrZero()));
			CounterValue totalCopiesBlank = new CounterValue(convertedCounters.Sum(x => x.Value.Copy.Blank.GetValueOrZero()));
			if (totalCopies.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy(), (double) totalCopies, ValueFiability.calculated));
			}
			if (totalCopiesMono.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().InMonochrome(), (double) totalCopiesMono, ValueFiability.calculated));
			}
			if (totalCopiesColor.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().InColor(), (double) totalCopiesColor, ValueFiability.calculated));
			}
			if (totalCopiesBlank.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().In(ColorType.blank), (double) totalCopiesBlank, ValueFiability.calculated));
			}

			// Add faxes third...
			CounterValue totalFax = new CounterValue(convertedCounters.Sum(x => x.Value.Fax.Total.GetValueOrZero()));
			// Fax aggregates come from the Fax section and are keyed under FaxIn.
			CounterValue totalFaxMono = new CounterValue(convertedCounters.Sum(x => x.Value.Fax.Mono.GetValueOrZero()));
			CounterValue totalFaxColor = new CounterValue(convertedCounters.Sum(x => x.Value.Fax.Color.GetValueOrZero()));
			CounterValue totalFaxBlank = new CounterValue(convertedCounters.Sum(x => x.Value.Fax.Blank.GetValueOrZero()));
			if (totalFax.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn(), (double) totalFax, ValueFiability.calculated));
			}
			if (totalFaxMono.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().InMonochrome(), (double) totalFaxMono, ValueFiability.calculated));
			}
			if (totalFaxColor.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().InColor(), (double) totalFaxColor, ValueFiability.calculated));
			}
			if (totalFaxBlank.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().In(ColorType.blank), (double) totalFaxBlank, ValueFiability.calculated));
			}

			// Add media size counters
			foreach (KeyValuePair<MediaSize, HpPrintMeterMerged> counter in convertedCounters)
			{
				// The MediaSize code is converted to the legacy PageSize used to qualify per-size
				// counter keys.
				Renvolia.Monitoring.Common.PageSize currentMediaSize = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(counter.Key.Code);
				// This one variable is reassigned to the Print, Copy, Fax and Total sections in
				// turn, so each block below reads the section it was last given.
				var existingCounter = counter.Value.Print; // Clarifying name

				// When a section has a value, all four colour counters are emitted together, with
				// any missing colour written as zero. These counters are tagged fromDevice, unlike
				// the calculated aggregates.
				if (existingCounter.HasValue)
				{
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Print().In(ColorType.blank).In(currentMediaSize), existingCounter.Blank.GetValueOrZero(),
							ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Print().InMonochrome().In(currentMediaSize), existingCounter.Mono.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Print().InColor().In(currentMediaSize), existingCounter.Color.GetValueOrZero(), ValueFiability.fromDevice));
					// This per-size Total already includes Blank, because it was folded in while
					// the dictionary was built.
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Print().In(currentMediaSize), existingCounter.Total.GetValueOrZero(), ValueFiability.fromDevice));
				}

				// Copy per-size counters, under the same HasValue condition as the print block.
				existingCounter = counter.Value.Copy;
				if (existingCounter.HasValue)
				{
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Copy().In(ColorType.blank).In(currentMediaSize), existingCounter.Blank.GetValueOrZero(),
							ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Copy().InMonochrome().In(currentMediaSize), existingCounter.Mono.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Copy().InColor().In(currentMediaSize), existingCounter.Color.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(CounterKey.Pages.Copy().In(currentMediaSize), existingCounter.Total.GetValueOrZero(), ValueFiability.fromDevice));
				}

				// Fax per-size counters, keyed under FaxIn.
				existingCounter = counter.Value.Fax;
				if (existingCounter.HasValue)
				{
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.FaxIn().In(ColorType.blank).In(currentMediaSize), existingCounter.Blank.GetValueOrZero(),
							ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.FaxIn().InMonochrome().In(currentMediaSize), existingCounter.Mono.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.FaxIn().InColor().In(currentMediaSize), existingCounter.Color.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.FaxIn().In(currentMediaSize), existingCounter.Total.GetValueOrZero(), ValueFiability.fromDevice));
				}

				// The Total section of the merged entry yields the per-size overall page counters.
				existingCounter = counter.Value.Total;
				if (existingCounter.HasValue)
				{
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Total().In(ColorType.blank).In(currentMediaSize), existingCounter.Blank.GetValueOrZero(),
							ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Total().InMonochrome().In(currentMediaSize), existingCounter.Mono.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Total().InColor().In(currentMediaSize), existingCounter.Color.GetValueOrZero(), ValueFiability.fromDevice));
					oldCounters.Add(
						new Counter(
							CounterKey.Pages.Total().In(currentMediaSize), existingCounter.Total.GetValueOrZero(), ValueFiability.fromDevice));
				}
			}

			// Add totals last
			if (grandTotalLarge.HasValue)
			{
				// Large-format bucket totals, with each counter qualified by Large() instead of a
				// specific page size.
				oldCounters.Add(new Counter(CounterKey.Pages.Total().Large(), (double) grandTotalLarge, ValueFiability.calculated));
			}
			if (grandMonoLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().InMonochrome().Large(), (double) grandMonoLarge, ValueFiability.calculated));
			}
			if (grandColorLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().InColor().Large(), (double) grandColorLarge, ValueFiability.calculated));
			}
			if (grandBlankLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().In(ColorType.blank).Large(), (double) grandBlankLarge, ValueFiability.calculated));
			}

			// Small-format bucket totals are emitted after all large ones, following the same
			// four-colour order.
			if (grandTotalSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().Small(), (double) grandTotalSmall, ValueFiability.calculated));
			}
			if (grandMonoSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().InMonochrome().Small(), (double) grandMonoSmall, ValueFiability.calculated));
			}
			if (grandColorSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().InColor().Small(), (double) grandColorSmall, ValueFiability.calculated));
			}
			if (grandBlankSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().In(ColorType.blank).Small(), (double) grandBlankSmall, ValueFiability.calculated));
			}

			// Print Size totals
			if (printTotalLarge.HasValue)
			{
				// Print bucket totals, large first and then small.
				oldCounters.Add(new Counter(CounterKey.Pages.Print().Large(), (double) printTotalLarge, ValueFiability.calculated));
			}
			if (printMonoLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().InMonochrome().Large(), (double) printMonoLarge, ValueFiability.calculated));
			}
			if (printColorLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().InColor().Large(), (double) printColorLarge, ValueFiability.calculated));
			}
			if (printBlankLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().In(ColorType.blank).Large(), (double) printBlankLarge, ValueFiability.calculated));
			}

			if (printTotalSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().Small(), (double) printTotalSmall, ValueFiability.calculated));
			}
			if (printMonoSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().InMonochrome().Small(), (double) printMonoSmall, ValueFiability.calculated));
			}
			if (printColorSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().InColor().Small(), (double) printColorSmall, ValueFiability.calculated));
			}
			if (printBlankSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Print().In(ColorType.blank).Small(), (double) printBlankSmall, ValueFiability.calculated));
			}

			// Copy Size totals
			if (copyTotalLarge.HasValue)
			{
				// Copy bucket totals, in the same large-then-small order.
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().Large(), (double) copyTotalLarge, ValueFiability.calculated));
			}
			if (copyMonoLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().InMonochrome().Large(), (double) copyMonoLarge, ValueFiability.calculated));
			}
			if (copyColorLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().InColor().Large(), (double) copyColorLarge, ValueFiability.calculated));
			}
			if (copyBlankLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().In(ColorType.blank).Large(), (double) copyBlankLarge, ValueFiability.calculated));
			}

			if (copyTotalSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().Small(), (double) copyTotalSmall, ValueFiability.calculated));
			}
			if (copyMonoSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().InMonochrome().Small(), (double) copyMonoSmall, ValueFiability.calculated));
			}
			if (copyColorSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().InColor().Small(), (double) copyColorSmall, ValueFiability.calculated));
			}
			if (copyBlankSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Copy().In(ColorType.blank).Small(), (double) copyBlankSmall, ValueFiability.calculated));
			}

			// Fax Size totals
			if (faxTotalLarge.HasValue)
			{
				// Fax bucket totals, keyed under FaxIn.
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().Large(), (double) faxTotalLarge, ValueFiability.calculated));
			}
			if (faxMonoLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().InMonochrome().Large(), (double) faxMonoLarge, ValueFiability.calculated));
			}
			if (faxColorLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().InColor().Large(), (double) faxColorLarge, ValueFiability.calculated));
			}
			if (faxBlankLarge.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().In(ColorType.blank).Large(), (double) faxBlankLarge, ValueFiability.calculated));
			}

			if (faxTotalSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().Small(), (double) faxTotalSmall, ValueFiability.calculated));
			}
			if (faxMonoSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().InMonochrome().Small(), (double) faxMonoSmall, ValueFiability.calculated));
			}
			if (faxColorSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().InColor().Small(), (double) faxColorSmall, ValueFiability.calculated));
			}
			if (faxBlankSmall.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.FaxIn().In(ColorType.blank).Small(), (double) faxBlankSmall, ValueFiability.calculated));
			}

			// Overall figures are the large bucket plus the small bucket, using the CounterValue +
			// operator. Example: grandTotalLarge 40 and grandTotalSmall 126 give grandTotal 166.
			CounterValue grandTotal = grandTotalLarge + grandTotalSmall;
			CounterValue grandMono = grandMonoLarge + grandMonoSmall;
			CounterValue grandColor = grandColorLarge + grandColorSmall;
			CounterValue grandBlank = grandBlankLarge + grandBlankSmall;

			// Emitted last, and only when the combined value has a value.
			if (grandTotal.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total(), (double) grandTotal, ValueFiability.calculated));
			}
			if (grandMono.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().InMonochrome(), (double) grandMono, ValueFiability.calculated));
			}
			if (grandColor.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().InColor(), (double) grandColor, ValueFiability.calculated));
			}
			if (grandBlank.HasValue)
			{
				oldCounters.Add(new Counter(CounterKey.Pages.Total().In(ColorType.blank), (double) grandBlank, ValueFiability.calculated));
			}

			// Holds, in order: operation totals, per-size counters, large/small bucket totals and
			// overall totals.
			return oldCounters;
		}
	}
}

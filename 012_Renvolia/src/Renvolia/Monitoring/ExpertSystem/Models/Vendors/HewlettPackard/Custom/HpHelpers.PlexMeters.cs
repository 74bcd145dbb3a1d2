/*
 * Turns per-HP-media-size print meters into a flat list of Counter records keyed by sheet count,
 * plex mode, color type and page size. Each input entry holds three CounterValues parts, used as
 * simplex, duplex and dimplex. Each HP size is converted to a MediaSize, and entries that convert
 * to the same MediaSize are summed into one merged record. While merging, every entry is also
 * added to running sums split by IsLargeFormat. The merged records then give device-sourced
 * counters per legacy page size, and the running sums give calculated counters for large, small
 * and overall totals.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom
{
	using System;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using System.Collections.Generic;

    public static partial class HpHelpers
    {
        /// <summary>
        /// Returns counters in three blocks: per-size counters marked fromDevice, then large and
        /// small aggregates, then overall totals, both marked calculated. In every total built
        /// here, the total is simplex plus duplex only. Dimplex values get their own counters and
        /// are never added into a total.
        /// </summary>
        public static List<Counter> ConvertPrintMetersToBravevoCounters(Dictionary<HpMediaSize, (CounterValues, CounterValues, CounterValues)> counters)
        {
            // The capacity is only a starting size. Each media size can add up to sixteen counters
            // and the aggregates add more, so the list grows as needed.
            var bravevoCounters = new List<Counter>(counters.Count);

            // Keyed by the converted MediaSize rather than the HP size, so HP sizes that convert
            // to the same MediaSize share one merged record.
            var sizesAndPlexCounters = new Dictionary<MediaSize, HpPrintMeterSimplexAndDuplexAndDimplexMerged>(counters.Count);

            // Thirty-two running sums, all starting at CounterValue.None. There is a large set and
            // a small set. Each set has an all-plex group (simplex plus duplex) and a simplex, a
            // duplex and a dimplex group, each holding total, mono, color and blank. They are fed
            // in the first loop and emitted after both loops, each behind its own HasValue check.
            CounterValue globalLargePrintsTotal = CounterValue.None;
            CounterValue globalLargePrintsMono = CounterValue.None;
            CounterValue globalLargePrintsColor = CounterValue.None;
            CounterValue globalLargePrintsBlank = CounterValue.None;

            // Large-format simplex sums, fed from Item1 alone.
            CounterValue globalLargeSimplexPrintsTotal = CounterValue.None;
            CounterValue globalLargeSimplexPrintsMono = CounterValue.None;
            CounterValue globalLargeSimplexPrintsColor = CounterValue.None;
            CounterValue globalLargeSimplexPrintsBlank = CounterValue.None;

            CounterValue globalLargeDuplexPrintsTotal = CounterValue.None;
            CounterValue globalLargeDuplexPrintsMono = CounterValue.None;
            CounterValue globalLargeDuplexPrintsColor = CounterValue.None;
            CounterValue globalLargeDuplexPrintsBlank = CounterValue.None;

            // Large-format dimplex sums, fed from Item3 and kept apart; no dimplex value flows
            // into the all-plex sums above.
            CounterValue globalLargeDimplexPrintsTotal = CounterValue.None;
            CounterValue globalLargeDimplexPrintsMono = CounterValue.None;
            CounterValue globalLargeDimplexPrintsColor = CounterValue.None;
            CounterValue globalLargeDimplexPrintsBlank = CounterValue.None;

            // The small set mirrors the large set field for field and is fed for every entry whose
            // converted size is not large format.
            CounterValue globalSmallPrintsTotal = CounterValue.None;
            CounterValue globalSmallPrintsMono = CounterValue.None;
            CounterValue globalSmallPrintsColor = CounterValue.None;
            CounterValue globalSmallPrintsBlank = CounterValue.None;

            CounterValue globalSmallSimplexPrintsTotal = CounterValue.None;
            CounterValue globalSmallSimplexPrintsMono = CounterValue.None;
            CounterValue globalSmallSimplexPrintsColor = CounterValue.None;
            CounterValue globalSmallSimplexPrintsBlank = CounterValue.None;

            CounterValue globalSmallDuplexPrintsTotal = CounterValue.None;
            CounterValue globalSmallDuplexPrintsMono = CounterValue.None;
            CounterValue globalSmallDuplexPrintsColor = CounterValue.None;
            CounterValue globalSmallDuplexPrintsBlank = CounterValue.None;

            CounterValue globalSmallDimplexPrintsTotal = CounterValue.None;
            CounterValue globalSmallDimplexPrintsMono = CounterValue.None;
            CounterValue globalSmallDimplexPrintsColor = CounterValue.None;
            CounterValue globalSmallDimplexPrintsBlank = CounterValue.None;

            // Each iteration does two independent things with the same entry. It merges the entry
            // into the per-MediaSize record and adds it to the large or small running sums. Both
            // steps read only the entry and its converted size, so their order within the body
            // does not affect the result.
            foreach (KeyValuePair<HpMediaSize, (CounterValues, CounterValues, CounterValues)> all in counters)
            {
                // Both the per-size merge and the large/small split follow this converted size;
                // the HP key is not read again.
                MediaSize mediaSize = ConvertHpMediaSizeToBravevoMediaSize(all.Key);

                // ContainsKey chooses between adding into the stored record and creating a new
                // one. In the first case the merged record is replaced as a whole rather than
                // updated field by field.
                if (sizesAndPlexCounters.ContainsKey(mediaSize))
                {
                    // Builds a replacement record from the stored one plus this entry. Every read
                    // of the stored entry happens inside the initializer, before the indexer
                    // stores the result, so all sums use the previous values. Example, with all
                    // values present: stored Simplex.Total 10, Duplex.Total 4, Total.Total 14; an
                    // entry with simplex 5, duplex 1, dimplex 2 gives Simplex 15, Duplex 5,
                    // Dimplex raised by 2, and Total 14 + (5 + 1) = 20.
                    sizesAndPlexCounters[mediaSize] = new HpPrintMeterSimplexAndDuplexAndDimplexMerged
                    {
                        Simplex = new CounterValues
                        {
                            Total = sizesAndPlexCounters[mediaSize].Simplex.Total + all.Value.Item1.Total, 
                            Mono = sizesAndPlexCounters[mediaSize].Simplex.Mono + all.Value.Item1.Mono, 
                            Color = sizesAndPlexCounters[mediaSize].Simplex.Color + all.Value.Item1.Color, 
                            Blank = sizesAndPlexCounters[mediaSize].Simplex.Blank + all.Value.Item1.Blank
                        }, 
                        Duplex = new CounterValues
                        {
                            Total = sizesAndPlexCounters[mediaSize].Duplex.Total + all.Value.Item2.Total, 
                            Mono = sizesAndPlexCounters[mediaSize].Duplex.Mono + all.Value.Item2.Mono, 
                            Color = sizesAndPlexCounters[mediaSize].Duplex.Color + all.Value.Item2.Color, 
                            Blank = sizesAndPlexCounters[mediaSize].Duplex.Blank + all.Value.Item2.Blank
                        }, 
                        Dimplex = new CounterValues
                        {
                            Total = sizesAndPlexCounters[mediaSize].Dimplex.Total + all.Value.Item3.Total, 
                            Mono = sizesAndPlexCounters[mediaSize].Dimplex.Mono + all.Value.Item3.Mono, 
                            Color = sizesAndPlexCounters[mediaSize].Dimplex.Color + all.Value.Item3.Color, 
                            Blank = sizesAndPlexCounters[mediaSize].Dimplex.Blank + all.Value.Item3.Blank
                        }, 
                        Total = new CounterValues
                        {
                            Total = sizesAndPlexCounters[mediaSize].Total.Total + (all.Value.Item1.Total + all.Value.Item2.Total), 
                            Mono = sizesAndPlexCounters[mediaSize].Total.Mono + (all.Value.Item1.Mono + all.Value.Item2.Mono), 
                            Color = sizesAndPlexCounters[mediaSize].Total.Color + (all.Value.Item1.Color + all.Value.Item2.Color), 
                            Blank = sizesAndPlexCounters[mediaSize].Total.Blank + (all.Value.Item1.Blank + all.Value.Item2.Blank)
                        }
                    };
                }
                else
                {
                    // First entry for this MediaSize. The three plex groups copy the tuple parts,
                    // and Total is simplex plus duplex per field. For example, simplex Mono 7 and
                    // duplex Mono 3 give Total.Mono 10. Dimplex is left out of Total, as in the
                    // merge branch.
                    sizesAndPlexCounters.Add(mediaSize, new HpPrintMeterSimplexAndDuplexAndDimplexMerged
                    {
                        Simplex = new CounterValues
                        {
                            Blank = all.Value.Item1.Blank, 
                            Mono = all.Value.Item1.Mono, 
                            Color = all.Value.Item1.Color, 
                            Total = all.Value.Item1.Total
                        }, 
                        Duplex = new CounterValues
                        {
                            Blank = all.Value.Item2.Blank, 
                            Mono = all.Value.Item2.Mono, 
                            Color = all.Value.Item2.Color, 
                            Total = all.Value.Item2.Total
                        }, 
                        Dimplex = new CounterValues
                        {
                            Blank = all.Value.Item3.Blank, 
                            Mono = all.Value.Item3.Mono, 
                            Color = all.Value.Item3.Color, 
                            Total = all.Value.Item3.Total
                        }, 
                        Total = new CounterValues
                        {
                            Blank = all.Value.Item1.Blank + all.Value.Item2.Blank, 
                            Mono = all.Value.Item1.Mono + all.Value.Item2.Mono, 
                            Color = all.Value.Item1.Color + all.Value.Item2.Color, 
                            Total = all.Value.Item1.Total + all.Value.Item2.Total
                        }
                    });
                }

                // The converted MediaSize's IsLargeFormat flag decides which set of sums the entry
                // feeds, so each entry lands in exactly one of the two sets.
                if (mediaSize.IsLargeFormat)
                {
                    // The all-plex large sums add simplex plus duplex, built the same way as the
                    // per-size Total record.
                    globalLargePrintsTotal = globalLargePrintsTotal + (all.Value.Item1.Total + all.Value.Item2.Total);
                    globalLargePrintsMono = globalLargePrintsMono + (all.Value.Item1.Mono + all.Value.Item2.Mono);
                    globalLargePrintsColor = globalLargePrintsColor + (all.Value.Item1.Color + all.Value.Item2.Color);
                    globalLargePrintsBlank = globalLargePrintsBlank + (all.Value.Item1.Blank + all.Value.Item2.Blank);
                    // Each per-plex large sum takes one tuple part on its own: Item1 into simplex,
                    // Item2 into duplex, Item3 into dimplex.
                    globalLargeSimplexPrintsTotal = globalLargeSimplexPrintsTotal + all.Value.Item1.Total;
                    globalLargeSimplexPrintsMono = globalLargeSimplexPrintsMono + all.Value.Item1.Mono;
                    globalLargeSimplexPrintsColor = globalLargeSimplexPrintsColor + all.Value.Item1.Color;
                    globalLargeSimplexPrintsBlank = globalLargeSimplexPrintsBlank + all.Value.Item1.Blank;
                    globalLargeDuplexPrintsTotal = globalLargeDuplexPrintsTotal + all.Value.Item2.Total;
                    globalLargeDuplexPrintsMono = globalLargeDuplexPrintsMono + all.Value.Item2.Mono;
                    globalLargeDuplexPrintsColor = globalLargeDuplexPrintsColor + all.Value.Item2.Color;
                    globalLargeDuplexPrintsBlank = globalLargeDuplexPrintsBlank + all.Value.Item2.Blank;
                    globalLargeDimplexPrintsTotal = globalLargeDimplexPrintsTotal + all.Value.Item3.Total;
                    globalLargeDimplexPrintsMono = globalLargeDimplexPrintsMono + all.Value.Item3.Mono;
                    globalLargeDimplexPrintsColor = globalLargeDimplexPrintsColor + all.Value.Item3.Color;
                    globalLargeDimplexPrintsBlank = globalLargeDimplexPrintsBlank + all.Value.Item3.Blank;
                }
                else
                {
                    // Same arithmetic as the large branch, applied to the small set.
                    globalSmallPrintsTotal = globalSmallPrintsTotal + (all.Value.Item1.Total + all.Value.Item2.Total);
                    globalSmallPrintsMono = globalSmallPrintsMono + (all.Value.Item1.Mono + all.Value.Item2.Mono);
                    globalSmallPrintsColor = globalSmallPrintsColor + (all.Value.Item1.Color + all.Value.Item2.Color);
                    globalSmallPrintsBlank = globalSmallPrintsBlank + (all.Value.Item1.Blank + all.Value.Item2.Blank);

                    globalSmallSimplexPrintsTotal = globalSmallSimplexPrintsTotal + all.Value.Item1.Total;
                    globalSmallSimplexPrintsMono = globalSmallSimplexPrintsMono + all.Value.Item1.Mono;
                    globalSmallSimplexPrintsColor = globalSmallSimplexPrintsColor + all.Value.Item1.Color;
                    globalSmallSimplexPrintsBlank = globalSmallSimplexPrintsBlank + all.Value.Item1.Blank;
                    globalSmallDuplexPrintsTotal = globalSmallDuplexPrintsTotal + all.Value.Item2.Total;
                    globalSmallDuplexPrintsMono = globalSmallDuplexPrintsMono + all.Value.Item2.Mono;
                    globalSmallDuplexPrintsColor = globalSmallDuplexPrintsColor + all.Value.Item2.Color;
                    globalSmallDuplexPrintsBlank = globalSmallDuplexPrintsBlank + all.Value.Item2.Blank;
                    globalSmallDimplexPrintsTotal = globalSmallDimplexPrintsTotal + all.Value.Item3.Total;
                    globalSmallDimplexPrintsMono = globalSmallDimplexPrintsMono + all.Value.Item3.Mono;
                    globalSmallDimplexPrintsColor = globalSmallDimplexPrintsColor + all.Value.Item3.Color;
                    globalSmallDimplexPrintsBlank = globalSmallDimplexPrintsBlank + all.Value.Item3.Blank;
                }
            }

            // Second pass. It runs only after every input entry is merged, so each MediaSize
            // yields one set of counters even when several HP sizes fed it.
            foreach (KeyValuePair<MediaSize, HpPrintMeterSimplexAndDuplexAndDimplexMerged> mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged in sizesAndPlexCounters)
            {
                // Counters are keyed by the legacy PageSize derived from the MediaSize code, not
                // by the MediaSize itself.
                PageSize legacyPageSize = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Key.Code);

                // Each of the four groups is checked on its own. A group whose HasValue is false
                // adds nothing. A group that passes always adds four counters (blank, mono, color
                // and total), and any missing part is written as zero through GetValueOrZero.
                if (mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Total.HasValue)
                {
                    // This is the simplex plus duplex sum built while merging, so dimplex sheets
                    // are not part of it.
                    var total = mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Total;

                    // The Total group's keys carry no plex mode, only Total(), the color qualifier
                    // and the page size.
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.Total().In(ColorType.blank).In(legacyPageSize), total.Blank.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.Total().InMonochrome().In(legacyPageSize), total.Mono.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.Total().InColor().In(legacyPageSize), total.Color.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.Total().In(legacyPageSize), total.Total.GetValueOrZero(), ValueFiability.fromDevice));
                }

                if (mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Simplex.HasValue)
                {
                    var simplex = mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Simplex;

                    // Simplex counters come straight from the merged Item1 sums, in blank, mono,
                    // color, total order like every group.
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InSimplex().In(ColorType.blank).In(legacyPageSize), simplex.Blank.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InSimplex().InMonochrome().In(legacyPageSize), simplex.Mono.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InSimplex().InColor().In(legacyPageSize), simplex.Color.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InSimplex().In(legacyPageSize), simplex.Total.GetValueOrZero(), ValueFiability.fromDevice));
                }

                // Duplex counters come from the merged Item2 sums.
                if (mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Duplex.HasValue)
                {
                    var duplex = mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Duplex;

                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InDuplex().In(ColorType.blank).In(legacyPageSize), duplex.Blank.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InDuplex().InMonochrome().In(legacyPageSize), duplex.Mono.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InDuplex().InColor().In(legacyPageSize), duplex.Color.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.InDuplex().In(legacyPageSize), duplex.Total.GetValueOrZero(), ValueFiability.fromDevice));
                }

                // Dimplex counters come from the merged Item3 sums.
                if (mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Dimplex.HasValue)
                {
                    var dimplex = mediaSizeAndHpPrintMeterSimplexAndDuplexAndDimplexMerged.Value.Dimplex;

                    // The plex mode is given as In(DuplexMode.dimplex), where the other groups use
                    // InSimplex or InDuplex.
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.In(DuplexMode.dimplex).In(ColorType.blank).In(legacyPageSize), dimplex.Blank.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.In(DuplexMode.dimplex).InMonochrome().In(legacyPageSize), dimplex.Mono.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.In(DuplexMode.dimplex).InColor().In(legacyPageSize), dimplex.Color.GetValueOrZero(), ValueFiability.fromDevice));
                    bravevoCounters.Add(new Counter(CounterKey.Sheets.In(DuplexMode.dimplex).In(legacyPageSize), dimplex.Total.GetValueOrZero(), ValueFiability.fromDevice));
                }
            }

            // From here on the counters are aggregates across sizes. They carry
            // ValueFiability.calculated and no page size, only Large() or Small(). The explicit
            // double conversion is reached only after HasValue is true for that sum.
            if (globalLargePrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Large(), value: (double)globalLargePrintsTotal, ValueFiability.calculated));
            
            if (globalLargePrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InMonochrome().Large(), value: (double)globalLargePrintsMono, ValueFiability.calculated));
            
            if (globalLargePrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InColor().Large(), value: (double)globalLargePrintsColor, ValueFiability.calculated));
            
            if (globalLargePrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(ColorType.blank).Large(), value: (double)globalLargePrintsBlank, ValueFiability.calculated));

            // Small-format all-plex counters, in the same total, mono, color, blank order as the
            // large ones.
            if (globalSmallPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Small(), value: (double)globalSmallPrintsTotal, ValueFiability.calculated));
            
            if (globalSmallPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InMonochrome().Small(), value: (double)globalSmallPrintsMono, ValueFiability.calculated));
            
            if (globalSmallPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InColor().Small(), value: (double)globalSmallPrintsColor, ValueFiability.calculated));
            
            if (globalSmallPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(ColorType.blank).Small(), value: (double)globalSmallPrintsBlank, ValueFiability.calculated));
            
            // Per-plex aggregates follow: simplex, then duplex, then dimplex. Each comes as large
            // then small, in total, mono, color, blank order.
            if (globalLargeSimplexPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().Large(), value: (double)globalLargeSimplexPrintsTotal, ValueFiability.calculated));
            
            if (globalLargeSimplexPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().InMonochrome().Large(), value: (double)globalLargeSimplexPrintsMono, ValueFiability.calculated));
            
            if (globalLargeSimplexPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().InColor().Large(), value: (double)globalLargeSimplexPrintsColor, ValueFiability.calculated));
            
            if (globalLargeSimplexPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().In(ColorType.blank).Large(), value: (double)globalLargeSimplexPrintsBlank, ValueFiability.calculated));
            
            if (globalSmallSimplexPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().Small(), value: (double)globalSmallSimplexPrintsTotal, ValueFiability.calculated));
            
            if (globalSmallSimplexPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().InMonochrome().Small(), value: (double)globalSmallSimplexPrintsMono, ValueFiability.calculated));
            
            if (globalSmallSimplexPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().InColor().Small(), value: (double)globalSmallSimplexPrintsColor, ValueFiability.calculated));
            
            if (globalSmallSimplexPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InSimplex().In(ColorType.blank).Small(), value: (double)globalSmallSimplexPrintsBlank, ValueFiability.calculated));
            
            // Duplex aggregates read only the Item2-fed sums.
            if (globalLargeDuplexPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().Large(), value: (double)globalLargeDuplexPrintsTotal, ValueFiability.calculated));
            
            if (globalLargeDuplexPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().InMonochrome().Large(), value: (double)globalLargeDuplexPrintsMono, ValueFiability.calculated));
            
            if (globalLargeDuplexPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().InColor().Large(), value: (double)globalLargeDuplexPrintsColor, ValueFiability.calculated));
            
            if (globalLargeDuplexPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().In(ColorType.blank).Large(), value: (double)globalLargeDuplexPrintsBlank, ValueFiability.calculated));
            
            if (globalSmallDuplexPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().Small(), value: (double)globalSmallDuplexPrintsTotal, ValueFiability.calculated));
            
            if (globalSmallDuplexPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().InMonochrome().Small(), value: (double)globalSmallDuplexPrintsMono, ValueFiability.calculated));
            
            if (globalSmallDuplexPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().InColor().Small(), value: (double)globalSmallDuplexPrintsColor, ValueFiability.calculated));
            
            if (globalSmallDuplexPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.InDuplex().In(ColorType.blank).Small(), value: (double)globalSmallDuplexPrintsBlank, ValueFiability.calculated));
            
            // Dimplex aggregates are emitted from their own sums only, since dimplex never entered
            // the all-plex sums.
            if (globalLargeDimplexPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).Large(), value: (double)globalLargeDimplexPrintsTotal, ValueFiability.calculated));
            
            if (globalLargeDimplexPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).InMonochrome().Large(), value: (double)globalLargeDimplexPrintsMono, ValueFiability.calculated));
            
            if (globalLargeDimplexPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).InColor().Large(), value: (double)globalLargeDimplexPrintsColor, ValueFiability.calculated));
            
            if (globalLargeDimplexPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).In(ColorType.blank).Large(), value: (double)globalLargeDimplexPrintsBlank, ValueFiability.calculated));
            
            if (globalSmallDimplexPrintsTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).Small(), value: (double)globalSmallDimplexPrintsTotal, ValueFiability.calculated));
            
            if (globalSmallDimplexPrintsMono.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).InMonochrome().Small(), value: (double)globalSmallDimplexPrintsMono, ValueFiability.calculated));
            
            if (globalSmallDimplexPrintsColor.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).InColor().Small(), value: (double)globalSmallDimplexPrintsColor, ValueFiability.calculated));
            
            if (globalSmallDimplexPrintsBlank.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.In(DuplexMode.dimplex).In(ColorType.blank).Small(), value: (double)globalSmallDimplexPrintsBlank, ValueFiability.calculated));

            // These four combine the large and small all-plex sums, so together they cover every
            // size. For example, a large total of 120 and a small total of 480 give an overall
            // Sheets.Total() of 600. Like the per-size Total, they count simplex plus duplex only.
            var globalSmallTotal = globalLargePrintsTotal + globalSmallPrintsTotal;
            var globalSmallMonoTotal = globalLargePrintsMono + globalSmallPrintsMono;
            var globalSmallColorTotal = globalLargePrintsColor + globalSmallPrintsColor;
            var globalSmallBlankTotal = globalLargePrintsBlank + globalSmallPrintsBlank;

            // The overall counters have neither a page size nor a Large or Small qualifier. Each
            // is added only when its combined sum has a value.
            if (globalSmallTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Total(), value: (double)globalSmallTotal, ValueFiability.calculated));

            if (globalSmallMonoTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Total().InMonochrome(), value: (double)globalSmallMonoTotal, ValueFiability.calculated));

            if (globalSmallColorTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Total().InColor(), value: (double)globalSmallColorTotal, ValueFiability.calculated));

            if (globalSmallBlankTotal.HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Total().In(ColorType.blank), value: (double)globalSmallBlankTotal, ValueFiability.calculated));

            // The overall duplex and simplex totals are likewise added only when their sums
            // have a value.
            if ((globalLargeDuplexPrintsTotal + globalSmallDuplexPrintsTotal).HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Total().InDuplex(), value: (double)(globalLargeDuplexPrintsTotal + globalSmallDuplexPrintsTotal), ValueFiability.calculated));

            // Overall simplex mirrors the duplex line above: the large plus small simplex totals,
            // under Total().InSimplex().
            if ((globalLargeSimplexPrintsTotal + globalSmallSimplexPrintsTotal).HasValue) bravevoCounters.Add(new(key: CounterKey.Sheets.Total().InSimplex(), value: (double)(globalLargeSimplexPrintsTotal + globalSmallSimplexPrintsTotal), ValueFiability.calculated));

            // The per-size fromDevice counters come first in the list, then the calculated
            // aggregates. Each call returns a newly built list.
            return bravevoCounters;
        }
    }
}

/*
 * Merges FutureSmart print, copy, fax and total impression meters, each reported per media size,
 * into one HpPrintMeterMerged entry per media size, then checks each entry's categories.
 * HandleFutureSmartCounters builds the merged list by walking the four input lists in a fixed
 * order. For each row it fills the Print, Copy, Fax or Total slot of the entry whose HpMediaSize
 * matches, or appends a new entry. CheckFutureSmartCountersCoherence takes that list and runs
 * CommonHelpers.TryFixTotalMonoColorCounters on each present print, copy and fax slot. It then
 * fills a missing Total slot from their sums, mutating the entries the first method returned.
 */
using System.Collections.Generic;
using System.Linq;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.JamCounters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Rules;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
public static partial class HpHelpers
{
    /// <summary>
    /// Returns null only when all four lists are null or empty; otherwise the returned list is
    /// non-empty. Each entry has a unique HpMediaSize, because an entry is only appended when no
    /// existing one matches, which is what lets Single below find exactly one. Example: print rows
    /// for A4, copy rows for A4 and fax rows for Letter give two entries: A4 with Print and Copy
    /// set, and Letter with Fax set.
    /// </summary>
    public static List<HpPrintMeterMerged>? HandleFutureSmartCounters(List<HpPrintMeterImpressionCount>? printCounters,
         List<HpPrintMeterImpressionCopyCount>? copyCounters,
         List<HpPrintMeterImpressionFaxCount>? faxCounters,
         List<HpPrintMeterImpressionTotalCount>? totalCounters)
    {
        if ((printCounters == null || printCounters.Count == 0)
            && (copyCounters == null || copyCounters.Count == 0)
            && (faxCounters == null || faxCounters.Count == 0)
            && (totalCounters == null || totalCounters.Count == 0))
        {
            return null;
        }

        var counters = new List<HpPrintMeterMerged>();

        if (printCounters != null && printCounters.Count > 0)
        {
            foreach (var printCounter in printCounters)
            {
                // If the same media size appears twice in one list, the later row replaces the
                // slot set by the earlier one rather than adding to it.
                if (counters.Any(x => x.HpMediaSize == printCounter.MediaSize))
                {
                    var c = counters.Single(x => x.HpMediaSize == printCounter.MediaSize);

                     c.Print = new CounterValues()
                          {
                              Total = new(printCounter.Total),
                              Color = new(printCounter.Color),
                              Mono = new(printCounter.Monochrome),
                              Blank = new(printCounter.Blank)
                          };
                }
                else
                {
                    // Only the Print slot is set on a new entry; the later loops may fill its
                    // other slots when they meet the same media size.
                    counters.Add(new HpPrintMeterMerged
                    {
                        HpMediaSize = printCounter.MediaSize,
                        Print = new CounterValues()
                        {
                            Total = new(printCounter.Total),
                            Color = new(printCounter.Color),
                            Mono = new(printCounter.Monochrome),
                            Blank = new(printCounter.Blank)
                        }
                    });
                }
            }
        }

        if (copyCounters != null && copyCounters.Count > 0)
        {
            foreach (var copyCounter in copyCounters)
            {
                if (counters.Any(x => x.HpMediaSize == copyCounter.MediaSize))
                {
                    var c = counters.Single(x => x.HpMediaSize == copyCounter.MediaSize);
                    // Copy rows only touch the Copy slot, so print values already merged for this
                    // size stay as they were.
                    c.Copy = new CounterValues()
                        {
                            Total = new(copyCounter.Total),
                            Color = new(copyCounter.Color),
                            Mono = new(copyCounter.Monochrome),
                            Blank = new(copyCounter.Blank)
                        };
                }
                else
                {
                    counters.Add(new HpPrintMeterMerged
                    {
                        HpMediaSize = copyCounter.MediaSize,
                        Copy = new CounterValues()
                        {
                            Total = new(copyCounter.Total),
                            Color = new(copyCounter.Color),
                            Mono = new(copyCounter.Monochrome),
                            Blank = new(copyCounter.Blank)
                        }
                    });
                }
            }
        }

        if (faxCounters != null && faxCounters.Count > 0)
        {
            foreach (var faxCounter in faxCounters)
            {
                if (counters.Any(x => x.HpMediaSize == faxCounter.MediaSize))
                {
                    var c = counters.Single(x => x.HpMediaSize == faxCounter.MediaSize);

                    // Fax rows fill only the Fax slot, merging into entries created by print or
                    // copy rows of the same size.
                    c.Fax = new CounterValues()
                            {
                                Total = new(faxCounter.Total),
                                Color = new(faxCounter.Color),
                                Mono = new(faxCounter.Monochrome),
                                Blank = new(faxCounter.Blank)
                            };
                }
                else
                {
                    counters.Add(new HpPrintMeterMerged
                    {
                        HpMediaSize = faxCounter.MediaSize,
                        Fax = new CounterValues()
                        {
                            Total = new(faxCounter.Total),
                            Color = new(faxCounter.Color),
                            Mono = new(faxCounter.Monochrome),
                            Blank = new(faxCounter.Blank)
                        }
                    });
                }
            }
        }

        // Total rows are stored as reported and are not compared here with the other categories of
        // the same size.
        if (totalCounters != null && totalCounters.Count > 0)
        {
            foreach (var totalCounter in totalCounters)
            {
                if (counters.Any(x => x.HpMediaSize == totalCounter.MediaSize))
                {
                    var c = counters.Single(x => x.HpMediaSize == totalCounter.MediaSize);
                    c.Total = new CounterValues()
                    {
                        Total = new(totalCounter.Total),
                        Color = new(totalCounter.Color),
                        Mono = new(totalCounter.Monochrome),
                        Blank = new(totalCounter.Blank)
                    };
                }
                else
                {
                    counters.Add(new HpPrintMeterMerged
                    {
                        HpMediaSize = totalCounter.MediaSize,
                        Total = new CounterValues()
                        {
                            Total = new(totalCounter.Total),
                            Color = new(totalCounter.Color),
                            Mono = new(totalCounter.Monochrome),
                            Blank = new(totalCounter.Blank)
                        }
                    });
                }
            }
        }

        return counters;
    }

    /// <summary>
    /// Mutates the given entries in place; counters must not be null, and an empty list does
    /// nothing.
    /// </summary>
    public static void CheckFutureSmartCountersCoherence(List<HpPrintMeterMerged> counters, bool isColorCapable)
    {
        foreach (var counter in counters)
        {
            // The sums start from CounterValue.None and grow with CounterValue's + operator, and
            // only categories whose HasValue is true add to them.
            var calcTotal = CounterValue.None;
            var calcMono = CounterValue.None;
            var calcColor = CounterValue.None;

            if (counter.Print.HasValue)
            {
                // The helper runs on a category before that category's values are added to the
                // sums, with isColorCapable passed through unchanged.
                CommonHelpers.TryFixTotalMonoColorCounters(counter.Print.Total, counter.Print.Mono, counter.Print.Color, isColorCapable);
                calcTotal += counter.Print.Total;
                calcMono += counter.Print.Mono;
                calcColor += counter.Print.Color;
            }

            if (counter.Copy.HasValue)
            {
                CommonHelpers.TryFixTotalMonoColorCounters(counter.Copy.Total, counter.Copy.Mono, counter.Copy.Color, isColorCapable);
                calcTotal += counter.Copy.Total;
                calcMono += counter.Copy.Mono;
                calcColor += counter.Copy.Color;
            }
            if (counter.Fax.HasValue)
            {
                CommonHelpers.TryFixTotalMonoColorCounters(counter.Fax.Total, counter.Fax.Mono, counter.Fax.Color, isColorCapable);
                calcTotal += counter.Fax.Total;
                calcMono += counter.Fax.Mono;
                calcColor += counter.Fax.Color;
            }
            // A Total slot that already has a value is kept as it is; only a missing one is
            // derived from the sums. Blank is not summed, so a derived Total leaves Blank at its
            // default.
            if (!counter.Total.HasValue)
            {
                counter.Total = new()
                {
                    Total = calcTotal, Mono = calcMono, Color = calcColor
                };
            }
            
        }
    }
}

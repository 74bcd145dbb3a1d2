using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Monitoring.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP;
using Renvolia.Monitoring.ExpertSystem.Rules;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom
{
	/// <summary>
	/// Provides static methods for parsing and filtering Kyocera models' data
	/// from <see cref="BaseKyocera"/> subclasses.
	/// </summary>
	public static class KyoceraHelpers
    {
        /// <summary>
        /// Maps a Kyocera media-size label to an entry of CommonHelpers.KnownMediaPerSize, falling
        /// back to the Unknown entry for any label it does not list.
        /// </summary>
        public static MediaSize ConvertKyoceraLabelToBravevoMediaSize(string kyoceraMediaSize)
        {
            // Labels must match exactly, since a string switch is case-sensitive; a null label
            // also lands in the default branch.
            switch (kyoceraMediaSize)
            {
                case "A3":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3];
                case "A4":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
                case "A5":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];
                case "B4":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B4];
                case "B5":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B5];
                // Folio and Statement have no same-named codes, so they map to NA_FOOLSCAP and
                // NA_HALF_LETTER.
                case "Folio":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_FOOLSCAP];
                case "Ledger":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER];
                case "Legal":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEGAL];
                case "Letter":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];
                case "Statement":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
                // Other, Other1 and Other2 give the same Unknown entry as the default branch, so
                // listing them changes nothing in the result.
                case "Other":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
                case "Other1":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
                case "Other2":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
                // Each banner label maps to a fixed-dimension code instead of Unknown, so its size
                // survives the conversion.
                case "Banner1":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_495X297];
                case "Banner2":
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_1189X297];
                default:
                    return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
            }
        }

        /// <summary>
        /// Sums native MFP counters into five merged counters in the tuple order (print, copy,
        /// scan, faxIn, faxOut). All five lists must be non-null, because their Count is read
        /// directly. Entries whose CounterItem is null or not above zero are skipped throughout.
        /// Example: totalCounters with Printer 100 and Copier 40, plus color-mode entries Printer
        /// Monochrome 70 and Printer FullColor 30, give print Total 100, Monochrome 70, FullColor
        /// 30, Color None and copy Total 40.
        /// </summary>
        public static (KyoceraMergedCounter print, KyoceraMergedCounter copy, KyoceraMergedCounter scan, KyoceraMergedCounter faxIn, KyoceraMergedCounter faxOut) MergeMfpCounters(
            List<KyoceraMFPCounter> totalCounters,
            List<KyoceraMFPColorModeCounter> colorAndMonoCounters,
            List<KyoceraMFPScanCounter> scanCounters,
            List<KyoceraMFPScanOtherCounter> scanOtherCounters,
            List<KyoceraMfpFaxCounter> faxCounters)
        {

            // Every accumulator starts at CounterValue.None, so a function or color mode with no
            // matching input stays None rather than zero in the returned counters.
            CounterValue mfpConvPrintsTotalMono = CounterValue.None,
                         mfpConvPrintsTotalColor = CounterValue.None,
                         mfpConvPrintsTotalMonoColor = CounterValue.None,
                         mfpConvPrintsTotalFullColor = CounterValue.None,
                         mfpConvPrintsTotal = CounterValue.None,
                         mfpCopyTotalMono = CounterValue.None,
                         mfpCopyTotalColor = CounterValue.None,
                         mfpCopyTotalMonoColor = CounterValue.None,
                         mfpCopyTotalFullColor = CounterValue.None,
                         mfpCopyTotal = CounterValue.None,
                         mfpConvScanTotal = CounterValue.None,
                         mfpConvTotalMono = CounterValue.None,
                         mfpConvTotal = CounterValue.None,
                         mfpFaxTotal = CounterValue.None,
                         mfpConvToTotal = CounterValue.None;

            if (totalCounters.Count > 0)
            {
                // Per-function grand totals: each positive entry adds to the total of its
                // FunctionMode, and modes other than Printer, Copier and Fax are ignored.
                foreach (var mergedCounter in totalCounters)
                {
                    if (mergedCounter.CounterItem > 0)
                    {
                        switch (mergedCounter.FunctionMode)
                        {
                            // Prints from the kmHostedNetPrinterIRE22_5Printer Character List
                            case KyoceraFunction.Printer:
                                mfpConvPrintsTotal += mergedCounter.CounterItem.Value;
                                break;

                            // Prints from the kmMFP Character list
                            case KyoceraFunction.Copier:
                                mfpCopyTotal += mergedCounter.CounterItem.Value;
                                break;
                            // This Fax-mode total becomes the Total of the fourth tuple element,
                            // and it is also checked against the faxCounters sum further down.
                            case KyoceraFunction.Fax:
                                mfpConvTotal += mergedCounter.CounterItem.Value;
                                break;
                        }
                    }
                }
            }

            // The total value can exist on the target mergedCounter or the total counterset on Convenient Reporting
            //Printer prints
            if (colorAndMonoCounters.Count > 0)
            {
                // Splits the same functions by ColorMode; these amounts fill only the Monochrome,
                // Color, MonoColor and FullColor fields and never add to the grand totals above.
                foreach (var mergedCounter in colorAndMonoCounters)
                {
                    if (mergedCounter.CounterItem > 0)
                    {
                        switch (mergedCounter.FunctionMode)
                        {
                            // Prints from the kmHostedNetPrinterIRE22_5Printer Character List
                            case KyoceraFunction.Printer:
                                switch (mergedCounter.ColorMode)
                                {
                                    case kmColorMode.Monochrome:
                                        mfpConvPrintsTotalMono += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.Color:
                                        mfpConvPrintsTotalColor += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.MonoColor:
                                        mfpConvPrintsTotalMonoColor += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.FullColor:
                                        mfpConvPrintsTotalFullColor += mergedCounter.CounterItem;
                                        break;
                                }
                                break;

                            // Prints from the kmMFP Character list
                            case KyoceraFunction.Copier:
                                switch (mergedCounter.ColorMode)
                                {
                                    case kmColorMode.Monochrome:
                                        mfpCopyTotalMono += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.Color:
                                        mfpCopyTotalColor += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.MonoColor:
                                        mfpCopyTotalMonoColor += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.FullColor:
                                        mfpCopyTotalFullColor += mergedCounter.CounterItem;
                                        break;
                                }
                                break;

                            // Rare case... KMHelpDesk
                            case KyoceraFunction.Fax:
                                // For Fax only the Monochrome amount is kept; the other color
                                // modes are skipped, so the fourth element gets no Color,
                                // MonoColor or FullColor breakdown.
                                switch (mergedCounter.ColorMode)
                                {
                                    case kmColorMode.Monochrome:
                                        mfpConvTotalMono += mergedCounter.CounterItem;
                                        break;
                                    case kmColorMode.Color:
                                    case kmColorMode.MonoColor:
                                    case kmColorMode.FullColor:
                                        //Ignored, we don't know clicks for them, so they will be ignored, only appear in total
                                        break;
                                }
                                break;
                        }
                    }
                }
            }

            // Scan counters have a special filter with non total counter values, but that can append for special values in the user card counters...
            if (scanCounters.Count > 0)
            {
                foreach (var mergedCounter in scanCounters)
                {
                    if (mergedCounter.CounterItem > 0)
                    {
                        switch (mergedCounter.FunctionMode)
                        {
                            // Printer-mode scan entries are skipped, so they never reach any scan
                            // total.
                            case KyoceraFunction.Printer:
                                //mergedCounter.CounterItem is not a total value
                                break;
                            case KyoceraFunction.Copier:
                                mfpConvScanTotal += mergedCounter.CounterItem.Value;
                                break;
                            // A Fax-mode scan entry counts twice: once in the scan total and once
                            // in the separate amount that becomes the fifth tuple element's Total.
                            case KyoceraFunction.Fax:
                                mfpConvScanTotal += mergedCounter.CounterItem.Value;
                                mfpConvToTotal += mergedCounter.CounterItem.Value;
                                break;
                        }
                    }
                }
            }

            // That's the case when we don't have MFP helpdesk for specific cases or the Convenient Reporting or hosted printer for prints.
            if (scanOtherCounters.Count > 0)
            {
                // Looking for a total scan  it's a equal count with ScanTotalOption. The send To option doesn't guaranty it's only to option...
                foreach (var mergedCounter in scanOtherCounters)
                {
                    // Only the first positive entry is added; the break ends the loop, so any
                    // later entries are never read even if they are positive.
                    if (mergedCounter.CounterItem > 0)
                    {
                        mfpConvScanTotal += mergedCounter.CounterItem.Value;
                        // This adds to the same scan total as scanCounters, so a device reporting
                        // both gets their sum.
                        break;  // We expect at most one counter in this list
                    }
                }
            }

            // Fax data
            if (faxCounters.Count > 0)
            {
                // As with scanOtherCounters, only the first positive fax entry counts; the loop
                // stops after it.
                foreach (var total in faxCounters)
                {
                    if (total.CounterItem > 0)
                    {
                        mfpFaxTotal += total.CounterItem.Value;
                        break;
                    }
                }
            }

            // The print and copy counters are the only ones with a full color breakdown; the
            // merged counters below set only Total, or Total and Monochrome.
            var mfpConvPrintsCounter = new KyoceraMergedCounter
            {
                Total = mfpConvPrintsTotal,
                Monochrome = mfpConvPrintsTotalMono,
                MonoColor = mfpConvPrintsTotalMonoColor,
                Color = mfpConvPrintsTotalColor,
                FullColor = mfpConvPrintsTotalFullColor
            };
            var mfpCopyCounter = new KyoceraMergedCounter
            {
                Total = mfpCopyTotal,
                Monochrome = mfpCopyTotalMono,
                MonoColor = mfpCopyTotalMonoColor,
                Color = mfpCopyTotalColor,
                FullColor = mfpCopyTotalFullColor
            };
            // Third tuple element (scan): its Total is the combined Copier and Fax scanCounters
            // amount plus the first positive scanOtherCounters entry.
            var mfpConvCounter = new KyoceraMergedCounter
            {
                Total = mfpConvScanTotal
            };

            // mfpFaxTotal is used only in this comparison and does not reach the returned tuple; a
            // mismatch pauses execution only when a debugger is attached and otherwise has no
            // effect.
            if (mfpConvTotal != mfpFaxTotal)
            {
                if (Debugger.IsAttached) Debugger.Break();
            }

            // Fourth tuple element (faxIn): its Total comes from the Fax entries in totalCounters
            // and its Monochrome from the Fax Monochrome color-mode entries.
            var mfpConvToCounter = new KyoceraMergedCounter()
            {
                Total = mfpConvTotal,
                Monochrome = mfpConvTotalMono
            };

            // Fifth tuple element (faxOut): its Total is the Fax-mode scanCounters amount, which
            // was also counted in the scan total.
            var mfpConvScanCounter = new KyoceraMergedCounter
            {
                Total = mfpConvToTotal
            };

            // Tuple order matters, since callers read the elements by position or by the names
            // declared in the signature.
            return (mfpConvPrintsCounter, mfpCopyCounter, mfpConvCounter, mfpConvToCounter, mfpConvScanCounter);
        }

        /// <summary>
        /// Corrects a merged counter in place and returns true if any of its Total, Monochrome or
        /// Color fields changed. MonoColor and FullColor are read but never written.
        /// </summary>
        public static bool FixMergedMfpCounter(KyoceraMergedCounter counter, bool isColorCapable)
        {
            bool fixCounters = false;

            // Fix sensed values
            if (!counter.Color.HasValue && (counter.MonoColor.HasValue || counter.FullColor.HasValue))
            {
                // Color is derived only when it is missing and at least one color-mode part is
                // present. An existing Color value is kept even if it differs from MonoColor plus
                // FullColor.
                counter.Color = counter.MonoColor + counter.FullColor;
                fixCounters = true;
            }

            // Fix values according with the sensed values (total, MonoMarks), capabilities (IsMono, IsColor)
            var fixedValues = CommonHelpers.TryFixTotalMonoColorCounters(counter.Total, counter.Monochrome, counter.Color, isColorCapable);

            // CommonHelpers.TryFixTotalMonoColorCounters returns corrected Total, Mono and Color
            // values from the current ones and the color capability. Each value is written back
            // only if it differs, so the return value reports real changes only.
            if (counter.Total != fixedValues.Total)
            {
                counter.Total = fixedValues.Total;
                fixCounters = true;
            }
            if (counter.Monochrome != fixedValues.Mono)
            {
                counter.Monochrome = fixedValues.Mono;
                fixCounters = true;
            }
            if (counter.Color != fixedValues.Color)
            {
                counter.Color = fixedValues.Color;
                fixCounters = true;
            }

            return fixCounters;
        }

        //MonoColor and full color indetification on MFP native counters is too reverted.
        //This function reorganize the indice so we can handle MFP counter in normal way.
        public static void FixMonoColorFullColorIndex(List<KyoceraMFPColorModeCounter> mfpColorModeCounters)
        {
            // Swaps color-mode labels in place on the given counters: MonoColor becomes FullColor
            // and Color becomes MonoColor, while Monochrome and FullColor entries keep their
            // labels. A null list is accepted and left alone.
            if (mfpColorModeCounters == null)
                return;

            // Lists without any MonoColor entry are treated as already in the expected layout and
            // left unchanged.
            if (mfpColorModeCounters.Any(x => x.ColorMode == kmColorMode.MonoColor) == false)
                return; // Nothing to fix

            // The two checks must stay in this order. A MonoColor entry becomes FullColor, which
            // the second check ignores. If the checks were swapped, a Color entry would become
            // MonoColor and then FullColor. The method is not idempotent: after one call, former
            // Color entries are MonoColor, so a second call would remap them again. Call it once
            // per list.
            foreach (var counter in mfpColorModeCounters)
            {
                if (counter.ColorMode == kmColorMode.MonoColor) { counter.ColorMode = kmColorMode.FullColor; }
                if (counter.ColorMode == kmColorMode.Color) { counter.ColorMode = kmColorMode.MonoColor; }
            }
        }

        /// <summary>
        /// Fills in or corrects click counters in the given list and returns that same list after
        /// changing it. New counters are marked ValueFiability.calculated, and some existing
        /// Counter objects have their Value overwritten. Each SingleOrDefault lookup throws if two
        /// counters share the same key, so every key looked up this way must appear at most once.
        /// </summary>
        internal static List<Counter> CheckCounters(List<Counter> counters, bool isColor)
        {
            var currentCopies        = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Total()));
            var currentColorCopies   = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Total().InColor()));
            var currentMonoCopies    = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Total().InMonochrome()));
            var currentLargePages    = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total().Large()));
            var currentLargeColPages = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total().Large().InColor()));
            var currentLargeMonPages = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total().Large().InMonochrome()));
            // Any large-page counter, whether total, color or mono, disables the small-page
            // fallbacks below, because those assume all pages are small.
            var currentLargePagesAvailable = (currentLargePages != null || currentLargeColPages != null || currentLargeMonPages != null);
            var currentSmallPages    = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total().Small()));
            var currentSmallColPages = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total().Small().InColor()));
            var currentSmallMonPages = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Pages.Total().Small().InMonochrome()));

            var currentColorClicksLowCoverage      = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Total().InColor(Coverage.lowCoverage   )));
            var currentColorClicksMiddleCoverage   = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Total().InColor(Coverage.middleCoverage)));
            var currentColorClicksHighCoverage     = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Total().InColor(Coverage.highCoverage  )));
            var currentColorCopiesLowCoverage      = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy() .InColor(Coverage.lowCoverage   )));
            var currentColorCopiesMiddleCoverage   = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy() .InColor(Coverage.middleCoverage)));
            var currentColorCopiesHighCoverage     = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy() .InColor(Coverage.highCoverage  )));
            var currentColorPrintsLowCoverage      = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print().InColor(Coverage.lowCoverage   )));
            var currentColorPrintsMiddleCoverage   = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print().InColor(Coverage.middleCoverage)));
            var currentColorPrintsHighCoverage     = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print().InColor(Coverage.highCoverage  )));

            var currentMonoPrints = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print()));

            #region Printing Counters

            // Convert: Page Counters => Click counters
            var currentColorPrintsClicks = (currentColorPrintsLowCoverage?.Value ?? 0) + (currentColorPrintsMiddleCoverage?.Value ?? 0) + (currentColorPrintsHighCoverage?.Value ?? 0);
            // The Clicks.Print counter minus the three color print coverage counters; missing
            // counters count as 0. Example: Print 1000 with coverage 100, 50 and 20 gives 170
            // color and 830 monochrome print clicks. The result can be negative, in which case the
            // greater-than-zero checks below skip it.
            var currentMonoPrintsClicks = (currentMonoPrints?.Value ?? 0) - currentColorPrintsClicks;
            var currentAllCopies = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy()));
            var currentColorCopiesClicks = (currentColorCopiesLowCoverage?.Value ?? 0) + (currentColorCopiesMiddleCoverage?.Value ?? 0) + (currentColorCopiesHighCoverage?.Value ?? 0);
            // Same derivation for copies: all Clicks.Copy minus the summed color copy coverage
            // counters.
            var convertedMonoCopies = (currentAllCopies?.Value ?? 0) - currentColorCopiesClicks;

            // Unknown-size page counters may appear more than once, so they are gathered with
            // Where rather than SingleOrDefault.
            var medPages = counters.Where(x => x.Key.Equals(CounterKey.Pages.Total().In(PageSize.Unknown))).ToList();

            // With two or more matches, their values are summed (a null value counts as 0),
            // counters under the Pages.In(PageSize.Unknown) key are removed, and one calculated
            // counter with the sum is added under that key. A single match is left as is. The
            // three blocks below do the same for monochrome, monoColor and fourColors.
            if (medPages.Count > 1)
            {
                var medPagesValue = medPages.Sum(x => x?.Value ?? 0);
                counters.RemoveAll(x => x.Key.Equals(CounterKey.Pages.In(PageSize.Unknown)));
                counters.Add(Counter.Make(CounterKey.Pages.In(PageSize.Unknown), medPagesValue, ValueFiability.calculated));
            }

            var medMonoPages = counters.Where(x => x.Key.Equals(CounterKey.Pages.Total().In(PageSize.Unknown).InMonochrome())).ToList();

            if (medMonoPages.Count > 1)
            {
                var medMonoPagesValue = medMonoPages.Sum(x => x?.Value ?? 0);
                counters.RemoveAll(x => x.Key.Equals(CounterKey.Pages.In(PageSize.Unknown).InMonochrome()));
                counters.Add(Counter.Make(CounterKey.Pages.In(PageSize.Unknown).InMonochrome(), medMonoPagesValue, ValueFiability.calculated));
            }

            var medBilevelPages = counters.Where(x => x.Key.Equals(CounterKey.Pages.Total().In(PageSize.Unknown).In(ColorType.monoColor))).ToList();

            if (medBilevelPages.Count > 1)
            {
                var medBilevPagesValue = medBilevelPages.Sum(x => x?.Value ?? 0);
                counters.RemoveAll(x => x.Key.Equals(CounterKey.Pages.In(PageSize.Unknown).In(ColorType.monoColor)));
                counters.Add(Counter.Make(CounterKey.Pages.In(PageSize.Unknown).In(ColorType.monoColor), medBilevPagesValue, ValueFiability.calculated));
            }
            
            var medBilevelPages4C = counters.Where(x => x.Key.Equals(CounterKey.Pages.Total().In(PageSize.Unknown).In(ColorType.fourColors))).ToList();

            if (medBilevelPages4C.Count > 1)
            {
                var medBilevPages4CValue = medBilevelPages4C.Sum(x => x?.Value ?? 0);
                counters.RemoveAll(x => x.Key.Equals(CounterKey.Pages.In(PageSize.Unknown).In(ColorType.fourColors)));
                counters.Add(Counter.Make(CounterKey.Pages.In(PageSize.Unknown).In(ColorType.fourColors), medBilevPages4CValue, ValueFiability.calculated));
            }

            // Color devices get every click breakdown filled. Monochrome-only devices take the
            // else branch and get only monochrome and total counters.
            if (isColor)
            {
                // Total color clicks rebuilt from the three coverage counters, used only to
                // replace a color total reported as zero.
                var currentColorClicks = (currentColorClicksLowCoverage?.Value ?? 0) + (currentColorClicksMiddleCoverage?.Value ?? 0) + (currentColorClicksHighCoverage?.Value ?? 0);

                // Only an existing zero color total is overwritten; a missing one is handled by
                // the fallbacks further down.
                if (currentColorCopies != null && currentColorCopies.Value == 0)
                {
                    currentColorCopies.Value = currentColorClicks;
                }

                // Keeps monochrome equal to total minus color, after any correction just above.
                // Example: total 500 and color 120 give monochrome 380, written over a different
                // existing value or added as a new counter. A color total created later in this
                // branch does not feed back into this step.
                if (currentCopies != null && currentColorCopies != null)
                {
                    if (currentMonoCopies != null)
                    {
                        if (currentCopies.Value - currentColorCopies.Value != currentMonoCopies.Value)
                        {
                            currentMonoCopies.Value = currentCopies.Value - currentColorCopies.Value;
                        }
                    }
                    else
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Total().InMonochrome(), currentCopies.Value - currentColorCopies.Value, ValueFiability.calculated));
                    }
                }

                // Small-page fallback: with only small-page counters and no color total, the small
                // color page count becomes the color click total.
                if (currentSmallPages != null && !currentLargePagesAvailable && currentColorCopies == null && currentSmallColPages != null)
                {
                    currentColorCopies = Counter.Make(CounterKey.Clicks.Total().InColor(), currentSmallColPages.Value, ValueFiability.calculated);
                    counters.Add(currentColorCopies);
                }

                // Last fallback for the color total, total minus monochrome. It runs only if the
                // small-page fallback did not already create one.
                if (currentColorCopies == null && currentCopies != null && currentMonoCopies != null)
                {
                    currentColorCopies = Counter.Make(CounterKey.Clicks.Total().InColor(), currentCopies.Value - currentMonoCopies.Value, ValueFiability.calculated);
                    counters.Add(currentColorCopies);
                }

                // This and the three blocks below share one rule: an existing nonzero counter is
                // kept. A missing counter is added, and an existing zero one is overwritten, but
                // only when the derived value is above zero. The derived values were computed
                // before any edits in this method.
                var currentColorPrints = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print().InColor()));
                if ((currentColorPrints?.Value ?? 0) == 0 && currentColorPrintsClicks > 0)
                {
                    if (currentColorPrints == null)
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Print().InColor(), currentColorPrintsClicks, ValueFiability.calculated));
                    }
                    else
                    {
                        currentColorPrints.Value = currentColorPrintsClicks;
                    }
                }

                // Color copy clicks come from the summed copy coverage counters.
                var currentColorCopyCounter = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy().InColor()));
                if ((currentColorCopyCounter?.Value ?? 0) == 0 && currentColorCopiesClicks > 0)
                {
                    if (currentColorCopyCounter == null)
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Copy().InColor(), currentColorCopiesClicks, ValueFiability.calculated));
                    }
                    else
                    {
                        currentColorCopyCounter.Value = currentColorCopiesClicks;
                    }
                }

                // Monochrome print clicks come from the print total minus its color coverage sum,
                // computed near the top.
                var currentMonoPrintCounter = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print().InMonochrome()));
                if ((currentMonoPrintCounter?.Value ?? 0) == 0 && currentMonoPrintsClicks > 0)
                {
                    if (currentMonoPrintCounter == null)
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Print().InMonochrome(), currentMonoPrintsClicks, ValueFiability.calculated));
                    }
                    else
                    {
                        currentMonoPrintCounter.Value = currentMonoPrintsClicks;
                    }
                }

                // Monochrome copy clicks come from the copy total minus its color coverage sum.
                var currentMonoCopyCounter = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy().InMonochrome()));
                if ((currentMonoCopyCounter?.Value ?? 0) == 0 && convertedMonoCopies > 0)
                {
                    if (currentMonoCopyCounter == null)
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Copy().InMonochrome(), convertedMonoCopies, ValueFiability.calculated));
                    }
                    else
                    {
                        currentMonoCopyCounter.Value = convertedMonoCopies;
                    }
                }
            }
            else
            {
                // On a monochrome-only device the total and the monochrome total are treated as
                // equal, so whichever one exists supplies the other.
                if (currentCopies == null && currentMonoCopies != null)
                {
                    currentCopies = Counter.Make(CounterKey.Clicks.Total(), currentMonoCopies.Value, ValueFiability.calculated);
                    counters.Add(currentCopies);
                }
                if (currentCopies != null && currentMonoCopies == null)
                {
                    currentMonoCopies = Counter.Make(CounterKey.Clicks.Total().InMonochrome(), currentCopies.Value, ValueFiability.calculated);
                    counters.Add(currentMonoCopies);
                }
                // If both were still missing and only small-page counters exist, the small-page
                // total supplies both. Each null check keeps an existing counter from being
                // replaced.
                if (currentSmallPages != null && !currentLargePagesAvailable)
                {
                    if (currentCopies == null)
                    {
                        currentCopies = Counter.Make(CounterKey.Clicks.Total(), currentSmallPages.Value, ValueFiability.calculated);
                        counters.Add(currentCopies);
                    }
                    if (currentMonoCopies == null)
                    {
                        currentMonoCopies = Counter.Make(CounterKey.Clicks.Total().InMonochrome(), currentSmallPages.Value, ValueFiability.calculated);
                        counters.Add(currentMonoCopies);
                    }
                }

                // Same keep-nonzero rule as the color branch, here only for monochrome print and
                // copy clicks.
                var currentMonoPrintCounter = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Print().InMonochrome()));
                if ((currentMonoPrintCounter?.Value ?? 0) == 0 && currentMonoPrintsClicks > 0)
                {
                    if (currentMonoPrintCounter == null)
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Print().InMonochrome(), currentMonoPrintsClicks, ValueFiability.calculated));
                    }
                    else
                    {
                        currentMonoPrintCounter.Value = currentMonoPrintsClicks;
                    }
                }

                var currentMonoCopyCounter = counters.SingleOrDefault(x => x.Key.Equals(CounterKey.Clicks.Copy().InMonochrome())); ;
                if ((currentMonoCopyCounter?.Value ?? 0) == 0 && convertedMonoCopies > 0)
                {
                    if (currentMonoCopyCounter == null)
                    {
                        counters.Add(Counter.Make(CounterKey.Clicks.Copy().InMonochrome(), convertedMonoCopies, ValueFiability.calculated));
                    }
                    else
                    {
                        currentMonoCopyCounter.Value = convertedMonoCopies;
                    }
                }
            }
            #endregion
            // The returned list is the same instance that was passed in, so callers that keep the
            // argument already see every change.
            return counters;
        }
    }
}

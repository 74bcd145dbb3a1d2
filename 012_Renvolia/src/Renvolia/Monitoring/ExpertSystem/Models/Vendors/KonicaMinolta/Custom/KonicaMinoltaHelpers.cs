/*
 * Turns Konica Minolta counter records into generic Counter objects, each marked as read from the
 * device. HandleFunctionCounter builds one CounterKey from the record's function type and then its
 * color type, and emits up to two counters: the total and the duplex count. HandleSizeCounter
 * builds a key from the size record's function and its media size, and always emits exactly one
 * counter. The media size goes through ConvertKonicaMinoltaMediaSizeToBravevoMediaSize, and the
 * resulting code is then mapped to a legacy PageSize by CommonHelpers. Every helper takes the key
 * built so far and returns the extended key, and the class keeps no state of its own.
 */
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Common;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Counters;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;
using Renvolia.Monitoring.Common;
using System;
using System.Collections.Generic;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.KonicaMinolta.Custom
{
    public static class KonicaMinoltaHelpers
    {
        /// <summary>
        /// Returns between zero and two counters, which matches the list capacity of 2. Both
        /// counters share the function and color key, and the duplex one adds InDuplex. For
        /// example, TotalCount 120 and DuplexCount 40 give two counters (key: 120, key in duplex:
        /// 40). TotalCount 0 and DuplexCount 5 give only the duplex counter. Null or zero counts in
        /// both give an empty list.
        /// </summary>
        public static List<Counter> HandleFunctionCounter(PrintCounter functionCounter)
        {
            CounterKey counterKey = new CounterKey();
            // Function is applied before color, so a key such as Copy().InColor() is built in that
            // order. A paperPath color throws from the second step before any counter is created,
            // so the caller gets an exception rather than a partial list.
            counterKey = GetFunctionForCounter(functionCounter, counterKey);
            counterKey = GetColorForCounter(functionCounter, counterKey);

            List<Counter> counters = new List<Counter>(2);
            // Counts that are null or not positive are dropped rather than reported as zero-valued
            // counters; size counters below are not filtered this way.
            if (functionCounter.TotalCount != null && functionCounter.TotalCount > 0)
            {
                counters.Add(new Counter(counterKey, functionCounter.TotalCount.Value, ValueFiability.fromDevice));
            }

            if (functionCounter.DuplexCount != null && functionCounter.DuplexCount > 0)
            {
                // The duplex key is derived from the same function and color key, so total and
                // duplex counters differ only by the duplex marker.
                counters.Add(new Counter(counterKey.InDuplex(), functionCounter.DuplexCount.Value, ValueFiability.fromDevice));
            }

            return counters;
        }

        /// <summary>
        /// Maps the vendor function type onto the key. A null FunctionType, or any value not listed
        /// here, returns the key unchanged, so the counter then carries no function.
        /// </summary>
        private static CounterKey GetFunctionForCounter(PrintCounter functionCounter, CounterKey counterKey)
        {
            if (functionCounter.FunctionType != null)
            {
                switch (functionCounter.FunctionType)
                {
                    case kmSysPrintFunctionType.copyFunction:
                        {
                            counterKey = counterKey.Copy();
                            break;
                        }
                    case kmSysPrintFunctionType.printFunction:
                        {
                            counterKey = counterKey.Print();
                            break;
                        }
                    case kmSysPrintFunctionType.reportPrint:
                        {
                            // Report prints have no dedicated shortcut on CounterKey here, so the
                            // generic OfType call is used with FunctionType.report.
                            counterKey = counterKey.OfType(FunctionType.report);
                            break;
                        }
                    case kmSysPrintFunctionType.totalPrint:
                        {
                            counterKey = counterKey.Total();
                            break;
                        }
                }
            }
            return counterKey;
        }

        /// <summary>
        /// Maps the vendor color type onto the key. A null ColorType, or an unlisted value, leaves
        /// the key unchanged, while paperPath aborts the whole conversion.
        /// </summary>
        private static CounterKey GetColorForCounter(PrintCounter functionCounter, CounterKey counterKey)
        {
            if (functionCounter.ColorType != null)
            {
                switch (functionCounter.ColorType)
                {
                    case kmSysPrintFunctionColorType.bw:
                        {
                            counterKey = counterKey.InMonochrome();
                            break;
                        }
                    case kmSysPrintFunctionColorType.fourColor:
                        {
                            counterKey = counterKey.InColor();
                            break;
                        }
                    case kmSysPrintFunctionColorType.monoColor:
                        {
                            counterKey = counterKey.In(ColorType.monoColor);
                            break;
                        }
                    case kmSysPrintFunctionColorType.paperPath:
                        {
                            // Thrown rather than ignored, so a paperPath record reaching
                            // HandleFunctionCounter always surfaces as a NotSupportedException to
                            // its caller.
                            throw new NotSupportedException("The paperPath colorType is not supported !");
                        }
                    case kmSysPrintFunctionColorType.twoColor:
                        {
                            counterKey = counterKey.In(ColorType.twoColors);
                            break;
                        }
                }
            }
            return counterKey;
        }

        /// <summary>
        /// Always builds one counter, even when the count is zero. Count and MediaSize are read
        /// through .Value, so a null in either raises InvalidOperationException instead of yielding
        /// a counter. A media size of unknown raises NotSupportedException from the size
        /// conversion, so callers must remove such records first.
        /// </summary>
        public static Counter HandleSizeCounter(SizeCounter sizeCounter)
        {
            CounterKey counterKey = new CounterKey();
            // Function comes first, then page size, so the final key combines both; for a color
            // print the key becomes Print, then InColor, then the page size.
            counterKey = GetFunctionForSizeCounter(sizeCounter, counterKey);
            counterKey = GetMediaSizeForSizeCounter(sizeCounter, counterKey);

            return new Counter(counterKey, sizeCounter.Count.Value, ValueFiability.fromDevice);
        }

        /// <summary>
        /// Unlike the function counter mapping, some size functions carry a color as well. The
        /// color print cases set both function and color in one step, since this path never calls
        /// GetColorForCounter. A null or unlisted function leaves the key unchanged.
        /// </summary>
        private static CounterKey GetFunctionForSizeCounter(SizeCounter sizeCounter, CounterKey counterKey)
        {
            if (sizeCounter.Function != null)
            {
                switch (sizeCounter.Function)
                {
                    case kmSysSizeFunction.total:
                        {
                            counterKey = counterKey.Total();
                            break;
                        }
                    case kmSysSizeFunction.copyFunction:
                        {
                            counterKey = counterKey.Copy();
                            break;
                        }
                    case kmSysSizeFunction.printFunction:
                        {
                            counterKey = counterKey.Print();
                            break;
                        }
                    // The iFax and fax receive functions both map to FaxIn, so their pages share one key
                    // and are not told apart.
                    case kmSysSizeFunction.iFaxReceiveFunction:
                        {
                            counterKey = counterKey.FaxIn();
                            break;
                        }
                    case kmSysSizeFunction.faxReceiveFunction:
                        {
                            counterKey = counterKey.FaxIn();
                            break;
                        }
                    case kmSysSizeFunction.colorPrintFunction:
                        {
                            // This and the next two cases chain the color onto Print. As a result,
                            // a color print size counter and a plain print size counter of the
                            // same paper end up with different keys.
                            counterKey = counterKey.Print().InColor();
                            break;
                        }
                    case kmSysSizeFunction.blackPrintFunction:
                        {
                            counterKey = counterKey.Print().InMonochrome();
                            break;
                        }
                    case kmSysSizeFunction.twoColorPrintFunction:
                        {
                            counterKey = counterKey.Print().In(ColorType.twoColors);
                            break;
                        }
                }
            }
            return counterKey;
        }

        private static CounterKey GetMediaSizeForSizeCounter(SizeCounter sizeCounter, CounterKey counterKey)
        {
            // Two conversions run in sequence. First the vendor enum is mapped to a MediaSize
            // entry, and its Code is taken. Then that code is turned into the legacy PageSize that
            // CounterKey.In accepts. An isoA4 record, for example, resolves to the ISO_A4 entry
            // and then to that entry's legacy page size.
            PageSize pageSize = CommonHelpers.ConvertNewPageSizeToLegacyPageSize(ConvertKonicaMinoltaMediaSizeToBravevoMediaSize(sizeCounter.MediaSize.Value).Code);
            counterKey = counterKey.In(pageSize);

            return counterKey;
        }

        /// <summary>
        /// Resolves each vendor size to an entry of CommonHelpers.KnownMediaPerSize through an
        /// explicit case. Any code used here must exist in that table for the lookup to succeed.
        /// Sizes with no named equivalent go to codes prefixed UNKNOWN_, which are separate entries
        /// from the plain Unknown code.
        /// </summary>
        public static MediaSize ConvertKonicaMinoltaMediaSizeToBravevoMediaSize(kmSysSizeType kmMediaSize)
        {
            switch (kmMediaSize)
            {
                // Both other and customerDeviceSize collapse into the single Unknown entry, so
                // their counts cannot be told apart downstream.
                case kmSysSizeType.other: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
                // Only this vendor value is rejected, and nothing in this class filters it out, so
                // HandleSizeCounter throws for it.
                case kmSysSizeType.unknown: throw new NotSupportedException("The size unknown should have been filtered !");
                case kmSysSizeType.customerDeviceSize: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
                case kmSysSizeType.isoA3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A3];
                case kmSysSizeType.isoA4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A4];
                case kmSysSizeType.isoA5: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A5];
                case kmSysSizeType.isoA6: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_A6];
                case kmSysSizeType.isoB4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B4];
                case kmSysSizeType.isoB5: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B5];
                case kmSysSizeType.isoB6: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_B6];
                case kmSysSizeType.jisB4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B4];
                case kmSysSizeType.jisB5: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B5];
                case kmSysSizeType.jisB6: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JIS_B6];
                case kmSysSizeType.isoC5: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_C5];
                case kmSysSizeType.fls4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.FLS_4];
                case kmSysSizeType.usPhotoSuperB: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_SUPER_B];
                case kmSysSizeType.usArchB: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_ARCH_B];
                case kmSysSizeType.naLedger: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEDGER];
                // Several North American and metric sizes map to UNKNOWN_-prefixed codes. This
                // keeps each of them as its own table entry instead of merging them into Unknown.
                case kmSysSizeType.na11x15: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_NA_11X15];
                case kmSysSizeType.na11x14: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_NA_11X14];
                case kmSysSizeType.na10x14: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_NA_10X14];
                case kmSysSizeType.naLegal: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LEGAL];
                case kmSysSizeType.asiaF4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ASIA_F4];
                case kmSysSizeType.fls3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.FLS_3];
                case kmSysSizeType.naLetter: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_LETTER];
                case kmSysSizeType.fls2: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.FLS_2];
                case kmSysSizeType.na8x13: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_8_EIGHTHX13_QUARTER];
                case kmSysSizeType.naFoolscap: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_FOOLSCAP];
                case kmSysSizeType.naGovtLetter: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_GOVT_LETTER];
                case kmSysSizeType.naQuarto: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_QUARTO];
                case kmSysSizeType.naMonarch: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_MONARCH];
                case kmSysSizeType.naHalf: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_HALF_LETTER];
                case kmSysSizeType.na12x18: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_12_QUARTERX18];
                case kmSysSizeType.naLetterPlus: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_LETTER_PLUS];
                case kmSysSizeType.roc8k: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_8K];
                case kmSysSizeType.roc16k: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ROC_16K];
                case kmSysSizeType.roc32k: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_ROC_32K];
                case kmSysSizeType.na260x370: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_260X370];
                case kmSysSizeType.na185x260: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_185X260];
                case kmSysSizeType.na130x185: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_130X185];
                case kmSysSizeType.isoRa0: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA0];
                case kmSysSizeType.isoRa1: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA1];
                case kmSysSizeType.isoRa2: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA2];
                case kmSysSizeType.isoRa3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA3];
                case kmSysSizeType.isoRa4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_RA4];
                case kmSysSizeType.isoSra0: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA0];
                case kmSysSizeType.isoSra1: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA1];
                case kmSysSizeType.isoSra2: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA2];
                case kmSysSizeType.isoSra3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA3];
                case kmSysSizeType.isoSra4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.ISO_SRA4];
                case kmSysSizeType.japanChou3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_CHOU3];
                case kmSysSizeType.japanChou4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_CHOU4];
                case kmSysSizeType.japanYou1: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU1];
                case kmSysSizeType.japanYou2: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU2];
                case kmSysSizeType.japanYou3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU3];
                case kmSysSizeType.japanYou4: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU4];
                case kmSysSizeType.japanYou6: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_YOU6];
                case kmSysSizeType.japanKaku1: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_KAKU1];
                case kmSysSizeType.japanKaku2: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_KAKU2];
                case kmSysSizeType.japanKokusai: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_KOKUSAI];
                case kmSysSizeType.japanKaku3: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_KAKU3];
                case kmSysSizeType.ukDL: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UK_ENVELOPE_DL];
                case kmSysSizeType.jes98425x190500: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_98425X190500];
                case kmSysSizeType.naComm10: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_10];
                case kmSysSizeType.naComm634: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_COMERCIAL_634];
                case kmSysSizeType.na9x11: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_228600X279400];
                case kmSysSizeType.japanOufuku: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_OUFUKU];
                case kmSysSizeType.japanHagaki: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_HAGAKI];
                case kmSysSizeType.na4x6: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_4X6];
                case kmSysSizeType.na3x5: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.NA_INDEX_3X5];
                case kmSysSizeType.na57150x82550: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_57150x82550];
                case kmSysSizeType.naPhoto7x10: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.US_PHOTO_3R];
                case kmSysSizeType.japanPhotoE: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_PHOTO_E];
                case kmSysSizeType.japanPhotoDsc: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.JPN_PHOTO_DSC];
                case kmSysSizeType.jes130000x180000: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_130000X180000];
                case kmSysSizeType.jes100000x150000: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_100000X150000];
                case kmSysSizeType.jes90000x130000: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.UNKNOWN_90000X130000];
                // Any vendor value not listed above falls back to the Unknown entry instead of
                // throwing; only the explicit unknown case raises an exception.
                default: return CommonHelpers.KnownMediaPerSize[MediaSizeCode.Unknown];
            }
        }
    }
}

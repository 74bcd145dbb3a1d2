/*
 * Maps each PageSize value to a surface and derives from that map the set of page sizes treated as
 * large. A surface comes from PaperFormat where a matching format exists and is given as a literal
 * otherwise. IsLargePage tests membership in that set. IsLargeFormat extends the test to a
 * CounterKey, accepting either a big size category or a large page size. The set is computed once
 * during static initialization, from the map as it stands at that moment.
 */
namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Monitoring.Common;
    using System.Collections.Generic;
    using Renvolia.Monitoring.ExpertSystem.Models;
    using Renvolia.Watchdoc.PDL;
    using System;
    using System.Linq;

    public static class RulesDataInit
    {
        /// <summary>
        /// A null size is never large. The same holds for a size whose surface is null, such as
        /// Other or Unknown, and for one absent from PageSizeSurfaces, because none of them enter
        /// LargeFormats.
        /// </summary>
        public static bool IsLargePage(PageSize? size) => size != null && LargeFormats.Contains(size.Value);

        /// <summary>
        /// A key whose Size is bigSize or veryBigSize is large whatever its PageSize. Otherwise the
        /// answer falls to IsLargePage, which returns false for a null PageSize.
        /// </summary>
        public static bool IsLargeFormat(this CounterKey key) => key.Size == PaperSizeCategory.bigSize || key.Size == PaperSizeCategory.veryBigSize || IsLargePage(key.PageSize);

        /// <summary>
        /// Built with indexer assignments, so a repeated key would overwrite the earlier entry
        /// instead of throwing. Several sizes share a surface: RA3 and ISORA3 both hold 1311.5, and
        /// Large and Small reuse the A3 and A5 surfaces. SuperB is PaperFormat.B3.Surface scaled by
        /// 0.9. A null value means no surface is known. The dictionary is public and mutable, but
        /// changes made after type initialization never reach LargeFormats.
        /// </summary>
        public static readonly Dictionary<PageSize, double?> PageSizeSurfaces = new()
        {
            [Common.PageSize.A0] = PaperFormat.A0.Surface,
            [Common.PageSize.A1] = PaperFormat.A1.Surface,
            [Common.PageSize.A10] = PaperFormat.A10.Surface,
            [Common.PageSize.A2] = PaperFormat.A2.Surface,
            [Common.PageSize.A3] = PaperFormat.A3.Surface,
            [Common.PageSize.A3Plus] = PaperFormat.A3L.Surface,
            [Common.PageSize.A4] = PaperFormat.A4.Surface,
            [Common.PageSize.A4Plus] = PaperFormat.A4L.Surface,
            [Common.PageSize.A5] = PaperFormat.A5.Surface,
            [Common.PageSize.A5Plus] = PaperFormat.A5L.Surface,
            [Common.PageSize.A6] = PaperFormat.A6.Surface,
            [Common.PageSize.A7] = PaperFormat.A7.Surface,
            [Common.PageSize.A8] = PaperFormat.A8.Surface,
            [Common.PageSize.A9] = PaperFormat.A9.Surface,
            [Common.PageSize.B0JIS] = PaperFormat.B0.Surface,
            [Common.PageSize.B10JIS] = PaperFormat.B10.Surface,
            [Common.PageSize.B1JIS] = PaperFormat.B1.Surface,
            [Common.PageSize.B2JIS] = PaperFormat.B2.Surface,
            [Common.PageSize.B3JIS] = PaperFormat.B3.Surface,
            [Common.PageSize.B4JIS] = PaperFormat.B4.Surface,
            [Common.PageSize.B5Envelope] = PaperFormat.B5.Surface,
            [Common.PageSize.B5JIS] = PaperFormat.B5.Surface,
            [Common.PageSize.B6JIS] = PaperFormat.B6.Surface,
            [Common.PageSize.B7JIS] = PaperFormat.B7.Surface,
            [Common.PageSize.B8JIS] = PaperFormat.B8.Surface,
            [Common.PageSize.B9JIS] = PaperFormat.B9.Surface,
            [Common.PageSize.C4] = PaperFormat.C4.Surface,
            [Common.PageSize.C5] = PaperFormat.C5.Surface,
            [Common.PageSize.C6] = PaperFormat.C6.Surface,
            [Common.PageSize.Catalog] = 5574.1824,
            [Common.PageSize.Com10] = PaperFormat.Com10.Surface,
            [Common.PageSize.Com9] = 221.87455624999998,
            [Common.PageSize.COMP] = 184.68,
            [Common.PageSize.CSize] = 2414.88,
            [Common.PageSize.DL] = 210,
            [Common.PageSize.DSize] = 4829.76,
            [Common.PageSize.Env10] = 252.8824,
            [Common.PageSize.Envelopes] = 141.12875,
            [Common.PageSize.EnvelopeY4] = 246.75,
            [Common.PageSize.ESize] = 9659.52,
            [Common.PageSize.Executive] = PaperFormat.Executive.Surface,
            [Common.PageSize.Folio] = 693.7502000000001,
            [Common.PageSize.Foolscap] = 712.8000000000001,
            [Common.PageSize.Hagaki] = 135,
            [Common.PageSize.IndexCard3x5] = 96.774,
            [Common.PageSize.IndexCard4x6] = 154.8384,
            [Common.PageSize.IndexCard5x7] = 225.806,
            [Common.PageSize.IndexCard5x8] = 258.06399999999996,
            [Common.PageSize.ISOJIS2A0] = 19998.98,
            [Common.PageSize.ISOJIS4A0] = 39997.96,
            [Common.PageSize.ISORA3] = 1311.5,
            [Common.PageSize.ISOSRA3] = 1456,
            [Common.PageSize.ISORA4] = 655.75,
            [Common.PageSize.ISOSRA4] = 720,
            [Common.PageSize.JapaneseEnv2] = 796.8000000000001,
            [Common.PageSize.JapaneseEnvLong3] = 282,
            [Common.PageSize.JapaneseEnvLong4] = 184.5,
            [Common.PageSize.JapanesePostcardDble] = 296,
            [Common.PageSize.JapanesePostcardSngl] = 148,
            [Common.PageSize.JapanesePostcardWithTab] = 165,
            [Common.PageSize.JISExecutive] = 712.8000000000001,
            [Common.PageSize.Large] = PaperFormat.A3.Surface,
            [Common.PageSize.Ledger] = PaperFormat.Ledger.Surface,
            [Common.PageSize.LedgerW] = PaperFormat.LedgerL.Surface,
            [Common.PageSize.Legal] = PaperFormat.Legal.Surface,
            [Common.PageSize.Legal13] = 712.9018000000001,
            [Common.PageSize.LegalA4L] = PaperFormat.A4L.Surface,
            [Common.PageSize.Letter] = PaperFormat.Letter.Surface,
            [Common.PageSize.LetterP] = PaperFormat.LetterL.Surface,
            [Common.PageSize.Monarch] = 604.8000000000001,
            [Common.PageSize.OrganizerJ] = 88.89999999999999,
            [Common.PageSize.OrganizerK] = 1205.28,
            [Common.PageSize.OrganizerL] = 302.40000000000003,
            [Common.PageSize.OrganizerM] = 602.64,
            [Common.PageSize.Other] = null,
            [Common.PageSize.p16K] = 520.65,
            [Common.PageSize.p8K] = 1041.3,
            [Common.PageSize.Photo10x15] = 155.04,
            [Common.PageSize.Photo2ESizeCard] = 198,
            [Common.PageSize.Photo2LSizeCard] = 226.06,
            [Common.PageSize.PhotoCabinet] = 178.22545000000002,
            [Common.PageSize.PhotoESizeCard] = 99,
            [Common.PageSize.PhotoKGSizeCard] = 155.04,
            [Common.PageSize.PhotoLSizeCard] = 113.03,
            [Common.PageSize.PostA6] = PaperFormat.A6.Surface,
            [Common.PageSize.PRC16K184x260] = 313.9,
            [Common.PageSize.PRC16K195x270] = 526.5,
            [Common.PageSize.PRC8K260x368] = 956.8,
            [Common.PageSize.PRC8K270x390] = 1053,
            [Common.PageSize.ROC16K] = 537.264,
            [Common.PageSize.ROC8K] = 1035.9599999999998,
            [Common.PageSize.Small] = PaperFormat.A5.Surface,
            [Common.PageSize.Square85] = 458.81640000000004,
            [Common.PageSize.Statement] = 184.68000000000004,
            [Common.PageSize.StatementW] = 198,
            [Common.PageSize.SuperB] = PaperFormat.B3.Surface * 0.9,
            [Common.PageSize.TabloidExtra] = 1393.5456,
            [Common.PageSize.USEnvelopeA2] = 162.31709999999998,
            [Common.PageSize.US13x19] = 1568.5487999999998,
            [Common.PageSize.Unknown] = null,
            [Common.PageSize.m220x330] = 461039.04,
            [Common.PageSize.na13x19] = 1568.5487999999998,
            [Common.PageSize.na12x18] = 1371.6864,
            [Common.PageSize.na11x15] = 1047.8159999999998,
            [Common.PageSize.na11x14] = 977.9616,
            [Common.PageSize.na9x11] = 628.6895999999999,
            [Common.PageSize.na10x14] = 889.056,
            [Common.PageSize.na8x10Half] = 533.4336000000001,
            [Common.PageSize.na8x10] = 508.032,
            [Common.PageSize.na2Quarterx3Quarter] = 46.43729999999999,
            [Common.PageSize.Invoice] = 296.88120000000004,
            [Common.PageSize.na12Quarterx18] = 1400.2631999999999,
            [Common.PageSize.Kai8] = 962,
            [Common.PageSize.Kai8P] = 1136.8,
            [Common.PageSize.Kai16] = 481,
            [Common.PageSize.Kai16P] = 568.4,
            [Common.PageSize.Kai32] = 240.5,
            [Common.PageSize.Kai32P] = 284.2,
            [Common.PageSize.RA0] = 1049.2,
            [Common.PageSize.RA1] = 5246,
            [Common.PageSize.RA2] = 2623,
            [Common.PageSize.RA3] = 1311.5,
            [Common.PageSize.RA4] = 655.75,
            [Common.PageSize.SRA0] = 1152,
            [Common.PageSize.SRA1] = 5760,
            [Common.PageSize.SRA2] = 2880,
            [Common.PageSize.SRA3] = 1440,
            [Common.PageSize.SRA4] = 720,
            [Common.PageSize.Choukei3] = 282,
            [Common.PageSize.Choukei4] = 184.5,
            [Common.PageSize.Kakukei2] = 796.8000000000001,
            [Common.PageSize.Youkei1] = 204.14000000000001,
            [Common.PageSize.Youkei2] = 184.68,
            [Common.PageSize.Youkei4] = 246.75,
            [Common.PageSize.Youkei6] = 186.20000000000002,
            [Common.PageSize.metric13x18] = 1485.9935999999998,
            [Common.PageSize.metric10x15] = 952.5600000000001,
            [Common.PageSize.metric9x13] = 742.9967999999999,
            [Common.PageSize.B4Wide] = 882.4999999999999,
            [Common.PageSize.B5Wide] = 440.00000000000006,
            [Common.PageSize.na5Halfx8HalfWide] = 305.83526399999994,
            [Common.PageSize.HalfLetter] = 301.6123,
            [Common.PageSize.UsB] = 1206.4492,
            [Common.PageSize.Whagaki] = 296,
            [Common.PageSize.LSize] = 113.03,
            [Common.PageSize.na4x6] = 152.4096,
            [Common.PageSize.na5x7] = 222.264,
            [Common.PageSize.na5x8] = 254.016,
            [Common.PageSize.na10x12] = 762.048,
            [Common.PageSize.Hivision] = 183.4896,
            [Common.PageSize.Kakukei20] = 741.9599999999999,
            [Common.PageSize.Youkei3] = 145.04000000000002,
            [Common.PageSize.GovLetter] = 542.01,
            [Common.PageSize.GovLegal] = 685.8432,
            [Common.PageSize.F4] = 693,
            [Common.PageSize.Banner1] = 14.4884376,
            [Common.PageSize.Banner2] = 34.77225024,
            [Common.PageSize.IntIndexCard] = 46.20688,
            [Common.PageSize.UsIdCard] = 45.39,
            [Common.PageSize.C0] = 11893.49,
            [Common.PageSize.C1] = 5942.16,
            [Common.PageSize.C2] = 2967.8399999999997,
            [Common.PageSize.C3] = 1483.9199999999998
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below PageSizeSurfaces;
        /// placed above it, the query would read a null dictionary and type initialization would
        /// fail. Null surfaces are filtered out before Value.Value is read. Each remaining surface
        /// is divided by 623.6999999999999 before PaperFormat.IsLargeFormat decides. For example,
        /// SuperB counts as large only if its B3 surface times 0.9, after that division, still
        /// passes the test.
        /// </summary>
        private static HashSet<PageSize> LargeFormats { get; } = new (
            from kvp in PageSizeSurfaces
            where kvp.Value != null && PaperFormat.IsLargeFormat(kvp.Value.Value / 623.6999999999999)
            select kvp.Key
        );

    }
}

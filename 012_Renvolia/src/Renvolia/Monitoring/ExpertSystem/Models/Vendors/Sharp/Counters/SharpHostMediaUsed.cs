/*
 * Holds one Sharp media-usage row: identifying text and sheet counts by color mode, each tagged
 * with an OidIndex attribute. This class has no decoder of its own.
 */
using Renvolia.Monitoring.ExpertSystem.Rules;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Sharp.Counters
{
	//
	//  iso.org.dod.internet.mgmt.mib-2.43.20.1.1.2.X.2.sharp_mediapcm
	//  SHARP-COMMON-MIB: mediaMIB.counts.sharp_mediapcm
	//
    public sealed class SharpHostMediaUsed
    {
        [OidIndex(1, false)]
        public int Index { get; set; }

        [OidIndex(2, false)]
        public string Name { get; set; }

        [OidIndex(3, false)]
        public string SizeName { get; set; }

        [OidIndex(4, false)]
        public string Description { get; set; }

        /// <summary>
        /// The sheet counts are nullable, so a count that was never filled stays null rather than
        /// 0.
        /// </summary>
        [OidIndex(5, false)]
        public int? TotalSheets { get; set; }

        [OidIndex(6, false)]
        public int? BlackSheets { get; set; }

        [OidIndex(7, false)]
        public int? BlankSheets { get; set; }

        [OidIndex(8, false)]
        public int? FullColor { get; set; }

        [OidIndex(9, false)]
        public int? Highlight { get; set; }

        [OidIndex(10, false)]
        public int? SingleColor { get; set; }

        [OidIndex(11, false)]
        public int? ThreeColor { get; set; }
    }
}

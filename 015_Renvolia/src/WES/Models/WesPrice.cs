using System.Diagnostics;
using Renvolia.Watchdoc.Jobs;

namespace Renvolia.WES.Models
{
	/// <summary>Prices of a print job</summary>
	[DebuggerDisplay("Type={Type}")]
	public sealed class WesPrice
    {

        /// <summary>Type of print job</summary>
        public WesJobType Type { get; set; }

        /// <summary>A4 SimpleX BW Price</summary>
        public double SmallBWSimplex { get; set; }

        /// <summary>A4 SimpleX Color Price</summary>
        public double SmallColorSimplex { get; set; }

        /// <summary>A3 SimpleX BW Price</summary>
        public double LargeBWSimplex { get; set; }

        /// <summary>A3 SimpleX Color Price</summary>
        public double LargeColorSimplex { get; set; }

        /// <summary>A4 DuplexX BW Price</summary>
        public double SmallBWDuplex { get; set; }

        /// <summary>A4 DuplexX Color Price</summary>
        public double SmallColorDuplex { get; set; }

        /// <summary>A3 DuplexX BW Price</summary>
        public double LargeBWDuplex { get; set; }

        /// <summary>A3 DuplexX Color Price</summary>
        public double LargeColorDuplex { get; set; }
    }
}

using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common
{
	/// <summary>Describes the page range capability.</summary>
	[PublicAPI]
	public sealed class CddPageRange
	{
		/// <summary>The intervals of pages that should be printed by default.</summary>
		[JsonProperty("default")]
		public CddPageRangeInterval[] Default { get; set; }

		/// <summary>Creates a page range capability with the given default intervals.</summary>
		public static CddPageRange Create(params CddPageRangeInterval[] defaults)
		{
			// At least one interval is required. Start and End are not checked, so any values pass
			// through unchanged. A null End is kept and means a single page.
			Contract.NotNullOrEmpty(defaults);

			return new CddPageRange() { Default = defaults };
		}


		/// <summary>Interval of pages that should be printed by default.</summary>
		[PublicAPI]
		public sealed class CddPageRangeInterval
		{
			/// <summary>The first number of the page in the interval.</summary>
			[JsonProperty("start")]
			public int Start { get; set; }

			/// <summary>The second number of the page in the interval, or the range is just a single page if not present.</summary>
			[JsonProperty("end")]
			public int? End { get; set; }
		}
	}
}

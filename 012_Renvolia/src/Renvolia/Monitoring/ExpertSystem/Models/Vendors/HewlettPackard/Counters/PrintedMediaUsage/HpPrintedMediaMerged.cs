/*
 * Holds a merged set of counters as CounterValue objects grouped into mono, color and overall
 * totals, each split into simplex, duplex, dimplex, sheet, side and click figures, plus two
 * nullable charges. Every CounterValue property starts as null; null! only silences the nullable
 * warning. Code that builds this object must assign each one before it is read.
 */
using Renvolia.Monitoring.ExpertSystem.Rules;

#pragma warning disable 1591

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.PrintedMediaUsage
{

	public sealed class HpPrintedMediaMerged
	{

		public CounterValue SimplexMono { get; set; } = null!;

		public CounterValue DuplexMono { get; set; } = null!;

		public CounterValue DimplexMono { get; set; } = null!;

		public CounterValue TotalSheetMono { get; set; } = null!;

		public CounterValue TotalSideMono { get; set; } = null!;

		public CounterValue TotalClickMono { get; set; } = null!;

		public CounterValue SimplexColor { get; set; } = null!;

		public CounterValue DuplexColor { get; set; } = null!;

		public CounterValue DimplexColor { get; set; } = null!;

		public CounterValue TotalSheetColor { get; set; } = null!;

		public CounterValue TotalSideColor { get; set; } = null!;

		public CounterValue TotalClickColor { get; set; } = null!;

		public CounterValue SimplexTotal { get; set; } = null!;

		public CounterValue DuplexTotal { get; set; } = null!;

		public CounterValue DimplexTotal { get; set; } = null!;

		public CounterValue TotalSheet { get; set; } = null!;

		public CounterValue TotalSide { get; set; } = null!;

		public CounterValue TotalClick { get; set; } = null!;

		public double? SimplexCharge { get; set; }

		public double? DuplexCharge { get; set; }

	}

}

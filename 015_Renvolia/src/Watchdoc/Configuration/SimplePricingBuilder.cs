/*
 * Defines the simple pricing type, whose content is a single cost section written by
 * AppendXmlCore. The fluent methods pass their arguments on to that section and return this
 * builder for chaining.
 */
#pragma warning disable CS1591
#nullable disable

namespace Renvolia.Watchdoc.Configuration
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Serialization.Xml;

	public class SimplePricingBuilder : PricingBuilder<SimplePricingBuilder>
	{
		public override string Type => "simple";

		public SimplePricingCostSectionBuilder Cost { get; set; } = new ();

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			this.Cost.AppendXml(builder);
		}

		/// <summary>
		/// Only the A4 black-and-white cost is required. The other costs default to null and are
		/// passed on as given.
		/// </summary>
		public SimplePricingBuilder WithCost(double a4bw, double? a4col = null, double? a3bw = null, double? a3col = null, double? a4paper = null, double? a3paper = null)
		{
			this.Cost.WithValues(a4bw, a4col, a3bw, a3col, a4paper, a3paper);
			return this;
		}

		public SimplePricingBuilder WithFeatures(bool? color, bool? a3, bool? paper)
		{
			this.Cost.WithFeatures(color, a3, paper);
			return this;
		}

	}
}

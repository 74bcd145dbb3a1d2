/*
 * Defines the complex pricing type and an optional range section that is nested under it. The
 * complex pricing writes its cost, color, duplex and rounding fields inside the shared pricing
 * element. PricingBuilder.AppendXml writes the common header and then calls AppendXmlCore here for
 * the type-specific part. The fluent methods set groups of properties together and return the same
 * builder for chaining.
 */
#pragma warning disable CS1591
#nullable disable

namespace Renvolia.Watchdoc.Configuration
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Serialization.Xml;

	public sealed class ComplexPricingBuilder : PricingBuilder<ComplexPricingBuilder>
	{
		public override string Type => "complex";

		public double BaseCost { get; set; }

		public double BaseColorCost { get; set; }

		public bool ColorAware { get; set; } = false;

		public bool ColorByPage { get; set; } = true;

		public double OperationCost { get; set; }

		public bool? Rounded { get; set; }

		public bool SurfaceRationEnabled { get; set; } = true;

		public double DuplexMultiplicator { get; set; }

		public bool? NoDuplex { get; set; }

		public ComplexPricingRangeSectionBuilder Range { get; set; }

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("base-cost", this.BaseCost);
			builder.WriteFieldMaybe("base-color-cost", this.BaseColorCost);
			builder.WriteField("color-aware", this.ColorAware);
			builder.WriteField("color-by-pages", this.ColorByPage);
			builder.WriteFieldMaybe("rounded", this.Rounded);
			builder.WriteFieldMaybe("operation-cost", this.OperationCost);
			builder.WriteFieldMaybe("duplex-multiplicator", this.DuplexMultiplicator);
			builder.WriteFieldMaybe("duplex-ignore", this.NoDuplex);
			builder.WriteField("surface-ratio-enabled", this.SurfaceRationEnabled);

			// The range section is null by default. It is written only after WithRange, or a
			// direct assignment, has created it.
			this.Range?.AppendXml(builder);
		}

		/// <summary>
		/// Mono-only overload: it leaves BaseColorCost, ColorAware and ColorByPage untouched. It
		/// sets Rounded only when a value is given, so passing null keeps an earlier setting.
		/// DuplexMultiplicator is always overwritten, with 0.0 when omitted.
		/// </summary>
		public ComplexPricingBuilder WithCost(double monoCost, bool? rounded = null, double duplexMultiplier = 0.0)
		{
			this.BaseCost = monoCost;
			if (rounded != null) this.Rounded = rounded.Value;
			this.DuplexMultiplicator = duplexMultiplier;
			return this;
		}

		/// <summary>
		/// Color overload: it also turns ColorAware on. For example, WithCost(0.05, 0.2) gives
		/// BaseCost 0.05, BaseColorCost 0.2, ColorAware true, ColorByPage true and
		/// DuplexMultiplicator 0.0.
		/// </summary>
		public ComplexPricingBuilder WithCost(double monoCost, double colorCost, bool? rounded = null, double duplexMultiplier = 0.0, bool colorByPage = true)
		{
			this.BaseCost = monoCost;
			this.BaseColorCost = colorCost;
			this.ColorAware = true;
			this.ColorByPage = colorByPage;
			if (rounded != null) this.Rounded = rounded.Value;
			this.DuplexMultiplicator = duplexMultiplier;
			return this;
		}

		public ComplexPricingBuilder IgnoreDuplex()
		{
			this.NoDuplex = true;
			return this;
		}

		public ComplexPricingBuilder WithOperationCost(double operationCost)
		{
			this.OperationCost = operationCost;
			return this;
		}

		/// <summary>
		/// Replaces any existing range with a fresh section whose Enabled is false.
		/// </summary>
		public ComplexPricingBuilder WithRange()
		{
			this.Range = new ();
			return this;
		}
	}

	public sealed class ComplexPricingRangeSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "complex-pricing-range";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public bool Enabled { get; set; }

		/// <summary>
		/// Writes a range element with the enabled attribute, then a segments list holding one
		/// segment. That segment's pages and coeff values are fixed strings and do not depend on
		/// the builder's state.
		/// </summary>
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("range");
			builder.WriteAttribute("enabled", this.Enabled);
			builder.EndAttributes();

			builder.BeginElement("segments");

			builder.OpenElement("segment");
			builder.WriteAttribute("pages", "1");
			builder.WriteAttribute("coeff", "100");
			builder.EndElement();

			builder.EndElement("segments");

			builder.EndElement("range");
		}

	}
}

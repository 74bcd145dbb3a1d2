/*
 * Builds the checkout configuration element and serializes it as XML through a CrystalXmlBuilder.
 * The element holds price and cost settings plus nested pricing, PMV code and PMV rule
 * collections. The fluent With and Add methods fill the properties and return the same instance,
 * so calls can be chained. AppendXml then writes the whole element in one pass.
 */
#pragma warning disable CS1591
#nullable disable

namespace Renvolia.Watchdoc.Configuration
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	public class CheckoutBuilder : IConfigurationBuilder
	{
		public const string TypeName = "checkout";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Left null unless set, and AppendXml passes it to WriteFieldMaybe rather than WriteField.
		/// </summary>
		public bool? PricingDebug { get; set; }

		public double PriceFactor { get; set; }

		public int PricePrecision { get; set; }

		public string PriceUnit { get; set; }

		public int CostPrecision { get; set; }

		public string CostUnit { get; set; }

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Pricings and Costs");

			builder.BeginElement(CheckoutBuilder.TypeName);
			builder.WriteFieldMaybe("pricing-debug", this.PricingDebug);
			builder.WriteField("price-factor", this.PriceFactor);
			builder.WriteField("price-precision", this.PricePrecision);
			builder.WriteField("price-unit", this.PriceUnit);
			builder.WriteField("cost-precision", this.CostPrecision);
			builder.WriteField("cost-unit", this.CostUnit);

			// The child collections are written in a fixed order: pricings, then PMV codes, then
			// PMV rules. Each one is skipped if its property was set to null.
			this.Pricings?.AppendXml(builder);
			this.PmvCodes?.AppendXml(builder);
			this.PmvRules?.AppendXml(builder);

			// An empty devices element is written as raw text, whatever state the builder holds.
			builder.Write("<devices />");

			builder.EndElement(CheckoutBuilder.TypeName);
		}

		public CheckoutBuilder WithPrice(double factor, int precision, string unit)
		{
			this.PriceFactor = factor;
			this.PricePrecision = precision;
			this.PriceUnit = unit;
			return this;
		}

		public CheckoutBuilder WithCost(int precision, string unit)
		{
			this.CostPrecision = precision;
			this.CostUnit = unit;
			return this;
		}

		public CheckoutBuilder AddPricing(PricingBuilder pricingBuilder)
		{
			// A null child is rejected through Contract.NotNull. A new collection is created only
			// when Pricings was set to null, since the property starts with an empty collection.
			Contract.NotNull(pricingBuilder);
			(this.Pricings ??= new PricingsBuilder()).Add(pricingBuilder);
			return this;
		}

		public CheckoutBuilder AddPmvCode(PmvCodeBuilder pmvcodeBuilder)
		{
			Contract.NotNull(pmvcodeBuilder);
			(this.PmvCodes ??= new PmvCodesBuilder()).Add(pmvcodeBuilder);
			return this;
		}

		public CheckoutBuilder AddPmvRule(PmvRuleBuilder pmvruleBuilder)
		{
			Contract.NotNull(pmvruleBuilder);
			(this.PmvRules ??= new PmvRulesBuilder()).Add(pmvruleBuilder);
			return this;
		}

		/// <summary>
		/// Starts as an empty collection, so AddPricing can add to it without first creating one.
		/// </summary>
		public PricingsBuilder Pricings { get; set; } = new PricingsBuilder();

		public PmvCodesBuilder PmvCodes { get; set; } = new PmvCodesBuilder();

		public PmvRulesBuilder PmvRules { get; set; } = new PmvRulesBuilder();

	}
}

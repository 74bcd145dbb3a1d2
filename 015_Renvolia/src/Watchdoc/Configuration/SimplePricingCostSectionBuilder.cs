namespace Renvolia.Watchdoc.Configuration
{
	using System.Collections.Generic;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Represents a pricing node defining simple costs for each paper/color combinations</summary>
	public sealed class SimplePricingCostSectionBuilder : IConfigurationBuilder
	{
		/// <summary>Section type</summary>
		public const string TypeName = "simple-pricing-cost";

		/// <summary>
		/// The type name doubles as the item key, so a keyed collection can hold at most one of
		/// these sections.
		/// </summary>
		string IConfigurationBuilder.ItemType => SimplePricingCostSectionBuilder.TypeName;

		string IConfigurationBuilder.GetItemKey() => SimplePricingCostSectionBuilder.TypeName;

		/// <summary>Cout en euro d etirage d'une page A4 noire et blanc</summary>
		public double A4BlackWhite { get; set; }

		/// <summary>Cout en euro d'un tirage d'une page A4 couleur</summary>
		public double? A4Color { get; set; }

		/// <summary>Cout en euro d'un tirage d'une page A3 noire et blanc</summary>
		public double? A3BlackWhite { get; set; }

		/// <summary>Cout en euro d'un tirage d'une page A3 en couleur</summary>
		public double? A3Color { get; set; }

		/// <summary>Cout en euro de l’utilisation d’un papier de format A4 </summary>
		public double? A4Paper { get; set; }

		/// <summary>Cout en euro de l’utilisation d’un papier de format A3</summary>
		public double? A3Paper { get; set; }

		/// <summary>Indique si ce device supporte le format A3</summary>
		private bool? HasA3 { get; set; }

		/// <summary>Indique si ce device supporte l’impression en couleur</summary>
		private bool? HasColor { get; set; }

		/// <summary>Indique si ce device supporte plusieurs format de papier</summary>
		private bool? HasPaper { get; set; }

		/// <summary>Appends the XML representation of this instance to a StringBuilder</summary>
		public void AppendXml([NotNull] CrystalXmlBuilder builder)
		{
			// Feature flags go in as attributes of the cost element. Prices follow as child
			// fields.
			builder.OpenElement("cost");
			builder.WriteAttributeMaybe("a3", this.HasA3);
			builder.WriteAttributeMaybe("color", this.HasColor);
			builder.WriteAttributeMaybe("paper", this.HasPaper);
			builder.EndAttributes();
			builder.WriteField("a4bw", this.A4BlackWhite);
			// Costs that were never set are written as 0 rather than omitted, so every cost field
			// is always present.
			builder.WriteField("a4col", this.A4Color.GetValueOrDefault());
			builder.WriteField("a3bw", this.A3BlackWhite.GetValueOrDefault());
			builder.WriteField("a3col", this.A3Color.GetValueOrDefault());
			builder.WriteField("a4paper", this.A4Paper.GetValueOrDefault());
			builder.WriteField("a3paper", this.A3Paper.GetValueOrDefault());
			builder.EndElement("cost");
		}

		/// <summary>
		/// Only non-null arguments overwrite the stored costs. All three feature flags are
		/// recomputed from these arguments alone. For example, WithValues(0.05, a3bw: 0.1) gives
		/// HasA3 true, HasColor false and HasPaper false, even if earlier calls set colour costs.
		/// </summary>
		public SimplePricingCostSectionBuilder WithValues(double a4bw, double? a4col = null, double? a3bw = null, double? a3col = null, double? a4paper = null, double? a3paper = null)
		{
			this.A4BlackWhite = a4bw;
			if (a4col != null)
			{
				this.A4Color = a4col;
			}

			if (a3bw != null)
			{
				this.A3BlackWhite = a3bw;
			}

			if (a3col != null)
			{
				this.A3Color = a3col;
			}

			if (a4paper != null)
			{
				this.A4Paper = a4paper;
			}

			if (a3paper != null)
			{
				this.A3Paper = a3paper;
			}

			// a4col, a3col ou a3paper est la pour indiquer que le device peut etre considere comme 
			// couleur si la config correspond a ce champ
			this.HasColor = a4col != null || a3col != null || a3paper != null;

			// a3bw ou 3col est la pour indiquer que le device supporte du a3
			this.HasA3 = a3bw != null || a3col != null;

			// a4paper et a3paper indiquent la possibilitee de supporter deux format
			this.HasPaper = a4paper != null || a3paper != null;

			return this;
		}

		/// <summary>
		/// Overrides the flags inferred by WithValues, so call it after WithValues. A later
		/// WithValues call replaces these flags again.
		/// </summary>
		public SimplePricingCostSectionBuilder WithFeatures(bool? color, bool? a3, bool? paper)
		{
			this.HasColor = color;
			this.HasA3 = a3;
			this.HasPaper = paper;
			return this;
		}
	}


}

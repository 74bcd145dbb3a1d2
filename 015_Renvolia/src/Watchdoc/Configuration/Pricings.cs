/*
 * Defines the pricings collection and the abstract base for each pricing type. The collection is
 * keyed by Id and writes each pricing in turn inside a pricings element. Each pricing validates
 * itself before writing, emits the shared attributes and fields, then calls AppendXmlCore so the
 * concrete type adds its own section. The Type property supplies the type attribute that tells
 * those variants apart.
 */
#pragma warning disable CS1591
#nullable disable

namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Serialization.Xml;

	public class PricingsBuilder : CollectionBuilderBase<PricingBuilder>
	{
		public const string TypeName = "pricings";

		protected override string? GetItemKey(PricingBuilder item) => item.Id;

		public override string GetTypeName() => TypeName;

		public override void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement(PricingsBuilder.TypeName);

			foreach (var child in Items.Values)
			{
				child.AppendXml(builder);
			}

			builder.EndElement(PricingsBuilder.TypeName);
		}

		protected override void Serialize(Renvolia.Serialization.Json.JsonObject obj) { }

		protected override void Deserialize(Renvolia.Serialization.Json.JsonObject obj) { }
	}

	[DebuggerDisplay("Id={Id}, Type={Type}, Name={Name}, Version={ItemVersion}")]
	public abstract class PricingBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "pricing";

		/// <summary>
		/// Supplied by each concrete pricing and written as the type attribute.
		/// </summary>
		public abstract string Type { get; }

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => this.Id;

		public override string ToString() => $"Pricing<{this.Type}>({this.Id}, '{this.Name}')";

		public string Id { get; set; }
		public string ItemGuid { get; set; }
		/// <summary>
		/// Starts at 1 rather than 0; Validate rejects only negative versions.
		/// </summary>
		public long ItemVersion { get; set; } = 1L;
		public bool ItemGlobal { get; set; }
		public DateTime? ItemModified  { get; set; }
		public DateTime? ItemModifiedUtc { get; set; }
		public string ItemEtag { get; set; }
		public string ItemOwner { get; set; }
		public bool ItemAutoSync { get; set; }

		public string Name { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// Yields one name:reason entry per failed check, and subclasses may override it to add
		/// more.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id))
			{
				yield return $"{nameof(Id)}:missing";
			}
			if (string.IsNullOrEmpty(this.Name))
			{
				yield return $"{nameof(Name)}:missing";
			}
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid))
			{
				yield return $"{nameof(ItemGuid)}:missing";
			}
			if (this.ItemVersion < 0)
			{
				yield return $"{nameof(ItemVersion)}:negative";
			}
		}

		/// <summary>
		/// True means errors were found, which is how AppendXml decides whether to throw.
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());
			return error.Length != 0;
		}

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			// An invalid pricing stops serialization. For example, a SimplePricingBuilder with Id
			// p1 and no Name throws, and the message ends in Name:missing.
			if (TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {this.GetType().Name} '{Id}' is not valid: {error}");
			}

			builder.OpenElement(PricingBuilder.TypeName);
			builder.WriteAttribute("id", Id);
			builder.WriteAttribute("type", Type);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("pricing-name", this.Name);
			builder.WriteField("pricing-description", this.Description);
			builder.WriteField("is-global", this.ItemGlobal);

			// The type-specific content follows the shared fields and comes before the closing
			// tag.
			this.AppendXmlCore(builder);

			builder.EndElement(PricingBuilder.TypeName);
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

	/// <summary>
	/// Generic base whose type parameter must be the deriving class itself; it adds no members
	/// here.
	/// </summary>
	public abstract class PricingBuilder<TBuilder> : PricingBuilder
		where TBuilder : PricingBuilder<TBuilder>
	{

	}
}

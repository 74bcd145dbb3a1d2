/*
 * Builds the PMV code and PMV rule configuration as two keyed collections, whose items write
 * themselves as XML elements carrying replication attributes. A code either points at one default
 * rule or holds a list of filter/type conditions. It may also carry a groups section that follows
 * the same choice, and UsingRule and AddCondition each clear the other side. Rules hold an initial
 * value, an optional quota and margin, and reset settings. Validate reports problems as
 * name:reason strings, which TryValidate joins with semicolons.
 */
#pragma warning disable CS1591
#nullable disable

namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;

	public class PmvCodesBuilder : CollectionBuilderBase<PmvCodeBuilder>
	{
		public const string TypeName = "pmv-codes";

		/// <summary>
		/// Codes are keyed by their Id.
		/// </summary>
		protected override string? GetItemKey(PmvCodeBuilder item) => item.Id;

		public override string GetTypeName() => TypeName;

		/// <summary>
		/// Wraps each stored code in a pmv-codes element, in the order Items.Values enumerates
		/// them. With no items, only the empty wrapper is written.
		/// </summary>
		public override void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement(PmvCodesBuilder.TypeName);
			foreach (var child in Items.Values)
			{
				child.AppendXml(builder);
			}
			builder.EndElement(PmvCodesBuilder.TypeName);
		}

		protected override void Serialize(Renvolia.Serialization.Json.JsonObject obj) { }

		protected override void Deserialize(Renvolia.Serialization.Json.JsonObject obj) { }
	}

	[DebuggerDisplay("Id={Id}, Name={Name}, Version={ItemVersion}")]
	public class PmvCodeBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "pmv-code";
		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return this.Id;
		}

		public override string ToString() => $"PmvCode(Id={this.Id}, Name='{this.Name}')";

		/// <summary>
		/// Written as the element's id attribute, and used as the item key within the collection.
		/// </summary>
		public string Id { get; set; }
		public string ItemGuid { get; set; }
		public long ItemVersion { get; set; }
		public bool ItemGlobal { get; set; }
		public DateTime? ItemModified  { get; set; }
		public DateTime? ItemModifiedUtc { get; set; }
		public string ItemEtag { get; set; }
		public string ItemOwner { get; set; }
		public bool ItemAutoSync { get; set; }

		public string Name { get; set; }
		public string Description { get; set; }
		public string DefaultRule { get; set; }
		public List<PmvCodesConditionSectionBuidler> Conditions { get; set; }
		public bool? MasterEnabled { get; set; }
		public PmvCodesGroupSectionBuilder Groups { get; set; }

		/// <summary>
		/// Each check yields on its own, so one code can report several problems. For example, a
		/// code with no Id and no Name yields Id:missing and then Name:missing.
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
			// ItemGuid is required only for global items; a non-global item may leave it empty.
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid))
			{
				yield return $"{nameof(ItemGuid)}:missing";
			}
			if (this.ItemVersion < 0)
			{
				yield return $"{nameof(ItemVersion)}:negative";
			}
			// A code with MasterEnabled set to false may not also carry a Groups section.
			if (this.MasterEnabled == false && this.Groups != null)
			{
				yield return $"{nameof(Groups)}:shouldbedisabled";
			}
		}

		/// <summary>
		/// Returns true when Validate found at least one problem, with error holding the problems
		/// joined by semicolons, for example Id:missing;Name:missing. When every check passes it
		/// returns false, and error is an empty string.
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());
			return error.Length != 0;
		}

		/// <summary>
		/// Writes the pmv-code element without running Validate. The id attribute, replication
		/// attributes, name, description, global flag and master switch come before the conditions.
		/// </summary>
		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.OpenElement(PmvCodeBuilder.TypeName);
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("code-name", this.Name);
			builder.WriteField("code-description", this.Description);
			builder.WriteField("is-global", this.ItemGlobal);
			builder.WriteFieldMaybe("master-enabled", this.MasterEnabled);

			// The conditions element is opened with its attribute list still pending. The branch
			// below then either closes the attributes and adds children, or adds the default
			// attribute and self-closes the element.
			builder.OpenElement("conditions");
			// A null list and an empty list both fall into the else branch, because a
			// null-conditional Count compared with 0 is false.
			if (this.Conditions?.Count > 0)
			{
				builder.EndAttributes();
				foreach (var condition in this.Conditions)
				{
					condition.AppendXml(builder);
				}
				builder.EndElement("conditions");
			}
			else
			{
				builder.WriteAttribute("default", this.DefaultRule);
				builder.EndElement();
			}

			this.Groups?.AppendXml(builder);

			builder.EndElement(PmvCodeBuilder.TypeName);
		}

		/// <summary>
		/// Choosing a single rule discards any conditions, so AppendXml takes the default-attribute
		/// branch.
		/// </summary>
		public PmvCodeBuilder UsingRule(string ruleId)
		{
			Contract.NotNullOrEmpty(ruleId);
			this.DefaultRule = ruleId;
			this.Conditions = null;
			return this;
		}

		/// <summary>
		/// Turns the master switch on and hands configure the existing groups section, or a new
		/// one. The section is stored only after configure returns.
		/// </summary>
		public PmvCodeBuilder WithGroupQuota(Action<PmvCodesGroupSectionBuilder> configure)
		{
			this.MasterEnabled = true;
			var builder = this.Groups ?? new PmvCodesGroupSectionBuilder();
			configure(builder);
			this.Groups = builder;
			return this;
		}

		public PmvCodeBuilder AddCondition(string filter, string type)
		{
			Contract.NotNullOrEmpty(filter);
			Contract.NotNullOrEmpty(type);

			// Adding a condition clears the default rule, so after this call the code's conditions
			// replace it.
			this.DefaultRule = null;
			this.Conditions ??= new();

			this.Conditions.Add(new PmvCodesConditionSectionBuidler()
			{
				Filter = filter,
				Type = type
			});
			return this;
		}

		/// <summary>
		/// Unlike WithGroupQuota, this leaves MasterEnabled unchanged.
		/// </summary>
		public PmvCodeBuilder AddGroupCondition(string filter, string type)
		{
			this.Groups ??= new PmvCodesGroupSectionBuilder();
			this.Groups.AddCondition(filter, type);
			return this;
		}
	}

	/// <summary>
	/// A filter/type pair, written as a self-closing condition element with both values taken
	/// straight from the properties.
	/// </summary>
	public class PmvCodesConditionSectionBuidler : IConfigurationBuilder
	{
		public const string TypeName = "pmv-condition";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string Filter { get; set; }

		public string Type { get; set; }

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.OpenElement("condition");
			builder.WriteAttribute("filter", this.Filter);
			builder.WriteAttribute("type", this.Type);
			builder.EndElement();
		}

	}

	/// <summary>
	/// The groups section of a code. It writes the same conditions-or-default shape as the code
	/// itself, wrapped in a groups element.
	/// </summary>
	public class PmvCodesGroupSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "pmv-group";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		public string DefaultRule { get; set; }
		public List<PmvCodesConditionSectionBuidler> Conditions { get; set; }

		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement("groups");

			builder.OpenElement("conditions");
			if (this.Conditions?.Count > 0)
			{
				builder.EndAttributes();
				foreach (var condition in this.Conditions)
				{
					condition.AppendXml(builder);
				}
				builder.EndElement("conditions");
			}
			else
			{
				builder.WriteAttribute("default", this.DefaultRule);
				builder.EndElement();
			}

			builder.EndElement("groups");
		}

		/// <summary>
		/// Same exclusive rule as on the code: adding a condition drops the default rule.
		/// </summary>
		public PmvCodesGroupSectionBuilder AddCondition(string filter, string type)
		{
			Contract.NotNullOrEmpty(filter);
			Contract.NotNullOrEmpty(type);

			this.DefaultRule = null;
			this.Conditions ??= new();

			this.Conditions.Add(new PmvCodesConditionSectionBuidler()
			{
				Filter = filter,
				Type = type
			});
			return this;
		}
		public PmvCodesGroupSectionBuilder UsingRule(string ruleId)
		{
			Contract.NotNullOrEmpty(ruleId);
			this.DefaultRule = ruleId;
			this.Conditions = null;
			return this;
		}

	}

	/// <summary>
	/// Collection of rules keyed by Id, written as a pmv-rules element around each rule.
	/// </summary>
	public class PmvRulesBuilder : CollectionBuilderBase<PmvRuleBuilder>
	{
		public const string TypeName = "pmv-rules";

		protected override string? GetItemKey(PmvRuleBuilder item) => item.Id;

		public override string GetTypeName() => TypeName;

		public override void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.BeginElement(PmvRulesBuilder.TypeName);
			foreach (var child in Items.Values)
			{
				child.AppendXml(builder);
			}
			builder.EndElement(PmvRulesBuilder.TypeName);
		}

		protected override void Serialize(Renvolia.Serialization.Json.JsonObject obj) { }

		protected override void Deserialize(Renvolia.Serialization.Json.JsonObject obj) { }
	}

	[DebuggerDisplay("Id={Id}, Name={Name}, Version={ItemVersion}")]
	public class PmvRuleBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "pmv-rule";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return this.Id;
		}

		/// <summary>
		/// Shows ADD for accounting rules and SUB otherwise, for example PmvRule&lt;ADD&gt;(Id=r1,
		/// Name='Print').
		/// </summary>
		public override string ToString() => $"PmvRule<{(this.IsAccounting ? "ADD" : "SUB")}>(Id={this.Id}, Name='{this.Name}')";

		public string Id { get; set; }
		public string ItemGuid { get; set; }
		public long ItemVersion { get; set; }
		public bool ItemGlobal { get; set; }
		public DateTime? ItemModified  { get; set; }
		public DateTime? ItemModifiedUtc { get; set; }
		public string ItemEtag { get; set; }
		public string ItemOwner { get; set; }
		public bool ItemAutoSync { get; set; }

		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsAccounting { get; set; }
		/// <summary>
		/// InitialValue, ResetValue and AutoCreate are always written. Quota and Margin are
		/// nullable and go through WriteFieldMaybe.
		/// </summary>
		public double InitialValue { get; set; } = 0.0;
		public double? Quota { get; set; }
		public double? Margin { get; set; }
		public PmvRuleResetMode ResetMode { get; set; }
		public double ResetValue { get; set; } = 0.0;
		public PmvRuleResetSchedule ResetSchedule { get; set; }
		public string ResetPeriod { get; set; }
		public bool AutoCreate { get; set; } = false;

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

		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());
			return error.Length != 0;
		}

		/// <summary>
		/// Writes the id and replication attributes, then every field; Validate is not called here.
		/// </summary>
		public void AppendXml(Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			builder.OpenElement(PmvRuleBuilder.TypeName);
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("is-global", this.ItemGlobal);
			builder.WriteField("is-accounting", this.IsAccounting);
			builder.WriteField("name", this.Name);
			builder.WriteField("description", this.Description);
			builder.WriteField("initial-value", this.InitialValue);
			builder.WriteFieldMaybe("quota", this.Quota);
			builder.WriteFieldMaybe("margin", this.Margin);
			// Enum values are written by their member name, through ToString.
			builder.WriteField("reset-mode", this.ResetMode.ToString());
			builder.WriteField("reset-value", this.ResetValue);
			builder.WriteField("reset-schedule", this.ResetSchedule.ToString());
			builder.WriteField("reset-period", this.ResetPeriod);
			builder.WriteField("autocreate", this.AutoCreate);

			builder.EndElement(PmvRuleBuilder.TypeName);
		}

		public PmvRuleBuilder StartsAt(double initialValue)
		{
			this.InitialValue = initialValue;
			return this;
		}

		public PmvRuleBuilder WithQuota(double quota)
		{
			this.Quota = quota;
			return this;
		}

		public PmvRuleBuilder WithMargin(double margin)
		{
			this.Margin = margin;
			return this;
		}

		/// <summary>
		/// The reset value is taken as an int and stored in the double property. The period stays
		/// null when omitted.
		/// </summary>
		public PmvRuleBuilder WithReset(int value, PmvRuleResetMode mode, PmvRuleResetSchedule schedule, string period = null)
		{
			this.ResetValue = value;
			this.ResetMode = mode;
			this.ResetSchedule = schedule;
			this.ResetPeriod = period;
			return this;
		}
	}
}

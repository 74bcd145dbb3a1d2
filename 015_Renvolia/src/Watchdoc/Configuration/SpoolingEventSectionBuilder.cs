/*
 * Builds the XML section of conditions applied on spooling. Each condition names a filter id, an
 * action and an optional parameter, and is written as a "cond" element carrying them as
 * attributes. The section builder owns the list and writes it in insertion order under a root
 * whose name depends on IsBefore. Both builders key themselves by their constant type name, not by
 * any instance value.
 */
using System;
using System.Collections.Generic;
using Renvolia.Data;
using Renvolia.Serialization.Xml;
using Renvolia.Spooling;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class SpoolingEventSectionBuilder : IConfigurationBuilder
	{

		public const string TypeName = "spooling-event";

		#region IConfigurationBuilder...

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		#endregion

		#region Configuration...

		/// <summary>
		/// Starts as an empty list, so a fresh builder writes an empty root element; replacing it
		/// with null makes AppendXml throw when it loops.
		/// </summary>
		public List<SpoolingEventConditionSectionBuilder> Conditions { get; set; } = new List<SpoolingEventConditionSectionBuilder>();

		public bool IsBefore { get; set; }

		#endregion

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// IsBefore true gives "onspooled-before" and false gives "onspooled". The closing tag
			// computes the name again.
			builder.BeginElement(GetRoot());
			foreach (var cond in Conditions)
			{
				cond.AppendXml(builder);
			}
			builder.EndElement(GetRoot());
		}

		/// <summary>Retourne la balise XML d'entrée dans la section</summary>
		private string GetRoot() => IsBefore ? "onspooled-before" : "onspooled";

		#region Fluent API...

		/// <summary>
		/// Appends at the end, so conditions are written in the order they were added; duplicates
		/// are kept as they are.
		/// </summary>
		public SpoolingEventSectionBuilder AddCondition(string filterId, string action, string param = null)
		{
			this.Conditions.Add(new SpoolingEventConditionSectionBuilder()
			{
				Filter = filterId,
				Action = action,
				Parameter = param
			});
			return this;
		}

		/// <summary>
		/// The parameter defaults to true, so SetBefore() alone switches the section to the
		/// "onspooled-before" root.
		/// </summary>
		public SpoolingEventSectionBuilder SetBefore(bool isBefore = true)
		{
			this.IsBefore = isBefore;
			return this;
		}

		#endregion

	}

	public sealed class SpoolingEventConditionSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "spooling-event-cond";

		#region IConfigurationBuilder...

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey()
		{
			return TypeName;
		}

		#endregion

		#region Configuration...

		public string Filter { get; set; }

		public string Action { get; set; }

		public string Parameter { get; set; }

		#endregion

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("cond");
			builder.WriteAttribute("filter", this.Filter);
			builder.WriteAttribute("action", this.Action);
			builder.WriteAttributeMaybe("param", this.Parameter);
			builder.EndElement();
		}
	}

}

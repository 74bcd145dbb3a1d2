/*
 * Writes the second-authentication settings for Sharp card login as a second-auth element. The
 * element carries an enabled attribute, a mode field and a filters list of id and name pairs.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System.Collections.Generic;
	using JetBrains.Annotations;
	using Renvolia.Serialization.Xml;

	public sealed class SharpOSAAuthCardSecondAuthSectionBuilder : IConfigurationBuilder
	{
		public const string TypeName = "sharp-auth-card-secondauth";

		/// <summary>If true, enable the second authentication feature</summary>
		public bool Enabled { get; set; }

		/// <summary>Second authentication Mode</summary>
		public SharpOSASecondAuthMode Mode { get; set; }

		/// <summary>
		/// Starts as an empty list rather than null. AppendXml reads Count directly, so assigning
		/// null here would make serialization throw.
		/// </summary>
		public List<(string Id, string Name)> Filters { get; set; } = new List<(string Id, string Name)>();

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElementWithAttribute("second-auth", "enabled", Enabled);
			builder.WriteField("mode", Mode.ToString());
			if (this.Filters.Count > 0)
			{
				builder.BeginElement("filters");
				foreach (var filter in this.Filters)
				{
					builder.OpenElement("filter");
					builder.WriteAttribute("id", filter.Id);
					builder.WriteAttribute("name", filter.Name);
					builder.EndElement();
				}
				builder.EndElement("filters");
			}
			else
			{
				// An empty list still produces an empty filters element, so the element is present
				// in both cases.
				builder.OpenElement("filters");
				builder.EndElement();
			}
			builder.EndElement("second-auth");
		}
	}
}

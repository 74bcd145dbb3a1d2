/*
 * Holds the geosites collection, keyed by each site's Id, and writes it as one XML element whose
 * optional threshold attributes come before the per-site elements. The two thresholds also
 * round-trip through JSON as enum names or null. Writing refuses a collection whose sites share an
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Printing.TelemetryModel.Wmps;

namespace Renvolia.Watchdoc.Configuration
{
	//from 4.3.11

	public class GeoSitesBuilder : CollectionBuilderBase<GeoSiteBuilder>
	{
		/// <summary>The XML tag that defines the 'GeoSites' collection</summary>
		public const string TypeName = "geosites";

		protected override string GetItemKey(GeoSiteBuilder item)
		{
			return item.Id;
		}

		public override string GetTypeName() => TypeName;

		/// <summary>automatic filtering threshold : this GeoSite is automatically selected as an allowed destination for the device</summary>
		public GeoSiteType? AllowDevicesThreshold { get; set; }

		/// <summary>automatic filtering threshold : this GeoSite is automatically selected as a destination seletable by the corresponsing user</summary>
		public GeoSiteType? UserSelectableThreshold { get; set; }

		/// <summary>
		/// Validation runs first, so invalid content throws before anything is written to the
		/// builder.
		/// </summary>
		public override void AppendXml(CrystalXmlBuilder builder)
		{
			if (TryValidate(out string error))
			{
				throw new InvalidOperationException("The configuration template for " + GetType().Name + " is not valid: " + error);
			}

			builder.OpenElement(TypeName);

			// Each threshold attribute is written only when set, as its enum name.
			if (AllowDevicesThreshold.HasValue)
				builder.WriteAttribute("allow-devices-threshold", AllowDevicesThreshold.Value.ToString());

			if (UserSelectableThreshold.HasValue)
				builder.WriteAttribute("user-selectable-threshold", UserSelectableThreshold.Value.ToString());

			builder.EndAttributes();

			foreach (var cfg in Items.Values)
			{
				cfg.AppendXml(builder);
			}
			builder.EndElement(TypeName);
		}

		protected override void Serialize(JsonObject obj)
		{
			obj["AllowDevicesThreshold"] = this.AllowDevicesThreshold?.ToString();

			obj["UserSelectableThreshold"] = this.UserSelectableThreshold?.ToString();
		}

		protected override void Deserialize(JsonObject obj)
		{
			this.AllowDevicesThreshold = obj.Get<GeoSiteType?>("AllowDevicesThreshold");
			this.UserSelectableThreshold = obj.Get<GeoSiteType?>("UserSelectableThreshold");
		}

		public IEnumerable<string> Validate()
		{
			// Grouping by Id and comparing the group count with the item count detects repeats:
			// sites with Ids a, a, b give 2 groups for 3 items, and the message becomes
			// Id:Duplicates[a].
			var duplicates = this.Items.Values.GroupBy(gs => gs.Id).ToList();
			if (duplicates.Count != this.Items.Count)
			{
				yield return nameof(GeoSiteBuilder.Id) + ":Duplicates[" + string.Join("|", duplicates.Where(g => g.Count() > 1).Select(g => g.Key)) + "]";
			}
		}

		/// <summary>
		/// Returns true when Validate produced at least one message, the messages being joined with
		/// semicolons; AppendXml throws in that case.
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());
			return error.Length != 0;
		}

		public bool ContainsId(string id)
		{
			return this.Items.ContainsKey(id);
		}
	}
}

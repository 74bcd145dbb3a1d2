using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Slave-side view of the domain controller. Unlike SlaveViewBuilder it has no state, secrets
	/// or last-seen, and its Guid is a string.
	/// </summary>
	public sealed class MasterViewBuilder : IConfigurationBuilder
	{
		public string ItemType => "master-view";

		public string GetItemKey() => this.Id!;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Only id, guid and name are attributes. Everything else is a child field in fixed
			// order.
			builder.OpenElement("master");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("guid", this.Guid);
			builder.WriteAttribute("name", this.Name);
			builder.EndAttributes();
			builder.WriteField("uri", this.Uri);
			builder.WriteField("synch-mode", this.SyncMode.ToString());
			builder.WriteField("version", this.Version);
			builder.WriteField("dns", this.Dns);
			builder.WriteField("dns-alias", this.DnsAlias);
			builder.WriteField("public-address", this.PublicAddress);
			builder.WriteField("tags", Renvolia.Watchdoc.Tags.TagEvaluator.CombineTags(this.Tags, false));
			builder.WriteField("geosite-id", this.GeoSite);
			builder.WriteField("server-certificate", this.ServerCertificate);
			builder.EndElement("master");
		}

		public string? Id { get; set; }

		public string? Guid { get; set; }

		public string? Name { get; set; }

		public string? Uri { get; set; }

		public ServerSynchMode SyncMode { get; set; }

		public string? Version { get; set; }

		public string? Dns { get; set; }
		public string? DnsAlias { get; set; }
		public string? PublicAddress { get; set; }

		public string? GeoSite { get; set; }

		//Ce contenu de cette optique, ne doit pas être sujet à replication !
		// Il est local sur chaque serveur.
		// La seule facon de se le transmettre est de partager le .p12 qui lui correspond
		public string? ServerCertificate { get; set; }

		/// <summary>
		/// Starts empty, so the tags field is written even when no tag was added.
		/// </summary>
		public List<string> Tags { get; set; } = [ ];
	}

}

/*
 * Writes one slave element for the master's slaves list. Identity, membership state and operation
 * go in as attributes, then connection details, tags, version, certificate and a secrets block
 * follow as child fields. Builders are compared by Id.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Tags;

namespace Renvolia.Watchdoc.Configuration
{

	public sealed class SlaveViewBuilder : IConfigurationBuilder
	{

		public string ItemType => "slave-view";

		public string GetItemKey() => this.Id!;

		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.OpenElement("slave");
			builder.WriteAttribute("id", this.Id);
			builder.WriteAttribute("guid", this.Guid);
			builder.WriteAttribute("name", this.Name);
			// State is passed as the enum value itself, whereas Operation is converted to its name
			// first.
			builder.WriteAttribute("state", this.State);
			builder.WriteAttribute("operation", this.Operation.ToString());
			builder.EndAttributes();
			builder.WriteField("uri", this.Uri);
			builder.WriteField("synch-mode", this.SyncMode.ToString());
			builder.WriteField("dns", this.Dns);
			builder.WriteField("dns-alias", this.DnsAlias);
			builder.WriteField("public-address", this.PublicAddress);
			// All tags are combined into a single field value.
			builder.WriteField("tags", TagEvaluator.CombineTags(this.Tags, false));
			builder.WriteFieldMaybe("last-seen", this.LastSeen);
			builder.WriteField("version", this.Version);
			builder.WriteField("geosite-id", this.GeoSite);
			builder.WriteField("server-certificate", this.ServerCertificate);
			builder.BeginElement("secrets");
			// Each secret becomes a field named by its key. Keys are compared ordinally, so "Key"
			// and "key" are separate entries.
			foreach (var kv in this.Secrets)
			{
				builder.WriteField(kv.Key, kv.Value);
			}
			builder.EndElement("secrets");
			builder.EndElement("slave");
		}

		public string? Id { get; set; }

		public Guid Guid { get; set; }

		public string? Name { get; set; }

		public DomainMembershipState State { get; set; }

		public DomainMembershipOperation Operation { get; set; }

		public string? Uri { get; set; }

		public ServerSynchMode SyncMode { get; set; }

		public string? Version { get; set; }


		public string? Dns { get; set; }
		public string? DnsAlias { get; set; }
		public string? PublicAddress { get; set; }

		public string? GeoSite { get; set; }

		public List<string> Tags { get; set; } = new();

		public SlaveViewBuilder WithTags(params string[] tags)
		{
			// This replaces the tags rather than appending: WithTags("a") after WithTags("b","c")
			// leaves only "a", and calling it with no arguments empties the list.
			this.Tags.Clear();
			this.Tags.AddRange(tags);
			return this;
		}

		public Dictionary<string, string> Secrets { get; set; } = new(StringComparer.Ordinal);

		//Ce contenu de cette optique, ne doit pas être sujet à replication !
		// Il est local sur chaque serveur.
		// La seule facon de se le transmettre est de partager le .p12 qui lui correspond
		public string? ServerCertificate { get; set; }

		/// <summary>
		/// Nullable, and written through WriteFieldMaybe rather than WriteField.
		/// </summary>
		public DateTime? LastSeen { get; set; }

	}

}

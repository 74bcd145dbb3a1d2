/*
 * Turns configuration builders into Crystal XML text or parsed XmlNodes. It also gives fluent
 * setters for the replication metadata of replicable builders. The setters only assign properties.
 * WriteReplicationAttributes later reads them back and emits each one as an attribute only when it
 * holds a meaningful value, so a builder calls it while its opening element is still accepting
 * attributes. Setters return the same builder so calls can be chained.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using System.Xml;

	/// <summary>Extension methods on <see cref="IConfigurationBuilder"/></summary>
	public static class ConfigurationTemplateExtensions
	{
		/// <summary>Generate the Crystal Xml for this template</summary>
		public static string BuildXmlConfig(this IConfigurationBuilder self)
		{
			Contract.NotNull(self);
			var builder = new Renvolia.Serialization.Xml.CrystalXmlBuilder();
			self.AppendXml(builder);
			return builder.ToString();
		}

		/// <summary>Generate and parse the XML of this template</summary>
		public static XmlNode BuildXmlNode(this IConfigurationBuilder self)
		{
			// The generated text is parsed into a new document, and its root element is returned,
			// so the node still belongs to that document.
			var doc = new XmlDocument();
			doc.LoadXml(self.BuildXmlConfig());
			if (doc.DocumentElement == null) throw new InvalidOperationException("Builder produced an empty configuration");

			return doc.DocumentElement;
		}

		/// <summary>Generate and parse the XML of this template</summary>
		public static XmlNode BuildXmlNode(this IConfigurationBuilder self, XmlDocument parent)
		{
			var doc = new XmlDocument();
			doc.LoadXml(self.BuildXmlConfig());
			if (doc.DocumentElement == null) throw new InvalidOperationException("Builder produced an empty configuration");

			// ImportNode deep-copies the root into parent's ownership so the caller can append it
			// there; the returned node is not yet inserted into parent's tree.
			return parent.ImportNode(doc.DocumentElement, deep: true);
		}

		public static TTemplate Configure<TTemplate>(this TTemplate template, Action<TTemplate> configure)
			where TTemplate : IConfigurationBuilder
		{
			configure(template);
			return template;
		}

		public static TBuilder IsGlobal<TBuilder>(this TBuilder builder, bool global = true)
			where TBuilder : IReplicableConfigurationBuilder
		{
			builder.ItemGlobal = global;
			return builder;
		}

		/// <summary>Enable replication on this item</summary>
		public static TBuilder Replicated<TBuilder>(this TBuilder builder)
			where TBuilder : IReplicableConfigurationBuilder
		{
			// Leaves modified, modifiedUtc and etag null, so WithReplication stamps the current
			// time and a fresh etag GUID.
			return builder.WithReplication(guid: System.Guid.NewGuid().ToString(), global: true, version: 1L, autoSync: true);
		}

		/// <summary>Configure the replication status of this item</summary>
		public static TBuilder WithReplication<TBuilder>(this TBuilder builder, string guid, bool? global = default, long? version = default, DateTime? modified = default, DateTime? modifiedUtc = default, string? etag = default, string? owner = default, bool autoSync = false)
			where TBuilder : IReplicableConfigurationBuilder
		{
			// An empty guid is stored as null, which WriteReplicationAttributes then omits.
			builder.ItemGuid = !string.IsNullOrEmpty(guid) ? guid : null;
			if (version != null) builder.ItemVersion = version.Value;
			if (global != null) builder.ItemGlobal = global.Value;

			// Unlike version and global, the timestamps are always overwritten. Assigning the
			// local modified lets the UTC value below derive from the same instant: with both
			// omitted, one DateTime.Now feeds both properties.
			builder.ItemModified = modified ?? (modified = DateTime.Now);
			builder.ItemModifiedUtc = modifiedUtc ?? modified.Value.ToUniversalTime();
			// A missing etag becomes a new GUID string on every call, so two calls give two
			// different etags.
			builder.ItemEtag = etag ?? Guid.NewGuid().ToString();
			if (owner != null) builder.ItemOwner = owner;
			// autoSync is always applied, so a later call with the default false clears a true set
			// earlier.
			builder.ItemAutoSync = autoSync;
			return builder;
		}

		/// <summary>Force the item to be resynced with the Master AC</summary>
		public static TBuilder ForceSyncWithMaster<TBuilder>(this TBuilder builder)
			where TBuilder : IReplicableConfigurationBuilder
		{
			builder.ItemAutoSync = true;
			return builder;
		}

		public static TBuilder RenameTo<TBuilder>(this TBuilder builder, string id)
			where TBuilder : IReplicableConfigurationBuilder
		{
			// Only Id and ItemGuid change; the version, timestamps and etag keep their values.
			builder.Id = id;
			builder.ItemGuid = null; // GUID would need to be assigned in another place
			return builder;
		}

		public static Renvolia.Serialization.Xml.CrystalXmlBuilder WriteReplicationAttributes(this IReplicableConfigurationBuilder self, Renvolia.Serialization.Xml.CrystalXmlBuilder builder)
		{
			if (!string.IsNullOrEmpty(self.ItemGuid))
			{
				builder.WriteAttribute("item-guid", self.ItemGuid);
			}
			// Zero or negative versions are not written.
			if (self.ItemVersion > 0)
			{
				builder.WriteAttribute("item-version", self.ItemVersion);
			}
			// DateTime.MinValue is treated like an absent timestamp.
			if (self.ItemModified != null && self.ItemModified != DateTime.MinValue)
			{
				builder.WriteAttribute("item-modified", self.ItemModified.Value);
			}
			if (self.ItemModifiedUtc != null && self.ItemModifiedUtc != DateTime.MinValue)
			{
				builder.WriteAttribute("item-modified-utc", self.ItemModifiedUtc.Value);
			}
			// Unlike guid and owner, an empty etag is still written; only null is skipped.
			if (self.ItemEtag != null)
			{
				builder.WriteAttribute("item-etag", self.ItemEtag);
			}
			if (!string.IsNullOrEmpty(self.ItemOwner))
			{
				builder.WriteAttribute("item-owner", self.ItemOwner);
			}

			return builder;
		}

	}

}

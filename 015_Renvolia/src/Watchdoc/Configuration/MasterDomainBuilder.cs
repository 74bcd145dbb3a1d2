using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Tags;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Represents the configuration of a Domain where the SpoolMonitor instance is the Domain Controller (DC, also known as 'Master') of the domain</summary>
	public sealed class MasterDomainBuilder : DomainBuilder
	{

		/// <summary>Table of local secrets that must be shared with all slaves</summary>
		public Dictionary<string, string> Secrets { get; set; } = new(StringComparer.Ordinal);

		/// <summary>Liste des esclaves connus par ce SpoolMonitor</summary>
		public List<SlaveViewBuilder> Slaves { get; set; } = new();

		/// <summary>
		/// Each secret key becomes a field name. An empty table or slave list still writes empty
		/// secrets and slaves elements.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("master");
			builder.BeginElement("secrets");
			foreach(var kv in this.Secrets)
			{
				builder.WriteField(kv.Key, kv.Value);
			}
			builder.EndElement("secrets");

			builder.BeginElement("slaves");
			foreach (var slave in this.Slaves)
			{
				// Slaves are written in list order.
				slave.AppendXml(builder);
			}
			builder.EndElement("slaves");
			builder.EndElement("master");
		}

	}

}

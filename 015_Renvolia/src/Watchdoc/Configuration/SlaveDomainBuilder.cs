using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>Represents the configuration of a Domain where the SpoolMonitor instance is a Slave (DL) of the domain</summary>
	public sealed class SlaveDomainBuilder : DomainBuilder
	{

		public DomainMembershipState State { get; set; }

		public DomainMembershipOperation Operation { get; set; }

		/// <summary>Table of local secrets that must be shared with all peers</summary>
		public Dictionary<string, string> Secrets { get; set; } = new(StringComparer.Ordinal);

		public MasterViewBuilder? Master { get; set; }

		/// <summary>
		/// Membership is written before secrets and the master view. Master must be non-null before
		/// writing.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.BeginElement("slave");
			builder.BeginElement("membership");
			builder.WriteField("state", this.State.ToString());
			builder.WriteField("operation", this.Operation.ToString());
			builder.EndElement("membership");
			builder.BeginElement("secrets");
			foreach (var kv in this.Secrets)
			{
				builder.WriteField(kv.Key, kv.Value);
			}
			builder.EndElement("secrets");
			this.Master!.AppendXml(builder);
			builder.EndElement("slave");
		}

	}

}

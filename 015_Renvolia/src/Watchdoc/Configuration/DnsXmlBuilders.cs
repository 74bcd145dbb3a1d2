/*
 * Writes a dns element that lists hosts as attribute-only host elements. A separate netbios
 * builder emits only an explanatory comment and a bare netbios element.
 */
using Renvolia;
using Renvolia.Serialization.Xml;
using System.Collections.Generic;
using System.Security.AccessControl;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class DnsBuilder : IConfigurationBuilder
	{

		public const string TypeName = "dns";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <summary>
		/// Hosts keep insertion order and duplicates are not filtered; AddHost appends without
		/// checking names or addresses.
		/// </summary>
		public List<(string Name, string Ip, string? NetBios)> Hosts { get; } = new();

		public DnsBuilder AddHost(string name, string ip, string? netbios = null)
		{
			this.Hosts.Add((name, ip, netbios));
			return this;
		}

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			foreach (var host in this.Hosts)
			{
				builder.OpenElement("host", 1);
				builder.WriteAttribute("name", host.Name);
				builder.WriteAttribute("ip", host.Ip);
				// The netbios attribute is skipped only when it is null, so an empty string is
				// still written as an empty attribute.
				if (host.NetBios != null)
				{
					builder.WriteAttribute("netbios", host.NetBios);
				}
				// EndElement without a name closes the host element opened just above, which
				// carries attributes only.
				builder.EndElement();
			}
			builder.EndElement(TypeName);
		}
	}

	public sealed class NetbiosBuilder : IConfigurationBuilder
	{

		public const string TypeName = "netbios";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("List of hosts (IP or DNS in uppercase) for which to use the USERNAME during Net Send (and not STATIONNAME). Usually for TSE or Citrix servers");
			builder.WriteElement(TypeName);
		}
	}

}

/*
 * Builds the client section of the configuration as nested elements: a clients-configuration
 * wrapper, a windows-clients collection, and one windows-client element per stored item. The
 * collection keys its items by Id. Each client writes its id and replication attributes on its
 * opening tag, then its fields, then its UI, service and port-monitor sub-sections. The hosts
 * builder is separate and emits only a comment and a bare hosts element.
 */
using System;
using System.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;

#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	public sealed class HostsBuilder : IConfigurationBuilder
	{
		public const string TypeName = "hosts";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Liste des hosts : description des différentes station");
			builder.WriteElement(TypeName);
		}
	}

	public class ClientsConfigurationBuilder : IConfigurationBuilder
	{

		public const string TypeName = "clients-configuration";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => TypeName;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			// A null WindowsClientsConfiguration leaves just an empty wrapper element.
			this.WindowsClientsConfiguration?.AppendXml(builder);
			builder.EndElement(TypeName);
		}

		public WindowsClientsConfigurationBuilder WindowsClientsConfiguration { get; set; } = new WindowsClientsConfigurationBuilder();

	}

	public class WindowsClientsConfigurationBuilder : CollectionBuilderBase<WindowsClientConfigurationBuilder>
	{

		public const string TypeName = "windows-clients";

		/// <summary>
		/// Items are keyed by Id, so two clients with the same Id compete for one key in the base
		/// collection; CollectionBuilderBase decides what happens then.
		/// </summary>
		protected override string GetItemKey(WindowsClientConfigurationBuilder item) => item.Id;

		public override string GetTypeName() => TypeName;

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.BeginElement(TypeName);
			// Items are written in whatever order the base collection's Items.Values enumerates
			// them.
			foreach (var item in this.Items.Values)
			{
				item.AppendXml(builder);
			}
			builder.EndElement(TypeName);
		}

		protected override void Serialize(JsonObject obj) { }

		protected override void Deserialize(JsonObject obj) { }

	}

	[DebuggerDisplay("Id={" + nameof(Id) + "}" + ", " + "Name={" + nameof(Name) + "}" + ", " + "Version={" + nameof(ItemVersion) + "}")]
	public sealed class WindowsClientConfigurationBuilder : IReplicableConfigurationBuilder, IConfigurationBuilder
	{

		public const string TypeName = "windows-client";

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => this.Id!;

		/// <inheritdoc />
		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Attributes must be written between OpenElement and EndAttributes. Child fields come
			// only after EndAttributes has closed the opening tag.
			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();
			builder.WriteField("name", this.Name);
			builder.WriteField("description", this.Description);
			builder.WriteField("is-global", this.ItemGlobal);
			// Unlike the other containers in these builders, the three sub-sections are called
			// without a null check, so each property must hold an object when AppendXml runs.
			this.Ui.AppendXml(builder);
			this.Service.AppendXml(builder);
			this.PortMonitor.AppendXml(builder);
			builder.EndElement(TypeName);
		}

		public string? Id { get; set; }

		public string? Name { get; set; }

		public string? Description { get; set; }

		public string? ItemGuid { get; set; }

		public long ItemVersion { get; set; }

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string? ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		public ConfigurationUiSectionBuilder Ui { get; set; } = new();

		public ConfigurationServiceSectionBuilder Service { get; set; } = new();

		public ConfigurationPortMonitorSectionBuilder PortMonitor { get; set; } = new();

		/// <summary>
		/// The With helpers edit the existing sub-section objects in place rather than replacing
		/// them, and return this for chaining.
		/// </summary>
		public WindowsClientConfigurationBuilder WithUi(bool silentMode, bool showStat)
		{
			this.Ui.SilentMode = silentMode;
			this.Ui.ShowStatistics = showStat;
			return this;
		}

		public WindowsClientConfigurationBuilder WithDiscoveryUrl(string? discoveryUrl)
		{
			this.Service.DiscoveryUrl = discoveryUrl;
			return this;
		}

		public WindowsClientConfigurationBuilder WithPortMonitorLogPath(string? path)
		{
			this.PortMonitor.Logger.Path = path;
			return this;
		}

	}

}

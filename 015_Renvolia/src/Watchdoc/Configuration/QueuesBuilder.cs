using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Configuration
{
	using Renvolia.Serialization.Xml;

	/// <summary>
	/// Collection of queue builders keyed by queue Id, plus global queue defaults.
	/// </summary>
	public class QueuesBuilder : CollectionBuilderBase<QueueBuilder>
	{
		public const string TypeName = "queues";

		protected override string GetItemKey(QueueBuilder item) => item.Id;

		public override string GetTypeName() => TypeName;

		/// <summary> Defines whether we do a reverse DNS lookup for the station name</summary>
		/// <remarks>Reverse lookup means: netbios -> ip -> full dns. Needs a valid DNS server !</remarks>
		public bool ReverseLookup { get; set; } = true;

		/// <summary> Default quota size </summary>
		public int DefaultQuotaSize { get; set; } = 500;

		/// <summary> Default quota size unit: G or M </summary>
		public string DefaultQuotaSizeUnit { get; set; } = "M";

		/// <summary> Default quota number of pages </summary>
		public int DefaultQuotaPages { get; set; } = 500;

		/// <summary> Default quota number of copies </summary>
		public int DefaultQuotaNumCopies { get; set; } = 0;

		/// <summary>Should we use the rights of the queue where the job is held, instead of the rights of the queue where the user is connected?</summary>
		public bool UseJobQueueRights { get; set; } = true;

		public override void AppendXml(CrystalXmlBuilder builder)
		{
			builder.WriteComment("Printing Queues");
			builder.BeginElement(TypeName);
			builder.WriteComment("Should we do a reverse dns lookup by default for the stations names ? (netbios -> ip -> full dns). Needs a valid DNS server !");
			builder.WriteField("reverse-lookup", this.ReverseLookup);
			// Size and unit go in one element. The defaults give default-quota-size with unit "M"
			// and value 500.
			builder.WriteFieldWithAttribute("default-quota-size", "unit", this.DefaultQuotaSizeUnit, this.DefaultQuotaSize);
			builder.WriteField("default-quota-pages", this.DefaultQuotaPages);
			builder.WriteField("default-quota-numcopies", this.DefaultQuotaNumCopies);
			builder.WriteComment("Use web rights of the queue where the job is hold, not the rights of he queue where the user is connected");
			builder.WriteField("use-jobqueue-rights", this.UseJobQueueRights);
			// Global settings are written before any queue element.
			foreach (var queue in this.Items.Values)
			{
				queue.AppendXml(builder);
			}
			builder.EndElement(TypeName);
		}

		/// <summary>
		/// The JSON keys equal the property names, and Deserialize reads back the same six keys.
		/// </summary>
		protected override void Serialize(JsonObject obj)
		{
			obj["ReverseLookup"] = JsonValue.FromValue(this.ReverseLookup);
			obj["DefaultQuotaSize"] = JsonValue.FromValue(this.DefaultQuotaSize);
			obj["DefaultQuotaSizeUnit"] = JsonValue.FromValue(this.DefaultQuotaSizeUnit);
			obj["DefaultQuotaPages"] = JsonValue.FromValue(this.DefaultQuotaPages);
			obj["DefaultQuotaNumCopies"] = JsonValue.FromValue(this.DefaultQuotaNumCopies);
			obj["UseJobQueueRights"] = JsonValue.FromValue(this.UseJobQueueRights);
		}

		protected override void Deserialize(JsonObject obj)
		{
			this.ReverseLookup = obj.Get<bool>("ReverseLookup", true);
			this.DefaultQuotaSize = obj.Get<int>("DefaultQuotaSize", true);
			this.DefaultQuotaSizeUnit = obj.Get<string>("DefaultQuotaSizeUnit", true);
			this.DefaultQuotaPages = obj.Get<int>("DefaultQuotaPages", true);
			this.DefaultQuotaNumCopies = obj.Get<int>("DefaultQuotaNumCopies", true);
			this.UseJobQueueRights = obj.Get<bool>("UseJobQueueRights", true);
		}

		public QueuesBuilder WithReverseLookup(bool reverseLookup = true)
		{
			this.ReverseLookup = reverseLookup;
			return this;
		}

		/// <summary>
		/// Null arguments, and an empty sizeUnit, leave the current value. For example,
		/// WithDefaultValues(pages: 1000) changes only the page quota.
		/// </summary>
		public QueuesBuilder WithDefaultValues(int? size = null, string? sizeUnit = null, int? pages = null, int? numCopies = null)
		{
			if (size != null)
			{
				this.DefaultQuotaSize = size.Value;
			}
			if (!String.IsNullOrEmpty(sizeUnit))
			{
				this.DefaultQuotaSizeUnit = sizeUnit;
			}
			if (pages != null)
			{
				this.DefaultQuotaPages = pages.Value;
			}
			if (numCopies != null)
			{
				this.DefaultQuotaNumCopies = numCopies.Value;
			}
			return this;
		}

		public QueuesBuilder WithJobQueueRights(bool useJobQueueRights = true)
		{
			this.UseJobQueueRights = useJobQueueRights;
			return this;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Serialization.Xml;
// ReSharper disable InconsistentNaming

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Filters whose Id starts with "$" are system filters. They need no Name, and AppendXml writes
	/// neither their replication attributes nor their name, description or global flag.
	/// </summary>
	[DebuggerDisplay("Id={Id}, Name={Name}, Version={ItemVersion}, Version={ItemVersion}")]
	public abstract class FilterBuilder : IReplicableConfigurationBuilder
	{
		/// <summary>The XML tag that defines a filter</summary>
		public const string TypeName = "filter";

		/// <summary>Indicate that the job will be accepted by this filter, regardless of the current status of the job, unless a parent filter is set to reject the job</summary>
		public const string ACCEPT = "accept";
		/// <summary>Indicates that this filter will not evaluate (skip rules) the job. The current result status of the job is unchanged. If the parent is set to reject the job, then it is acted upon.</summary>
		public const string REJECT = "reject";
		/// <summary>Indicates that the filter will not evaluate the job. The current result status of the job is unchanged.</summary>
		public const string CONTINUE = "continue";

		#region IConfigurationBuilder

		string IConfigurationBuilder.ItemType => TypeName;

		string IConfigurationBuilder.GetItemKey() => this.Id;

		#endregion

		public override string ToString() => "Filter(Id=" + this.Id + ", Name='" + this.Name + "')";

		/// <summary>Filter's  identifier</summary>
		public string Id { get; set; }

		/// <summary>Filter's replication unique identifier (primarily used to identify a filter shared between many devices)</summary>
		public string ItemGuid { get; set; }

		/// <summary>True if the filter is globally shared between all devices; False if it is specific to one device</summary>
		public bool ItemGlobal { get; set; }

		/// <summary>Version number of this filter in it's shared replication context</summary>
		public long ItemVersion { get; set; } = 1;

		/// <summary>Last known modified date for this printer (in device TimeZone)</summary>
		public DateTime? ItemModified { get; set; }

		/// <summary>Last known modified date for this printer (date in UTC)</summary>
		public DateTime? ItemModifiedUtc { get; set; }

		/// <summary>Etag (optimistic concurrency) for this filter</summary>
		public string ItemEtag { get; set; }

		/// <summary>Instance Guid of the server that is the owner of the item (the last one that did a change)</summary>
		public string ItemOwner { get; set; }

		/// <summary>True if changes should be synced immediately; False if only on next replication cycle</summary>
		public bool ItemAutoSync { get; set; }

		/// <summary>Friendly Name</summary>
		public string Name { get; set; }

		/// <summary>Friendly description</summary>
		public string Description { get; set; }

		/// <summary>
		/// Ordinal comparison, so only a literal leading '$' marks a system filter. A null Id is
		/// never system.
		/// </summary>
		protected bool IsSystem() => this.Id != null && this.Id.StartsWith("$", StringComparison.Ordinal);

		/// <summary>
		/// Yields one "Member:reason" entry per problem; an empty sequence means valid. A global
		/// filter must carry an ItemGuid. ItemVersion 0 is accepted, only negatives fail.
		/// </summary>
		public virtual IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id))
			{
				yield return nameof(this.Id) + ":missing";
			}
			if (!IsSystem() && string.IsNullOrEmpty(this.Name))
			{
				yield return "Name:missing";
			}
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid))
			{
				yield return nameof(this.ItemGuid) + ":missing";
			}
			if (this.ItemVersion < 0)
			{
				yield return nameof(this.ItemVersion) + ":negative";
			}
		}

		/// <summary>
		/// Returns true when at least one error was found. Errors are joined with ';', e.g.
		/// "Id:missing;ItemVersion:negative".
		/// </summary>
		public bool TryValidate(out string error)
		{
			error = string.Join(";", Validate());
			return error.Length != 0;
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			// Validation runs before anything is written, so an invalid filter throws without
			// leaving a half-open element in the builder.
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException($"The configuration template for {GetType().Name} '{this.Id}' is not valid: {error}");
			}

			builder.OpenElement(TypeName);
			builder.WriteAttribute("id", this.Id);

			if (!IsSystem())
			{
				this.WriteReplicationAttributes(builder);
			}

			// Every attribute must be written before EndAttributes; the child fields and the
			// subclass rules come after it.
			builder.EndAttributes();
			if (!IsSystem())
			{
				builder.WriteField("filter-name", this.Name ?? "Some Filter");
				builder.WriteField("filter-description", this.Description);

				if (this.ItemGlobal)
				{
					builder.WriteField("is-global", true);
				}
			}

			// Subclass content is always emitted, system filter or not, inside the same <filter>
			// element.
			AppendXmlCore(builder);

			builder.EndElement(TypeName);
		}

		protected abstract void AppendXmlCore(CrystalXmlBuilder builder);
	}

    public abstract class FilterBuilder<TBuilder> : FilterBuilder where TBuilder : FilterBuilder<TBuilder> { }

}

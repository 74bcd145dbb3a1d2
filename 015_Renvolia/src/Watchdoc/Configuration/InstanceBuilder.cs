/*
 * Abstract base for every instance builder. It carries identity and replication metadata, reports
 * its Id as the item key, leaves XML writing to subclasses and checks required fields through
 * Validate. TryValidate joins all validation codes into one string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;

namespace Renvolia.Watchdoc.Configuration
{
	[DebuggerDisplay("Id={Id}, Type={Type}, Name={Name}, Version={ItemVersion}")]
	public abstract class InstanceBuilder : IReplicableConfigurationBuilder
	{

		public const string TypeName = "instance";
		#region General

		public string Id { get; set; } // "default"

		/// <summary>
		/// Each new builder gets a fresh GUID string unless another value is assigned.
		/// </summary>
		public string ItemGuid { get; set; } = Guid.NewGuid().ToString();

		public long ItemVersion { get; set; } = 1L;

		public bool ItemGlobal { get; set; }

		public DateTime? ItemModified { get; set; }

		public DateTime? ItemModifiedUtc { get; set; }

		public string? ItemEtag { get; set; }

		public string? ItemOwner { get; set; }

		public bool ItemAutoSync { get; set; }

		[Obsolete("Remove this field")]
		public bool Enabled { get; set; } = true; // "true"

		/// <summary>Code de la langue</summary>
		public string LangCode { get; set; } = "AUTO"; // AUTO

		#endregion General

		/// <summary>Name of the instance displayed in the administration panel on WatchDoc and WatchDocAdmin.</summary>
		public string? Name { get; set; }

		public abstract string Type { get; }

		#region IConfigurationBuilder

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is Id rather than TypeName, so instances are told apart by Id.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => this.Id;

		#endregion IConfigurationBuilder

		#region Abstract class

		public abstract void AppendXml(CrystalXmlBuilder builder);

		/// <inheritdoc />
		public virtual IEnumerable<string> Validate()
		{
			if (string.IsNullOrEmpty(this.Id)) yield return "Id:missing";
			if (string.IsNullOrEmpty(this.Name)) yield return "Name:missing";
			// ItemGuid is required only for global items.
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid)) yield return "ItemGuid:missing";
			if (this.ItemVersion < 0) yield return "ItemVersion:negative";
			// Pas utilisé par wes: `version 4`, `ssl-backup`;
		}

		/// <inheritdoc />
		public bool TryValidate(out string error)
		{
			// Codes are joined with semicolons. A builder with neither Id nor Name yields
			// "Id:missing;Name:missing", and a valid one yields an empty string.
			error = string.Join(";", this.Validate());
			return error.Length != 0;
		}

		/// <summary>
		/// For example, Type "WesHPOXPD", Id "a" and Name "b" give Instance&lt;WesHPOXPD&gt;(Id=a,
		/// Name='b').
		/// </summary>
		public override string ToString() => $"Instance<{this.Type}>(Id={this.Id}, Name='{this.Name}')";

		#endregion Abstract class
	}

	/// <remarks>Version pour faciliter le fluent</remarks>
	public abstract class InstanceBuilder<TBuilder> : InstanceBuilder
		where TBuilder : InstanceBuilder<TBuilder>
	{
	}
}

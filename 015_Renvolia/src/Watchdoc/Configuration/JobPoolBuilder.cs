/*
 * Describes one job pool: its identity and replication metadata, its display name and description,
 * and its remote queue mode. Validate yields one message per broken rule, and TryValidate joins
 * them and returns true when any exist. AppendXml throws on any such message. Otherwise it opens a
 * job-pool element, writes the id and the replication attributes, closes the attribute list and
 * writes the fields. UsingPeer2Peer and UsingDistributedSpooler set the mode and return the same
 * instance for chaining.
 */
#nullable enable

namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Xml;

	/// <summary>Build the "/Config/jobs-types.xml" configuration file</summary>
	[DebuggerDisplay("Id={" + nameof(Id) + "}, Name={" + nameof(Name) + "}, Mode={" + nameof(RemoteQueueMode) + "}, Version={" + nameof(ItemVersion) + "}")]
	public sealed class JobPoolBuilder : IReplicableConfigurationBuilder
	{
		public const string TypeName = "job-pool";

		public const string REMOTE_MODE_OFF = "OFF";
		/// <summary>
		/// The constant named for polling holds the text PEER2PEER, which is the value
		/// UsingPeer2Peer assigns.
		/// </summary>
		public const string REMOTE_MODE_POLLING = "PEER2PEER";
		public const string REMOTE_MODE_DSPOOL = "DSPOOL";

		string IConfigurationBuilder.ItemType => TypeName;

		/// <summary>
		/// The key is the pool Id rather than the type name, so pools with different Ids get
		/// different keys.
		/// </summary>
		string IConfigurationBuilder.GetItemKey() => this.Id;

		public override string ToString() => $"JobPool(Id={this.Id}, Name='{this.Name}')";

		#region Replication...

		/// <summary>Identifiant unique du pool</summary>
		public string Id { get; set; } = null!;

		/// <summary>Nom unique global du pool</summary>
		public string ItemGuid { get; set; } = null!;

		/// <summary>Is the pool global ?</summary>
		public bool ItemGlobal { get; set; }

		/// <summary>Date de derniere modification (locale)</summary>
		public DateTime? ItemModified { get; set; }

		/// <summary>Date de derniere modification (UTC)</summary>
		public DateTime? ItemModifiedUtc { get; set; }

		/// <summary>Ètag de la version du pool</summary>
		public string? ItemEtag { get; set; }

		/// <summary>Autorité qui maintiens l'objet a jour</summary>
		public string? ItemOwner { get; set; }

		/// <summary>Version du pool</summary>
		public long ItemVersion { get; set; } = 1L;

		/// <summary>Dois-je echanger ca avec les peers?</summary>
		public bool ItemAutoSync { get; set; }

		#endregion

		#region Display...

		public string Name { get; set; } = null!;

		public string? Description { get; set; }

		#endregion

		#region Pooling...

		/// <summary>
		/// "OFF"|"PEER2PEER"|"DSPOOL"
		/// </summary>
		public string RemoteQueueMode { get; set; } = REMOTE_MODE_OFF;

		#endregion

		public IEnumerable<string> Validate()
		{
			// Rules are checked in this order, and ItemGuid is required only for global pools. For
			// example, Id empty, Name "A", ItemGlobal true and ItemGuid null yield "Id:missing"
			// then "ItemGuid:missing".
			if (string.IsNullOrEmpty(this.Id)) yield return $"{nameof(Id)}:missing";
			if (string.IsNullOrEmpty(this.Name)) yield return $"{nameof(Name)}:missing";
			if (this.ItemGlobal && string.IsNullOrEmpty(this.ItemGuid)) yield return $"{nameof(ItemGuid)}:missing";
			// Zero passes; only negative versions are rejected.
			if (this.ItemVersion < 0) yield return $"{nameof(ItemVersion)}:negative";
		}

		public bool TryValidate(out string error)
		{
			error = string.Join(";", this.Validate());
			// Returns true when at least one rule failed; for example, a missing Id and Name give
			// "Id:missing;Name:missing".
			return error.Length != 0;
		}

		public void AppendXml(CrystalXmlBuilder builder)
		{
			if (this.TryValidate(out var error))
			{
				throw new InvalidOperationException("The configuration template for " + this.GetType().Name + " '" + this.Id + "' is not valid: " + error);
			}

			// OpenElement leaves the tag open, so the id and replication attributes must be
			// written before EndAttributes and before any field.
			builder.OpenElement(TypeName);

			builder.WriteAttribute("id", this.Id);
			this.WriteReplicationAttributes(builder);
			builder.EndAttributes();

			builder.WriteField("pool-name", this.Name);
			// Description is the only nullable value written here, and it goes through
			// WriteFieldMaybe instead of WriteField.
			builder.WriteFieldMaybe("pool-description", this.Description);
			builder.WriteField("is-global", this.ItemGlobal);
			// Validate does not check the mode, so whatever string RemoteQueueMode holds is
			// written as is.
			builder.WriteField("remote-queue-mode", this.RemoteQueueMode);
			builder.EndElement(TypeName);
		}

		/// <summary>
		/// Sets the mode to PEER2PEER and returns this instance so calls can be chained.
		/// </summary>
		public JobPoolBuilder UsingPeer2Peer()
		{
			this.RemoteQueueMode = REMOTE_MODE_POLLING;
			return this;
		}

		/// <summary>
		/// Sets the mode to DSPOOL and returns this instance so calls can be chained.
		/// </summary>
		public JobPoolBuilder UsingDistributedSpooler()
		{
			this.RemoteQueueMode = REMOTE_MODE_DSPOOL;
			return this;
		}
	}
}

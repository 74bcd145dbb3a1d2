using Renvolia.Data;
using Renvolia.Data.Entities;
using System;
using System.Data.Common;

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System.CodeDom.Compiler;
	using Renvolia.Diagnostics.Contracts;

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class ServerCounters41Type : EntityType<ServerCounter41Entity>
	{
		private ServerCounters41Type()
			: base("ServerCounters", "ServerCounter", AttributesDefinition, RelationshipsDefinition)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		#region AttributesDefinition...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<DateTime>(index: 0, name: "Date", properties: EntityAttributeProperties.PrimaryKeyMembers | EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<long>(index: 1, name: "Timeslot", properties: EntityAttributeProperties.PrimaryKeyMembers | EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<int>(index: 2, name: "Level", properties: EntityAttributeProperties.PrimaryKeyMembers | EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<string>(index: 3, name: "ServerId", properties: EntityAttributeProperties.Fixed, maxLength: 64),
			new EntityAttribute<long>(index: 4, name: "ServerMemory", properties: EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<int>(index: 5, name: "Uptime", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 6, name: "SqlQueries", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 7, name: "DocsSpooled", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 8, name: "PagesSpooled", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 9, name: "DocsPrinted", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 10, name: "PagesPrinted", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 11, name: "DocsDeleted", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 12, name: "PagesDeleted", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 13, name: "Stations", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<long>(index: 14, name: "SpoolFreeDisk", properties: EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<long>(index: 15, name: "FreeMemory", properties: EntityAttributeProperties.NotNull, maxLength: 8),
			new EntityAttribute<int>(index: 16, name: "LoadAverage", properties: EntityAttributeProperties.NotNull, maxLength: 4),
			new EntityAttribute<int>(index: 17, name: "QueuedJobs", properties: EntityAttributeProperties.NotNull, maxLength: 4),
		};

		#endregion

		/// <summary>static declaration of the AttributeNames</summary>
		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition Date { get { return ServerCounters41Type.AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Timeslot { get { return ServerCounters41Type.AttributesDefinition[1]; } }
			public IEntityAttributeDefinition Level { get { return ServerCounters41Type.AttributesDefinition[2]; } }
			public IEntityAttributeDefinition ServerId { get { return ServerCounters41Type.AttributesDefinition[3]; } }
			public IEntityAttributeDefinition ServerMemory { get { return ServerCounters41Type.AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Uptime { get { return ServerCounters41Type.AttributesDefinition[5]; } }
			public IEntityAttributeDefinition SqlQueries { get { return ServerCounters41Type.AttributesDefinition[6]; } }
			public IEntityAttributeDefinition DocsSpooled { get { return ServerCounters41Type.AttributesDefinition[7]; } }
			public IEntityAttributeDefinition PagesSpooled { get { return ServerCounters41Type.AttributesDefinition[8]; } }
			public IEntityAttributeDefinition DocsPrinted { get { return ServerCounters41Type.AttributesDefinition[9]; } }
			public IEntityAttributeDefinition PagesPrinted { get { return ServerCounters41Type.AttributesDefinition[10]; } }
			public IEntityAttributeDefinition DocsDeleted { get { return ServerCounters41Type.AttributesDefinition[11]; } }
			public IEntityAttributeDefinition PagesDeleted { get { return ServerCounters41Type.AttributesDefinition[12]; } }
			public IEntityAttributeDefinition Stations { get { return ServerCounters41Type.AttributesDefinition[13]; } }
			public IEntityAttributeDefinition SpoolFreeDisk { get { return ServerCounters41Type.AttributesDefinition[14]; } }
			public IEntityAttributeDefinition FreeMemory { get { return ServerCounters41Type.AttributesDefinition[15]; } }
			public IEntityAttributeDefinition LoadAverage { get { return ServerCounters41Type.AttributesDefinition[16]; } }
			public IEntityAttributeDefinition QueuedJobs { get { return ServerCounters41Type.AttributesDefinition[17]; } }

			public AttributeNames() { }

			public static readonly AttributeNames Instance = new AttributeNames();
		}
		/// <summary>Mapping table for relationship names</summary>
		public sealed class RelationshipNames
		{
			public RelationshipNames() { }

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		#region RelationshipsDefinition...

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		#endregion

		#region static Instance...

		/// <summary>Singleton instance of type ServerCounters41Type</summary>
		public static readonly ServerCounters41Type Instance = new ServerCounters41Type();

		#endregion
	}
}

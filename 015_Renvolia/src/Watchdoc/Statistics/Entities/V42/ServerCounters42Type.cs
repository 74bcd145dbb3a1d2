using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data.Entities;
using Renvolia.Data;
using DbDataReader = System.Data.Common.DbDataReader;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class ServerCounters42Type : EntityType<ServerCounter42Entity>
	{
		private ServerCounters42Type() : base("ServerCounters", "ServerCounter", AttributesDefinition, RelationshipsDefinition) { }

		public ServerCounters42Type.AttributeNames Attributes { get { return ServerCounters42Type.AttributeNames.Instance; } }

		public ServerCounters42Type.RelationshipNames Relationships { get { return ServerCounters42Type.RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<System.DateTime>((int) 0, "Date", (EntityAttributeProperties) 10, (int) 8),
			new EntityAttribute<System.Int64>((int) 1, "Timeslot", (EntityAttributeProperties) 10, (int) 8),
			new EntityAttribute<System.Int32>((int) 2, "Level", (EntityAttributeProperties) 10, (int) 4),
			new EntityAttribute<System.String>((int) 3, "ServerId", (EntityAttributeProperties) 16, (int) 64),
			new EntityAttribute<System.Int64>((int) 4, "ServerMemory", (EntityAttributeProperties) 8, (int) 8),
			new EntityAttribute<System.Int32>((int) 5, "Uptime", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 6, "SqlQueries", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 7, "DocsSpooled", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 8, "PagesSpooled", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 9, "DocsPrinted", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 10, "PagesPrinted", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 11, "DocsDeleted", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 12, "PagesDeleted", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 13, "Stations", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int64>((int) 14, "SpoolFreeDisk", (EntityAttributeProperties) 8, (int) 8),
			new EntityAttribute<System.Int64>((int) 15, "FreeMemory", (EntityAttributeProperties) 8, (int) 8),
			new EntityAttribute<System.Int32>((int) 16, "LoadAverage", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Int32>((int) 17, "QueuedJobs", (EntityAttributeProperties) 8, (int) 4),
			new EntityAttribute<System.Nullable<System.Int32>>((int) 18, "MovedFlag", (EntityAttributeProperties) 9, (int) 4),
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] { };

		public static readonly ServerCounters42Type Instance = new ServerCounters42Type();

		public sealed class AttributeNames
		{
			public AttributeNames() { }

			public static readonly AttributeNames Instance = new AttributeNames();

			public IEntityAttributeDefinition Date { get { return ServerCounters42Type.AttributesDefinition[0]; } }

			public IEntityAttributeDefinition Timeslot { get { return ServerCounters42Type.AttributesDefinition[1]; } }

			public IEntityAttributeDefinition Level { get { return ServerCounters42Type.AttributesDefinition[2]; } }

			public IEntityAttributeDefinition ServerId { get { return ServerCounters42Type.AttributesDefinition[3]; } }

			public IEntityAttributeDefinition ServerMemory { get { return ServerCounters42Type.AttributesDefinition[4]; } }

			public IEntityAttributeDefinition Uptime { get { return ServerCounters42Type.AttributesDefinition[5]; } }

			public IEntityAttributeDefinition SqlQueries { get { return ServerCounters42Type.AttributesDefinition[6]; } }

			public IEntityAttributeDefinition DocsSpooled { get { return ServerCounters42Type.AttributesDefinition[7]; } }

			public IEntityAttributeDefinition PagesSpooled { get { return ServerCounters42Type.AttributesDefinition[8]; } }

			public IEntityAttributeDefinition DocsPrinted { get { return ServerCounters42Type.AttributesDefinition[9]; } }

			public IEntityAttributeDefinition PagesPrinted { get { return ServerCounters42Type.AttributesDefinition[10]; } }

			public IEntityAttributeDefinition DocsDeleted { get { return ServerCounters42Type.AttributesDefinition[11]; } }

			public IEntityAttributeDefinition PagesDeleted { get { return ServerCounters42Type.AttributesDefinition[12]; } }

			public IEntityAttributeDefinition Stations { get { return ServerCounters42Type.AttributesDefinition[13]; } }

			public IEntityAttributeDefinition SpoolFreeDisk { get { return ServerCounters42Type.AttributesDefinition[14]; } }

			public IEntityAttributeDefinition FreeMemory { get { return ServerCounters42Type.AttributesDefinition[15]; } }

			public IEntityAttributeDefinition LoadAverage { get { return ServerCounters42Type.AttributesDefinition[16]; } }

			public IEntityAttributeDefinition QueuedJobs { get { return ServerCounters42Type.AttributesDefinition[17]; } }

			public IEntityAttributeDefinition MovedFlag { get { return ServerCounters42Type.AttributesDefinition[18]; } }
		}

		public sealed class RelationshipNames
		{
			public RelationshipNames() { }

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
	}
}

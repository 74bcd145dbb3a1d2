#pragma warning disable CS0168,CS0219
namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using Renvolia.Data;
    using Renvolia.Data.Entities;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Serialization.Json;

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class ServerCounters60Type : EntityType<ServerCounter60Entity>
    {
        private ServerCounters60Type()
            : base("ServerCounters", "ServerCounter", ServerCounters60Type.AttributesDefinition, ServerCounters60Type.RelationshipsDefinition)
        {
        }

        public ServerCounters60Type.AttributeNames Attributes { get { return ServerCounters60Type.AttributeNames.Instance; } }

        public ServerCounters60Type.RelationshipNames Relationships { get { return ServerCounters60Type.RelationshipNames.Instance; } }

        internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[] {
                new EntityAttribute<System.DateTime>(0, "Date", Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey | Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 8),
                new EntityAttribute<long>(1, "Timeslot", Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey | Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 8),
                new EntityAttribute<int>(2, "Level", Renvolia.Data.Entities.EntityAttributeProperties.PrimaryKey | Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<string>(3, "ServerId", Renvolia.Data.Entities.EntityAttributeProperties.SpaceFilled, 64),
                new EntityAttribute<long>(4, "ServerMemory", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 8),
                new EntityAttribute<int>(5, "Uptime", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(6, "SqlQueries", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(7, "DocsSpooled", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(8, "PagesSpooled", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(9, "DocsPrinted", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(10, "PagesPrinted", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(11, "DocsDeleted", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(12, "PagesDeleted", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(13, "Stations", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<long>(14, "SpoolFreeDisk", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 8),
                new EntityAttribute<long>(15, "FreeMemory", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 8),
                new EntityAttribute<int>(16, "LoadAverage", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<int>(17, "QueuedJobs", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag, 4),
                new EntityAttribute<System.Nullable<int>>(18, "MovedFlag", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<string>(19, "WatchdocVersion", Renvolia.Data.Entities.EntityAttributeProperties.SpaceFilled | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 64),
                new EntityAttribute<System.Nullable<int>>(20, "NumQueues", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(21, "NumFIR", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(22, "NumFIL", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(23, "NumWES", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(24, "WatchdocLoadAverage", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(25, "SpoolerLoadAverage", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(26, "SQLLoadAverage", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(27, "LDAPLoadAverage", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(28, "PrintAPICalls", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<long>>(29, "PrintAPITotalSizeIn", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 8),
                new EntityAttribute<System.Nullable<long>>(30, "PrintAPITotalSizeOut", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 8),
                new EntityAttribute<System.Nullable<int>>(31, "PrintAPIDistinctUsers", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(32, "PrintAPIDistinctDevices", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(33, "PrintAPIClientsOutdated", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<System.Nullable<int>>(34, "WesAuth", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
                new EntityAttribute<string>(35, "Extra1", Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 0),
                new EntityAttribute<string>(36, "Extra2", Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 0),
                new EntityAttribute<System.Nullable<float>>(37, "Extra3", Renvolia.Data.Entities.EntityAttributeProperties.NoneExtraFlag | Renvolia.Data.Entities.EntityAttributeProperties.Nullable, 4),
            };

        internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] {};

        public static readonly ServerCounters60Type Instance = new ServerCounters60Type();

		public sealed class AttributeNames
        {
            public IEntityAttributeDefinition Date { get { return ServerCounters60Type.AttributesDefinition[0]; } }
            public IEntityAttributeDefinition Timeslot { get { return ServerCounters60Type.AttributesDefinition[1]; } }
            public IEntityAttributeDefinition Level { get { return ServerCounters60Type.AttributesDefinition[2]; } }
            public IEntityAttributeDefinition ServerId { get { return ServerCounters60Type.AttributesDefinition[3]; } }
            public IEntityAttributeDefinition ServerMemory { get { return ServerCounters60Type.AttributesDefinition[4]; } }
            public IEntityAttributeDefinition Uptime { get { return ServerCounters60Type.AttributesDefinition[5]; } }
            public IEntityAttributeDefinition SqlQueries { get { return ServerCounters60Type.AttributesDefinition[6]; } }
            public IEntityAttributeDefinition DocsSpooled { get { return ServerCounters60Type.AttributesDefinition[7]; } }
            public IEntityAttributeDefinition PagesSpooled { get { return ServerCounters60Type.AttributesDefinition[8]; } }
            public IEntityAttributeDefinition DocsPrinted { get { return ServerCounters60Type.AttributesDefinition[9]; } }
            public IEntityAttributeDefinition PagesPrinted { get { return ServerCounters60Type.AttributesDefinition[10]; } }
            public IEntityAttributeDefinition DocsDeleted { get { return ServerCounters60Type.AttributesDefinition[11]; } }
            public IEntityAttributeDefinition PagesDeleted { get { return ServerCounters60Type.AttributesDefinition[12]; } }
            public IEntityAttributeDefinition Stations { get { return ServerCounters60Type.AttributesDefinition[13]; } }
            public IEntityAttributeDefinition SpoolFreeDisk { get { return ServerCounters60Type.AttributesDefinition[14]; } }
            public IEntityAttributeDefinition FreeMemory { get { return ServerCounters60Type.AttributesDefinition[15]; } }
            public IEntityAttributeDefinition LoadAverage { get { return ServerCounters60Type.AttributesDefinition[16]; } }
            public IEntityAttributeDefinition QueuedJobs { get { return ServerCounters60Type.AttributesDefinition[17]; } }
            public IEntityAttributeDefinition MovedFlag { get { return ServerCounters60Type.AttributesDefinition[18]; } }
            public IEntityAttributeDefinition WatchdocVersion { get { return ServerCounters60Type.AttributesDefinition[19]; } }
            public IEntityAttributeDefinition NumQueues { get { return ServerCounters60Type.AttributesDefinition[20]; } }
            public IEntityAttributeDefinition NumFIR { get { return ServerCounters60Type.AttributesDefinition[21]; } }
            public IEntityAttributeDefinition NumFIL { get { return ServerCounters60Type.AttributesDefinition[22]; } }
            public IEntityAttributeDefinition NumWES { get { return ServerCounters60Type.AttributesDefinition[23]; } }
            public IEntityAttributeDefinition WatchdocLoadAverage { get { return ServerCounters60Type.AttributesDefinition[24]; } }
            public IEntityAttributeDefinition SpoolerLoadAverage { get { return ServerCounters60Type.AttributesDefinition[25]; } }
            public IEntityAttributeDefinition SQLLoadAverage { get { return ServerCounters60Type.AttributesDefinition[26]; } }
            public IEntityAttributeDefinition LDAPLoadAverage { get { return ServerCounters60Type.AttributesDefinition[27]; } }
            public IEntityAttributeDefinition PrintAPICalls { get { return ServerCounters60Type.AttributesDefinition[28]; } }
            public IEntityAttributeDefinition PrintAPITotalSizeIn { get { return ServerCounters60Type.AttributesDefinition[29]; } }
            public IEntityAttributeDefinition PrintAPITotalSizeOut { get { return ServerCounters60Type.AttributesDefinition[30]; } }
            public IEntityAttributeDefinition PrintAPIDistinctUsers { get { return ServerCounters60Type.AttributesDefinition[31]; } }
            public IEntityAttributeDefinition PrintAPIDistinctDevices { get { return ServerCounters60Type.AttributesDefinition[32]; } }
            public IEntityAttributeDefinition PrintAPIClientsOutdated { get { return ServerCounters60Type.AttributesDefinition[33]; } }
            public IEntityAttributeDefinition WesAuth { get { return ServerCounters60Type.AttributesDefinition[34]; } }
            public IEntityAttributeDefinition Extra1 { get { return ServerCounters60Type.AttributesDefinition[35]; } }
            public IEntityAttributeDefinition Extra2 { get { return ServerCounters60Type.AttributesDefinition[36]; } }
            public IEntityAttributeDefinition Extra3 { get { return ServerCounters60Type.AttributesDefinition[37]; } }

            public AttributeNames() { }

            public static readonly AttributeNames Instance = new AttributeNames();
        }

		public sealed class RelationshipNames
        {

			public RelationshipNames() { }

            public static readonly RelationshipNames Instance = new RelationshipNames();
        }
    }
}

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
    using System;
    using System.CodeDom.Compiler;
    using Renvolia.Data.Entities;

    #region ServerCounter54Entity

    /// <summary>Type metadata for the {data Entity='ServerCounter54'} entity.</summary>
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class ServerCounters54Type : EntityType<ServerCounter54Entity>
    {
        public sealed class AttributeNames
        {
            public IEntityAttributeDefinition Date { get { return AttributesDefinition[0]; } }
            public IEntityAttributeDefinition Timeslot { get { return AttributesDefinition[1]; } }
            public IEntityAttributeDefinition Level { get { return AttributesDefinition[2]; } }
            public IEntityAttributeDefinition ServerId { get { return AttributesDefinition[3]; } }
            public IEntityAttributeDefinition ServerMemory { get { return AttributesDefinition[4]; } }
            public IEntityAttributeDefinition Uptime { get { return AttributesDefinition[5]; } }
            public IEntityAttributeDefinition SqlQueries { get { return AttributesDefinition[6]; } }
            public IEntityAttributeDefinition DocsSpooled { get { return AttributesDefinition[7]; } }
            public IEntityAttributeDefinition PagesSpooled { get { return AttributesDefinition[8]; } }
            public IEntityAttributeDefinition DocsPrinted { get { return AttributesDefinition[9]; } }
            public IEntityAttributeDefinition PagesPrinted { get { return AttributesDefinition[10]; } }
            public IEntityAttributeDefinition DocsDeleted { get { return AttributesDefinition[11]; } }
            public IEntityAttributeDefinition PagesDeleted { get { return AttributesDefinition[12]; } }
            public IEntityAttributeDefinition Stations { get { return AttributesDefinition[13]; } }
            public IEntityAttributeDefinition SpoolFreeDisk { get { return AttributesDefinition[14]; } }
            public IEntityAttributeDefinition FreeMemory { get { return AttributesDefinition[15]; } }
            public IEntityAttributeDefinition LoadAverage { get { return AttributesDefinition[16]; } }
            public IEntityAttributeDefinition QueuedJobs { get { return AttributesDefinition[17]; } }
            public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[18]; } }
            public IEntityAttributeDefinition WatchdocVersion { get { return AttributesDefinition[19]; } }
            public IEntityAttributeDefinition NumQueues { get { return AttributesDefinition[20]; } }
            public IEntityAttributeDefinition NumFIR { get { return AttributesDefinition[21]; } }
            public IEntityAttributeDefinition NumFIL { get { return AttributesDefinition[22]; } }
            public IEntityAttributeDefinition NumWES { get { return AttributesDefinition[23]; } }
            public IEntityAttributeDefinition WatchdocLoadAverage { get { return AttributesDefinition[24]; } }
            public IEntityAttributeDefinition SpoolerLoadAverage { get { return AttributesDefinition[25]; } }
            public IEntityAttributeDefinition SQLLoadAverage { get { return AttributesDefinition[26]; } }
            public IEntityAttributeDefinition LDAPLoadAverage { get { return AttributesDefinition[27]; } }
            public static readonly AttributeNames Instance = new AttributeNames();
        }

        public sealed class RelationshipNames
        {
            public static readonly RelationshipNames Instance = new RelationshipNames();
        }

        private ServerCounters54Type()
            : base("ServerCounters", "ServerCounter", AttributesDefinition, RelationshipsDefinition)
        {
        }

        public AttributeNames Attributes { get { return AttributeNames.Instance; } }
        public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

        internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[28]
        {
            new EntityAttribute<global::System.DateTime>(0, "Date", EntityAttributeProperties.Fixed | EntityAttributeProperties.Indexed, 8),
            new EntityAttribute<global::System.Int64>(1, "Timeslot", EntityAttributeProperties.Fixed | EntityAttributeProperties.Indexed, 8),
            new EntityAttribute<global::System.Int32>(2, "Level", EntityAttributeProperties.Fixed | EntityAttributeProperties.Indexed, 4),
            new EntityAttribute<global::System.String>(3, "ServerId", EntityAttributeProperties.Variable, 64),
            new EntityAttribute<global::System.Int64>(4, "ServerMemory", EntityAttributeProperties.Fixed, 8),
            new EntityAttribute<global::System.Int32>(5, "Uptime", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(6, "SqlQueries", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(7, "DocsSpooled", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(8, "PagesSpooled", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(9, "DocsPrinted", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(10, "PagesPrinted", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(11, "DocsDeleted", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(12, "PagesDeleted", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(13, "Stations", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int64>(14, "SpoolFreeDisk", EntityAttributeProperties.Fixed, 8),
            new EntityAttribute<global::System.Int64>(15, "FreeMemory", EntityAttributeProperties.Fixed, 8),
            new EntityAttribute<global::System.Int32>(16, "LoadAverage", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32>(17, "QueuedJobs", EntityAttributeProperties.Fixed, 4),
            new EntityAttribute<global::System.Int32?>(18, "MovedFlag", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.String>(19, "WatchdocVersion", EntityAttributeProperties.Variable | EntityAttributeProperties.Nullable, 64),
            new EntityAttribute<global::System.Int32?>(20, "NumQueues", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(21, "NumFIR", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(22, "NumFIL", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(23, "NumWES", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(24, "WatchdocLoadAverage", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(25, "SpoolerLoadAverage", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(26, "SQLLoadAverage", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
            new EntityAttribute<global::System.Int32?>(27, "LDAPLoadAverage", EntityAttributeProperties.Fixed | EntityAttributeProperties.Nullable, 4),
        };

        internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

        public static readonly ServerCounters54Type Instance = new ServerCounters54Type();

    }

    #endregion
}

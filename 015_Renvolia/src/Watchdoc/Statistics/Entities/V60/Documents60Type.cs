namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
    using System.CodeDom.Compiler;
    using Renvolia.Data.Entities;

    /// <summary>Entity type for <see cref="Document60Entity"/></summary>
    [GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
    public sealed class Documents60Type : EntityType<Document60Entity>
    {

        /// <summary>Contains all the attributes defined by this entity</summary>
        internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]{
            new EntityAttribute<long>(0, "Id", EntityAttributeProperties.Persistent | EntityAttributeProperties.Key, 8),
            new EntityAttribute<string>(1, "Queue", EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<int>(2, "JobId", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<string>(3, "JobKey", EntityAttributeProperties.Ansi, 50),
            new EntityAttribute<string>(4, "Title", EntityAttributeProperties.Nullable, 255),
            new EntityAttribute<string>(5, "Domain", EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<string>(6, "User", EntityAttributeProperties.None, 128),
            new EntityAttribute<string>(7, "StationId", EntityAttributeProperties.Nullable, 128),
            new EntityAttribute<string>(8, "IpAddress", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 50),
            new EntityAttribute<string>(9, "Code", EntityAttributeProperties.Nullable, 255),
            new EntityAttribute<System.DateTime>(10, "DateSpooled", EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<int>(11, "Sheets", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(12, "Density", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(13, "Saturation", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<string>(14, "Media", EntityAttributeProperties.Ansi, 50),
            new EntityAttribute<long>(15, "Surface", EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<System.Nullable<long>>(16, "Size", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<System.DateTime>(17, "DateOperation", EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<string>(18, "Printer", EntityAttributeProperties.None, 255),
            new EntityAttribute<string>(19, "Status", EntityAttributeProperties.Ansi, 50),
            new EntityAttribute<bool>(20, "IsPrinted", EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<long>>(21, "TransactionId", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent | EntityAttributeProperties.Virtual, 8),
            new EntityAttribute<bool>(22, "IsColor", EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<string>(23, "Type", EntityAttributeProperties.None, 64),
            new EntityAttribute<int>(24, "CacheYear", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<int>(25, "CacheMonth", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<int>(26, "CacheDay", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<int>(27, "CacheHour", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<double>>(28, "Price", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<string>(29, "FullName", EntityAttributeProperties.Nullable, 128),
            new EntityAttribute<string>(30, "GroupId", EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<string>(31, "ServerId", EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<string>(32, "OperatingSystem", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 50),
            new EntityAttribute<string>(33, "JobUid", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 255),
            new EntityAttribute<string>(34, "Destination", EntityAttributeProperties.Nullable, 255),
            new EntityAttribute<int>(35, "ColorPages", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<int>(36, "LogicalPages", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<double>>(37, "VirtualCost", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<bool>(38, "IsDuplex", EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<bool>(39, "IsStapled", EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<bool>(40, "IsFolded", EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<string>(41, "PaperType", EntityAttributeProperties.None, 64),
            new EntityAttribute<string>(42, "InputTray", EntityAttributeProperties.Nullable, 32),
            new EntityAttribute<string>(43, "Features", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 255),
            new EntityAttribute<string>(44, "RedirectedFrom", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<System.Nullable<System.DateTime>>(45, "DateUnblocked", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<System.Nullable<double>>(46, "RealCost", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<string>(47, "Filter", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<bool>(48, "IsEconomode", EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<int>>(49, "MovedFlag", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<int>(50, "PrintedPages", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<string>(51, "QueueStatus", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 16),
            new EntityAttribute<System.Nullable<int>>(52, "QueueLoad", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<long>>(53, "SourceId", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<int>(54, "NumCopies", EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<string>(55, "SpoolFormat", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 20),
            new EntityAttribute<System.Nullable<int>>(56, "SpoolerPages", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(57, "SpoolerCopies", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(58, "SpoolerNup", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<bool>>(59, "InIsColor", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<int>>(60, "InSheets", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(61, "InLogicalPages", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(62, "InColorPages", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<bool>>(63, "InIsDuplex", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<int>>(64, "InNumCopies", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<int>>(65, "CutPagesColorCount", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(66, "TimeSpooling", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(67, "TimeWaitParsing", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(68, "TimeParsing", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(69, "TimeAuthUser", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(70, "TimeWaitUser", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(71, "TimeWaitQueue", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<float>>(72, "TimePrinting", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<bool>>(73, "Completed", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<int>>(74, "Modified", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<System.Nullable<bool>>(75, "PhysicalInput", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<bool>>(76, "PhysicalOutput", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<System.Nullable<bool>>(77, "Saving", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<string>(78, "TransfoProfile", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 128),
            new EntityAttribute<string>(79, "SpoolerJobId", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<string>(80, "SpoolerUserId", EntityAttributeProperties.Nullable, 128),
            new EntityAttribute<string>(81, "SpoolerServerId", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 64),
            new EntityAttribute<string>(82, "SpoolerServerType", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 16),
            new EntityAttribute<string>(83, "SpoolerServerVersion", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 32),
            new EntityAttribute<System.Nullable<System.DateTime>>(84, "SpoolerDate", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 8),
            new EntityAttribute<System.Nullable<int>>(85, "SpoolerRetries", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4),
            new EntityAttribute<string>(86, "ActorType", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 32),
            new EntityAttribute<string>(87, "ActorVer", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 32),
            new EntityAttribute<string>(88, "ActorOrigin", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 32),
            new EntityAttribute<string>(89, "ActorUserId", EntityAttributeProperties.Nullable, 128),
            new EntityAttribute<string>(90, "ActorTargetType", EntityAttributeProperties.Nullable | EntityAttributeProperties.Ansi, 32),
            new EntityAttribute<string>(91, "ActorTargetInfo", EntityAttributeProperties.Nullable, 128),
            new EntityAttribute<string>(92, "SourceType", EntityAttributeProperties.Nullable, 64),
            new EntityAttribute<string>(93, "LocationId", EntityAttributeProperties.Nullable, 64),
            new EntityAttribute<System.Nullable<bool>>(94, "IsLarge", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 1),
            new EntityAttribute<string>(95, "Extra1", EntityAttributeProperties.Nullable, 0),
            new EntityAttribute<string>(96, "Extra2", EntityAttributeProperties.Nullable, 0),
            new EntityAttribute<System.Nullable<float>>(97, "Extra3", EntityAttributeProperties.Nullable | EntityAttributeProperties.Persistent, 4)};

        /// <summary>Contains all the relationships defined by this entity</summary>
        internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]{};

        /// <summary>Single instance of this entity type</summary>
        public static readonly Documents60Type Instance = new Documents60Type();

        private Documents60Type()
            : base("Documents", "Document", AttributesDefinition, RelationshipsDefinition)
        {
        }

        /// <summary>Access the definitions of all attributes for this entity type</summary>
        public Documents60Type.AttributeNames Attributes
        {
            get { return Documents60Type.AttributeNames.Instance; }
        }

        /// <summary>Access the definitions of all relationships for this entity type</summary>
        public Documents60Type.RelationshipNames Relationships
        {
            get { return Documents60Type.RelationshipNames.Instance; }
        }

        /// <summary>Gathers the definitions of all attributes</summary>
        public sealed class AttributeNames
        {
            /// <summary>Single instance of the dictionary of attributes for type <see cref="Documents60Type"/></summary>
            public static readonly Documents60Type.AttributeNames Instance = new Documents60Type.AttributeNames();

            public IEntityAttributeDefinition Id { get { return Documents60Type.AttributesDefinition[0]; } }
            public IEntityAttributeDefinition Queue { get { return Documents60Type.AttributesDefinition[1]; } }
            public IEntityAttributeDefinition JobId { get { return Documents60Type.AttributesDefinition[2]; } }
            public IEntityAttributeDefinition JobKey { get { return Documents60Type.AttributesDefinition[3]; } }
            public IEntityAttributeDefinition Title { get { return Documents60Type.AttributesDefinition[4]; } }
            public IEntityAttributeDefinition Domain { get { return Documents60Type.AttributesDefinition[5]; } }
            public IEntityAttributeDefinition User { get { return Documents60Type.AttributesDefinition[6]; } }
            public IEntityAttributeDefinition StationId { get { return Documents60Type.AttributesDefinition[7]; } }
            public IEntityAttributeDefinition IpAddress { get { return Documents60Type.AttributesDefinition[8]; } }
            public IEntityAttributeDefinition Code { get { return Documents60Type.AttributesDefinition[9]; } }
            public IEntityAttributeDefinition DateSpooled { get { return Documents60Type.AttributesDefinition[10]; } }
            public IEntityAttributeDefinition Sheets { get { return Documents60Type.AttributesDefinition[11]; } }
            public IEntityAttributeDefinition Density { get { return Documents60Type.AttributesDefinition[12]; } }
            public IEntityAttributeDefinition Saturation { get { return Documents60Type.AttributesDefinition[13]; } }
            public IEntityAttributeDefinition Media { get { return Documents60Type.AttributesDefinition[14]; } }
            public IEntityAttributeDefinition Surface { get { return Documents60Type.AttributesDefinition[15]; } }
            public IEntityAttributeDefinition Size { get { return Documents60Type.AttributesDefinition[16]; } }
            public IEntityAttributeDefinition DateOperation { get { return Documents60Type.AttributesDefinition[17]; } }
            public IEntityAttributeDefinition Printer { get { return Documents60Type.AttributesDefinition[18]; } }
            public IEntityAttributeDefinition Status { get { return Documents60Type.AttributesDefinition[19]; } }
            public IEntityAttributeDefinition IsPrinted { get { return Documents60Type.AttributesDefinition[20]; } }
            public IEntityAttributeDefinition TransactionId { get { return Documents60Type.AttributesDefinition[21]; } }
            public IEntityAttributeDefinition IsColor { get { return Documents60Type.AttributesDefinition[22]; } }
            public IEntityAttributeDefinition Type { get { return Documents60Type.AttributesDefinition[23]; } }
            public IEntityAttributeDefinition CacheYear { get { return Documents60Type.AttributesDefinition[24]; } }
            public IEntityAttributeDefinition CacheMonth { get { return Documents60Type.AttributesDefinition[25]; } }
            public IEntityAttributeDefinition CacheDay { get { return Documents60Type.AttributesDefinition[26]; } }
            public IEntityAttributeDefinition CacheHour { get { return Documents60Type.AttributesDefinition[27]; } }
            public IEntityAttributeDefinition Price { get { return Documents60Type.AttributesDefinition[28]; } }
            public IEntityAttributeDefinition FullName { get { return Documents60Type.AttributesDefinition[29]; } }
            public IEntityAttributeDefinition GroupId { get { return Documents60Type.AttributesDefinition[30]; } }
            public IEntityAttributeDefinition ServerId { get { return Documents60Type.AttributesDefinition[31]; } }
            public IEntityAttributeDefinition OperatingSystem { get { return Documents60Type.AttributesDefinition[32]; } }
            public IEntityAttributeDefinition JobUid { get { return Documents60Type.AttributesDefinition[33]; } }
            public IEntityAttributeDefinition Destination { get { return Documents60Type.AttributesDefinition[34]; } }
            public IEntityAttributeDefinition ColorPages { get { return Documents60Type.AttributesDefinition[35]; } }
            public IEntityAttributeDefinition LogicalPages { get { return Documents60Type.AttributesDefinition[36]; } }
            public IEntityAttributeDefinition VirtualCost { get { return Documents60Type.AttributesDefinition[37]; } }
            public IEntityAttributeDefinition IsDuplex { get { return Documents60Type.AttributesDefinition[38]; } }
            public IEntityAttributeDefinition IsStapled { get { return Documents60Type.AttributesDefinition[39]; } }
            public IEntityAttributeDefinition IsFolded { get { return Documents60Type.AttributesDefinition[40]; } }
            public IEntityAttributeDefinition PaperType { get { return Documents60Type.AttributesDefinition[41]; } }
            public IEntityAttributeDefinition InputTray { get { return Documents60Type.AttributesDefinition[42]; } }
            public IEntityAttributeDefinition Features { get { return Documents60Type.AttributesDefinition[43]; } }
            public IEntityAttributeDefinition RedirectedFrom { get { return Documents60Type.AttributesDefinition[44]; } }
            public IEntityAttributeDefinition DateUnblocked { get { return Documents60Type.AttributesDefinition[45]; } }
            public IEntityAttributeDefinition RealCost { get { return Documents60Type.AttributesDefinition[46]; } }
            public IEntityAttributeDefinition Filter { get { return Documents60Type.AttributesDefinition[47]; } }
            public IEntityAttributeDefinition IsEconomode { get { return Documents60Type.AttributesDefinition[48]; } }
            public IEntityAttributeDefinition MovedFlag { get { return Documents60Type.AttributesDefinition[49]; } }
            public IEntityAttributeDefinition PrintedPages { get { return Documents60Type.AttributesDefinition[50]; } }
            public IEntityAttributeDefinition QueueStatus { get { return Documents60Type.AttributesDefinition[51]; } }
            public IEntityAttributeDefinition QueueLoad { get { return Documents60Type.AttributesDefinition[52]; } }
            public IEntityAttributeDefinition SourceId { get { return Documents60Type.AttributesDefinition[53]; } }
            public IEntityAttributeDefinition NumCopies { get { return Documents60Type.AttributesDefinition[54]; } }
            public IEntityAttributeDefinition SpoolFormat { get { return Documents60Type.AttributesDefinition[55]; } }
            public IEntityAttributeDefinition SpoolerPages { get { return Documents60Type.AttributesDefinition[56]; } }
            public IEntityAttributeDefinition SpoolerCopies { get { return Documents60Type.AttributesDefinition[57]; } }
            public IEntityAttributeDefinition SpoolerNup { get { return Documents60Type.AttributesDefinition[58]; } }
            public IEntityAttributeDefinition InIsColor { get { return Documents60Type.AttributesDefinition[59]; } }
            public IEntityAttributeDefinition InSheets { get { return Documents60Type.AttributesDefinition[60]; } }
            public IEntityAttributeDefinition InLogicalPages { get { return Documents60Type.AttributesDefinition[61]; } }
            public IEntityAttributeDefinition InColorPages { get { return Documents60Type.AttributesDefinition[62]; } }
            public IEntityAttributeDefinition InIsDuplex { get { return Documents60Type.AttributesDefinition[63]; } }
            public IEntityAttributeDefinition InNumCopies { get { return Documents60Type.AttributesDefinition[64]; } }
            public IEntityAttributeDefinition CutPagesColorCount { get { return Documents60Type.AttributesDefinition[65]; } }
            public IEntityAttributeDefinition TimeSpooling { get { return Documents60Type.AttributesDefinition[66]; } }
            public IEntityAttributeDefinition TimeWaitParsing { get { return Documents60Type.AttributesDefinition[67]; } }
            public IEntityAttributeDefinition TimeParsing { get { return Documents60Type.AttributesDefinition[68]; } }
            public IEntityAttributeDefinition TimeAuthUser { get { return Documents60Type.AttributesDefinition[69]; } }
            public IEntityAttributeDefinition TimeWaitUser { get { return Documents60Type.AttributesDefinition[70]; } }
            public IEntityAttributeDefinition TimeWaitQueue { get { return Documents60Type.AttributesDefinition[71]; } }
            public IEntityAttributeDefinition TimePrinting { get { return Documents60Type.AttributesDefinition[72]; } }
            public IEntityAttributeDefinition Completed { get { return Documents60Type.AttributesDefinition[73]; } }
            public IEntityAttributeDefinition Modified { get { return Documents60Type.AttributesDefinition[74]; } }
            public IEntityAttributeDefinition PhysicalInput { get { return Documents60Type.AttributesDefinition[75]; } }
            public IEntityAttributeDefinition PhysicalOutput { get { return Documents60Type.AttributesDefinition[76]; } }
            public IEntityAttributeDefinition Saving { get { return Documents60Type.AttributesDefinition[77]; } }
            public IEntityAttributeDefinition TransfoProfile { get { return Documents60Type.AttributesDefinition[78]; } }
            public IEntityAttributeDefinition SpoolerJobId { get { return Documents60Type.AttributesDefinition[79]; } }
            public IEntityAttributeDefinition SpoolerUserId { get { return Documents60Type.AttributesDefinition[80]; } }
            public IEntityAttributeDefinition SpoolerServerId { get { return Documents60Type.AttributesDefinition[81]; } }
            public IEntityAttributeDefinition SpoolerServerType { get { return Documents60Type.AttributesDefinition[82]; } }
            public IEntityAttributeDefinition SpoolerServerVersion { get { return Documents60Type.AttributesDefinition[83]; } }
            public IEntityAttributeDefinition SpoolerDate { get { return Documents60Type.AttributesDefinition[84]; } }
            public IEntityAttributeDefinition SpoolerRetries { get { return Documents60Type.AttributesDefinition[85]; } }
            public IEntityAttributeDefinition ActorType { get { return Documents60Type.AttributesDefinition[86]; } }
            public IEntityAttributeDefinition ActorVer { get { return Documents60Type.AttributesDefinition[87]; } }
            public IEntityAttributeDefinition ActorOrigin { get { return Documents60Type.AttributesDefinition[88]; } }
            public IEntityAttributeDefinition ActorUserId { get { return Documents60Type.AttributesDefinition[89]; } }
            public IEntityAttributeDefinition ActorTargetType { get { return Documents60Type.AttributesDefinition[90]; } }
            public IEntityAttributeDefinition ActorTargetInfo { get { return Documents60Type.AttributesDefinition[91]; } }
            public IEntityAttributeDefinition SourceType { get { return Documents60Type.AttributesDefinition[92]; } }
            public IEntityAttributeDefinition LocationId { get { return Documents60Type.AttributesDefinition[93]; } }
            public IEntityAttributeDefinition IsLarge { get { return Documents60Type.AttributesDefinition[94]; } }
            public IEntityAttributeDefinition Extra1 { get { return Documents60Type.AttributesDefinition[95]; } }
            public IEntityAttributeDefinition Extra2 { get { return Documents60Type.AttributesDefinition[96]; } }
            public IEntityAttributeDefinition Extra3 { get { return Documents60Type.AttributesDefinition[97]; } }
        }

        /// <summary>Gathers the definitions of all relationships</summary>
        public sealed class RelationshipNames
        {
            /// <summary>Single instance of the dictionary of relationships for type <see cref="Documents60Type"/></summary>
            public static readonly Documents60Type.RelationshipNames Instance = new Documents60Type.RelationshipNames();
        }
    }

}

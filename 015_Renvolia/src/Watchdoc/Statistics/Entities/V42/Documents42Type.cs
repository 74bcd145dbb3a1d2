namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	using System;
	using System.CodeDom.Compiler;
	using Renvolia.Data.Entities;

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Documents42Type : EntityType<Document42Entity>
	{

		private Documents42Type() : base("Documents", "Document", AttributesDefinition, RelationshipsDefinition)
		{ }

		public AttributeNames Attributes => AttributeNames.Instance;

		public RelationshipNames Relationships => RelationshipNames.Instance;

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition Id => AttributesDefinition[0];
			public IEntityAttributeDefinition Queue => AttributesDefinition[1];
			public IEntityAttributeDefinition JobId => AttributesDefinition[2];
			public IEntityAttributeDefinition JobKey => AttributesDefinition[3];
			public IEntityAttributeDefinition Title => AttributesDefinition[4];
			public IEntityAttributeDefinition Domain => AttributesDefinition[5];
			public IEntityAttributeDefinition User => AttributesDefinition[6];
			public IEntityAttributeDefinition StationId => AttributesDefinition[7];
			public IEntityAttributeDefinition IpAddress => AttributesDefinition[8];
			public IEntityAttributeDefinition Code => AttributesDefinition[9];
			public IEntityAttributeDefinition DateSpooled => AttributesDefinition[10];
			public IEntityAttributeDefinition Sheets => AttributesDefinition[11];
			public IEntityAttributeDefinition Density => AttributesDefinition[12];
			public IEntityAttributeDefinition Saturation => AttributesDefinition[13];
			public IEntityAttributeDefinition Media => AttributesDefinition[14];
			public IEntityAttributeDefinition Surface => AttributesDefinition[15];
			public IEntityAttributeDefinition Size => AttributesDefinition[16];
			public IEntityAttributeDefinition DateOperation => AttributesDefinition[17];
			public IEntityAttributeDefinition Printer => AttributesDefinition[18];
			public IEntityAttributeDefinition Status => AttributesDefinition[19];
			public IEntityAttributeDefinition IsPrinted => AttributesDefinition[20];
			public IEntityAttributeDefinition TransactionId => AttributesDefinition[21];
			public IEntityAttributeDefinition IsColor => AttributesDefinition[22];
			public IEntityAttributeDefinition Type => AttributesDefinition[23];
			public IEntityAttributeDefinition CacheYear => AttributesDefinition[24];
			public IEntityAttributeDefinition CacheMonth => AttributesDefinition[25];
			public IEntityAttributeDefinition CacheDay => AttributesDefinition[26];
			public IEntityAttributeDefinition CacheHour => AttributesDefinition[27];
			public IEntityAttributeDefinition Price => AttributesDefinition[28];
			public IEntityAttributeDefinition FullName => AttributesDefinition[29];
			public IEntityAttributeDefinition GroupId => AttributesDefinition[30];
			public IEntityAttributeDefinition ServerId => AttributesDefinition[31];
			public IEntityAttributeDefinition OperatingSystem => AttributesDefinition[32];
			public IEntityAttributeDefinition JobUid => AttributesDefinition[33];
			public IEntityAttributeDefinition Destination => AttributesDefinition[34];
			public IEntityAttributeDefinition ColorPages => AttributesDefinition[35];
			public IEntityAttributeDefinition LogicalPages => AttributesDefinition[36];
			public IEntityAttributeDefinition VirtualCost => AttributesDefinition[37];
			public IEntityAttributeDefinition IsDuplex => AttributesDefinition[38];
			public IEntityAttributeDefinition IsStapled => AttributesDefinition[39];
			public IEntityAttributeDefinition IsFolded => AttributesDefinition[40];
			public IEntityAttributeDefinition PaperType => AttributesDefinition[41];
			public IEntityAttributeDefinition InputTray => AttributesDefinition[42];
			public IEntityAttributeDefinition Features => AttributesDefinition[43];
			public IEntityAttributeDefinition RedirectedFrom => AttributesDefinition[44];
			public IEntityAttributeDefinition DateUnblocked => AttributesDefinition[45];
			public IEntityAttributeDefinition RealCost => AttributesDefinition[46];
			public IEntityAttributeDefinition Filter => AttributesDefinition[47];
			public IEntityAttributeDefinition IsEconomode => AttributesDefinition[48];
			public IEntityAttributeDefinition MovedFlag => AttributesDefinition[49];
			public IEntityAttributeDefinition PrintedPages => AttributesDefinition[50];
			public IEntityAttributeDefinition QueueStatus => AttributesDefinition[51];
			public IEntityAttributeDefinition QueueLoad => AttributesDefinition[52];
			public IEntityAttributeDefinition SourceId => AttributesDefinition[53];
			public IEntityAttributeDefinition NumCopies => AttributesDefinition[54];
			public IEntityAttributeDefinition SpoolFormat => AttributesDefinition[55];
			public IEntityAttributeDefinition SpoolerPages => AttributesDefinition[56];
			public IEntityAttributeDefinition SpoolerCopies => AttributesDefinition[57];
			public IEntityAttributeDefinition SpoolerNup => AttributesDefinition[58];

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[59]
		{
			new EntityAttribute<long>(0, "Id", (EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.ValueType), 8),
			new EntityAttribute<string>(1, "Queue", (EntityAttributeProperties.Unicode), 64),
			new EntityAttribute<int>(2, "JobId", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<string>(3, "JobKey", (EntityAttributeProperties.Unicode), 50),
			new EntityAttribute<string>(4, "Title", (EntityAttributeProperties.Optional), 255),
			new EntityAttribute<string>(5, "Domain", (EntityAttributeProperties.Unicode), 64),
			new EntityAttribute<string>(6, "User", (EntityAttributeProperties.None), 128),
			new EntityAttribute<string>(7, "StationId", (EntityAttributeProperties.Optional), 128),
			new EntityAttribute<string>(8, "IpAddress", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 50),
			new EntityAttribute<string>(9, "Code", (EntityAttributeProperties.Optional), 255),
			new EntityAttribute<DateTime>(10, "DateSpooled", (EntityAttributeProperties.ValueType), 8),
			new EntityAttribute<int>(11, "Sheets", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<int?>(12, "Density", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
			new EntityAttribute<int?>(13, "Saturation", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
			new EntityAttribute<string>(14, "Media", (EntityAttributeProperties.Unicode), 50),
			new EntityAttribute<long>(15, "Surface", (EntityAttributeProperties.ValueType), 8),
			new EntityAttribute<long?>(16, "Size", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<DateTime>(17, "DateOperation", (EntityAttributeProperties.ValueType), 8),
			new EntityAttribute<string>(18, "Printer", (EntityAttributeProperties.None), 255),
			new EntityAttribute<string>(19, "Status", (EntityAttributeProperties.Unicode), 50),
			new EntityAttribute<bool>(20, "IsPrinted", (EntityAttributeProperties.ValueType), 1),
			new EntityAttribute<long?>(21, "TransactionId", (EntityAttributeProperties.ForeignKey | EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<bool>(22, "IsColor", (EntityAttributeProperties.ValueType), 1),
			new EntityAttribute<string>(23, "Type", (EntityAttributeProperties.None), 64),
			new EntityAttribute<int>(24, "CacheYear", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<int>(25, "CacheMonth", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<int>(26, "CacheDay", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<int>(27, "CacheHour", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<double?>(28, "Price", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<string>(29, "FullName", (EntityAttributeProperties.Optional), 128),
			new EntityAttribute<string>(30, "GroupId", (EntityAttributeProperties.Unicode), 64),
			new EntityAttribute<string>(31, "ServerId", (EntityAttributeProperties.Unicode), 64),
			new EntityAttribute<string>(32, "OperatingSystem", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 50),
			new EntityAttribute<string>(33, "JobUid", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 255),
			new EntityAttribute<string>(34, "Destination", (EntityAttributeProperties.Optional), 255),
			new EntityAttribute<int>(35, "ColorPages", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<int>(36, "LogicalPages", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<double?>(37, "VirtualCost", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<bool>(38, "IsDuplex", (EntityAttributeProperties.ValueType), 1),
			new EntityAttribute<bool>(39, "IsStapled", (EntityAttributeProperties.ValueType), 1),
			new EntityAttribute<bool>(40, "IsFolded", (EntityAttributeProperties.ValueType), 1),
			new EntityAttribute<string>(41, "PaperType", (EntityAttributeProperties.None), 64),
			new EntityAttribute<string>(42, "InputTray", (EntityAttributeProperties.Optional), 32),
			new EntityAttribute<string>(43, "Features", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 255),
			new EntityAttribute<string>(44, "RedirectedFrom", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 64),
			new EntityAttribute<DateTime?>(45, "DateUnblocked", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<double?>(46, "RealCost", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<string>(47, "Filter", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 64),
			new EntityAttribute<bool>(48, "IsEconomode", (EntityAttributeProperties.ValueType), 1),
			new EntityAttribute<int?>(49, "MovedFlag", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
			new EntityAttribute<int>(50, "PrintedPages", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<string>(51, "QueueStatus", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 16),
			new EntityAttribute<int?>(52, "QueueLoad", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
			new EntityAttribute<long?>(53, "SourceId", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 8),
			new EntityAttribute<int>(54, "NumCopies", (EntityAttributeProperties.ValueType), 4),
			new EntityAttribute<string>(55, "SpoolFormat", (EntityAttributeProperties.Unicode | EntityAttributeProperties.Optional), 20),
			new EntityAttribute<int?>(56, "SpoolerPages", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
			new EntityAttribute<int?>(57, "SpoolerCopies", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
			new EntityAttribute<int?>(58, "SpoolerNup", (EntityAttributeProperties.ValueType | EntityAttributeProperties.Optional), 4),
		};
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0]
		{
		};
		public static readonly Documents42Type Instance = new Documents42Type();
	}
}

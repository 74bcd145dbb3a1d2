namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.CodeDom.Compiler;
	using Renvolia.Data.Entities;

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Documents41Type : EntityType<Document41Entity>
	{
		private Documents41Type() :
			base("Documents", "Document", AttributesDefinition, RelationshipsDefinition) { }

		public new AttributeNames Attributes { get { return AttributeNames.Instance; } }
		public new RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.SqlPrimaryKey | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<string>(1, "Queue", EntityAttributeProperties.Unicode, 64),
			new EntityAttribute<Int32>(2, "JobId", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(3, "JobKey", EntityAttributeProperties.Unicode, 50),
			new EntityAttribute<string>(4, "Title", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(5, "Domain", EntityAttributeProperties.Unicode, 64),
			new EntityAttribute<string>(6, "User", EntityAttributeProperties.None, 128),
			new EntityAttribute<string>(7, "StationId", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(8, "IpAddress", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 50),
			new EntityAttribute<string>(9, "Code", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<DateTime>(10, "DateSpooled", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<Int32>(11, "Sheets", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32?>(12, "Density", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32?>(13, "Saturation", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(14, "Media", EntityAttributeProperties.Unicode, 50),
			new EntityAttribute<long>(15, "Surface", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<long?>(16, "Size", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<DateTime>(17, "DateOperation", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<string>(18, "Printer", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(19, "Status", EntityAttributeProperties.Unicode, 50),
			new EntityAttribute<bool>(20, "IsPrinted", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<long?>(21, "TransactionId", EntityAttributeProperties.ForeignKey | EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<bool>(22, "IsColor", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<string>(23, "Type", EntityAttributeProperties.None, 64),
			new EntityAttribute<Int32>(24, "CacheYear", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32>(25, "CacheMonth", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32>(26, "CacheDay", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32>(27, "CacheHour", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<double?>(28, "Price", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<string>(29, "FullName", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(30, "GroupId", EntityAttributeProperties.Unicode, 64),
			new EntityAttribute<string>(31, "ServerId", EntityAttributeProperties.Unicode, 64),
			new EntityAttribute<string>(32, "OperatingSystem", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 50),
			new EntityAttribute<string>(33, "JobUid", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(34, "Destination", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<Int32>(35, "ColorPages", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32>(36, "LogicalPages", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<double?>(37, "VirtualCost", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<bool>(38, "IsDuplex", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<bool>(39, "IsStapled", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<bool>(40, "IsFolded", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<string>(41, "PaperType", EntityAttributeProperties.None, 64),
			new EntityAttribute<string>(42, "InputTray", EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<string>(43, "Features", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(44, "RedirectedFrom", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<DateTime?>(45, "DateUnblocked", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<double?>(46, "RealCost", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<string>(47, "Filter", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<bool>(48, "IsEconomode", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<int?>(49, "MovedFlag", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Int32>(50, "PrintedPages", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(51, "QueueStatus", EntityAttributeProperties.Unicode | EntityAttributeProperties.Nullable, 16),
			new EntityAttribute<int?>(52, "QueueLoad", EntityAttributeProperties.Nullable | EntityAttributeProperties.ValueType, 4),
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]{ };

		public static readonly Documents41Type Instance = new Documents41Type();

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition Id { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Queue { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition JobId { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition JobKey { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition Title { get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Domain { get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition User { get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition StationId { get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition IpAddress { get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition Code { get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition DateSpooled { get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition Sheets { get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition Density { get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition Saturation { get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition Media { get { return AttributesDefinition[14]; } }
			public IEntityAttributeDefinition Surface { get { return AttributesDefinition[15]; } }
			public IEntityAttributeDefinition Size { get { return AttributesDefinition[16]; } }
			public IEntityAttributeDefinition DateOperation { get { return AttributesDefinition[17]; } }
			public IEntityAttributeDefinition Printer { get { return AttributesDefinition[18]; } }
			public IEntityAttributeDefinition Status { get { return AttributesDefinition[19]; } }
			public IEntityAttributeDefinition IsPrinted { get { return AttributesDefinition[20]; } }
			public IEntityAttributeDefinition TransactionId { get { return AttributesDefinition[21]; } }
			public IEntityAttributeDefinition IsColor { get { return AttributesDefinition[22]; } }
			public IEntityAttributeDefinition Type { get { return AttributesDefinition[23]; } }
			public IEntityAttributeDefinition CacheYear { get { return AttributesDefinition[24]; } }
			public IEntityAttributeDefinition CacheMonth { get { return AttributesDefinition[25]; } }
			public IEntityAttributeDefinition CacheDay { get { return AttributesDefinition[26]; } }
			public IEntityAttributeDefinition CacheHour { get { return AttributesDefinition[27]; } }
			public IEntityAttributeDefinition Price { get { return AttributesDefinition[28]; } }
			public IEntityAttributeDefinition FullName { get { return AttributesDefinition[29]; } }
			public IEntityAttributeDefinition GroupId { get { return AttributesDefinition[30]; } }
			public IEntityAttributeDefinition ServerId { get { return AttributesDefinition[31]; } }
			public IEntityAttributeDefinition OperatingSystem { get { return AttributesDefinition[32]; } }
			public IEntityAttributeDefinition JobUid { get { return AttributesDefinition[33]; } }
			public IEntityAttributeDefinition Destination { get { return AttributesDefinition[34]; } }
			public IEntityAttributeDefinition ColorPages { get { return AttributesDefinition[35]; } }
			public IEntityAttributeDefinition LogicalPages { get { return AttributesDefinition[36]; } }
			public IEntityAttributeDefinition VirtualCost { get { return AttributesDefinition[37]; } }
			public IEntityAttributeDefinition IsDuplex { get { return AttributesDefinition[38]; } }
			public IEntityAttributeDefinition IsStapled { get { return AttributesDefinition[39]; } }
			public IEntityAttributeDefinition IsFolded { get { return AttributesDefinition[40]; } }
			public IEntityAttributeDefinition PaperType { get { return AttributesDefinition[41]; } }
			public IEntityAttributeDefinition InputTray { get { return AttributesDefinition[42]; } }
			public IEntityAttributeDefinition Features { get { return AttributesDefinition[43]; } }
			public IEntityAttributeDefinition RedirectedFrom { get { return AttributesDefinition[44]; } }
			public IEntityAttributeDefinition DateUnblocked { get { return AttributesDefinition[45]; } }
			public IEntityAttributeDefinition RealCost { get { return AttributesDefinition[46]; } }
			public IEntityAttributeDefinition Filter { get { return AttributesDefinition[47]; } }
			public IEntityAttributeDefinition IsEconomode { get { return AttributesDefinition[48]; } }
			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[49]; } }
			public IEntityAttributeDefinition PrintedPages { get { return AttributesDefinition[50]; } }
			public IEntityAttributeDefinition QueueStatus { get { return AttributesDefinition[51]; } }
			public IEntityAttributeDefinition QueueLoad { get { return AttributesDefinition[52]; } }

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

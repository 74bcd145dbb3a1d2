using System;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	#region Types

	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentMigrate54To60Type : EntityType<DocumentMigrate54To60Entity>
	{
		private DocumentMigrate54To60Type()
			: base("DocumentsMigrate54", "DocumentMigrate54", AttributesDefinition, RelationshipsDefinition)
		{ }

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<System.Int64>(index: 0, name: "Id", properties: EntityAttributeProperties.Required | EntityAttributeProperties.PrimaryKey | EntityAttributeProperties.Identity, maxLength: 8),
			new EntityAttribute<System.String>(index: 1, name: "Queue", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 64),
			new EntityAttribute<System.Int32>(index: 2, name: "JobId", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.String>(index: 3, name: "JobKey", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 50),
			new EntityAttribute<System.String>(index: 4, name: "Title", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 255),
			new EntityAttribute<System.String>(index: 5, name: "Domain", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 64),
			new EntityAttribute<System.String>(index: 6, name: "User", properties: EntityAttributeProperties.None, maxLength: 128),
			new EntityAttribute<System.String>(index: 7, name: "StationId", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 128),
			new EntityAttribute<System.String>(index: 8, name: "IpAddress", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 50),
			new EntityAttribute<System.String>(index: 9, name: "Code", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 255),
			new EntityAttribute<System.DateTime>(index: 10, name: "DateSpooled", properties: EntityAttributeProperties.Required, maxLength: 8),
			new EntityAttribute<System.Int32>(index: 11, name: "Sheets", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 12, name: "Density", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 13, name: "Saturation", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.String>(index: 14, name: "Media", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 50),
			new EntityAttribute<System.Int64>(index: 15, name: "Surface", properties: EntityAttributeProperties.Required, maxLength: 8),
			new EntityAttribute<System.Nullable<System.Int64>>(index: 16, name: "Size", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.DateTime>(index: 17, name: "DateOperation", properties: EntityAttributeProperties.Required, maxLength: 8),
			new EntityAttribute<System.String>(index: 18, name: "Printer", properties: EntityAttributeProperties.None, maxLength: 255),
			new EntityAttribute<System.String>(index: 19, name: "Status", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 50),
			new EntityAttribute<System.Boolean>(index: 20, name: "IsPrinted", properties: EntityAttributeProperties.Required, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Int64>>(index: 21, name: "TransactionId", properties: EntityAttributeProperties.Nullable | EntityAttributeProperties.Indexed, maxLength: 8),
			new EntityAttribute<System.Boolean>(index: 22, name: "IsColor", properties: EntityAttributeProperties.Required, maxLength: 1),
			new EntityAttribute<System.String>(index: 23, name: "Type", properties: EntityAttributeProperties.None, maxLength: 64),
			new EntityAttribute<System.Int32>(index: 24, name: "CacheYear", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Int32>(index: 25, name: "CacheMonth", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Int32>(index: 26, name: "CacheDay", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Int32>(index: 27, name: "CacheHour", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Double>>(index: 28, name: "Price", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.String>(index: 29, name: "FullName", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 128),
			new EntityAttribute<System.String>(index: 30, name: "GroupId", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 64),
			new EntityAttribute<System.String>(index: 31, name: "ServerId", properties: EntityAttributeProperties.RequiredStripped | EntityAttributeProperties.Indexed, maxLength: 64),
			new EntityAttribute<System.String>(index: 32, name: "OperatingSystem", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 50),
			new EntityAttribute<System.String>(index: 33, name: "JobUid", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 255),
			new EntityAttribute<System.String>(index: 34, name: "Destination", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 255),
			new EntityAttribute<System.Int32>(index: 35, name: "ColorPages", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Int32>(index: 36, name: "LogicalPages", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Double>>(index: 37, name: "VirtualCost", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.Boolean>(index: 38, name: "IsDuplex", properties: EntityAttributeProperties.Required, maxLength: 1),
			new EntityAttribute<System.Boolean>(index: 39, name: "IsStapled", properties: EntityAttributeProperties.Required, maxLength: 1),
			new EntityAttribute<System.Boolean>(index: 40, name: "IsFolded", properties: EntityAttributeProperties.Required, maxLength: 1),
			new EntityAttribute<System.String>(index: 41, name: "PaperType", properties: EntityAttributeProperties.None, maxLength: 64),
			new EntityAttribute<System.String>(index: 42, name: "InputTray", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 32),
			new EntityAttribute<System.String>(index: 43, name: "Features", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 255),
			new EntityAttribute<System.String>(index: 44, name: "RedirectedFrom", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 64),
			new EntityAttribute<System.Nullable<System.DateTime>>(index: 45, name: "DateUnblocked", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.Nullable<System.Double>>(index: 46, name: "RealCost", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.String>(index: 47, name: "Filter", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 64),
			new EntityAttribute<System.Boolean>(index: 48, name: "IsEconomode", properties: EntityAttributeProperties.Required, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 49, name: "MovedFlag", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Int32>(index: 50, name: "PrintedPages", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.String>(index: 51, name: "QueueStatus", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 16),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 52, name: "QueueLoad", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int64>>(index: 53, name: "SourceId", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.Int32>(index: 54, name: "NumCopies", properties: EntityAttributeProperties.Required, maxLength: 4),
			new EntityAttribute<System.String>(index: 55, name: "SpoolFormat", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 20),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 56, name: "SpoolerPages", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 57, name: "SpoolerCopies", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 58, name: "SpoolerNup", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Boolean>>(index: 59, name: "InIsColor", properties: EntityAttributeProperties.Nullable, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 60, name: "InSheets", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 61, name: "InLogicalPages", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 62, name: "InColorPages", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Boolean>>(index: 63, name: "InIsDuplex", properties: EntityAttributeProperties.Nullable, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 64, name: "InNumCopies", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 65, name: "CutPagesColorCount", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 66, name: "TimeSpooling", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 67, name: "TimeWaitParsing", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 68, name: "TimeParsing", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 69, name: "TimeAuthUser", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 70, name: "TimeWaitUser", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 71, name: "TimeWaitQueue", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Single>>(index: 72, name: "TimePrinting", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Boolean>>(index: 73, name: "Completed", properties: EntityAttributeProperties.Nullable, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 74, name: "Modified", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.Nullable<System.Boolean>>(index: 75, name: "PhysicalInput", properties: EntityAttributeProperties.Nullable, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Boolean>>(index: 76, name: "PhysicalOutput", properties: EntityAttributeProperties.Nullable, maxLength: 1),
			new EntityAttribute<System.Nullable<System.Boolean>>(index: 77, name: "Saving", properties: EntityAttributeProperties.Nullable, maxLength: 1),
			new EntityAttribute<System.String>(index: 78, name: "TransfoProfile", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 128),
			new EntityAttribute<System.String>(index: 79, name: "SpoolerJobId", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 64),
			new EntityAttribute<System.String>(index: 80, name: "SpoolerUserId", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 128),
			new EntityAttribute<System.String>(index: 81, name: "SpoolerServerId", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 64),
			new EntityAttribute<System.String>(index: 82, name: "SpoolerServerType", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 16),
			new EntityAttribute<System.String>(index: 83, name: "SpoolerServerVersion", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 32),
			new EntityAttribute<System.Nullable<System.DateTime>>(index: 84, name: "SpoolerDate", properties: EntityAttributeProperties.Nullable, maxLength: 8),
			new EntityAttribute<System.Nullable<System.Int32>>(index: 85, name: "SpoolerRetries", properties: EntityAttributeProperties.Nullable, maxLength: 4),
			new EntityAttribute<System.String>(index: 86, name: "ActorType", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 32),
			new EntityAttribute<System.String>(index: 87, name: "ActorVer", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 32),
			new EntityAttribute<System.String>(index: 88, name: "ActorOrigin", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 32),
			new EntityAttribute<System.String>(index: 89, name: "ActorUserId", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 128),
			new EntityAttribute<System.String>(index: 90, name: "ActorTargetType", properties: EntityAttributeProperties.RequiredWithDefaultStripped, maxLength: 32),
			new EntityAttribute<System.String>(index: 91, name: "ActorTargetInfo", properties: EntityAttributeProperties.RequiredWithDefaultAndTrimmed, maxLength: 128)
		};

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[] {  };

		public static readonly DocumentMigrate54To60Type Instance = new DocumentMigrate54To60Type();

		public sealed class AttributeNames
		{
			public static readonly AttributeNames Instance = new AttributeNames();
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
			public IEntityAttributeDefinition SourceId { get { return AttributesDefinition[53]; } }
			public IEntityAttributeDefinition NumCopies { get { return AttributesDefinition[54]; } }
			public IEntityAttributeDefinition SpoolFormat { get { return AttributesDefinition[55]; } }
			public IEntityAttributeDefinition SpoolerPages { get { return AttributesDefinition[56]; } }
			public IEntityAttributeDefinition SpoolerCopies { get { return AttributesDefinition[57]; } }
			public IEntityAttributeDefinition SpoolerNup { get { return AttributesDefinition[58]; } }
			public IEntityAttributeDefinition InIsColor { get { return AttributesDefinition[59]; } }
			public IEntityAttributeDefinition InSheets { get { return AttributesDefinition[60]; } }
			public IEntityAttributeDefinition InLogicalPages { get { return AttributesDefinition[61]; } }
			public IEntityAttributeDefinition InColorPages { get { return AttributesDefinition[62]; } }
			public IEntityAttributeDefinition InIsDuplex { get { return AttributesDefinition[63]; } }
			public IEntityAttributeDefinition InNumCopies { get { return AttributesDefinition[64]; } }
			public IEntityAttributeDefinition CutPagesColorCount { get { return AttributesDefinition[65]; } }
			public IEntityAttributeDefinition TimeSpooling { get { return AttributesDefinition[66]; } }
			public IEntityAttributeDefinition TimeWaitParsing { get { return AttributesDefinition[67]; } }
			public IEntityAttributeDefinition TimeParsing { get { return AttributesDefinition[68]; } }
			public IEntityAttributeDefinition TimeAuthUser { get { return AttributesDefinition[69]; } }
			public IEntityAttributeDefinition TimeWaitUser { get { return AttributesDefinition[70]; } }
			public IEntityAttributeDefinition TimeWaitQueue { get { return AttributesDefinition[71]; } }
			public IEntityAttributeDefinition TimePrinting { get { return AttributesDefinition[72]; } }
			public IEntityAttributeDefinition Completed { get { return AttributesDefinition[73]; } }
			public IEntityAttributeDefinition Modified { get { return AttributesDefinition[74]; } }
			public IEntityAttributeDefinition PhysicalInput { get { return AttributesDefinition[75]; } }
			public IEntityAttributeDefinition PhysicalOutput { get { return AttributesDefinition[76]; } }
			public IEntityAttributeDefinition Saving { get { return AttributesDefinition[77]; } }
			public IEntityAttributeDefinition TransfoProfile { get { return AttributesDefinition[78]; } }
			public IEntityAttributeDefinition SpoolerJobId { get { return AttributesDefinition[79]; } }
			public IEntityAttributeDefinition SpoolerUserId { get { return AttributesDefinition[80]; } }
			public IEntityAttributeDefinition SpoolerServerId { get { return AttributesDefinition[81]; } }
			public IEntityAttributeDefinition SpoolerServerType { get { return AttributesDefinition[82]; } }
			public IEntityAttributeDefinition SpoolerServerVersion { get { return AttributesDefinition[83]; } }
			public IEntityAttributeDefinition SpoolerDate { get { return AttributesDefinition[84]; } }
			public IEntityAttributeDefinition SpoolerRetries { get { return AttributesDefinition[85]; } }
			public IEntityAttributeDefinition ActorType { get { return AttributesDefinition[86]; } }
			public IEntityAttributeDefinition ActorVer { get { return AttributesDefinition[87]; } }
			public IEntityAttributeDefinition ActorOrigin { get { return AttributesDefinition[88]; } }
			public IEntityAttributeDefinition ActorUserId { get { return AttributesDefinition[89]; } }
			public IEntityAttributeDefinition ActorTargetType { get { return AttributesDefinition[90]; } }
			public IEntityAttributeDefinition ActorTargetInfo { get { return AttributesDefinition[91]; } }
			public AttributeNames() { }
		}

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
			public RelationshipNames() { }
		}
	}

	#endregion
}

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using Renvolia.Data.Entities;

	#region IDocuments51Entity

	/// <summary>Represents an entity of type IDocuments51Entity</summary>
	/// <remarks>This type is auto-generated and should not be modified directly.</remarks>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Documents51Type : EntityType<Document51Entity>
	{

		private Documents51Type()
			: base("Documents", "Document", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>Enumerates the name of all the attributes of this entity</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>Enumerates the name of all the relationships of this entity</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		/// <summary>Set of all entity attributes</summary>
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.Key | EntityAttributeProperties.Index, 8),
			new EntityAttribute<string>(1, "Queue", EntityAttributeProperties.Searchable, 64),
			new EntityAttribute<int>(2, "JobId", EntityAttributeProperties.Index, 4),
			new EntityAttribute<string>(3, "JobKey", EntityAttributeProperties.Searchable, 50),
			new EntityAttribute<string>(4, "Title", EntityAttributeProperties.AllowNull, 255),
			new EntityAttribute<string>(5, "Domain", EntityAttributeProperties.Searchable, 64),
			new EntityAttribute<string>(6, "User", EntityAttributeProperties.None, 128),
			new EntityAttribute<string>(7, "StationId", EntityAttributeProperties.AllowNull, 128),
			new EntityAttribute<string>(8, "IpAddress", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 50),
			new EntityAttribute<string>(9, "Code", EntityAttributeProperties.AllowNull, 255),
			new EntityAttribute<DateTime>(10, "DateSpooled", EntityAttributeProperties.Index, 8),
			new EntityAttribute<int>(11, "Sheets", EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(12, "Density", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(13, "Saturation", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<string>(14, "Media", EntityAttributeProperties.Searchable, 50),
			new EntityAttribute<long>(15, "Surface", EntityAttributeProperties.Index, 8),
			new EntityAttribute<long?>(16, "Size", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 8),
			new EntityAttribute<DateTime>(17, "DateOperation", EntityAttributeProperties.Index, 8),
			new EntityAttribute<string>(18, "Printer", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(19, "Status", EntityAttributeProperties.Searchable, 50),
			new EntityAttribute<bool>(20, "IsPrinted", EntityAttributeProperties.Index, 1),
			new EntityAttribute<long?>(21, "TransactionId", EntityAttributeProperties.AllowNull | EntityAttributeProperties.ForeignKey | EntityAttributeProperties.Index, 8),
			new EntityAttribute<bool>(22, "IsColor", EntityAttributeProperties.Index, 1),
			new EntityAttribute<string>(23, "Type", EntityAttributeProperties.None, 64),
			new EntityAttribute<int>(24, "CacheYear", EntityAttributeProperties.Index, 4),
			new EntityAttribute<int>(25, "CacheMonth", EntityAttributeProperties.Index, 4),
			new EntityAttribute<int>(26, "CacheDay", EntityAttributeProperties.Index, 4),
			new EntityAttribute<int>(27, "CacheHour", EntityAttributeProperties.Index, 4),
			new EntityAttribute<double?>(28, "Price", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 8),
			new EntityAttribute<string>(29, "FullName", EntityAttributeProperties.AllowNull, 128),
			new EntityAttribute<string>(30, "GroupId", EntityAttributeProperties.Searchable, 64),
			new EntityAttribute<string>(31, "ServerId", EntityAttributeProperties.Searchable, 64),
			new EntityAttribute<string>(32, "OperatingSystem", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 50),
			new EntityAttribute<string>(33, "JobUid", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 255),
			new EntityAttribute<string>(34, "Destination", EntityAttributeProperties.AllowNull, 255),
			new EntityAttribute<int>(35, "ColorPages", EntityAttributeProperties.Index, 4),
			new EntityAttribute<int>(36, "LogicalPages", EntityAttributeProperties.Index, 4),
			new EntityAttribute<double?>(37, "VirtualCost", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 8),
			new EntityAttribute<bool>(38, "IsDuplex", EntityAttributeProperties.Index, 1),
			new EntityAttribute<bool>(39, "IsStapled", EntityAttributeProperties.Index, 1),
			new EntityAttribute<bool>(40, "IsFolded", EntityAttributeProperties.Index, 1),
			new EntityAttribute<string>(41, "PaperType", EntityAttributeProperties.None, 64),
			new EntityAttribute<string>(42, "InputTray", EntityAttributeProperties.AllowNull, 32),
			new EntityAttribute<string>(43, "Features", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 255),
			new EntityAttribute<string>(44, "RedirectedFrom", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 64),
			new EntityAttribute<DateTime?>(45, "DateUnblocked", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 8),
			new EntityAttribute<double?>(46, "RealCost", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 8),
			new EntityAttribute<string>(47, "Filter", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 64),
			new EntityAttribute<bool>(48, "IsEconomode", EntityAttributeProperties.Index, 1),
			new EntityAttribute<int?>(49, "MovedFlag", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int>(50, "PrintedPages", EntityAttributeProperties.Index, 4),
			new EntityAttribute<string>(51, "QueueStatus", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 16),
			new EntityAttribute<int?>(52, "QueueLoad", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<long?>(53, "SourceId", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 8),
			new EntityAttribute<int>(54, "NumCopies", EntityAttributeProperties.Index, 4),
			new EntityAttribute<string>(55, "SpoolFormat", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Searchable, 20),
			new EntityAttribute<int?>(56, "SpoolerPages", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(57, "SpoolerCopies", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(58, "SpoolerNup", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<bool?>(59, "InIsColor", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 1),
			new EntityAttribute<int?>(60, "InSheets", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(61, "InLogicalPages", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(62, "InColorPages", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<bool?>(63, "InIsDuplex", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 1),
			new EntityAttribute<int?>(64, "InNumCopies", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<int?>(65, "CutPagesColorCount", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(66, "TimeSpooling", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(67, "TimeWaitParsing", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(68, "TimeParsing", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(69, "TimeAuthUser", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(70, "TimeWaitUser", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(71, "TimeWaitQueue", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4),
			new EntityAttribute<float?>(72, "TimePrinting", EntityAttributeProperties.AllowNull | EntityAttributeProperties.Index, 4)
		};

		/// <summary>Set of all relationships</summary>
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		/// <summary>Sole instance of this entity type</summary>
		public static readonly Documents51Type Instance = new Documents51Type();

		/// <summary>List of attribute names for entity of type IDocuments51Entity</summary>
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
			/// <summary>Sole instance of this AttributeNames</summary>
			public static readonly AttributeNames Instance = new AttributeNames();
		}

		/// <summary>List of relationship names for entity of type IDocuments51Entity</summary>
		public sealed class RelationshipNames
		{
			/// <summary>Sole instance of this RelationshipNames</summary>
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

	}

	#endregion

}

using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Renvolia.Collections.Caching;
using Renvolia.Data.Entities;
using Renvolia.Threading.Tasks;

#pragma warning disable 8019 // using directive is unnecessary (due to global imports)
#pragma warning disable 1591 // missing comment on public symbols

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class Documents54Type : EntityType<Document54Entity>
	{

		private Documents54Type()
			: base("Documents", "Document", AttributesDefinition, RelationshipsDefinition)
		{ }

		#region Attributes...

		public AttributeNames Attributes { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributeNames.Instance; } }

		public sealed class AttributeNames
		{

			public IEntityAttributeDefinition Id { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Queue { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition JobId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition JobKey { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition Title { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Domain { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition User { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition StationId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition IpAddress { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition Code { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition DateSpooled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition Sheets { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition Density { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition Saturation { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition Media { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[14]; } }
			public IEntityAttributeDefinition Surface { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[15]; } }
			public IEntityAttributeDefinition Size { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[16]; } }
			public IEntityAttributeDefinition DateOperation { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[17]; } }
			public IEntityAttributeDefinition Printer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[18]; } }
			public IEntityAttributeDefinition Status { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[19]; } }
			public IEntityAttributeDefinition IsPrinted { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[20]; } }
			public IEntityAttributeDefinition TransactionId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[21]; } }
			public IEntityAttributeDefinition IsColor { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[22]; } }
			public IEntityAttributeDefinition Type { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[23]; } }
			public IEntityAttributeDefinition CacheYear { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[24]; } }
			public IEntityAttributeDefinition CacheMonth { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[25]; } }
			public IEntityAttributeDefinition CacheDay { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[26]; } }
			public IEntityAttributeDefinition CacheHour { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[27]; } }
			public IEntityAttributeDefinition Price { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[28]; } }
			public IEntityAttributeDefinition FullName { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[29]; } }
			public IEntityAttributeDefinition GroupId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[30]; } }
			public IEntityAttributeDefinition ServerId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[31]; } }
			public IEntityAttributeDefinition OperatingSystem { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[32]; } }
			public IEntityAttributeDefinition JobUid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[33]; } }
			public IEntityAttributeDefinition Destination { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[34]; } }
			public IEntityAttributeDefinition ColorPages { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[35]; } }
			public IEntityAttributeDefinition LogicalPages { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[36]; } }
			public IEntityAttributeDefinition VirtualCost { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[37]; } }
			public IEntityAttributeDefinition IsDuplex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[38]; } }
			public IEntityAttributeDefinition IsStapled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[39]; } }
			public IEntityAttributeDefinition IsFolded { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[40]; } }
			public IEntityAttributeDefinition PaperType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[41]; } }
			public IEntityAttributeDefinition InputTray { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[42]; } }
			public IEntityAttributeDefinition Features { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[43]; } }
			public IEntityAttributeDefinition RedirectedFrom { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[44]; } }
			public IEntityAttributeDefinition DateUnblocked { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[45]; } }
			public IEntityAttributeDefinition RealCost { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[46]; } }
			public IEntityAttributeDefinition Filter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[47]; } }
			public IEntityAttributeDefinition IsEconomode { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[48]; } }
			public IEntityAttributeDefinition MovedFlag { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[49]; } }
			public IEntityAttributeDefinition PrintedPages { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[50]; } }
			public IEntityAttributeDefinition QueueStatus { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[51]; } }
			public IEntityAttributeDefinition QueueLoad { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[52]; } }
			public IEntityAttributeDefinition SourceId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[53]; } }
			public IEntityAttributeDefinition NumCopies { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[54]; } }
			public IEntityAttributeDefinition SpoolFormat { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[55]; } }
			public IEntityAttributeDefinition SpoolerPages { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[56]; } }
			public IEntityAttributeDefinition SpoolerCopies { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[57]; } }
			public IEntityAttributeDefinition SpoolerNup { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[58]; } }
			public IEntityAttributeDefinition InIsColor { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[59]; } }
			public IEntityAttributeDefinition InSheets { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[60]; } }
			public IEntityAttributeDefinition InLogicalPages { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[61]; } }
			public IEntityAttributeDefinition InColorPages { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[62]; } }
			public IEntityAttributeDefinition InIsDuplex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[63]; } }
			public IEntityAttributeDefinition InNumCopies { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[64]; } }
			public IEntityAttributeDefinition CutPagesColorCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[65]; } }
			public IEntityAttributeDefinition TimeSpooling { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[66]; } }
			public IEntityAttributeDefinition TimeWaitParsing { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[67]; } }
			public IEntityAttributeDefinition TimeParsing { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[68]; } }
			public IEntityAttributeDefinition TimeAuthUser { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[69]; } }
			public IEntityAttributeDefinition TimeWaitUser { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[70]; } }
			public IEntityAttributeDefinition TimeWaitQueue { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[71]; } }
			public IEntityAttributeDefinition TimePrinting { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[72]; } }
			public IEntityAttributeDefinition Completed { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[73]; } }
			public IEntityAttributeDefinition Modified { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[74]; } }
			public IEntityAttributeDefinition PhysicalInput { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[75]; } }
			public IEntityAttributeDefinition PhysicalOutput { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[76]; } }
			public IEntityAttributeDefinition Saving { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[77]; } }
			public IEntityAttributeDefinition TransfoProfile { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[78]; } }
			public IEntityAttributeDefinition SpoolerJobId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[79]; } }
			public IEntityAttributeDefinition SpoolerUserId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[80]; } }
			public IEntityAttributeDefinition SpoolerServerId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[81]; } }
			public IEntityAttributeDefinition SpoolerServerType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[82]; } }
			public IEntityAttributeDefinition SpoolerServerVersion { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[83]; } }
			public IEntityAttributeDefinition SpoolerDate { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[84]; } }
			public IEntityAttributeDefinition SpoolerRetries { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[85]; } }
			public IEntityAttributeDefinition ActorType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[86]; } }
			public IEntityAttributeDefinition ActorVer { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[87]; } }
			public IEntityAttributeDefinition ActorOrigin { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[88]; } }
			public IEntityAttributeDefinition ActorUserId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[89]; } }
			public IEntityAttributeDefinition ActorTargetType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[90]; } }
			public IEntityAttributeDefinition ActorTargetInfo { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return AttributesDefinition[91]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<long>(0, "Id", EntityAttributeProperties.ValueType | EntityAttributeProperties.PrimaryKey, 8),
			new EntityAttribute<string>(1, "Queue", EntityAttributeProperties.Interned, 64),
			new EntityAttribute<int>(2, "JobId", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(3, "JobKey", EntityAttributeProperties.Interned, 50),
			new EntityAttribute<string>(4, "Title", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(5, "Domain", EntityAttributeProperties.Interned, 64),
			new EntityAttribute<string>(6, "User", EntityAttributeProperties.None, 128),
			new EntityAttribute<string>(7, "StationId", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(8, "IpAddress", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 50),
			new EntityAttribute<string>(9, "Code", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<System.DateTime>(10, "DateSpooled", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<int>(11, "Sheets", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Nullable<int>>(12, "Density", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<int>>(13, "Saturation", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<string>(14, "Media", EntityAttributeProperties.Interned, 50),
			new EntityAttribute<long>(15, "Surface", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<Nullable<long>>(16, "Size", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<System.DateTime>(17, "DateOperation", EntityAttributeProperties.ValueType, 8),
			new EntityAttribute<string>(18, "Printer", EntityAttributeProperties.None, 255),
			new EntityAttribute<string>(19, "Status", EntityAttributeProperties.Interned, 50),
			new EntityAttribute<bool>(20, "IsPrinted", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<Nullable<long>>(21, "TransactionId", EntityAttributeProperties.ValueType | EntityAttributeProperties.ForeignKey | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<bool>(22, "IsColor", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<string>(23, "Type", EntityAttributeProperties.None, 64),
			new EntityAttribute<int>(24, "CacheYear", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<int>(25, "CacheMonth", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<int>(26, "CacheDay", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<int>(27, "CacheHour", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Nullable<double>>(28, "Price", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<string>(29, "FullName", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(30, "GroupId", EntityAttributeProperties.Interned, 64),
			new EntityAttribute<string>(31, "ServerId", EntityAttributeProperties.Interned, 64),
			new EntityAttribute<string>(32, "OperatingSystem", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 50),
			new EntityAttribute<string>(33, "JobUid", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(34, "Destination", EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<int>(35, "ColorPages", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<int>(36, "LogicalPages", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<Nullable<double>>(37, "VirtualCost", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<bool>(38, "IsDuplex", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<bool>(39, "IsStapled", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<bool>(40, "IsFolded", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<string>(41, "PaperType", EntityAttributeProperties.None, 64),
			new EntityAttribute<string>(42, "InputTray", EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<string>(43, "Features", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 255),
			new EntityAttribute<string>(44, "RedirectedFrom", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<Nullable<System.DateTime>>(45, "DateUnblocked", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<Nullable<double>>(46, "RealCost", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<string>(47, "Filter", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<bool>(48, "IsEconomode", EntityAttributeProperties.ValueType, 1),
			new EntityAttribute<Nullable<int>>(49, "MovedFlag", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<int>(50, "PrintedPages", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(51, "QueueStatus", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 16),
			new EntityAttribute<Nullable<int>>(52, "QueueLoad", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<long>>(53, "SourceId", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<int>(54, "NumCopies", EntityAttributeProperties.ValueType, 4),
			new EntityAttribute<string>(55, "SpoolFormat", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 20),
			new EntityAttribute<Nullable<int>>(56, "SpoolerPages", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<int>>(57, "SpoolerCopies", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<int>>(58, "SpoolerNup", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<bool>>(59, "InIsColor", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 1),
			new EntityAttribute<Nullable<int>>(60, "InSheets", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<int>>(61, "InLogicalPages", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<int>>(62, "InColorPages", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<bool>>(63, "InIsDuplex", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 1),
			new EntityAttribute<Nullable<int>>(64, "InNumCopies", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<int>>(65, "CutPagesColorCount", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(66, "TimeSpooling", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(67, "TimeWaitParsing", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(68, "TimeParsing", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(69, "TimeAuthUser", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(70, "TimeWaitUser", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(71, "TimeWaitQueue", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<float>>(72, "TimePrinting", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<bool>>(73, "Completed", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 1),
			new EntityAttribute<Nullable<int>>(74, "Modified", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<bool>>(75, "PhysicalInput", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 1),
			new EntityAttribute<Nullable<bool>>(76, "PhysicalOutput", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 1),
			new EntityAttribute<Nullable<bool>>(77, "Saving", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 1),
			new EntityAttribute<string>(78, "TransfoProfile", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(79, "SpoolerJobId", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<string>(80, "SpoolerUserId", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(81, "SpoolerServerId", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 64),
			new EntityAttribute<string>(82, "SpoolerServerType", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 16),
			new EntityAttribute<string>(83, "SpoolerServerVersion", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<Nullable<System.DateTime>>(84, "SpoolerDate", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<Nullable<int>>(85, "SpoolerRetries", EntityAttributeProperties.ValueType | EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<string>(86, "ActorType", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<string>(87, "ActorVer", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<string>(88, "ActorOrigin", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<string>(89, "ActorUserId", EntityAttributeProperties.Nullable, 128),
			new EntityAttribute<string>(90, "ActorTargetType", EntityAttributeProperties.Interned | EntityAttributeProperties.Nullable, 32),
			new EntityAttribute<string>(91, "ActorTargetInfo", EntityAttributeProperties.Nullable, 128),
		};

		#endregion

		#region Relationships...

		public RelationshipNames Relationships { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return RelationshipNames.Instance; } }

		public sealed class RelationshipNames
		{

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		#endregion

		public static readonly Documents54Type Instance = new Documents54Type();

	}

}
#pragma warning restore 1591
#pragma warning restore 8019

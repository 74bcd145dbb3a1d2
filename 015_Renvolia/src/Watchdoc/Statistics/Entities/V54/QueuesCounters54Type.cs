#pragma warning disable 1591, CS0108
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Data.Entities;
	using Renvolia.Watchdoc.Statistics.Entities.V54;

	/// <summary>Type representing the definition of Entity Type "QueuesCounters"</summary>
	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	public sealed class QueuesCounters54Type : EntityType<QueueCounter54Entity>
	{
		#region Type Definition...

		/// <summary>Constructs a new instance of this entity's Type Definition</summary>
		private QueuesCounters54Type()
			: base("QueueCounters", "QueueCounter", AttributesDefinition, RelationshipsDefinition)
		{}
        /// <summary>Provides access to the attribute definitions of this entity type, using strongly-typed properties</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
        /// <summary>Provides access to the relationship definitions of this entity type, using strongly-typed properties</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
		
		#endregion Type Definition...

		#region Attributes...
		
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition =
		{
			new EntityAttribute<DateTime>(0, "Date", ((EntityAttributeProperties)(10)), 8),
			new EntityAttribute<int>(1, "Timeslot", ((EntityAttributeProperties)(10)), 4),
			new EntityAttribute<int>(2, "Level", ((EntityAttributeProperties)(10)), 4),
			new EntityAttribute<string>(3, "ServerId", ((EntityAttributeProperties)(16)), 64),
			new EntityAttribute<string>(4, "QueueId", ((EntityAttributeProperties)(16)), 64),
			new EntityAttribute<string>(5, "GroupId", ((EntityAttributeProperties)(16)), 64),
			new EntityAttribute<bool>(6, "HasSnmp", ((EntityAttributeProperties)(8)), 1),
			new EntityAttribute<int?>(7, "Uptime", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<long?>(8, "NetworkInbound", ((EntityAttributeProperties)(9)), 8),
			new EntityAttribute<long?>(9, "NetworkOutbound", ((EntityAttributeProperties)(9)), 8),
			new EntityAttribute<float?>(10, "PingTime", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(11, "PacketLoss", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<long?>(12, "StorageFreeDisk", ((EntityAttributeProperties)(9)), 8),
			new EntityAttribute<int?>(13, "JobsQueued", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(14, "PagesQueued", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(15, "SheetsTotal", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(16, "SheetsBlack", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(17, "SheetsColor", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(18, "SheetsDuplex", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(19, "SheetsA4", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(20, "SheetsA3", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(21, "SheetsPrint", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(22, "SheetsCopy", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(23, "SheetsScan", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(24, "SheetsFax", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(25, "SheetsBlackPrint", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(26, "SheetsColorPrint", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(27, "SheetsBlackCopy", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(28, "SheetsColorCopy", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(29, "SheetsSession", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(30, "StatusUnreachable", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(31, "StatusError", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(32, "StatusOffline", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(33, "StatusPaused", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(34, "StatusPowerSave", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(35, "StatusReady", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(36, "StatusWarmingUp", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(37, "StatusProcessing", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(38, "LevelTonerBlack", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(39, "LevelTonerCyan", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(40, "LevelTonerMagenta", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(41, "LevelTonerYellow", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(42, "LevelDrumBlack", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(43, "LevelDrumCyan", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(44, "LevelDrumMagenta", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(45, "LevelDrumYellow", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(46, "LevelFuser", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(47, "LevelTransfer", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(48, "LevelWaste", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(49, "LevelStaples", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(50, "LevelInputTray1", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(51, "LevelInputTray2", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(52, "LevelInputTray3", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(53, "LevelInputTray4", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(54, "LevelInputManual", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(55, "LevelInputOther", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(56, "LevelOutputBin1", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(57, "LevelOutputBin2", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(58, "LevelOutputOther", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(59, "CoverageAverage", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(60, "CoverageBlack", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(61, "CoverageCyan", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(62, "CoverageMagenta", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(63, "CoverageYellow", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(64, "MovedFlag", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<string>(65, "IPAddress", ((EntityAttributeProperties)(17)), 128),
			new EntityAttribute<int?>(66, "SheetsColorLow", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(67, "SheetsColorMedium", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(68, "SheetsColorHigh", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(69, "SheetsExtra1", ((EntityAttributeProperties)(9)), 4),
			new EntityAttribute<int?>(70, "SheetsExtra2", ((EntityAttributeProperties)(9)), 4),
		};

        /// <summary>Provides access to the definitions of attributes, using strongly-typed properties</summary>
		public sealed class AttributeNames
		{
			public AttributeNames()
			{}

			public IEntityAttributeDefinition Date { get { return AttributesDefinition[0]; } }
			public IEntityAttributeDefinition Timeslot { get { return AttributesDefinition[1]; } }
			public IEntityAttributeDefinition Level { get { return AttributesDefinition[2]; } }
			public IEntityAttributeDefinition ServerId { get { return AttributesDefinition[3]; } }
			public IEntityAttributeDefinition QueueId { get { return AttributesDefinition[4]; } }
			public IEntityAttributeDefinition GroupId { get { return AttributesDefinition[5]; } }
			public IEntityAttributeDefinition HasSnmp { get { return AttributesDefinition[6]; } }
			public IEntityAttributeDefinition Uptime { get { return AttributesDefinition[7]; } }
			public IEntityAttributeDefinition NetworkInbound { get { return AttributesDefinition[8]; } }
			public IEntityAttributeDefinition NetworkOutbound { get { return AttributesDefinition[9]; } }
			public IEntityAttributeDefinition PingTime { get { return AttributesDefinition[10]; } }
			public IEntityAttributeDefinition PacketLoss { get { return AttributesDefinition[11]; } }
			public IEntityAttributeDefinition StorageFreeDisk { get { return AttributesDefinition[12]; } }
			public IEntityAttributeDefinition JobsQueued { get { return AttributesDefinition[13]; } }
			public IEntityAttributeDefinition PagesQueued { get { return AttributesDefinition[14]; } }
			public IEntityAttributeDefinition SheetsTotal { get { return AttributesDefinition[15]; } }
			public IEntityAttributeDefinition SheetsBlack { get { return AttributesDefinition[16]; } }
			public IEntityAttributeDefinition SheetsColor { get { return AttributesDefinition[17]; } }
			public IEntityAttributeDefinition SheetsDuplex { get { return AttributesDefinition[18]; } }
			public IEntityAttributeDefinition SheetsA4 { get { return AttributesDefinition[19]; } }
			public IEntityAttributeDefinition SheetsA3 { get { return AttributesDefinition[20]; } }
			public IEntityAttributeDefinition SheetsPrint { get { return AttributesDefinition[21]; } }
			public IEntityAttributeDefinition SheetsCopy { get { return AttributesDefinition[22]; } }
			public IEntityAttributeDefinition SheetsScan { get { return AttributesDefinition[23]; } }
			public IEntityAttributeDefinition SheetsFax { get { return AttributesDefinition[24]; } }
			public IEntityAttributeDefinition SheetsBlackPrint { get { return AttributesDefinition[25]; } }
			public IEntityAttributeDefinition SheetsColorPrint { get { return AttributesDefinition[26]; } }
			public IEntityAttributeDefinition SheetsBlackCopy { get { return AttributesDefinition[27]; } }
			public IEntityAttributeDefinition SheetsColorCopy { get { return AttributesDefinition[28]; } }
			public IEntityAttributeDefinition SheetsSession { get { return AttributesDefinition[29]; } }
			public IEntityAttributeDefinition StatusUnreachable { get { return AttributesDefinition[30]; } }
			public IEntityAttributeDefinition StatusError { get { return AttributesDefinition[31]; } }
			public IEntityAttributeDefinition StatusOffline { get { return AttributesDefinition[32]; } }
			public IEntityAttributeDefinition StatusPaused { get { return AttributesDefinition[33]; } }
			public IEntityAttributeDefinition StatusPowerSave { get { return AttributesDefinition[34]; } }
			public IEntityAttributeDefinition StatusReady { get { return AttributesDefinition[35]; } }
			public IEntityAttributeDefinition StatusWarmingUp { get { return AttributesDefinition[36]; } }
			public IEntityAttributeDefinition StatusProcessing { get { return AttributesDefinition[37]; } }
			public IEntityAttributeDefinition LevelTonerBlack { get { return AttributesDefinition[38]; } }
			public IEntityAttributeDefinition LevelTonerCyan { get { return AttributesDefinition[39]; } }
			public IEntityAttributeDefinition LevelTonerMagenta { get { return AttributesDefinition[40]; } }
			public IEntityAttributeDefinition LevelTonerYellow { get { return AttributesDefinition[41]; } }
			public IEntityAttributeDefinition LevelDrumBlack { get { return AttributesDefinition[42]; } }
			public IEntityAttributeDefinition LevelDrumCyan { get { return AttributesDefinition[43]; } }
			public IEntityAttributeDefinition LevelDrumMagenta { get { return AttributesDefinition[44]; } }
			public IEntityAttributeDefinition LevelDrumYellow { get { return AttributesDefinition[45]; } }
			public IEntityAttributeDefinition LevelFuser { get { return AttributesDefinition[46]; } }
			public IEntityAttributeDefinition LevelTransfer { get { return AttributesDefinition[47]; } }
			public IEntityAttributeDefinition LevelWaste { get { return AttributesDefinition[48]; } }
			public IEntityAttributeDefinition LevelStaples { get { return AttributesDefinition[49]; } }
			public IEntityAttributeDefinition LevelInputTray1 { get { return AttributesDefinition[50]; } }
			public IEntityAttributeDefinition LevelInputTray2 { get { return AttributesDefinition[51]; } }
			public IEntityAttributeDefinition LevelInputTray3 { get { return AttributesDefinition[52]; } }
			public IEntityAttributeDefinition LevelInputTray4 { get { return AttributesDefinition[53]; } }
			public IEntityAttributeDefinition LevelInputManual { get { return AttributesDefinition[54]; } }
			public IEntityAttributeDefinition LevelInputOther { get { return AttributesDefinition[55]; } }
			public IEntityAttributeDefinition LevelOutputBin1 { get { return AttributesDefinition[56]; } }
			public IEntityAttributeDefinition LevelOutputBin2 { get { return AttributesDefinition[57]; } }
			public IEntityAttributeDefinition LevelOutputOther { get { return AttributesDefinition[58]; } }
			public IEntityAttributeDefinition CoverageAverage { get { return AttributesDefinition[59]; } }
			public IEntityAttributeDefinition CoverageBlack { get { return AttributesDefinition[60]; } }
			public IEntityAttributeDefinition CoverageCyan { get { return AttributesDefinition[61]; } }
			public IEntityAttributeDefinition CoverageMagenta { get { return AttributesDefinition[62]; } }
			public IEntityAttributeDefinition CoverageYellow { get { return AttributesDefinition[63]; } }
			public IEntityAttributeDefinition MovedFlag { get { return AttributesDefinition[64]; } }
			public IEntityAttributeDefinition IPAddress { get { return AttributesDefinition[65]; } }
			public IEntityAttributeDefinition SheetsColorLow { get { return AttributesDefinition[66]; } }
			public IEntityAttributeDefinition SheetsColorMedium { get { return AttributesDefinition[67]; } }
			public IEntityAttributeDefinition SheetsColorHigh { get { return AttributesDefinition[68]; } }
			public IEntityAttributeDefinition SheetsExtra1 { get { return AttributesDefinition[69]; } }
			public IEntityAttributeDefinition SheetsExtra2 { get { return AttributesDefinition[70]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		}		

		#endregion Attributes...
		
		#region Relationships...
		
		internal static readonly IEntityRelationship[] RelationshipsDefinition =
		{
};

        /// <summary>Provides access to the definitions of relationships, using strongly-typed properties</summary>
		public sealed class RelationshipNames
		{
			#pragma warning disable 169
			public RelationshipNames()
			{}

			public static readonly RelationshipNames Instance = new RelationshipNames();
		}		

		#endregion Relationships...
		
		#region Type Manager...

		/// <summary>Singleton instance of this type definition</summary>
		public static readonly QueuesCounters54Type Instance = new QueuesCounters54Type();

		#endregion Type Manager...
	}
}
#pragma warning restore 1591

using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#pragma warning disable 1591

	#region Types...

	/// <summary>Queue counters entity's class for version 5.1 schema</summary>
	[GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueuesCounters51Type : EntityType<QueueCounter51Entity>
	{
		/// <summary>Private constructor, singleton mode</summary>
		private QueuesCounters51Type()
			: base("QueueCounters", "QueueCounter", AttributesDefinition, RelationshipsDefinition)
		{
		}

		/// <summary>List of attributes</summary>
		public AttributeNames Attributes { get { return AttributeNames.Instance; } }

		/// <summary>List of relationships</summary>
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }
		#region AttributesDefinition...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<DateTime>(0, "Date", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Key, 8),
			new EntityAttribute<Int32>(1, "Timeslot", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Key, 4),
			new EntityAttribute<Int32>(2, "Level", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Key, 4),
			new EntityAttribute<String>(3, "ServerId", EntityAttributeProperties.Immutable, 64),
			new EntityAttribute<String>(4, "QueueId", EntityAttributeProperties.Immutable, 64),
			new EntityAttribute<String>(5, "GroupId", EntityAttributeProperties.Immutable, 64),
			new EntityAttribute<Boolean>(6, "HasSnmp", EntityAttributeProperties.Mandatory, 1),
			new EntityAttribute<Nullable<Int32>>(7, "Uptime", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int64>>(8, "NetworkInbound", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<Nullable<Int64>>(9, "NetworkOutbound", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<Nullable<Single>>(10, "PingTime", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(11, "PacketLoss", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int64>>(12, "StorageFreeDisk", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 8),
			new EntityAttribute<Nullable<Int32>>(13, "JobsQueued", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(14, "PagesQueued", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(15, "SheetsTotal", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(16, "SheetsBlack", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(17, "SheetsColor", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(18, "SheetsDuplex", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(19, "SheetsA4", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(20, "SheetsA3", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(21, "SheetsPrint", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(22, "SheetsCopy", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(23, "SheetsScan", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(24, "SheetsFax", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(25, "SheetsBlackPrint", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(26, "SheetsColorPrint", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(27, "SheetsBlackCopy", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(28, "SheetsColorCopy", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(29, "SheetsSession", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(30, "StatusUnreachable", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(31, "StatusError", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(32, "StatusOffline", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(33, "StatusPaused", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(34, "StatusPowerSave", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(35, "StatusReady", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(36, "StatusWarmingUp", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(37, "StatusProcessing", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(38, "LevelTonerBlack", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(39, "LevelTonerCyan", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(40, "LevelTonerMagenta", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(41, "LevelTonerYellow", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(42, "LevelDrumBlack", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(43, "LevelDrumCyan", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(44, "LevelDrumMagenta", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(45, "LevelDrumYellow", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(46, "LevelFuser", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(47, "LevelTransfer", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(48, "LevelWaste", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(49, "LevelStaples", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(50, "LevelInputTray1", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(51, "LevelInputTray2", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(52, "LevelInputTray3", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(53, "LevelInputTray4", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(54, "LevelInputManual", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(55, "LevelInputOther", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(56, "LevelOutputBin1", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(57, "LevelOutputBin2", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(58, "LevelOutputOther", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(59, "CoverageAverage", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(60, "CoverageBlack", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(61, "CoverageCyan", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(62, "CoverageMagenta", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(63, "CoverageYellow", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(64, "MovedFlag", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<String>(65, "IPAddress", EntityAttributeProperties.Nullable|EntityAttributeProperties.Immutable, 128),
			new EntityAttribute<Nullable<Int32>>(66, "SheetsColorLow", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(67, "SheetsColorMedium", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(68, "SheetsColorHigh", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(69, "SheetsExtra1", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
			new EntityAttribute<Nullable<Int32>>(70, "SheetsExtra2", EntityAttributeProperties.Mandatory|EntityAttributeProperties.Nullable, 4),
		};
		#endregion AttributesDefinition...

		#region RelationshipsDefinition...

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};
		#endregion RelationshipsDefinition...

		/// <summary>Singleton value</summary>
		public static readonly QueuesCounters51Type Instance = new QueuesCounters51Type();

		/// <summary>List of attributes for version 5.1 schema</summary>
		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition Date
			{
				get { return AttributesDefinition[0]; }
			}
			public IEntityAttributeDefinition Timeslot
			{
				get { return AttributesDefinition[1]; }
			}
			public IEntityAttributeDefinition Level
			{
				get { return AttributesDefinition[2]; }
			}
			public IEntityAttributeDefinition ServerId
			{
				get { return AttributesDefinition[3]; }
			}
			public IEntityAttributeDefinition QueueId
			{
				get { return AttributesDefinition[4]; }
			}
			public IEntityAttributeDefinition GroupId
			{
				get { return AttributesDefinition[5]; }
			}
			public IEntityAttributeDefinition HasSnmp
			{
				get { return AttributesDefinition[6]; }
			}
			public IEntityAttributeDefinition Uptime
			{
				get { return AttributesDefinition[7]; }
			}
			public IEntityAttributeDefinition NetworkInbound
			{
				get { return AttributesDefinition[8]; }
			}
			public IEntityAttributeDefinition NetworkOutbound
			{
				get { return AttributesDefinition[9]; }
			}
			public IEntityAttributeDefinition PingTime
			{
				get { return AttributesDefinition[10]; }
			}
			public IEntityAttributeDefinition PacketLoss
			{
				get { return AttributesDefinition[11]; }
			}
			public IEntityAttributeDefinition StorageFreeDisk
			{
				get { return AttributesDefinition[12]; }
			}
			public IEntityAttributeDefinition JobsQueued
			{
				get { return AttributesDefinition[13]; }
			}
			public IEntityAttributeDefinition PagesQueued
			{
				get { return AttributesDefinition[14]; }
			}
			public IEntityAttributeDefinition SheetsTotal
			{
				get { return AttributesDefinition[15]; }
			}
			public IEntityAttributeDefinition SheetsBlack
			{
				get { return AttributesDefinition[16]; }
			}
			public IEntityAttributeDefinition SheetsColor
			{
				get { return AttributesDefinition[17]; }
			}
			public IEntityAttributeDefinition SheetsDuplex
			{
				get { return AttributesDefinition[18]; }
			}
			public IEntityAttributeDefinition SheetsA4
			{
				get { return AttributesDefinition[19]; }
			}
			public IEntityAttributeDefinition SheetsA3
			{
				get { return AttributesDefinition[20]; }
			}
			public IEntityAttributeDefinition SheetsPrint
			{
				get { return AttributesDefinition[21]; }
			}
			public IEntityAttributeDefinition SheetsCopy
			{
				get { return AttributesDefinition[22]; }
			}
			public IEntityAttributeDefinition SheetsScan
			{
				get { return AttributesDefinition[23]; }
			}
			public IEntityAttributeDefinition SheetsFax
			{
				get { return AttributesDefinition[24]; }
			}
			public IEntityAttributeDefinition SheetsBlackPrint
			{
				get { return AttributesDefinition[25]; }
			}
			public IEntityAttributeDefinition SheetsColorPrint
			{
				get { return AttributesDefinition[26]; }
			}
			public IEntityAttributeDefinition SheetsBlackCopy
			{
				get { return AttributesDefinition[27]; }
			}
			public IEntityAttributeDefinition SheetsColorCopy
			{
				get { return AttributesDefinition[28]; }
			}
			public IEntityAttributeDefinition SheetsSession
			{
				get { return AttributesDefinition[29]; }
			}
			public IEntityAttributeDefinition StatusUnreachable
			{
				get { return AttributesDefinition[30]; }
			}
			public IEntityAttributeDefinition StatusError
			{
				get { return AttributesDefinition[31]; }
			}
			public IEntityAttributeDefinition StatusOffline
			{
				get { return AttributesDefinition[32]; }
			}
			public IEntityAttributeDefinition StatusPaused
			{
				get { return AttributesDefinition[33]; }
			}
			public IEntityAttributeDefinition StatusPowerSave
			{
				get { return AttributesDefinition[34]; }
			}
			public IEntityAttributeDefinition StatusReady
			{
				get { return AttributesDefinition[35]; }
			}
			public IEntityAttributeDefinition StatusWarmingUp
			{
				get { return AttributesDefinition[36]; }
			}
			public IEntityAttributeDefinition StatusProcessing
			{
				get { return AttributesDefinition[37]; }
			}
			public IEntityAttributeDefinition LevelTonerBlack
			{
				get { return AttributesDefinition[38]; }
			}
			public IEntityAttributeDefinition LevelTonerCyan
			{
				get { return AttributesDefinition[39]; }
			}
			public IEntityAttributeDefinition LevelTonerMagenta
			{
				get { return AttributesDefinition[40]; }
			}
			public IEntityAttributeDefinition LevelTonerYellow
			{
				get { return AttributesDefinition[41]; }
			}
			public IEntityAttributeDefinition LevelDrumBlack
			{
				get { return AttributesDefinition[42]; }
			}
			public IEntityAttributeDefinition LevelDrumCyan
			{
				get { return AttributesDefinition[43]; }
			}
			public IEntityAttributeDefinition LevelDrumMagenta
			{
				get { return AttributesDefinition[44]; }
			}
			public IEntityAttributeDefinition LevelDrumYellow
			{
				get { return AttributesDefinition[45]; }
			}
			public IEntityAttributeDefinition LevelFuser
			{
				get { return AttributesDefinition[46]; }
			}
			public IEntityAttributeDefinition LevelTransfer
			{
				get { return AttributesDefinition[47]; }
			}
			public IEntityAttributeDefinition LevelWaste
			{
				get { return AttributesDefinition[48]; }
			}
			public IEntityAttributeDefinition LevelStaples
			{
				get { return AttributesDefinition[49]; }
			}
			public IEntityAttributeDefinition LevelInputTray1
			{
				get { return AttributesDefinition[50]; }
			}
			public IEntityAttributeDefinition LevelInputTray2
			{
				get { return AttributesDefinition[51]; }
			}
			public IEntityAttributeDefinition LevelInputTray3
			{
				get { return AttributesDefinition[52]; }
			}
			public IEntityAttributeDefinition LevelInputTray4
			{
				get { return AttributesDefinition[53]; }
			}
			public IEntityAttributeDefinition LevelInputManual
			{
				get { return AttributesDefinition[54]; }
			}
			public IEntityAttributeDefinition LevelInputOther
			{
				get { return AttributesDefinition[55]; }
			}
			public IEntityAttributeDefinition LevelOutputBin1
			{
				get { return AttributesDefinition[56]; }
			}
			public IEntityAttributeDefinition LevelOutputBin2
			{
				get { return AttributesDefinition[57]; }
			}
			public IEntityAttributeDefinition LevelOutputOther
			{
				get { return AttributesDefinition[58]; }
			}
			public IEntityAttributeDefinition CoverageAverage
			{
				get { return AttributesDefinition[59]; }
			}
			public IEntityAttributeDefinition CoverageBlack
			{
				get { return AttributesDefinition[60]; }
			}
			public IEntityAttributeDefinition CoverageCyan
			{
				get { return AttributesDefinition[61]; }
			}
			public IEntityAttributeDefinition CoverageMagenta
			{
				get { return AttributesDefinition[62]; }
			}
			public IEntityAttributeDefinition CoverageYellow
			{
				get { return AttributesDefinition[63]; }
			}
			public IEntityAttributeDefinition MovedFlag
			{
				get { return AttributesDefinition[64]; }
			}
			public IEntityAttributeDefinition IPAddress
			{
				get { return AttributesDefinition[65]; }
			}
			public IEntityAttributeDefinition SheetsColorLow
			{
				get { return AttributesDefinition[66]; }
			}
			public IEntityAttributeDefinition SheetsColorMedium
			{
				get { return AttributesDefinition[67]; }
			}
			public IEntityAttributeDefinition SheetsColorHigh
			{
				get { return AttributesDefinition[68]; }
			}
			public IEntityAttributeDefinition SheetsExtra1
			{
				get { return AttributesDefinition[69]; }
			}
			public IEntityAttributeDefinition SheetsExtra2
			{
				get { return AttributesDefinition[70]; }
			}

			public AttributeNames()
			{
			}

			/// <summary>Singleton value</summary>
			public readonly static AttributeNames Instance = new AttributeNames();
		}

		/// <summary>List of relationships for version 5.1 schema</summary>
		public sealed class RelationshipNames
		{
			public RelationshipNames()
			{
			}

			/// <summary>Singleton value</summary>
			public readonly static RelationshipNames Instance = new RelationshipNames();
		}
	}
	#endregion Types...

	#pragma warning restore 1591
}

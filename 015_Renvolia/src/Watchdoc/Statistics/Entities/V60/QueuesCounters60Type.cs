/*
 * Describes the schema of one counter record for a print queue. It is a singleton entity type for
 * QueueCounter60Entity that hands the base EntityType a table of 91 attribute definitions and an
 * empty relationship list. The definitions live in one static array, and the nested AttributeNames
 * class exposes each entry as a named property that reads that array by a fixed position, so names
 * and positions must stay in step. Static fields are initialized in textual order, so both arrays
 * exist before the singleton Instance runs the private constructor. RelationshipNames is an empty
 * counterpart that keeps the same access pattern as AttributeNames.
 */
namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using Renvolia.Data.Entities;
	using Renvolia.Serialization.Json;

	#region Entity Type: QueueCounter

	/// <summary>Compteur pour une file d&apos;impression (v6.0)</summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueuesCounters60Type : EntityType<QueueCounter60Entity>
	{

		/// <summary>
		/// Private, so the static Instance field below is the only instance. The constructor passes
		/// the plural name "QueueCounters", the singular name "QueueCounter" and the two static
		/// arrays to the base type. It reads those arrays when it runs, so they must already be
		/// initialized when Instance is created.
		/// </summary>
		private QueuesCounters60Type()
			: base(@"QueueCounters", "QueueCounter", AttributesDefinition, RelationshipsDefinition)
		{ }

		/// <summary>
		/// Returns the shared AttributeNames object, so callers can write Attributes.Date instead
		/// of indexing AttributesDefinition by number. Every call yields the same instance.
		/// </summary>
		public QueuesCounters60Type.AttributeNames Attributes => QueuesCounters60Type.AttributeNames.Instance;
		/// <summary>
		/// Holds no state. Each property is a getter that indexes the static AttributesDefinition
		/// array when it is called, not when the object is built. The class has the default public
		/// constructor, so other instances can be made, but they behave exactly like Instance.
		/// </summary>
		public sealed class AttributeNames
		{
			/// <summary>
			/// Date, Timeslot and Level, at indexes 0 to 2, are the only entries that use
			/// properties value 10. They are also non-nullable (DateTime, Int32, Int32), unlike the
			/// numeric counters further down.
			/// </summary>
			public IEntityAttributeDefinition Date => QueuesCounters60Type.AttributesDefinition[0];
			public IEntityAttributeDefinition Timeslot => QueuesCounters60Type.AttributesDefinition[1];
			public IEntityAttributeDefinition Level => QueuesCounters60Type.AttributesDefinition[2];
			/// <summary>
			/// ServerId, QueueId and GroupId, at indexes 3 to 5, are strings that share properties
			/// value 16 and last argument 64. Being a reference type, a string attribute can hold
			/// null even though no Nullable wrapper appears.
			/// </summary>
			public IEntityAttributeDefinition ServerId => QueuesCounters60Type.AttributesDefinition[3];
			public IEntityAttributeDefinition QueueId => QueuesCounters60Type.AttributesDefinition[4];
			public IEntityAttributeDefinition GroupId => QueuesCounters60Type.AttributesDefinition[5];
			/// <summary>
			/// HasSnmp, at index 6, is a plain Boolean and the only entry with properties value 8.
			/// It is also the last value-type entry that is not Nullable.
			/// </summary>
			public IEntityAttributeDefinition HasSnmp => QueuesCounters60Type.AttributesDefinition[6];
			/// <summary>
			/// From Uptime onward, every value-type attribute is Nullable (Int32?, Int64? or
			/// Single?) and uses properties value 9, so a record can carry null for a reading
			/// instead of a number.
			/// </summary>
			public IEntityAttributeDefinition Uptime => QueuesCounters60Type.AttributesDefinition[7];
			/// <summary>
			/// NetworkInbound and NetworkOutbound are Int64? with last argument 8, where the Int32?
			/// entries use 4. StorageFreeDisk at index 12 is the only other Int64? entry.
			/// </summary>
			public IEntityAttributeDefinition NetworkInbound => QueuesCounters60Type.AttributesDefinition[8];
			public IEntityAttributeDefinition NetworkOutbound => QueuesCounters60Type.AttributesDefinition[9];
			/// <summary>
			/// PingTime, at index 10, is the only floating-point attribute (Single?); every other
			/// numeric counter is an integer type.
			/// </summary>
			public IEntityAttributeDefinition PingTime => QueuesCounters60Type.AttributesDefinition[10];
			public IEntityAttributeDefinition PacketLoss => QueuesCounters60Type.AttributesDefinition[11];
			public IEntityAttributeDefinition StorageFreeDisk => QueuesCounters60Type.AttributesDefinition[12];
			/// <summary>
			/// JobsQueued and PagesQueued, at indexes 13 and 14, are Int32? like the sheet counters
			/// that follow.
			/// </summary>
			public IEntityAttributeDefinition JobsQueued => QueuesCounters60Type.AttributesDefinition[13];
			public IEntityAttributeDefinition PagesQueued => QueuesCounters60Type.AttributesDefinition[14];
			/// <summary>
			/// SheetsTotal starts a block of Int32? sheet counters at indexes 15 to 29. These
			/// getters return only definitions, so nothing here checks that a total equals the sum
			/// of its parts.
			/// </summary>
			public IEntityAttributeDefinition SheetsTotal => QueuesCounters60Type.AttributesDefinition[15];
			public IEntityAttributeDefinition SheetsBlack => QueuesCounters60Type.AttributesDefinition[16];
			public IEntityAttributeDefinition SheetsColor => QueuesCounters60Type.AttributesDefinition[17];
			public IEntityAttributeDefinition SheetsDuplex => QueuesCounters60Type.AttributesDefinition[18];
			/// <summary>
			/// SheetsA4 and SheetsA3, at indexes 19 and 20, are attributes of their own, apart from
			/// the Small and Large blocks that start at index 73.
			/// </summary>
			public IEntityAttributeDefinition SheetsA4 => QueuesCounters60Type.AttributesDefinition[19];
			public IEntityAttributeDefinition SheetsA3 => QueuesCounters60Type.AttributesDefinition[20];
			public IEntityAttributeDefinition SheetsPrint => QueuesCounters60Type.AttributesDefinition[21];
			public IEntityAttributeDefinition SheetsCopy => QueuesCounters60Type.AttributesDefinition[22];
			public IEntityAttributeDefinition SheetsScan => QueuesCounters60Type.AttributesDefinition[23];
			public IEntityAttributeDefinition SheetsFax => QueuesCounters60Type.AttributesDefinition[24];
			/// <summary>
			/// SheetsBlackPrint to SheetsColorCopy, at indexes 25 to 28, split print and copy by
			/// black and colour. They are separate entries from SheetsPrint and SheetsCopy at 21
			/// and 22.
			/// </summary>
			public IEntityAttributeDefinition SheetsBlackPrint => QueuesCounters60Type.AttributesDefinition[25];
			public IEntityAttributeDefinition SheetsColorPrint => QueuesCounters60Type.AttributesDefinition[26];
			public IEntityAttributeDefinition SheetsBlackCopy => QueuesCounters60Type.AttributesDefinition[27];
			public IEntityAttributeDefinition SheetsColorCopy => QueuesCounters60Type.AttributesDefinition[28];
			public IEntityAttributeDefinition SheetsSession => QueuesCounters60Type.AttributesDefinition[29];
			/// <summary>
			/// The eight Status entries, at indexes 30 to 37, are separate Int32? attributes rather
			/// than a single enum value, so each one is stored and read on its own.
			/// </summary>
			public IEntityAttributeDefinition StatusUnreachable => QueuesCounters60Type.AttributesDefinition[30];
			public IEntityAttributeDefinition StatusError => QueuesCounters60Type.AttributesDefinition[31];
			public IEntityAttributeDefinition StatusOffline => QueuesCounters60Type.AttributesDefinition[32];
			public IEntityAttributeDefinition StatusPaused => QueuesCounters60Type.AttributesDefinition[33];
			public IEntityAttributeDefinition StatusPowerSave => QueuesCounters60Type.AttributesDefinition[34];
			public IEntityAttributeDefinition StatusReady => QueuesCounters60Type.AttributesDefinition[35];
			public IEntityAttributeDefinition StatusWarmingUp => QueuesCounters60Type.AttributesDefinition[36];
			public IEntityAttributeDefinition StatusProcessing => QueuesCounters60Type.AttributesDefinition[37];
			/// <summary>
			/// The Level entries from index 38 to 58 cover toner, drum, fuser, transfer, waste,
			/// staples, input trays and output bins. All are Int32? with properties value 9, and
			/// nothing in this table bounds their range.
			/// </summary>
			public IEntityAttributeDefinition LevelTonerBlack => QueuesCounters60Type.AttributesDefinition[38];
			public IEntityAttributeDefinition LevelTonerCyan => QueuesCounters60Type.AttributesDefinition[39];
			public IEntityAttributeDefinition LevelTonerMagenta => QueuesCounters60Type.AttributesDefinition[40];
			public IEntityAttributeDefinition LevelTonerYellow => QueuesCounters60Type.AttributesDefinition[41];
			public IEntityAttributeDefinition LevelDrumBlack => QueuesCounters60Type.AttributesDefinition[42];
			public IEntityAttributeDefinition LevelDrumCyan => QueuesCounters60Type.AttributesDefinition[43];
			public IEntityAttributeDefinition LevelDrumMagenta => QueuesCounters60Type.AttributesDefinition[44];
			public IEntityAttributeDefinition LevelDrumYellow => QueuesCounters60Type.AttributesDefinition[45];
			public IEntityAttributeDefinition LevelFuser => QueuesCounters60Type.AttributesDefinition[46];
			public IEntityAttributeDefinition LevelTransfer => QueuesCounters60Type.AttributesDefinition[47];
			public IEntityAttributeDefinition LevelWaste => QueuesCounters60Type.AttributesDefinition[48];
			public IEntityAttributeDefinition LevelStaples => QueuesCounters60Type.AttributesDefinition[49];
			public IEntityAttributeDefinition LevelInputTray1 => QueuesCounters60Type.AttributesDefinition[50];
			public IEntityAttributeDefinition LevelInputTray2 => QueuesCounters60Type.AttributesDefinition[51];
			public IEntityAttributeDefinition LevelInputTray3 => QueuesCounters60Type.AttributesDefinition[52];
			public IEntityAttributeDefinition LevelInputTray4 => QueuesCounters60Type.AttributesDefinition[53];
			public IEntityAttributeDefinition LevelInputManual => QueuesCounters60Type.AttributesDefinition[54];
			public IEntityAttributeDefinition LevelInputOther => QueuesCounters60Type.AttributesDefinition[55];
			public IEntityAttributeDefinition LevelOutputBin1 => QueuesCounters60Type.AttributesDefinition[56];
			public IEntityAttributeDefinition LevelOutputBin2 => QueuesCounters60Type.AttributesDefinition[57];
			public IEntityAttributeDefinition LevelOutputOther => QueuesCounters60Type.AttributesDefinition[58];
			/// <summary>
			/// CoverageAverage and the four per-colour coverage entries, at indexes 59 to 63, are
			/// Int32?. The average is a stored attribute of its own and is not computed from the
			/// other four here.
			/// </summary>
			public IEntityAttributeDefinition CoverageAverage => QueuesCounters60Type.AttributesDefinition[59];
			public IEntityAttributeDefinition CoverageBlack => QueuesCounters60Type.AttributesDefinition[60];
			public IEntityAttributeDefinition CoverageCyan => QueuesCounters60Type.AttributesDefinition[61];
			public IEntityAttributeDefinition CoverageMagenta => QueuesCounters60Type.AttributesDefinition[62];
			public IEntityAttributeDefinition CoverageYellow => QueuesCounters60Type.AttributesDefinition[63];
			/// <summary>
			/// MovedFlag, at index 64, is declared as Int32? and not as a Boolean, so it is read
			/// and written as a nullable integer.
			/// </summary>
			public IEntityAttributeDefinition MovedFlag => QueuesCounters60Type.AttributesDefinition[64];
			/// <summary>
			/// IPAddress, at index 65, is a string with properties value 17 and last argument 128.
			/// It is the only entry that uses either of those values.
			/// </summary>
			public IEntityAttributeDefinition IPAddress => QueuesCounters60Type.AttributesDefinition[65];
			/// <summary>
			/// Indexes 66 to 70 go back to Int32? counters after IPAddress. Numeric and string
			/// attributes are interleaved, so a loop over the array cannot infer an entry's type
			/// from a range of positions.
			/// </summary>
			public IEntityAttributeDefinition SheetsColorLow => QueuesCounters60Type.AttributesDefinition[66];
			public IEntityAttributeDefinition SheetsColorMedium => QueuesCounters60Type.AttributesDefinition[67];
			public IEntityAttributeDefinition SheetsColorHigh => QueuesCounters60Type.AttributesDefinition[68];
			public IEntityAttributeDefinition SheetsExtra1 => QueuesCounters60Type.AttributesDefinition[69];
			public IEntityAttributeDefinition SheetsExtra2 => QueuesCounters60Type.AttributesDefinition[70];
			/// <summary>
			/// Serial and MacAddress, at indexes 71 and 72, are strings with properties value 1.
			/// This differs from the value 16 used by the identifier strings at indexes 3 to 5.
			/// </summary>
			public IEntityAttributeDefinition Serial => QueuesCounters60Type.AttributesDefinition[71];
			public IEntityAttributeDefinition MacAddress => QueuesCounters60Type.AttributesDefinition[72];
			/// <summary>
			/// The Small block (indexes 73 to 81) and the Large block (82 to 90) mirror each other
			/// entry for entry: total, total black and total colour, then print, copy and fax-in,
			/// each split by black and colour. For example, SheetsSmallCopyColor is at 79 and
			/// SheetsLargeCopyColor is at 79 + 9 = 88.
			/// </summary>
			public IEntityAttributeDefinition SheetsSmallTotal => QueuesCounters60Type.AttributesDefinition[73];
			public IEntityAttributeDefinition SheetsSmallTotalBlack => QueuesCounters60Type.AttributesDefinition[74];
			public IEntityAttributeDefinition SheetsSmallTotalColor => QueuesCounters60Type.AttributesDefinition[75];
			public IEntityAttributeDefinition SheetsSmallPrintBlack => QueuesCounters60Type.AttributesDefinition[76];
			public IEntityAttributeDefinition SheetsSmallPrintColor => QueuesCounters60Type.AttributesDefinition[77];
			public IEntityAttributeDefinition SheetsSmallCopyBlack => QueuesCounters60Type.AttributesDefinition[78];
			public IEntityAttributeDefinition SheetsSmallCopyColor => QueuesCounters60Type.AttributesDefinition[79];
			public IEntityAttributeDefinition SheetsSmallFaxInBlack => QueuesCounters60Type.AttributesDefinition[80];
			public IEntityAttributeDefinition SheetsSmallFaxInColor => QueuesCounters60Type.AttributesDefinition[81];
			public IEntityAttributeDefinition SheetsLargeTotal => QueuesCounters60Type.AttributesDefinition[82];
			public IEntityAttributeDefinition SheetsLargeTotalBlack => QueuesCounters60Type.AttributesDefinition[83];
			public IEntityAttributeDefinition SheetsLargeTotalColor => QueuesCounters60Type.AttributesDefinition[84];
			public IEntityAttributeDefinition SheetsLargePrintBlack => QueuesCounters60Type.AttributesDefinition[85];
			public IEntityAttributeDefinition SheetsLargePrintColor => QueuesCounters60Type.AttributesDefinition[86];
			public IEntityAttributeDefinition SheetsLargeCopyBlack => QueuesCounters60Type.AttributesDefinition[87];
			public IEntityAttributeDefinition SheetsLargeCopyColor => QueuesCounters60Type.AttributesDefinition[88];
			public IEntityAttributeDefinition SheetsLargeFaxInBlack => QueuesCounters60Type.AttributesDefinition[89];
			/// <summary>
			/// Reads index 90, the last slot of the 91-element array. Any getter given an index
			/// above 90 would throw IndexOutOfRangeException only when it is called, not when the
			/// class loads.
			/// </summary>
			public IEntityAttributeDefinition SheetsLargeFaxInColor => QueuesCounters60Type.AttributesDefinition[90];
			/// <summary>
			/// The shared instance returned by the Attributes property. Its class has no fields, so
			/// creating it does not touch AttributesDefinition.
			/// </summary>
			public static readonly AttributeNames Instance = new AttributeNames();
		}

		/// <summary>
		/// Returns the shared RelationshipNames object, in the same way that Attributes returns
		/// AttributeNames.
		/// </summary>
		public QueuesCounters60Type.RelationshipNames Relationships => QueuesCounters60Type.RelationshipNames.Instance;
		/// <summary>
		/// Has no members because this entity type defines no relationships, which matches the
		/// empty RelationshipsDefinition array.
		/// </summary>
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}

		/// <summary>
		/// The AttributeNames getters index this array by position, and the first constructor
		/// argument of each entry repeats that position, from 0 to 90. Inserting or reordering
		/// entries without updating both would make getters return the wrong definition. The
		/// generic argument gives each attribute's value type, and the name string matches its
		/// getter's name.
		/// </summary>
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			new EntityAttribute<System.DateTime>(0, "Date", (EntityAttributeProperties)10, 8),
			new EntityAttribute<System.Int32>(1, "Timeslot", (EntityAttributeProperties)10, 4),
			new EntityAttribute<System.Int32>(2, "Level", (EntityAttributeProperties)10, 4),
			new EntityAttribute<string>(3, "ServerId", (EntityAttributeProperties)16, 64),
			new EntityAttribute<string>(4, "QueueId", (EntityAttributeProperties)16, 64),
			new EntityAttribute<string>(5, "GroupId", (EntityAttributeProperties)16, 64),
			new EntityAttribute<System.Boolean>(6, "HasSnmp", (EntityAttributeProperties)8, 1),
			new EntityAttribute<System.Int32?>(7, "Uptime", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int64?>(8, "NetworkInbound", (EntityAttributeProperties)9, 8),
			new EntityAttribute<System.Int64?>(9, "NetworkOutbound", (EntityAttributeProperties)9, 8),
			new EntityAttribute<System.Single?>(10, "PingTime", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(11, "PacketLoss", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int64?>(12, "StorageFreeDisk", (EntityAttributeProperties)9, 8),
			new EntityAttribute<System.Int32?>(13, "JobsQueued", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(14, "PagesQueued", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(15, "SheetsTotal", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(16, "SheetsBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(17, "SheetsColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(18, "SheetsDuplex", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(19, "SheetsA4", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(20, "SheetsA3", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(21, "SheetsPrint", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(22, "SheetsCopy", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(23, "SheetsScan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(24, "SheetsFax", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(25, "SheetsBlackPrint", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(26, "SheetsColorPrint", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(27, "SheetsBlackCopy", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(28, "SheetsColorCopy", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(29, "SheetsSession", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(30, "StatusUnreachable", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(31, "StatusError", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(32, "StatusOffline", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(33, "StatusPaused", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(34, "StatusPowerSave", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(35, "StatusReady", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(36, "StatusWarmingUp", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(37, "StatusProcessing", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(38, "LevelTonerBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(39, "LevelTonerCyan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(40, "LevelTonerMagenta", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(41, "LevelTonerYellow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(42, "LevelDrumBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(43, "LevelDrumCyan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(44, "LevelDrumMagenta", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(45, "LevelDrumYellow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(46, "LevelFuser", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(47, "LevelTransfer", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(48, "LevelWaste", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(49, "LevelStaples", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(50, "LevelInputTray1", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(51, "LevelInputTray2", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(52, "LevelInputTray3", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(53, "LevelInputTray4", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(54, "LevelInputManual", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(55, "LevelInputOther", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(56, "LevelOutputBin1", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(57, "LevelOutputBin2", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(58, "LevelOutputOther", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(59, "CoverageAverage", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(60, "CoverageBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(61, "CoverageCyan", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(62, "CoverageMagenta", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(63, "CoverageYellow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(64, "MovedFlag", (EntityAttributeProperties)9, 4),
			new EntityAttribute<string>(65, "IPAddress", (EntityAttributeProperties)17, 128),
			new EntityAttribute<System.Int32?>(66, "SheetsColorLow", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(67, "SheetsColorMedium", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(68, "SheetsColorHigh", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(69, "SheetsExtra1", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(70, "SheetsExtra2", (EntityAttributeProperties)9, 4),
			new EntityAttribute<string>(71, "Serial", (EntityAttributeProperties)1, 64),
			new EntityAttribute<string>(72, "MacAddress", (EntityAttributeProperties)1, 64),
			new EntityAttribute<System.Int32?>(73, "SheetsSmallTotal", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(74, "SheetsSmallTotalBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(75, "SheetsSmallTotalColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(76, "SheetsSmallPrintBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(77, "SheetsSmallPrintColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(78, "SheetsSmallCopyBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(79, "SheetsSmallCopyColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(80, "SheetsSmallFaxInBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(81, "SheetsSmallFaxInColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(82, "SheetsLargeTotal", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(83, "SheetsLargeTotalBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(84, "SheetsLargeTotalColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(85, "SheetsLargePrintBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(86, "SheetsLargePrintColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(87, "SheetsLargeCopyBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(88, "SheetsLargeCopyColor", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(89, "SheetsLargeFaxInBlack", (EntityAttributeProperties)9, 4),
			new EntityAttribute<System.Int32?>(90, "SheetsLargeFaxInColor", (EntityAttributeProperties)9, 4),
		};

		/// <summary>
		/// An empty array rather than null, so the base constructor receives a zero-length
		/// relationship list.
		/// </summary>
		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[0];

		/// <summary>
		/// Static initializers run in textual order. Moving this line above AttributesDefinition or
		/// RelationshipsDefinition would pass null arrays to the base constructor.
		/// </summary>
		public static readonly QueuesCounters60Type Instance = new QueuesCounters60Type();
	}

	#endregion


}

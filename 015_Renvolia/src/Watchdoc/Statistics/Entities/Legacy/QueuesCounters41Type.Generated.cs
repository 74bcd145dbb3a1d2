namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueuesCounters41Type : Renvolia.Data.Entities.EntityType<QueueCounter41Entity>
	{
		#region Private Members...

		private QueuesCounters41Type()
			: base("QueueCounters", "QueueCounter", AttributesDefinition, RelationshipsDefinition)
		{ }

		internal static readonly Renvolia.Data.Entities.IEntityAttributeDefinition[] AttributesDefinition = new Renvolia.Data.Entities.IEntityAttributeDefinition[]
		{
			new Renvolia.Data.Entities.EntityAttribute<System.DateTime>
			(
				/* Index:        */ 0,
				/* Name:         */ "Date",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)10,
				/* Size:         */ 8
			),
			new Renvolia.Data.Entities.EntityAttribute<long>
			(
				/* Index:        */ 1,
				/* Name:         */ "Timeslot",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)10,
				/* Size:         */ 8
			),
			new Renvolia.Data.Entities.EntityAttribute<int>
			(
				/* Index:        */ 2,
				/* Name:         */ "Level",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)10,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<string>
			(
				/* Index:        */ 3,
				/* Name:         */ "ServerId",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)16,
				/* Size:         */ 64
			),
			new Renvolia.Data.Entities.EntityAttribute<string>
			(
				/* Index:        */ 4,
				/* Name:         */ "QueueId",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)16,
				/* Size:         */ 64
			),
			new Renvolia.Data.Entities.EntityAttribute<string>
			(
				/* Index:        */ 5,
				/* Name:         */ "GroupId",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)16,
				/* Size:         */ 64
			),
			new Renvolia.Data.Entities.EntityAttribute<bool>
			(
				/* Index:        */ 6,
				/* Name:         */ "HasSnmp",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)8,
				/* Size:         */ 1
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 7,
				/* Name:         */ "Uptime",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<long?>
			(
				/* Index:        */ 8,
				/* Name:         */ "NetworkInbound",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 8
			),
			new Renvolia.Data.Entities.EntityAttribute<long?>
			(
				/* Index:        */ 9,
				/* Name:         */ "NetworkOutbound",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 8
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 10,
				/* Name:         */ "PingTime",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 11,
				/* Name:         */ "PacketLoss",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<long?>
			(
				/* Index:        */ 12,
				/* Name:         */ "StorageFreeDisk",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 8
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 13,
				/* Name:         */ "JobsQueued",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 14,
				/* Name:         */ "PagesQueued",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 15,
				/* Name:         */ "SheetsTotal",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 16,
				/* Name:         */ "SheetsBlack",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 17,
				/* Name:         */ "SheetsColor",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 18,
				/* Name:         */ "SheetsDuplex",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 19,
				/* Name:         */ "SheetsA4",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 20,
				/* Name:         */ "SheetsA3",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 21,
				/* Name:         */ "SheetsPrint",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 22,
				/* Name:         */ "SheetsCopy",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 23,
				/* Name:         */ "SheetsScan",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 24,
				/* Name:         */ "SheetsFax",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 25,
				/* Name:         */ "SheetsBlackPrint",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 26,
				/* Name:         */ "SheetsColorPrint",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 27,
				/* Name:         */ "SheetsBlackCopy",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 28,
				/* Name:         */ "SheetsColorCopy",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 29,
				/* Name:         */ "SheetsSession",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 30,
				/* Name:         */ "StatusUnreachable",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 31,
				/* Name:         */ "StatusError",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 32,
				/* Name:         */ "StatusOffline",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 33,
				/* Name:         */ "StatusPaused",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 34,
				/* Name:         */ "StatusPowerSave",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 35,
				/* Name:         */ "StatusReady",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 36,
				/* Name:         */ "StatusWarmingUp",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 37,
				/* Name:         */ "StatusProcessing",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 38,
				/* Name:         */ "LevelTonerBlack",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 39,
				/* Name:         */ "LevelTonerCyan",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 40,
				/* Name:         */ "LevelTonerMagenta",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 41,
				/* Name:         */ "LevelTonerYellow",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 42,
				/* Name:         */ "LevelDrumBlack",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 43,
				/* Name:         */ "LevelDrumCyan",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 44,
				/* Name:         */ "LevelDrumMagenta",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 45,
				/* Name:         */ "LevelDrumYellow",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 46,
				/* Name:         */ "LevelFuser",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 47,
				/* Name:         */ "LevelTransfer",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 48,
				/* Name:         */ "LevelWaste",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 49,
				/* Name:         */ "LevelStaples",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 50,
				/* Name:         */ "LevelInputTray1",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 51,
				/* Name:         */ "LevelInputTray2",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 52,
				/* Name:         */ "LevelInputTray3",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 53,
				/* Name:         */ "LevelInputTray4",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 54,
				/* Name:         */ "LevelInputManual",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 55,
				/* Name:         */ "LevelInputOther",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 56,
				/* Name:         */ "LevelOutputBin1",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 57,
				/* Name:         */ "LevelOutputBin2",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 58,
				/* Name:         */ "LevelOutputOther",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 59,
				/* Name:         */ "CoverageAverage",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 60,
				/* Name:         */ "CoverageBlack",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 61,
				/* Name:         */ "CoverageCyan",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 62,
				/* Name:         */ "CoverageMagenta",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			),
			new Renvolia.Data.Entities.EntityAttribute<int?>
			(
				/* Index:        */ 63,
				/* Name:         */ "CoverageYellow",
				/* Properties:   */ (Renvolia.Data.Entities.EntityAttributeProperties)9,
				/* Size:         */ 4
			)
		};

		internal static readonly Renvolia.Data.Entities.IEntityRelationship[] RelationshipsDefinition = new Renvolia.Data.Entities.IEntityRelationship[]
		{};
		#endregion // Private Members...

		#region Public Members...

		public static readonly QueuesCounters41Type Instance = new QueuesCounters41Type();

		public AttributeNames Attributes
		{
			get { return AttributeNames.Instance; }
		}
		public RelationshipNames Relationships
		{
			get { return RelationshipNames.Instance; }
		}
		public sealed class AttributeNames
		{
			public Renvolia.Data.Entities.IEntityAttributeDefinition Date { get { return QueuesCounters41Type.AttributesDefinition[0]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Timeslot { get { return QueuesCounters41Type.AttributesDefinition[1]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Level { get { return QueuesCounters41Type.AttributesDefinition[2]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition ServerId { get { return QueuesCounters41Type.AttributesDefinition[3]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition QueueId { get { return QueuesCounters41Type.AttributesDefinition[4]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition GroupId { get { return QueuesCounters41Type.AttributesDefinition[5]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition HasSnmp { get { return QueuesCounters41Type.AttributesDefinition[6]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition Uptime { get { return QueuesCounters41Type.AttributesDefinition[7]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition NetworkInbound { get { return QueuesCounters41Type.AttributesDefinition[8]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition NetworkOutbound { get { return QueuesCounters41Type.AttributesDefinition[9]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition PingTime { get { return QueuesCounters41Type.AttributesDefinition[10]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition PacketLoss { get { return QueuesCounters41Type.AttributesDefinition[11]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StorageFreeDisk { get { return QueuesCounters41Type.AttributesDefinition[12]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition JobsQueued { get { return QueuesCounters41Type.AttributesDefinition[13]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition PagesQueued { get { return QueuesCounters41Type.AttributesDefinition[14]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsTotal { get { return QueuesCounters41Type.AttributesDefinition[15]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsBlack { get { return QueuesCounters41Type.AttributesDefinition[16]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsColor { get { return QueuesCounters41Type.AttributesDefinition[17]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsDuplex { get { return QueuesCounters41Type.AttributesDefinition[18]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsA4 { get { return QueuesCounters41Type.AttributesDefinition[19]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsA3 { get { return QueuesCounters41Type.AttributesDefinition[20]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsPrint { get { return QueuesCounters41Type.AttributesDefinition[21]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsCopy { get { return QueuesCounters41Type.AttributesDefinition[22]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsScan { get { return QueuesCounters41Type.AttributesDefinition[23]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsFax { get { return QueuesCounters41Type.AttributesDefinition[24]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsBlackPrint { get { return QueuesCounters41Type.AttributesDefinition[25]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsColorPrint { get { return QueuesCounters41Type.AttributesDefinition[26]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsBlackCopy { get { return QueuesCounters41Type.AttributesDefinition[27]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsColorCopy { get { return QueuesCounters41Type.AttributesDefinition[28]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition SheetsSession { get { return QueuesCounters41Type.AttributesDefinition[29]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusUnreachable { get { return QueuesCounters41Type.AttributesDefinition[30]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusError { get { return QueuesCounters41Type.AttributesDefinition[31]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusOffline { get { return QueuesCounters41Type.AttributesDefinition[32]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusPaused { get { return QueuesCounters41Type.AttributesDefinition[33]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusPowerSave { get { return QueuesCounters41Type.AttributesDefinition[34]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusReady { get { return QueuesCounters41Type.AttributesDefinition[35]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusWarmingUp { get { return QueuesCounters41Type.AttributesDefinition[36]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition StatusProcessing { get { return QueuesCounters41Type.AttributesDefinition[37]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelTonerBlack { get { return QueuesCounters41Type.AttributesDefinition[38]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelTonerCyan { get { return QueuesCounters41Type.AttributesDefinition[39]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelTonerMagenta { get { return QueuesCounters41Type.AttributesDefinition[40]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelTonerYellow { get { return QueuesCounters41Type.AttributesDefinition[41]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelDrumBlack { get { return QueuesCounters41Type.AttributesDefinition[42]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelDrumCyan { get { return QueuesCounters41Type.AttributesDefinition[43]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelDrumMagenta { get { return QueuesCounters41Type.AttributesDefinition[44]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelDrumYellow { get { return QueuesCounters41Type.AttributesDefinition[45]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelFuser { get { return QueuesCounters41Type.AttributesDefinition[46]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelTransfer { get { return QueuesCounters41Type.AttributesDefinition[47]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelWaste { get { return QueuesCounters41Type.AttributesDefinition[48]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelStaples { get { return QueuesCounters41Type.AttributesDefinition[49]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelInputTray1 { get { return QueuesCounters41Type.AttributesDefinition[50]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelInputTray2 { get { return QueuesCounters41Type.AttributesDefinition[51]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelInputTray3 { get { return QueuesCounters41Type.AttributesDefinition[52]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelInputTray4 { get { return QueuesCounters41Type.AttributesDefinition[53]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelInputManual { get { return QueuesCounters41Type.AttributesDefinition[54]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelInputOther { get { return QueuesCounters41Type.AttributesDefinition[55]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelOutputBin1 { get { return QueuesCounters41Type.AttributesDefinition[56]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelOutputBin2 { get { return QueuesCounters41Type.AttributesDefinition[57]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition LevelOutputOther { get { return QueuesCounters41Type.AttributesDefinition[58]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CoverageAverage { get { return QueuesCounters41Type.AttributesDefinition[59]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CoverageBlack { get { return QueuesCounters41Type.AttributesDefinition[60]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CoverageCyan { get { return QueuesCounters41Type.AttributesDefinition[61]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CoverageMagenta { get { return QueuesCounters41Type.AttributesDefinition[62]; } }
			public Renvolia.Data.Entities.IEntityAttributeDefinition CoverageYellow { get { return QueuesCounters41Type.AttributesDefinition[63]; } }

			public static readonly AttributeNames Instance = new AttributeNames();
		
		}
		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		
		}
		#endregion // Public Members...
	}
}

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Common;

	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	#region

	/// <summary>Table for storing entities of type QueueCounter</summary>
	[Serializable, GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("queuescounters", Version = 10, FieldPrefix = "cnt", SerializedSchema = @"@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|cntQUEUE|cntQGROUP|?cntSNMP|#cntUPTIME|#cntNETWORKINBOUND|#cntNETWORKOUTBOUND|#cntPINGTIME|#cntPACKETLOSS|#cntSTORAGEFREE|#cntJOBSQUEUED|#cntPAGESQUEUED|#cntSHEETSTOTAL|#cntSHEETSBLACK|#cntSHEETSCOLOR|#cntSHEETSDUPLEX|#cntSHEETSA4|#cntSHEETSA3|#cntSHEETSPRINT|#cntSHEETSCOPY|#cntSHEETSSCAN|#cntSHEETSFAX|#cntSHEETSBLACKPRINT|#cntSHEETSCOLORPRINT|#cntSHEETSBLACKCOPY|#cntSHEETSCOLORCOPY|#cntSHEETSSESSION|#dltSTATUSUNREACHABLE|#dltSTATUSERROR|#dltSTATUSOFFLINE|#dltSTATUSPAUSED|#dltSTATUSPOWERSAVE|#dltSTATUSREADY|#dltSTATUSWARMINGUP|#dltSTATUSPROCESSING|#cntINKTONERBLACK|#cntINKTONERCYAN|#cntINKTONERMAGENTA|#cntINKTONERYELLOW|#cntINKDRUMBLACK|#cntINKDRUMCYAN|#cntINKDRUMMAGENTA|#cntINKDRUMYELLOW|#cntINKFUSER|#cntINKTRANSFER|#cntINKWASTE|#cntINKSTAPLES|#cntINPUTTRAY1|#cntINPUTTRAY2|#cntINPUTTRAY3|#cntINPUTTRAY4|#cntINPUTMANUAL|#cntINPUTOTHER|#cntOUTPUTBIN1|#cntOUTPUTBIN2|#cntOUTPUTOTHER|#cntCOVERAGEAVG|#cntCOVERAGEBLACK|#cntCOVERAGECYAN|#cntCOVERAGEMANGETA|#cntCOVERAGEYELLOW")]
	public sealed class QueuesCounters41Table : EntityStore<QueueCounter41Entity>
	{

		public QueuesCounters41Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal QueuesCounters41Table(QueuesCounters41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, QueueCounter41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateSelectQuery("*", this);

			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
					
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, QueueCounter41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 64;

			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Timeslot);
			query.AddValue(entity.Level);

			query.AddValueAscii(entity.ServerId, 64);

			query.AddValueAscii(entity.QueueId, 64);

			query.AddValueAscii(entity.GroupId, 64);

			query.AddValue(entity.HasSnmp);

			query.AddValue(entity.Uptime);

			query.AddValue(entity.NetworkInbound);

			query.AddValue(entity.NetworkOutbound);

			query.AddValue(entity.PingTime);

			query.AddValue(entity.PacketLoss);

			query.AddValue(entity.StorageFreeDisk);

			query.AddValue(entity.JobsQueued);

			query.AddValue(entity.PagesQueued);

			query.AddValue(entity.SheetsTotal);

			query.AddValue(entity.SheetsBlack);

			query.AddValue(entity.SheetsColor);

			query.AddValue(entity.SheetsDuplex);

			query.AddValue(entity.SheetsA4);

			query.AddValue(entity.SheetsA3);

			query.AddValue(entity.SheetsPrint);

			query.AddValue(entity.SheetsCopy);

			query.AddValue(entity.SheetsScan);

			query.AddValue(entity.SheetsFax);

			query.AddValue(entity.SheetsBlackPrint);

			query.AddValue(entity.SheetsColorPrint);

			query.AddValue(entity.SheetsBlackCopy);

			query.AddValue(entity.SheetsColorCopy);

			query.AddValue(entity.SheetsSession);

			query.AddValue(entity.StatusUnreachable);

			query.AddValue(entity.StatusError);

			query.AddValue(entity.StatusOffline);

			query.AddValue(entity.StatusPaused);

			query.AddValue(entity.StatusPowerSave);

			query.AddValue(entity.StatusReady);

			query.AddValue(entity.StatusWarmingUp);

			query.AddValue(entity.StatusProcessing);

			query.AddValue(entity.LevelTonerBlack);

			query.AddValue(entity.LevelTonerCyan);

			query.AddValue(entity.LevelTonerMagenta);

			query.AddValue(entity.LevelTonerYellow);

			query.AddValue(entity.LevelDrumBlack);

			query.AddValue(entity.LevelDrumCyan);

			query.AddValue(entity.LevelDrumMagenta);

			query.AddValue(entity.LevelDrumYellow);

			query.AddValue(entity.LevelFuser);

			query.AddValue(entity.LevelTransfer);

			query.AddValue(entity.LevelWaste);

			query.AddValue(entity.LevelStaples);

			query.AddValue(entity.LevelInputTray1);

			query.AddValue(entity.LevelInputTray2);

			query.AddValue(entity.LevelInputTray3);

			query.AddValue(entity.LevelInputTray4);

			query.AddValue(entity.LevelInputManual);

			query.AddValue(entity.LevelInputOther);

			query.AddValue(entity.LevelOutputBin1);

			query.AddValue(entity.LevelOutputBin2);

			query.AddValue(entity.LevelOutputOther);

			query.AddValue(entity.CoverageAverage);

			query.AddValue(entity.CoverageBlack);

			query.AddValue(entity.CoverageCyan);

			query.AddValue(entity.CoverageMagenta);

			query.AddValue(entity.CoverageYellow);

			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, QueueCounter41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateDeleteQuery(this);

			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);

			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, QueueCounter41Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, QueueCounter41Entity entity, QueueCounter41Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, QueueCounter41Entity entity, QueueCounter41Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);

			bool all = (before == null);
			query.ValuesCountHint = all ? 64 : 16;

			if ((all || entity.ServerId != before.ServerId))
			{
				query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			}

			if ((all || entity.QueueId != before.QueueId))
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueueId, entity.QueueId, 64);
			}

			if ((all || entity.GroupId != before.GroupId))
			{
				query.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			}

			if ((all || entity.HasSnmp != before.HasSnmp))
			{
				query.AddSetValue(ColumnNameForPropertyHasSnmp, entity.HasSnmp);
			}

			if (all || entity.Uptime != before.Uptime)
			{
				query.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			}

			if (all || entity.NetworkInbound != before.NetworkInbound)
			{
				query.AddSetValue(ColumnNameForPropertyNetworkInbound, entity.NetworkInbound);
			}

			if (all || entity.NetworkOutbound != before.NetworkOutbound)
			{
				query.AddSetValue(ColumnNameForPropertyNetworkOutbound, entity.NetworkOutbound);
			}

			if (all || entity.PingTime != before.PingTime)
			{
				query.AddSetValue(ColumnNameForPropertyPingTime, entity.PingTime);
			}

			if (all || entity.PacketLoss != before.PacketLoss)
			{
				query.AddSetValue(ColumnNameForPropertyPacketLoss, entity.PacketLoss);
			}

			if (all || entity.StorageFreeDisk != before.StorageFreeDisk)
			{
				query.AddSetValue(ColumnNameForPropertyStorageFreeDisk, entity.StorageFreeDisk);
			}

			if (all || entity.JobsQueued != before.JobsQueued)
			{
				query.AddSetValue(ColumnNameForPropertyJobsQueued, entity.JobsQueued);
			}

			if (all || entity.PagesQueued != before.PagesQueued)
			{
				query.AddSetValue(ColumnNameForPropertyPagesQueued, entity.PagesQueued);
			}

			if (all || entity.SheetsTotal != before.SheetsTotal)
			{
				query.AddSetValue(ColumnNameForPropertySheetsTotal, entity.SheetsTotal);
			}

			if (all || entity.SheetsBlack != before.SheetsBlack)
			{
				query.AddSetValue(ColumnNameForPropertySheetsBlack, entity.SheetsBlack);
			}

			if (all || entity.SheetsColor != before.SheetsColor)
			{
				query.AddSetValue(ColumnNameForPropertySheetsColor, entity.SheetsColor);
			}

			if (all || entity.SheetsDuplex != before.SheetsDuplex)
			{
				query.AddSetValue(ColumnNameForPropertySheetsDuplex, entity.SheetsDuplex);
			}

			if (all || entity.SheetsA4 != before.SheetsA4)
			{
				query.AddSetValue(ColumnNameForPropertySheetsA4, entity.SheetsA4);
			}

			if (all || entity.SheetsA3 != before.SheetsA3)
			{
				query.AddSetValue(ColumnNameForPropertySheetsA3, entity.SheetsA3);
			}

			if (all || entity.SheetsPrint != before.SheetsPrint)
			{
				query.AddSetValue(ColumnNameForPropertySheetsPrint, entity.SheetsPrint);
			}

			if (all || entity.SheetsCopy != before.SheetsCopy)
			{
				query.AddSetValue(ColumnNameForPropertySheetsCopy, entity.SheetsCopy);
			}

			if (all || entity.SheetsScan != before.SheetsScan)
			{
				query.AddSetValue(ColumnNameForPropertySheetsScan, entity.SheetsScan);
			}

			if (all || entity.SheetsFax != before.SheetsFax)
			{
				query.AddSetValue(ColumnNameForPropertySheetsFax, entity.SheetsFax);
			}

			if (all || entity.SheetsBlackPrint != before.SheetsBlackPrint)
			{
				query.AddSetValue(ColumnNameForPropertySheetsBlackPrint, entity.SheetsBlackPrint);
			}

			if (all || entity.SheetsColorPrint != before.SheetsColorPrint)
			{
				query.AddSetValue(ColumnNameForPropertySheetsColorPrint, entity.SheetsColorPrint);
			}

			if (all || entity.SheetsBlackCopy != before.SheetsBlackCopy)
			{
				query.AddSetValue(ColumnNameForPropertySheetsBlackCopy, entity.SheetsBlackCopy);
			}

			if (all || entity.SheetsColorCopy != before.SheetsColorCopy)
			{
				query.AddSetValue(ColumnNameForPropertySheetsColorCopy, entity.SheetsColorCopy);
			}

			if (all || entity.SheetsSession != before.SheetsSession)
			{
				query.AddSetValue(ColumnNameForPropertySheetsSession, entity.SheetsSession);
			}

			if (all || entity.StatusUnreachable != before.StatusUnreachable)
			{
				query.AddSetValue(ColumnNameForPropertyStatusUnreachable, entity.StatusUnreachable);
			}

			if (all || entity.StatusError != before.StatusError)
			{
				query.AddSetValue(ColumnNameForPropertyStatusError, entity.StatusError);
			}

			if (all || entity.StatusOffline != before.StatusOffline)
			{
				query.AddSetValue(ColumnNameForPropertyStatusOffline, entity.StatusOffline);
			}

			if (all || entity.StatusPaused != before.StatusPaused)
			{
				query.AddSetValue(ColumnNameForPropertyStatusPaused, entity.StatusPaused);
			}

			if (all || entity.StatusPowerSave != before.StatusPowerSave)
			{
				query.AddSetValue(ColumnNameForPropertyStatusPowerSave, entity.StatusPowerSave);
			}

			if (all || entity.StatusReady != before.StatusReady)
			{
				query.AddSetValue(ColumnNameForPropertyStatusReady, entity.StatusReady);
			}

			if (all || entity.StatusWarmingUp != before.StatusWarmingUp)
			{
				query.AddSetValue(ColumnNameForPropertyStatusWarmingUp, entity.StatusWarmingUp);
			}

			if (all || entity.StatusProcessing != before.StatusProcessing)
			{
				query.AddSetValue(ColumnNameForPropertyStatusProcessing, entity.StatusProcessing);
			}

			if (all || entity.LevelTonerBlack != before.LevelTonerBlack)
			{
				query.AddSetValue(ColumnNameForPropertyLevelTonerBlack, entity.LevelTonerBlack);
			}

			if (all || entity.LevelTonerCyan != before.LevelTonerCyan)
			{
				query.AddSetValue(ColumnNameForPropertyLevelTonerCyan, entity.LevelTonerCyan);
			}

			if (all || entity.LevelTonerMagenta != before.LevelTonerMagenta)
			{
				query.AddSetValue(ColumnNameForPropertyLevelTonerMagenta, entity.LevelTonerMagenta);
			}

			if (all || entity.LevelTonerYellow != before.LevelTonerYellow)
			{
				query.AddSetValue(ColumnNameForPropertyLevelTonerYellow, entity.LevelTonerYellow);
			}

			if (all || entity.LevelDrumBlack != before.LevelDrumBlack)
			{
				query.AddSetValue(ColumnNameForPropertyLevelDrumBlack, entity.LevelDrumBlack);
			}

			if (all || entity.LevelDrumCyan != before.LevelDrumCyan)
			{
				query.AddSetValue(ColumnNameForPropertyLevelDrumCyan, entity.LevelDrumCyan);
			}

			if (all || entity.LevelDrumMagenta != before.LevelDrumMagenta)
			{
				query.AddSetValue(ColumnNameForPropertyLevelDrumMagenta, entity.LevelDrumMagenta);
			}

			if (all || entity.LevelDrumYellow != before.LevelDrumYellow)
			{
				query.AddSetValue(ColumnNameForPropertyLevelDrumYellow, entity.LevelDrumYellow);
			}

			if (all || entity.LevelFuser != before.LevelFuser)
			{
				query.AddSetValue(ColumnNameForPropertyLevelFuser, entity.LevelFuser);
			}

			if (all || entity.LevelTransfer != before.LevelTransfer)
			{
				query.AddSetValue(ColumnNameForPropertyLevelTransfer, entity.LevelTransfer);
			}

			if (all || entity.LevelWaste != before.LevelWaste)
			{
				query.AddSetValue(ColumnNameForPropertyLevelWaste, entity.LevelWaste);
			}

			if (all || entity.LevelStaples != before.LevelStaples)
			{
				query.AddSetValue(ColumnNameForPropertyLevelStaples, entity.LevelStaples);
			}

			if (all || entity.LevelInputTray1 != before.LevelInputTray1)
			{
				query.AddSetValue(ColumnNameForPropertyLevelInputTray1, entity.LevelInputTray1);
			}

			if (all || entity.LevelInputTray2 != before.LevelInputTray2)
			{
				query.AddSetValue(ColumnNameForPropertyLevelInputTray2, entity.LevelInputTray2);
			}

			if (all || entity.LevelInputTray3 != before.LevelInputTray3)
			{
				query.AddSetValue(ColumnNameForPropertyLevelInputTray3, entity.LevelInputTray3);
			}

			if (all || entity.LevelInputTray4 != before.LevelInputTray4)
			{
				query.AddSetValue(ColumnNameForPropertyLevelInputTray4, entity.LevelInputTray4);
			}

			if (all || entity.LevelInputManual != before.LevelInputManual)
			{
				query.AddSetValue(ColumnNameForPropertyLevelInputManual, entity.LevelInputManual);
			}

			if (all || entity.LevelInputOther != before.LevelInputOther)
			{
				query.AddSetValue(ColumnNameForPropertyLevelInputOther, entity.LevelInputOther);
			}

			if (all || entity.LevelOutputBin1 != before.LevelOutputBin1)
			{
				query.AddSetValue(ColumnNameForPropertyLevelOutputBin1, entity.LevelOutputBin1);
			}

			if (all || entity.LevelOutputBin2 != before.LevelOutputBin2)
			{
				query.AddSetValue(ColumnNameForPropertyLevelOutputBin2, entity.LevelOutputBin2);
			}

			if (all || entity.LevelOutputOther != before.LevelOutputOther)
			{
				query.AddSetValue(ColumnNameForPropertyLevelOutputOther, entity.LevelOutputOther);
			}

			if (all || entity.CoverageAverage != before.CoverageAverage)
			{
				query.AddSetValue(ColumnNameForPropertyCoverageAverage, entity.CoverageAverage);
			}

			if (all || entity.CoverageBlack != before.CoverageBlack)
			{
				query.AddSetValue(ColumnNameForPropertyCoverageBlack, entity.CoverageBlack);
			}

			if (all || entity.CoverageCyan != before.CoverageCyan)
			{
				query.AddSetValue(ColumnNameForPropertyCoverageCyan, entity.CoverageCyan);
			}

			if (all || entity.CoverageMagenta != before.CoverageMagenta)
			{
				query.AddSetValue(ColumnNameForPropertyCoverageMagenta, entity.CoverageMagenta);
			}

			if (all || entity.CoverageYellow != before.CoverageYellow)
			{
				query.AddSetValue(ColumnNameForPropertyCoverageYellow, entity.CoverageYellow);
			}

			if (!query.HasValues) return null;

			if (before != null && entity.Date != before.Date)
			{
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Date' has changed from '" + before.Date.ToString() + "' to '" + entity.Date.ToString() + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			if (before != null && entity.Timeslot != before.Timeslot)
			{
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Timeslot' has changed from '" + before.Timeslot.ToString() + "' to '" + entity.Timeslot.ToString() + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != null && entity.Level != before.Level)
			{
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Level' has changed from '" + before.Level.ToString() + "' to '" + entity.Level.ToString() + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);

			return query;
		}

		public override QueueCounter41Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static QueueCounter41Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");

			if (reader.FieldCount != 64)
			{
				throw new ArgumentException("Expecting 64 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a QueueCounter table, and that the Database version is correct", "reader");
			}

			var item = new QueueCounter41Entity();

			item.Date = reader.GetFieldDate(0);
			item.Timeslot = reader.GetFieldLong(1);
			item.Level = reader.GetFieldInt(2);
			item.ServerId = reader.GetFieldString(3);
			item.QueueId = reader.GetFieldString(4);
			item.GroupId = reader.GetFieldString(5);
			item.HasSnmp = reader.GetFieldBool(6);
			item.Uptime = reader.GetFieldIntNullable(7);
			item.NetworkInbound = reader.GetFieldLongNullable(8);
			item.NetworkOutbound = reader.GetFieldLongNullable(9);
			item.PingTime = reader.GetFieldIntNullable(10);
			item.PacketLoss = reader.GetFieldIntNullable(11);
			item.StorageFreeDisk = reader.GetFieldLongNullable(12);
			item.JobsQueued = reader.GetFieldIntNullable(13);
			item.PagesQueued = reader.GetFieldIntNullable(14);
			item.SheetsTotal = reader.GetFieldIntNullable(15);
			item.SheetsBlack = reader.GetFieldIntNullable(16);
			item.SheetsColor = reader.GetFieldIntNullable(17);
			item.SheetsDuplex = reader.GetFieldIntNullable(18);
			item.SheetsA4 = reader.GetFieldIntNullable(19);
			item.SheetsA3 = reader.GetFieldIntNullable(20);
			item.SheetsPrint = reader.GetFieldIntNullable(21);
			item.SheetsCopy = reader.GetFieldIntNullable(22);
			item.SheetsScan = reader.GetFieldIntNullable(23);
			item.SheetsFax = reader.GetFieldIntNullable(24);
			item.SheetsBlackPrint = reader.GetFieldIntNullable(25);
			item.SheetsColorPrint = reader.GetFieldIntNullable(26);
			item.SheetsBlackCopy = reader.GetFieldIntNullable(27);
			item.SheetsColorCopy = reader.GetFieldIntNullable(28);
			item.SheetsSession = reader.GetFieldIntNullable(29);
			item.StatusUnreachable = reader.GetFieldIntNullable(30);
			item.StatusError = reader.GetFieldIntNullable(31);
			item.StatusOffline = reader.GetFieldIntNullable(32);
			item.StatusPaused = reader.GetFieldIntNullable(33);
			item.StatusPowerSave = reader.GetFieldIntNullable(34);
			item.StatusReady = reader.GetFieldIntNullable(35);
			item.StatusWarmingUp = reader.GetFieldIntNullable(36);
			item.StatusProcessing = reader.GetFieldIntNullable(37);
			item.LevelTonerBlack = reader.GetFieldIntNullable(38);
			item.LevelTonerCyan = reader.GetFieldIntNullable(39);
			item.LevelTonerMagenta = reader.GetFieldIntNullable(40);
			item.LevelTonerYellow = reader.GetFieldIntNullable(41);
			item.LevelDrumBlack = reader.GetFieldIntNullable(42);
			item.LevelDrumCyan = reader.GetFieldIntNullable(43);
			item.LevelDrumMagenta = reader.GetFieldIntNullable(44);
			item.LevelDrumYellow = reader.GetFieldIntNullable(45);
			item.LevelFuser = reader.GetFieldIntNullable(46);
			item.LevelTransfer = reader.GetFieldIntNullable(47);
			item.LevelWaste = reader.GetFieldIntNullable(48);
			item.LevelStaples = reader.GetFieldIntNullable(49);
			item.LevelInputTray1 = reader.GetFieldIntNullable(50);
			item.LevelInputTray2 = reader.GetFieldIntNullable(51);
			item.LevelInputTray3 = reader.GetFieldIntNullable(52);
			item.LevelInputTray4 = reader.GetFieldIntNullable(53);
			item.LevelInputManual = reader.GetFieldIntNullable(54);
			item.LevelInputOther = reader.GetFieldIntNullable(55);
			item.LevelOutputBin1 = reader.GetFieldIntNullable(56);
			item.LevelOutputBin2 = reader.GetFieldIntNullable(57);
			item.LevelOutputOther = reader.GetFieldIntNullable(58);
			item.CoverageAverage = reader.GetFieldIntNullable(59);
			item.CoverageBlack = reader.GetFieldIntNullable(60);
			item.CoverageCyan = reader.GetFieldIntNullable(61);
			item.CoverageMagenta = reader.GetFieldIntNullable(62);
			item.CoverageYellow = reader.GetFieldIntNullable(63);
			return item;
		}

		public const string ColumnNameForPropertyDate = "cntDATE";

		public const string ColumnNameForPropertyTimeslot = "cntTIMESLOT";

		public const string ColumnNameForPropertyLevel = "cntLEVEL";

		public const string ColumnNameForPropertyServerId = "cntSERVER";

		public const string ColumnNameForPropertyQueueId = "cntQUEUE";

		public const string ColumnNameForPropertyGroupId = "cntQGROUP";

		public const string ColumnNameForPropertyHasSnmp = "cntSNMP";

		public const string ColumnNameForPropertyUptime = "cntUPTIME";

		public const string ColumnNameForPropertyNetworkInbound = "cntNETWORKINBOUND";

		public const string ColumnNameForPropertyNetworkOutbound = "cntNETWORKOUTBOUND";

		public const string ColumnNameForPropertyPingTime = "cntPINGTIME";

		public const string ColumnNameForPropertyPacketLoss = "cntPACKETLOSS";

		public const string ColumnNameForPropertyStorageFreeDisk = "cntSTORAGEFREE";

		public const string ColumnNameForPropertyJobsQueued = "cntJOBSQUEUED";

		public const string ColumnNameForPropertyPagesQueued = "cntPAGESQUEUED";

		public const string ColumnNameForPropertySheetsTotal = "cntSHEETSTOTAL";

		public const string ColumnNameForPropertySheetsBlack = "cntSHEETSBLACK";

		public const string ColumnNameForPropertySheetsColor = "cntSHEETSCOLOR";

		public const string ColumnNameForPropertySheetsDuplex = "cntSHEETSDUPLEX";

		public const string ColumnNameForPropertySheetsA4 = "cntSHEETSA4";

		public const string ColumnNameForPropertySheetsA3 = "cntSHEETSA3";

		public const string ColumnNameForPropertySheetsPrint = "cntSHEETSPRINT";

		public const string ColumnNameForPropertySheetsCopy = "cntSHEETSCOPY";

		public const string ColumnNameForPropertySheetsScan = "cntSHEETSSCAN";

		public const string ColumnNameForPropertySheetsFax = "cntSHEETSFAX";

		public const string ColumnNameForPropertySheetsBlackPrint = "cntSHEETSBLACKPRINT";

		public const string ColumnNameForPropertySheetsColorPrint = "cntSHEETSCOLORPRINT";

		public const string ColumnNameForPropertySheetsBlackCopy = "cntSHEETSBLACKCOPY";

		public const string ColumnNameForPropertySheetsColorCopy = "cntSHEETSCOLORCOPY";

		public const string ColumnNameForPropertySheetsSession = "cntSHEETSSESSION";

		public const string ColumnNameForPropertyStatusUnreachable = "dltSTATUSUNREACHABLE";

		public const string ColumnNameForPropertyStatusError = "dltSTATUSERROR";

		public const string ColumnNameForPropertyStatusOffline = "dltSTATUSOFFLINE";

		public const string ColumnNameForPropertyStatusPaused = "dltSTATUSPAUSED";

		public const string ColumnNameForPropertyStatusPowerSave = "dltSTATUSPOWERSAVE";

		public const string ColumnNameForPropertyStatusReady = "dltSTATUSREADY";

		public const string ColumnNameForPropertyStatusWarmingUp = "dltSTATUSWARMINGUP";

		public const string ColumnNameForPropertyStatusProcessing = "dltSTATUSPROCESSING";

		public const string ColumnNameForPropertyLevelTonerBlack = "cntINKTONERBLACK";

		public const string ColumnNameForPropertyLevelTonerCyan = "cntINKTONERCYAN";

		public const string ColumnNameForPropertyLevelTonerMagenta = "cntINKTONERMAGENTA";

		public const string ColumnNameForPropertyLevelTonerYellow = "cntINKTONERYELLOW";

		public const string ColumnNameForPropertyLevelDrumBlack = "cntINKDRUMBLACK";

		public const string ColumnNameForPropertyLevelDrumCyan = "cntINKDRUMCYAN";

		public const string ColumnNameForPropertyLevelDrumMagenta = "cntINKDRUMMAGENTA";

		public const string ColumnNameForPropertyLevelDrumYellow = "cntINKDRUMYELLOW";

		public const string ColumnNameForPropertyLevelFuser = "cntINKFUSER";

		public const string ColumnNameForPropertyLevelTransfer = "cntINKTRANSFER";

		public const string ColumnNameForPropertyLevelWaste = "cntINKWASTE";

		public const string ColumnNameForPropertyLevelStaples = "cntINKSTAPLES";

		public const string ColumnNameForPropertyLevelInputTray1 = "cntINPUTTRAY1";

		public const string ColumnNameForPropertyLevelInputTray2 = "cntINPUTTRAY2";

		public const string ColumnNameForPropertyLevelInputTray3 = "cntINPUTTRAY3";

		public const string ColumnNameForPropertyLevelInputTray4 = "cntINPUTTRAY4";

		public const string ColumnNameForPropertyLevelInputManual = "cntINPUTMANUAL";

		public const string ColumnNameForPropertyLevelInputOther = "cntINPUTOTHER";

		public const string ColumnNameForPropertyLevelOutputBin1 = "cntOUTPUTBIN1";

		public const string ColumnNameForPropertyLevelOutputBin2 = "cntOUTPUTBIN2";

		public const string ColumnNameForPropertyLevelOutputOther = "cntOUTPUTOTHER";

		public const string ColumnNameForPropertyCoverageAverage = "cntCOVERAGEAVG";

		public const string ColumnNameForPropertyCoverageBlack = "cntCOVERAGEBLACK";

		public const string ColumnNameForPropertyCoverageCyan = "cntCOVERAGECYAN";

		public const string ColumnNameForPropertyCoverageMagenta = "cntCOVERAGEMANGETA";

		public const string ColumnNameForPropertyCoverageYellow = "cntCOVERAGEYELLOW";

		/// <summary>List of all the columns in entity QueueCounter</summary>
		public static readonly string[] Columns = new string[] { "cntDATE", "cntTIMESLOT", "cntLEVEL", "cntSERVER", "cntQUEUE", "cntQGROUP", "cntSNMP", "cntUPTIME", "cntNETWORKINBOUND", "cntNETWORKOUTBOUND", "cntPINGTIME", "cntPACKETLOSS", "cntSTORAGEFREE", "cntJOBSQUEUED", "cntPAGESQUEUED", "cntSHEETSTOTAL", "cntSHEETSBLACK", "cntSHEETSCOLOR", "cntSHEETSDUPLEX", "cntSHEETSA4", "cntSHEETSA3", "cntSHEETSPRINT", "cntSHEETSCOPY", "cntSHEETSSCAN", "cntSHEETSFAX", "cntSHEETSBLACKPRINT", "cntSHEETSCOLORPRINT", "cntSHEETSBLACKCOPY", "cntSHEETSCOLORCOPY", "cntSHEETSSESSION", "dltSTATUSUNREACHABLE", "dltSTATUSERROR", "dltSTATUSOFFLINE", "dltSTATUSPAUSED", "dltSTATUSPOWERSAVE", "dltSTATUSREADY", "dltSTATUSWARMINGUP", "dltSTATUSPROCESSING", "cntINKTONERBLACK", "cntINKTONERCYAN", "cntINKTONERMAGENTA", "cntINKTONERYELLOW", "cntINKDRUMBLACK", "cntINKDRUMCYAN", "cntINKDRUMMAGENTA", "cntINKDRUMYELLOW", "cntINKFUSER", "cntINKTRANSFER", "cntINKWASTE", "cntINKSTAPLES", "cntINPUTTRAY1", "cntINPUTTRAY2", "cntINPUTTRAY3", "cntINPUTTRAY4", "cntINPUTMANUAL", "cntINPUTOTHER", "cntOUTPUTBIN1", "cntOUTPUTBIN2", "cntOUTPUTOTHER", "cntCOVERAGEAVG", "cntCOVERAGEBLACK", "cntCOVERAGECYAN", "cntCOVERAGEMANGETA", "cntCOVERAGEYELLOW" };

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			switch (columnName)
			{
				case ColumnNameForPropertyDate: return 0;
				case ColumnNameForPropertyTimeslot: return 1;
				case ColumnNameForPropertyLevel: return 2;
				case ColumnNameForPropertyServerId: return 3;
				case ColumnNameForPropertyQueueId: return 4;
				case ColumnNameForPropertyGroupId: return 5;
				case ColumnNameForPropertyHasSnmp: return 6;
				case ColumnNameForPropertyUptime: return 7;
				case ColumnNameForPropertyNetworkInbound: return 8;
				case ColumnNameForPropertyNetworkOutbound: return 9;
				case ColumnNameForPropertyPingTime: return 10;
				case ColumnNameForPropertyPacketLoss: return 11;
				case ColumnNameForPropertyStorageFreeDisk: return 12;
				case ColumnNameForPropertyJobsQueued: return 13;
				case ColumnNameForPropertyPagesQueued: return 14;
				case ColumnNameForPropertySheetsTotal: return 15;
				case ColumnNameForPropertySheetsBlack: return 16;
				case ColumnNameForPropertySheetsColor: return 17;
				case ColumnNameForPropertySheetsDuplex: return 18;
				case ColumnNameForPropertySheetsA4: return 19;
				case ColumnNameForPropertySheetsA3: return 20;
				case ColumnNameForPropertySheetsPrint: return 21;
				case ColumnNameForPropertySheetsCopy: return 22;
				case ColumnNameForPropertySheetsScan: return 23;
				case ColumnNameForPropertySheetsFax: return 24;
				case ColumnNameForPropertySheetsBlackPrint: return 25;
				case ColumnNameForPropertySheetsColorPrint: return 26;
				case ColumnNameForPropertySheetsBlackCopy: return 27;
				case ColumnNameForPropertySheetsColorCopy: return 28;
				case ColumnNameForPropertySheetsSession: return 29;
				case ColumnNameForPropertyStatusUnreachable: return 30;
				case ColumnNameForPropertyStatusError: return 31;
				case ColumnNameForPropertyStatusOffline: return 32;
				case ColumnNameForPropertyStatusPaused: return 33;
				case ColumnNameForPropertyStatusPowerSave: return 34;
				case ColumnNameForPropertyStatusReady: return 35;
				case ColumnNameForPropertyStatusWarmingUp: return 36;
				case ColumnNameForPropertyStatusProcessing: return 37;
				case ColumnNameForPropertyLevelTonerBlack: return 38;
				case ColumnNameForPropertyLevelTonerCyan: return 39;
				case ColumnNameForPropertyLevelTonerMagenta: return 40;
				case ColumnNameForPropertyLevelTonerYellow: return 41;
				case ColumnNameForPropertyLevelDrumBlack: return 42;
				case ColumnNameForPropertyLevelDrumCyan: return 43;
				case ColumnNameForPropertyLevelDrumMagenta: return 44;
				case ColumnNameForPropertyLevelDrumYellow: return 45;
				case ColumnNameForPropertyLevelFuser: return 46;
				case ColumnNameForPropertyLevelTransfer: return 47;
				case ColumnNameForPropertyLevelWaste: return 48;
				case ColumnNameForPropertyLevelStaples: return 49;
				case ColumnNameForPropertyLevelInputTray1: return 50;
				case ColumnNameForPropertyLevelInputTray2: return 51;
				case ColumnNameForPropertyLevelInputTray3: return 52;
				case ColumnNameForPropertyLevelInputTray4: return 53;
				case ColumnNameForPropertyLevelInputManual: return 54;
				case ColumnNameForPropertyLevelInputOther: return 55;
				case ColumnNameForPropertyLevelOutputBin1: return 56;
				case ColumnNameForPropertyLevelOutputBin2: return 57;
				case ColumnNameForPropertyLevelOutputOther: return 58;
				case ColumnNameForPropertyCoverageAverage: return 59;
				case ColumnNameForPropertyCoverageBlack: return 60;
				case ColumnNameForPropertyCoverageCyan: return 61;
				case ColumnNameForPropertyCoverageMagenta: return 62;
				case ColumnNameForPropertyCoverageYellow: return 63;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity QueueCounter", "columnName");
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
				throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Returns the column mapped to a specific attribute</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[QueuesCounters41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Returns the columns mapped to a set of attributes</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var map = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				map[i] = Columns[QueuesCounters41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return map;
		}
	}

	#endregion

}

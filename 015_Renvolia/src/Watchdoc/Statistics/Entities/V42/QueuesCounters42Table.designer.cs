using System;
using System.CodeDom.Compiler;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	/// <summary>Table used to query and save instances of type QueueCounter from the database</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("queuescounters", Version = 10, FieldPrefix = "cnt", SerializedSchema = "@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|cntQUEUE|cntQGROUP|?cntSNMP|#cntUPTIME|#cntNETWORKINBOUND|#cntNETWORKOUTBOUND|%cntPINGTIME|#cntPACKETLOSS|#cntSTORAGEFREE|#cntJOBSQUEUED|#cntPAGESQUEUED|#cntSHEETSTOTAL|#cntSHEETSBLACK|#cntSHEETSCOLOR|#cntSHEETSDUPLEX|#cntSHEETSA4|#cntSHEETSA3|#cntSHEETSPRINT|#cntSHEETSCOPY|#cntSHEETSSCAN|#cntSHEETSFAX|#cntSHEETSBLACKPRINT|#cntSHEETSCOLORPRINT|#cntSHEETSBLACKCOPY|#cntSHEETSCOLORCOPY|#cntSHEETSSESSION|#dltSTATUSUNREACHABLE|#dltSTATUSERROR|#dltSTATUSOFFLINE|#dltSTATUSPAUSED|#dltSTATUSPOWERSAVE|#dltSTATUSREADY|#dltSTATUSWARMINGUP|#dltSTATUSPROCESSING|#cntINKTONERBLACK|#cntINKTONERCYAN|#cntINKTONERMAGENTA|#cntINKTONERYELLOW|#cntINKDRUMBLACK|#cntINKDRUMCYAN|#cntINKDRUMMAGENTA|#cntINKDRUMYELLOW|#cntINKFUSER|#cntINKTRANSFER|#cntINKWASTE|#cntINKSTAPLES|#cntINPUTTRAY1|#cntINPUTTRAY2|#cntINPUTTRAY3|#cntINPUTTRAY4|#cntINPUTMANUAL|#cntINPUTOTHER|#cntOUTPUTBIN1|#cntOUTPUTBIN2|#cntOUTPUTOTHER|#cntCOVERAGEAVG|#cntCOVERAGEBLACK|#cntCOVERAGECYAN|#cntCOVERAGEMANGETA|#cntCOVERAGEYELLOW|#cntMOVED")]
	public sealed class QueuesCounters42Table : EntityStore<QueueCounter42Entity>
	{

		#region Column names ...

		/// <summary>Database column name for property Date</summary>
		public const string ColumnNameForPropertyDate = "cntDATE";
		/// <summary>Database column name for property Timeslot</summary>
		public const string ColumnNameForPropertyTimeslot = "cntTIMESLOT";
		/// <summary>Database column name for property Level</summary>
		public const string ColumnNameForPropertyLevel = "cntLEVEL";
		/// <summary>Database column name for property ServerId</summary>
		public const string ColumnNameForPropertyServerId = "cntSERVER";
		/// <summary>Database column name for property QueueId</summary>
		public const string ColumnNameForPropertyQueueId = "cntQUEUE";
		/// <summary>Database column name for property GroupId</summary>
		public const string ColumnNameForPropertyGroupId = "cntQGROUP";
		/// <summary>Database column name for property HasSnmp</summary>
		public const string ColumnNameForPropertyHasSnmp = "cntSNMP";
		/// <summary>Database column name for property Uptime</summary>
		public const string ColumnNameForPropertyUptime = "cntUPTIME";
		/// <summary>Database column name for property NetworkInbound</summary>
		public const string ColumnNameForPropertyNetworkInbound = "cntNETWORKINBOUND";
		/// <summary>Database column name for property NetworkOutbound</summary>
		public const string ColumnNameForPropertyNetworkOutbound = "cntNETWORKOUTBOUND";
		/// <summary>Database column name for property PingTime</summary>
		public const string ColumnNameForPropertyPingTime = "cntPINGTIME";
		/// <summary>Database column name for property PacketLoss</summary>
		public const string ColumnNameForPropertyPacketLoss = "cntPACKETLOSS";
		/// <summary>Database column name for property StorageFreeDisk</summary>
		public const string ColumnNameForPropertyStorageFreeDisk = "cntSTORAGEFREE";
		/// <summary>Database column name for property JobsQueued</summary>
		public const string ColumnNameForPropertyJobsQueued = "cntJOBSQUEUED";
		/// <summary>Database column name for property PagesQueued</summary>
		public const string ColumnNameForPropertyPagesQueued = "cntPAGESQUEUED";
		/// <summary>Database column name for property SheetsTotal</summary>
		public const string ColumnNameForPropertySheetsTotal = "cntSHEETSTOTAL";
		/// <summary>Database column name for property SheetsBlack</summary>
		public const string ColumnNameForPropertySheetsBlack = "cntSHEETSBLACK";
		/// <summary>Database column name for property SheetsColor</summary>
		public const string ColumnNameForPropertySheetsColor = "cntSHEETSCOLOR";
		/// <summary>Database column name for property SheetsDuplex</summary>
		public const string ColumnNameForPropertySheetsDuplex = "cntSHEETSDUPLEX";
		/// <summary>Database column name for property SheetsA4</summary>
		public const string ColumnNameForPropertySheetsA4 = "cntSHEETSA4";
		/// <summary>Database column name for property SheetsA3</summary>
		public const string ColumnNameForPropertySheetsA3 = "cntSHEETSA3";
		/// <summary>Database column name for property SheetsPrint</summary>
		public const string ColumnNameForPropertySheetsPrint = "cntSHEETSPRINT";
		/// <summary>Database column name for property SheetsCopy</summary>
		public const string ColumnNameForPropertySheetsCopy = "cntSHEETSCOPY";
		/// <summary>Database column name for property SheetsScan</summary>
		public const string ColumnNameForPropertySheetsScan = "cntSHEETSSCAN";
		/// <summary>Database column name for property SheetsFax</summary>
		public const string ColumnNameForPropertySheetsFax = "cntSHEETSFAX";
		/// <summary>Database column name for property SheetsBlackPrint</summary>
		public const string ColumnNameForPropertySheetsBlackPrint = "cntSHEETSBLACKPRINT";
		/// <summary>Database column name for property SheetsColorPrint</summary>
		public const string ColumnNameForPropertySheetsColorPrint = "cntSHEETSCOLORPRINT";
		/// <summary>Database column name for property SheetsBlackCopy</summary>
		public const string ColumnNameForPropertySheetsBlackCopy = "cntSHEETSBLACKCOPY";
		/// <summary>Database column name for property SheetsColorCopy</summary>
		public const string ColumnNameForPropertySheetsColorCopy = "cntSHEETSCOLORCOPY";
		/// <summary>Database column name for property SheetsSession</summary>
		public const string ColumnNameForPropertySheetsSession = "cntSHEETSSESSION";
		/// <summary>Database column name for property StatusUnreachable</summary>
		public const string ColumnNameForPropertyStatusUnreachable = "dltSTATUSUNREACHABLE";
		/// <summary>Database column name for property StatusError</summary>
		public const string ColumnNameForPropertyStatusError = "dltSTATUSERROR";
		/// <summary>Database column name for property StatusOffline</summary>
		public const string ColumnNameForPropertyStatusOffline = "dltSTATUSOFFLINE";
		/// <summary>Database column name for property StatusPaused</summary>
		public const string ColumnNameForPropertyStatusPaused = "dltSTATUSPAUSED";
		/// <summary>Database column name for property StatusPowerSave</summary>
		public const string ColumnNameForPropertyStatusPowerSave = "dltSTATUSPOWERSAVE";
		/// <summary>Database column name for property StatusReady</summary>
		public const string ColumnNameForPropertyStatusReady = "dltSTATUSREADY";
		/// <summary>Database column name for property StatusWarmingUp</summary>
		public const string ColumnNameForPropertyStatusWarmingUp = "dltSTATUSWARMINGUP";
		/// <summary>Database column name for property StatusProcessing</summary>
		public const string ColumnNameForPropertyStatusProcessing = "dltSTATUSPROCESSING";
		/// <summary>Database column name for property LevelTonerBlack</summary>
		public const string ColumnNameForPropertyLevelTonerBlack = "cntINKTONERBLACK";
		/// <summary>Database column name for property LevelTonerCyan</summary>
		public const string ColumnNameForPropertyLevelTonerCyan = "cntINKTONERCYAN";
		/// <summary>Database column name for property LevelTonerMagenta</summary>
		public const string ColumnNameForPropertyLevelTonerMagenta = "cntINKTONERMAGENTA";
		/// <summary>Database column name for property LevelTonerYellow</summary>
		public const string ColumnNameForPropertyLevelTonerYellow = "cntINKTONERYELLOW";
		/// <summary>Database column name for property LevelDrumBlack</summary>
		public const string ColumnNameForPropertyLevelDrumBlack = "cntINKDRUMBLACK";
		/// <summary>Database column name for property LevelDrumCyan</summary>
		public const string ColumnNameForPropertyLevelDrumCyan = "cntINKDRUMCYAN";
		/// <summary>Database column name for property LevelDrumMagenta</summary>
		public const string ColumnNameForPropertyLevelDrumMagenta = "cntINKDRUMMAGENTA";
		/// <summary>Database column name for property LevelDrumYellow</summary>
		public const string ColumnNameForPropertyLevelDrumYellow = "cntINKDRUMYELLOW";
		/// <summary>Database column name for property LevelFuser</summary>
		public const string ColumnNameForPropertyLevelFuser = "cntINKFUSER";
		/// <summary>Database column name for property LevelTransfer</summary>
		public const string ColumnNameForPropertyLevelTransfer = "cntINKTRANSFER";
		/// <summary>Database column name for property LevelWaste</summary>
		public const string ColumnNameForPropertyLevelWaste = "cntINKWASTE";
		/// <summary>Database column name for property LevelStaples</summary>
		public const string ColumnNameForPropertyLevelStaples = "cntINKSTAPLES";
		/// <summary>Database column name for property LevelInputTray1</summary>
		public const string ColumnNameForPropertyLevelInputTray1 = "cntINPUTTRAY1";
		/// <summary>Database column name for property LevelInputTray2</summary>
		public const string ColumnNameForPropertyLevelInputTray2 = "cntINPUTTRAY2";
		/// <summary>Database column name for property LevelInputTray3</summary>
		public const string ColumnNameForPropertyLevelInputTray3 = "cntINPUTTRAY3";
		/// <summary>Database column name for property LevelInputTray4</summary>
		public const string ColumnNameForPropertyLevelInputTray4 = "cntINPUTTRAY4";
		/// <summary>Database column name for property LevelInputManual</summary>
		public const string ColumnNameForPropertyLevelInputManual = "cntINPUTMANUAL";
		/// <summary>Database column name for property LevelInputOther</summary>
		public const string ColumnNameForPropertyLevelInputOther = "cntINPUTOTHER";
		/// <summary>Database column name for property LevelOutputBin1</summary>
		public const string ColumnNameForPropertyLevelOutputBin1 = "cntOUTPUTBIN1";
		/// <summary>Database column name for property LevelOutputBin2</summary>
		public const string ColumnNameForPropertyLevelOutputBin2 = "cntOUTPUTBIN2";
		/// <summary>Database column name for property LevelOutputOther</summary>
		public const string ColumnNameForPropertyLevelOutputOther = "cntOUTPUTOTHER";
		/// <summary>Database column name for property CoverageAverage</summary>
		public const string ColumnNameForPropertyCoverageAverage = "cntCOVERAGEAVG";
		/// <summary>Database column name for property CoverageBlack</summary>
		public const string ColumnNameForPropertyCoverageBlack = "cntCOVERAGEBLACK";
		/// <summary>Database column name for property CoverageCyan</summary>
		public const string ColumnNameForPropertyCoverageCyan = "cntCOVERAGECYAN";
		/// <summary>Database column name for property CoverageMagenta</summary>
		public const string ColumnNameForPropertyCoverageMagenta = "cntCOVERAGEMANGETA";
		/// <summary>Database column name for property CoverageYellow</summary>
		public const string ColumnNameForPropertyCoverageYellow = "cntCOVERAGEYELLOW";
		/// <summary>Database column name for property MovedFlag</summary>
		public const string ColumnNameForPropertyMovedFlag = "cntMOVED";

		#endregion

		#region Life Cycle...

		/// <summary>Create a new instance of a store for the table QueuesCounters</summary>
		public QueuesCounters42Table([NotNull] EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal QueuesCounters42Table([NotNull] QueuesCounters42Table source, [NotNull] EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#endregion

		#region Core...

		/// <summary>Get the SqlQueryBuilder for fetching a QueueCounter, by ID, from the database</summary>
		public override SqlSelectQuery GetSelectOneQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		/// <summary>Get the SQL query for inserting a new QueueCounter into the database</summary>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, QueueCounter42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);

			// we can compute a fixed hint, since it's static
			query.FieldsCountHint = 65;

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
			query.AddValue(entity.MovedFlag);

			return query;
		}

		/// <summary>Get the SQL query for deleting an existing QueueCounter from the database</summary>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, QueueCounter42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		/// <summary>Get the SQL query for updating an existing QueueCounter in the database (all colums)</summary>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, QueueCounter42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, before: null);
		}

		/// <summary>Get the SQL query for updating an existing QueueCounter in the database (only modified fields)</summary>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, QueueCounter42Entity entity, QueueCounter42Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, QueueCounter42Entity entity, QueueCounter42Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);

			var all = before == null;
			query.ValuesCountHint = all ? 65 : 16;

			if (all || entity.ServerId != before.ServerId)
			{
				query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			}
			if (all || entity.QueueId != before.QueueId)
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueueId, entity.QueueId, 64);
			}
			if (all || entity.GroupId != before.GroupId)
			{
				query.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			}
			if (all || entity.HasSnmp != before.HasSnmp)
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
			if (all || entity.MovedFlag != before.MovedFlag)
			{
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}

			if (!query.HasValues)
			{// nothing to update
				return null;
			}

			if (before != null && entity.Date != before.Date)
			{
				throw new InvalidOperationException($"Cannot update entity QueueCounter because primary key 'Date' has changed from '{before.Date}' to '{entity.Date}'!");
			}

			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			if (before != null && entity.Timeslot != before.Timeslot)
			{
				throw new InvalidOperationException($"Cannot update entity QueueCounter because primary key 'Timeslot' has changed from '{before.Timeslot}' to '{entity.Timeslot}'!");
			}

			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != null && entity.Level != before.Level)
			{
				throw new InvalidOperationException($"Cannot update entity QueueCounter because primary key 'Level' has changed from '{before.Level}' to '{entity.Level}'!");
			}

			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override QueueCounter42Entity LoadItem([NotNull] DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static QueueCounter42Entity FromReader([NotNull] DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 65) throw new ArgumentException("Expecting 65 fields (got " + reader.FieldCount + "). Check that you are reading from a QueueCounter table, and that the Database version is correct", nameof(reader));

			return new QueueCounter42Entity()
			{
				Date = SqlHelper.GetFieldDate(reader, 0, DateTime.MinValue),
				Timeslot = SqlHelper.GetFieldInt(reader, 1),
				Level = SqlHelper.GetFieldInt(reader, 2),
				ServerId = SqlHelper.GetFieldString(reader, 3),
				QueueId = SqlHelper.GetFieldString(reader, 4),
				GroupId = SqlHelper.GetFieldString(reader, 5),
				HasSnmp = SqlHelper.GetFieldBool(reader, 6),
				Uptime = SqlHelper.GetFieldIntNullable(reader, 7),
				NetworkInbound = SqlHelper.GetFieldLongNullable(reader, 8),
				NetworkOutbound = SqlHelper.GetFieldLongNullable(reader, 9),
				PingTime = SqlHelper.GetFieldFloatNullable(reader, 10),
				PacketLoss = SqlHelper.GetFieldIntNullable(reader, 11),
				StorageFreeDisk = SqlHelper.GetFieldLongNullable(reader, 12),
				JobsQueued = SqlHelper.GetFieldIntNullable(reader, 13),
				PagesQueued = SqlHelper.GetFieldIntNullable(reader, 14),
				SheetsTotal = SqlHelper.GetFieldIntNullable(reader, 15),
				SheetsBlack = SqlHelper.GetFieldIntNullable(reader, 16),
				SheetsColor = SqlHelper.GetFieldIntNullable(reader, 17),
				SheetsDuplex = SqlHelper.GetFieldIntNullable(reader, 18),
				SheetsA4 = SqlHelper.GetFieldIntNullable(reader, 19),
				SheetsA3 = SqlHelper.GetFieldIntNullable(reader, 20),
				SheetsPrint = SqlHelper.GetFieldIntNullable(reader, 21),
				SheetsCopy = SqlHelper.GetFieldIntNullable(reader, 22),
				SheetsScan = SqlHelper.GetFieldIntNullable(reader, 23),
				SheetsFax = SqlHelper.GetFieldIntNullable(reader, 24),
				SheetsBlackPrint = SqlHelper.GetFieldIntNullable(reader, 25),
				SheetsColorPrint = SqlHelper.GetFieldIntNullable(reader, 26),
				SheetsBlackCopy = SqlHelper.GetFieldIntNullable(reader, 27),
				SheetsColorCopy = SqlHelper.GetFieldIntNullable(reader, 28),
				SheetsSession = SqlHelper.GetFieldIntNullable(reader, 29),
				StatusUnreachable = SqlHelper.GetFieldIntNullable(reader, 30),
				StatusError = SqlHelper.GetFieldIntNullable(reader, 31),
				StatusOffline = SqlHelper.GetFieldIntNullable(reader, 32),
				StatusPaused = SqlHelper.GetFieldIntNullable(reader, 33),
				StatusPowerSave = SqlHelper.GetFieldIntNullable(reader, 34),
				StatusReady = SqlHelper.GetFieldIntNullable(reader, 35),
				StatusWarmingUp = SqlHelper.GetFieldIntNullable(reader, 36),
				StatusProcessing = SqlHelper.GetFieldIntNullable(reader, 37),
				LevelTonerBlack = SqlHelper.GetFieldIntNullable(reader, 38),
				LevelTonerCyan = SqlHelper.GetFieldIntNullable(reader, 39),
				LevelTonerMagenta = SqlHelper.GetFieldIntNullable(reader, 40),
				LevelTonerYellow = SqlHelper.GetFieldIntNullable(reader, 41),
				LevelDrumBlack = SqlHelper.GetFieldIntNullable(reader, 42),
				LevelDrumCyan = SqlHelper.GetFieldIntNullable(reader, 43),
				LevelDrumMagenta = SqlHelper.GetFieldIntNullable(reader, 44),
				LevelDrumYellow = SqlHelper.GetFieldIntNullable(reader, 45),
				LevelFuser = SqlHelper.GetFieldIntNullable(reader, 46),
				LevelTransfer = SqlHelper.GetFieldIntNullable(reader, 47),
				LevelWaste = SqlHelper.GetFieldIntNullable(reader, 48),
				LevelStaples = SqlHelper.GetFieldIntNullable(reader, 49),
				LevelInputTray1 = SqlHelper.GetFieldIntNullable(reader, 50),
				LevelInputTray2 = SqlHelper.GetFieldIntNullable(reader, 51),
				LevelInputTray3 = SqlHelper.GetFieldIntNullable(reader, 52),
				LevelInputTray4 = SqlHelper.GetFieldIntNullable(reader, 53),
				LevelInputManual = SqlHelper.GetFieldIntNullable(reader, 54),
				LevelInputOther = SqlHelper.GetFieldIntNullable(reader, 55),
				LevelOutputBin1 = SqlHelper.GetFieldIntNullable(reader, 56),
				LevelOutputBin2 = SqlHelper.GetFieldIntNullable(reader, 57),
				LevelOutputOther = SqlHelper.GetFieldIntNullable(reader, 58),
				CoverageAverage = SqlHelper.GetFieldIntNullable(reader, 59),
				CoverageBlack = SqlHelper.GetFieldIntNullable(reader, 60),
				CoverageCyan = SqlHelper.GetFieldIntNullable(reader, 61),
				CoverageMagenta = SqlHelper.GetFieldIntNullable(reader, 62),
				CoverageYellow = SqlHelper.GetFieldIntNullable(reader, 63),
				MovedFlag = SqlHelper.GetFieldIntNullable(reader, 64),
			};
		}

		/// <summary>Lookup the index of a column, by name</summary>
		/// <param name="columnName">Name of the column (sensitive to case)</param>
		/// <returns>Index of the column, if found (between 0 and 64); otherwise, an exception is thrown.</returns>
		/// <exception cref="System.ArgumentException">If the column <paramref name="columnName"/> is not found.</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			// we need to hard-code the position of the columns, since the order computed into the schema could be different !
			switch(columnName)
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
				case ColumnNameForPropertyMovedFlag: return 64;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity QueueCounter", nameof(columnName));
		}

		/// <summary>Lookup the name of a column, by index</summary>
		/// <param name="index">Index of the column in the table schema (between 0 and 64)</param>
		/// <returns>Name of the column.</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is less than zero, or higher than 64.</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Columns for this entity.</summary>
		/// <remarks>i.e.: this[3] == the column used to store '<see cref="QueueCounter42Entity.ServerId">ServerId</see>' = '<see cref="ColumnNameForPropertyServerId">cntSERVER</see>'</remarks>
		public static readonly string[] Columns = new string[]
		{
			ColumnNameForPropertyDate,  //0  
			ColumnNameForPropertyTimeslot,  //1  
			ColumnNameForPropertyLevel,  //2  
			ColumnNameForPropertyServerId,  //3  
			ColumnNameForPropertyQueueId,  //4  
			ColumnNameForPropertyGroupId,  //5  
			ColumnNameForPropertyHasSnmp,  //6  
			ColumnNameForPropertyUptime,  //7  
			ColumnNameForPropertyNetworkInbound,  //8  
			ColumnNameForPropertyNetworkOutbound,  //9  
			ColumnNameForPropertyPingTime,  //10  
			ColumnNameForPropertyPacketLoss,  //11  
			ColumnNameForPropertyStorageFreeDisk,  //12  
			ColumnNameForPropertyJobsQueued,  //13  
			ColumnNameForPropertyPagesQueued,  //14  
			ColumnNameForPropertySheetsTotal,  //15  
			ColumnNameForPropertySheetsBlack,  //16  
			ColumnNameForPropertySheetsColor,  //17  
			ColumnNameForPropertySheetsDuplex,  //18  
			ColumnNameForPropertySheetsA4,  //19  
			ColumnNameForPropertySheetsA3,  //20  
			ColumnNameForPropertySheetsPrint,  //21  
			ColumnNameForPropertySheetsCopy,  //22  
			ColumnNameForPropertySheetsScan,  //23  
			ColumnNameForPropertySheetsFax,  //24  
			ColumnNameForPropertySheetsBlackPrint,  //25  
			ColumnNameForPropertySheetsColorPrint,  //26  
			ColumnNameForPropertySheetsBlackCopy,  //27  
			ColumnNameForPropertySheetsColorCopy,  //28  
			ColumnNameForPropertySheetsSession,  //29  
			ColumnNameForPropertyStatusUnreachable,  //30  
			ColumnNameForPropertyStatusError,  //31  
			ColumnNameForPropertyStatusOffline,  //32  
			ColumnNameForPropertyStatusPaused,  //33  
			ColumnNameForPropertyStatusPowerSave,  //34  
			ColumnNameForPropertyStatusReady,  //35  
			ColumnNameForPropertyStatusWarmingUp,  //36  
			ColumnNameForPropertyStatusProcessing,  //37  
			ColumnNameForPropertyLevelTonerBlack,  //38  
			ColumnNameForPropertyLevelTonerCyan,  //39  
			ColumnNameForPropertyLevelTonerMagenta,  //40  
			ColumnNameForPropertyLevelTonerYellow,  //41  
			ColumnNameForPropertyLevelDrumBlack,  //42  
			ColumnNameForPropertyLevelDrumCyan,  //43  
			ColumnNameForPropertyLevelDrumMagenta,  //44  
			ColumnNameForPropertyLevelDrumYellow,  //45  
			ColumnNameForPropertyLevelFuser,  //46  
			ColumnNameForPropertyLevelTransfer,  //47  
			ColumnNameForPropertyLevelWaste,  //48  
			ColumnNameForPropertyLevelStaples,  //49  
			ColumnNameForPropertyLevelInputTray1,  //50  
			ColumnNameForPropertyLevelInputTray2,  //51  
			ColumnNameForPropertyLevelInputTray3,  //52  
			ColumnNameForPropertyLevelInputTray4,  //53  
			ColumnNameForPropertyLevelInputManual,  //54  
			ColumnNameForPropertyLevelInputOther,  //55  
			ColumnNameForPropertyLevelOutputBin1,  //56  
			ColumnNameForPropertyLevelOutputBin2,  //57  
			ColumnNameForPropertyLevelOutputOther,  //58  
			ColumnNameForPropertyCoverageAverage,  //59  
			ColumnNameForPropertyCoverageBlack,  //60  
			ColumnNameForPropertyCoverageCyan,  //61  
			ColumnNameForPropertyCoverageMagenta,  //62  
			ColumnNameForPropertyCoverageYellow,  //63  
			ColumnNameForPropertyMovedFlag,  //64  
		};

		/// <summary>Return the column name that correspond to the specified attribute</summary>
		/// <param name="attributeName">Name of a member of the entity (ex: "MyProperty")</param>
		/// <returns>Name of the column in the database (ex: "mypro")</returns>
		public static string MapToColumn(string attributeName)
		{
			return Columns[QueuesCounters42Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Return the column names that correspond to the specified attributes</summary>
		/// <param name="attributeNames">Array of member names (ex: "MyProperty")</param>
		/// <returns>Array of column names (ex: "mypro")</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var res = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				res[i] = Columns[QueuesCounters42Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return res;
		}

		#endregion

	}
}

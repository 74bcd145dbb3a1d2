using System;
using System.CodeDom.Compiler;
using System.Data.Common;
using System.Linq;

using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	[System.Serializable]
	[GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("queuescounters", Version=10, FieldPrefix="cnt", SerializedSchema="@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|cntQUEUE|cntQGROUP|?cntSNMP|#cntUPTIME|#cntNETWORKINBOUND|#cntNETWORKOUTBOUND|%cntPINGTIME|#cntPACKETLOSS|#cntSTORAGEFREE|#cntJOBSQUEUED|#cntPAGESQUEUED|#cntSHEETSTOTAL|#cntSHEETSBLACK|#cntSHEETSCOLOR|#cntSHEETSDUPLEX|#cntSHEETSA4|#cntSHEETSA3|#cntSHEETSPRINT|#cntSHEETSCOPY|#cntSHEETSSCAN|#cntSHEETSFAX|#cntSHEETSBLACKPRINT|#cntSHEETSCOLORPRINT|#cntSHEETSBLACKCOPY|#cntSHEETSCOLORCOPY|#cntSHEETSSESSION|#dltSTATUSUNREACHABLE|#dltSTATUSERROR|#dltSTATUSOFFLINE|#dltSTATUSPAUSED|#dltSTATUSPOWERSAVE|#dltSTATUSREADY|#dltSTATUSWARMINGUP|#dltSTATUSPROCESSING|#cntINKTONERBLACK|#cntINKTONERCYAN|#cntINKTONERMAGENTA|#cntINKTONERYELLOW|#cntINKDRUMBLACK|#cntINKDRUMCYAN|#cntINKDRUMMAGENTA|#cntINKDRUMYELLOW|#cntINKFUSER|#cntINKTRANSFER|#cntINKWASTE|#cntINKSTAPLES|#cntINPUTTRAY1|#cntINPUTTRAY2|#cntINPUTTRAY3|#cntINPUTTRAY4|#cntINPUTMANUAL|#cntINPUTOTHER|#cntOUTPUTBIN1|#cntOUTPUTBIN2|#cntOUTPUTOTHER|#cntCOVERAGEAVG|#cntCOVERAGEBLACK|#cntCOVERAGECYAN|#cntCOVERAGEMANGETA|#cntCOVERAGEYELLOW|#cntMOVED|cntIPADDRESS|#cntSHEETSCOLORLOW|#cntSHEETSCOLORMEDIUM|#cntSHEETSCOLORHIGH|#cntSHETTSEXTRA1|#cntSHETTSEXTRA2")]
	public sealed class QueuesCounters54Table : EntityStore<QueueCounter54Entity>
	{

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

		public const string ColumnNameForPropertyMovedFlag = "cntMOVED";

		public const string ColumnNameForPropertyIPAddress = "cntIPADDRESS";

		public const string ColumnNameForPropertySheetsColorLow = "cntSHEETSCOLORLOW";

		public const string ColumnNameForPropertySheetsColorMedium = "cntSHEETSCOLORMEDIUM";

		public const string ColumnNameForPropertySheetsColorHigh = "cntSHEETSCOLORHIGH";

		public const string ColumnNameForPropertySheetsExtra1 = "cntSHETTSEXTRA1";

		public const string ColumnNameForPropertySheetsExtra2 = "cntSHETTSEXTRA2";

		#region Constructors...

		public QueuesCounters54Table(EntitySqlRepository repository) : base(repository)
		{
		}

		internal QueuesCounters54Table(QueuesCounters54Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}

		#endregion


		#region Queries...

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, QueueCounter54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, QueueCounter54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 71;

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
			query.AddValueAscii(entity.IPAddress, 128);
			query.AddValue(entity.SheetsColorLow);
			query.AddValue(entity.SheetsColorMedium);
			query.AddValue(entity.SheetsColorHigh);
			query.AddValue(entity.SheetsExtra1);
			query.AddValue(entity.SheetsExtra2);
			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, QueueCounter54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateDeleteQuery(this);

			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, QueueCounter54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, QueueCounter54Entity entity, QueueCounter54Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, QueueCounter54Entity entity, QueueCounter54Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var query = proxy.CreateUpdateQuery(this);

			bool allFields = before == null;
			query.ValuesCountHint = allFields ? 71 : 17;

			if (allFields || (entity.ServerId != before.ServerId)) query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			if (allFields || (entity.QueueId != before.QueueId)) query.AddSetValueAscii(ColumnNameForPropertyQueueId, entity.QueueId, 64);
			if (allFields || (entity.GroupId != before.GroupId)) query.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			if (allFields || (entity.HasSnmp != before.HasSnmp)) query.AddSetValue(ColumnNameForPropertyHasSnmp, entity.HasSnmp);
			if (allFields || (entity.Uptime != before.Uptime)) query.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			if (allFields || (entity.NetworkInbound != before.NetworkInbound)) query.AddSetValue(ColumnNameForPropertyNetworkInbound, entity.NetworkInbound);
			if (allFields || (entity.NetworkOutbound != before.NetworkOutbound)) query.AddSetValue(ColumnNameForPropertyNetworkOutbound, entity.NetworkOutbound);
			if (allFields || (entity.PingTime != before.PingTime)) query.AddSetValue(ColumnNameForPropertyPingTime, entity.PingTime);
			if (allFields || (entity.PacketLoss != before.PacketLoss)) query.AddSetValue(ColumnNameForPropertyPacketLoss, entity.PacketLoss);
			if (allFields || (entity.StorageFreeDisk != before.StorageFreeDisk)) query.AddSetValue(ColumnNameForPropertyStorageFreeDisk, entity.StorageFreeDisk);
			if (allFields || (entity.JobsQueued != before.JobsQueued)) query.AddSetValue(ColumnNameForPropertyJobsQueued, entity.JobsQueued);
			if (allFields || (entity.PagesQueued != before.PagesQueued)) query.AddSetValue(ColumnNameForPropertyPagesQueued, entity.PagesQueued);
			if (allFields || (entity.SheetsTotal != before.SheetsTotal)) query.AddSetValue(ColumnNameForPropertySheetsTotal, entity.SheetsTotal);
			if (allFields || (entity.SheetsBlack != before.SheetsBlack)) query.AddSetValue(ColumnNameForPropertySheetsBlack, entity.SheetsBlack);
			if (allFields || (entity.SheetsColor != before.SheetsColor)) query.AddSetValue(ColumnNameForPropertySheetsColor, entity.SheetsColor);
			if (allFields || (entity.SheetsDuplex != before.SheetsDuplex)) query.AddSetValue(ColumnNameForPropertySheetsDuplex, entity.SheetsDuplex);
			if (allFields || (entity.SheetsA4 != before.SheetsA4)) query.AddSetValue(ColumnNameForPropertySheetsA4, entity.SheetsA4);
			if (allFields || (entity.SheetsA3 != before.SheetsA3)) query.AddSetValue(ColumnNameForPropertySheetsA3, entity.SheetsA3);
			if (allFields || (entity.SheetsPrint != before.SheetsPrint)) query.AddSetValue(ColumnNameForPropertySheetsPrint, entity.SheetsPrint);
			if (allFields || (entity.SheetsCopy != before.SheetsCopy)) query.AddSetValue(ColumnNameForPropertySheetsCopy, entity.SheetsCopy);
			if (allFields || (entity.SheetsScan != before.SheetsScan)) query.AddSetValue(ColumnNameForPropertySheetsScan, entity.SheetsScan);
			if (allFields || (entity.SheetsFax != before.SheetsFax)) query.AddSetValue(ColumnNameForPropertySheetsFax, entity.SheetsFax);
			if (allFields || (entity.SheetsBlackPrint != before.SheetsBlackPrint)) query.AddSetValue(ColumnNameForPropertySheetsBlackPrint, entity.SheetsBlackPrint);
			if (allFields || (entity.SheetsColorPrint != before.SheetsColorPrint)) query.AddSetValue(ColumnNameForPropertySheetsColorPrint, entity.SheetsColorPrint);
			if (allFields || (entity.SheetsBlackCopy != before.SheetsBlackCopy)) query.AddSetValue(ColumnNameForPropertySheetsBlackCopy, entity.SheetsBlackCopy);
			if (allFields || (entity.SheetsColorCopy != before.SheetsColorCopy)) query.AddSetValue(ColumnNameForPropertySheetsColorCopy, entity.SheetsColorCopy);
			if (allFields || (entity.SheetsSession != before.SheetsSession)) query.AddSetValue(ColumnNameForPropertySheetsSession, entity.SheetsSession);
			if (allFields || (entity.StatusUnreachable != before.StatusUnreachable)) query.AddSetValue(ColumnNameForPropertyStatusUnreachable, entity.StatusUnreachable);
			if (allFields || (entity.StatusError != before.StatusError)) query.AddSetValue(ColumnNameForPropertyStatusError, entity.StatusError);
			if (allFields || (entity.StatusOffline != before.StatusOffline)) query.AddSetValue(ColumnNameForPropertyStatusOffline, entity.StatusOffline);
			if (allFields || (entity.StatusPaused != before.StatusPaused)) query.AddSetValue(ColumnNameForPropertyStatusPaused, entity.StatusPaused);
			if (allFields || (entity.StatusPowerSave != before.StatusPowerSave)) query.AddSetValue(ColumnNameForPropertyStatusPowerSave, entity.StatusPowerSave);
			if (allFields || (entity.StatusReady != before.StatusReady)) query.AddSetValue(ColumnNameForPropertyStatusReady, entity.StatusReady);
			if (allFields || (entity.StatusWarmingUp != before.StatusWarmingUp)) query.AddSetValue(ColumnNameForPropertyStatusWarmingUp, entity.StatusWarmingUp);
			if (allFields || (entity.StatusProcessing != before.StatusProcessing)) query.AddSetValue(ColumnNameForPropertyStatusProcessing, entity.StatusProcessing);
			if (allFields || (entity.LevelTonerBlack != before.LevelTonerBlack)) query.AddSetValue(ColumnNameForPropertyLevelTonerBlack, entity.LevelTonerBlack);
			if (allFields || (entity.LevelTonerCyan != before.LevelTonerCyan)) query.AddSetValue(ColumnNameForPropertyLevelTonerCyan, entity.LevelTonerCyan);
			if (allFields || (entity.LevelTonerMagenta != before.LevelTonerMagenta)) query.AddSetValue(ColumnNameForPropertyLevelTonerMagenta, entity.LevelTonerMagenta);
			if (allFields || (entity.LevelTonerYellow != before.LevelTonerYellow)) query.AddSetValue(ColumnNameForPropertyLevelTonerYellow, entity.LevelTonerYellow);
			if (allFields || (entity.LevelDrumBlack != before.LevelDrumBlack)) query.AddSetValue(ColumnNameForPropertyLevelDrumBlack, entity.LevelDrumBlack);
			if (allFields || (entity.LevelDrumCyan != before.LevelDrumCyan)) query.AddSetValue(ColumnNameForPropertyLevelDrumCyan, entity.LevelDrumCyan);
			if (allFields || (entity.LevelDrumMagenta != before.LevelDrumMagenta)) query.AddSetValue(ColumnNameForPropertyLevelDrumMagenta, entity.LevelDrumMagenta);
			if (allFields || (entity.LevelDrumYellow != before.LevelDrumYellow)) query.AddSetValue(ColumnNameForPropertyLevelDrumYellow, entity.LevelDrumYellow);
			if (allFields || (entity.LevelFuser != before.LevelFuser)) query.AddSetValue(ColumnNameForPropertyLevelFuser, entity.LevelFuser);
			if (allFields || (entity.LevelTransfer != before.LevelTransfer)) query.AddSetValue(ColumnNameForPropertyLevelTransfer, entity.LevelTransfer);
			if (allFields || (entity.LevelWaste != before.LevelWaste)) query.AddSetValue(ColumnNameForPropertyLevelWaste, entity.LevelWaste);
			if (allFields || (entity.LevelStaples != before.LevelStaples)) query.AddSetValue(ColumnNameForPropertyLevelStaples, entity.LevelStaples);
			if (allFields || (entity.LevelInputTray1 != before.LevelInputTray1)) query.AddSetValue(ColumnNameForPropertyLevelInputTray1, entity.LevelInputTray1);
			if (allFields || (entity.LevelInputTray2 != before.LevelInputTray2)) query.AddSetValue(ColumnNameForPropertyLevelInputTray2, entity.LevelInputTray2);
			if (allFields || (entity.LevelInputTray3 != before.LevelInputTray3)) query.AddSetValue(ColumnNameForPropertyLevelInputTray3, entity.LevelInputTray3);
			if (allFields || (entity.LevelInputTray4 != before.LevelInputTray4)) query.AddSetValue(ColumnNameForPropertyLevelInputTray4, entity.LevelInputTray4);
			if (allFields || (entity.LevelInputManual != before.LevelInputManual)) query.AddSetValue(ColumnNameForPropertyLevelInputManual, entity.LevelInputManual);
			if (allFields || (entity.LevelInputOther != before.LevelInputOther)) query.AddSetValue(ColumnNameForPropertyLevelInputOther, entity.LevelInputOther);
			if (allFields || (entity.LevelOutputBin1 != before.LevelOutputBin1)) query.AddSetValue(ColumnNameForPropertyLevelOutputBin1, entity.LevelOutputBin1);
			if (allFields || (entity.LevelOutputBin2 != before.LevelOutputBin2)) query.AddSetValue(ColumnNameForPropertyLevelOutputBin2, entity.LevelOutputBin2);
			if (allFields || (entity.LevelOutputOther != before.LevelOutputOther)) query.AddSetValue(ColumnNameForPropertyLevelOutputOther, entity.LevelOutputOther);
			if (allFields || (entity.CoverageAverage != before.CoverageAverage)) query.AddSetValue(ColumnNameForPropertyCoverageAverage, entity.CoverageAverage);
			if (allFields || (entity.CoverageBlack != before.CoverageBlack)) query.AddSetValue(ColumnNameForPropertyCoverageBlack, entity.CoverageBlack);
			if (allFields || (entity.CoverageCyan != before.CoverageCyan)) query.AddSetValue(ColumnNameForPropertyCoverageCyan, entity.CoverageCyan);
			if (allFields || (entity.CoverageMagenta != before.CoverageMagenta)) query.AddSetValue(ColumnNameForPropertyCoverageMagenta, entity.CoverageMagenta);
			if (allFields || (entity.CoverageYellow != before.CoverageYellow)) query.AddSetValue(ColumnNameForPropertyCoverageYellow, entity.CoverageYellow);
			if (allFields || (entity.MovedFlag != before.MovedFlag)) query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (allFields || (entity.IPAddress != before.IPAddress)) query.AddSetValueAscii(ColumnNameForPropertyIPAddress, entity.IPAddress, 128);
			if (allFields || (entity.SheetsColorLow != before.SheetsColorLow)) query.AddSetValue(ColumnNameForPropertySheetsColorLow, entity.SheetsColorLow);
			if (allFields || (entity.SheetsColorMedium != before.SheetsColorMedium)) query.AddSetValue(ColumnNameForPropertySheetsColorMedium, entity.SheetsColorMedium);
			if (allFields || (entity.SheetsColorHigh != before.SheetsColorHigh)) query.AddSetValue(ColumnNameForPropertySheetsColorHigh, entity.SheetsColorHigh);
			if (allFields || (entity.SheetsExtra1 != before.SheetsExtra1)) query.AddSetValue(ColumnNameForPropertySheetsExtra1, entity.SheetsExtra1);
			if (allFields || (entity.SheetsExtra2 != before.SheetsExtra2)) query.AddSetValue(ColumnNameForPropertySheetsExtra2, entity.SheetsExtra2);

			if (!query.HasValues)
			{//Rien à mettre à jour, ignorer cet enregistrement
				return null;
			}

			// WHERE

			// Date
			if (before != null && entity.Date != before.Date)
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Date' has changed from '" + before.Date.ToString() + "' to '" + entity.Date.ToString() + "'!");
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);

			// Timeslot
			if (before != null && entity.Timeslot != before.Timeslot)
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Timeslot' has changed from '" + before.Timeslot.ToString() + "' to '" + entity.Timeslot.ToString() + "'!");
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);

			// Level
			if (before != null && entity.Level != before.Level)
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Level' has changed from '" + before.Level.ToString() + "' to '" + entity.Level.ToString() + "'!");
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		#endregion


		#region Mapping...

		public override QueueCounter54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Charge un enregistrement depuis un reader</summary>
		public static QueueCounter54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != 71) throw new ArgumentException("Expecting 71 fields (got " + reader.FieldCount + "). Check that you are reading from a QueueCounter table, and that the Database version is correct", "reader");
			var entity = new QueueCounter54Entity();

			entity.Date = SqlHelper.GetFieldDate(reader, 0, DateTime.MinValue);
			entity.Timeslot = SqlHelper.GetFieldInt(reader, 1, 0);
			entity.Level = SqlHelper.GetFieldInt(reader, 2, 0);
			entity.ServerId = SqlHelper.GetFieldString(reader, 3, null);
			entity.QueueId = SqlHelper.GetFieldString(reader, 4, null);
			entity.GroupId = SqlHelper.GetFieldString(reader, 5, null);
			entity.HasSnmp = SqlHelper.GetFieldBool(reader, 6, false);
			entity.Uptime = SqlHelper.GetFieldIntNullable(reader, 7);
			entity.NetworkInbound = SqlHelper.GetFieldLongNullable(reader, 8);
			entity.NetworkOutbound = SqlHelper.GetFieldLongNullable(reader, 9);
			entity.PingTime = SqlHelper.GetFieldFloatNullable(reader, 10);
			entity.PacketLoss = SqlHelper.GetFieldIntNullable(reader, 11);
			entity.StorageFreeDisk = SqlHelper.GetFieldLongNullable(reader, 12);
			entity.JobsQueued = SqlHelper.GetFieldIntNullable(reader, 13);
			entity.PagesQueued = SqlHelper.GetFieldIntNullable(reader, 14);
			entity.SheetsTotal = SqlHelper.GetFieldIntNullable(reader, 15);
			entity.SheetsBlack = SqlHelper.GetFieldIntNullable(reader, 16);
			entity.SheetsColor = SqlHelper.GetFieldIntNullable(reader, 17);
			entity.SheetsDuplex = SqlHelper.GetFieldIntNullable(reader, 18);
			entity.SheetsA4 = SqlHelper.GetFieldIntNullable(reader, 19);
			entity.SheetsA3 = SqlHelper.GetFieldIntNullable(reader, 20);
			entity.SheetsPrint = SqlHelper.GetFieldIntNullable(reader, 21);
			entity.SheetsCopy = SqlHelper.GetFieldIntNullable(reader, 22);
			entity.SheetsScan = SqlHelper.GetFieldIntNullable(reader, 23);
			entity.SheetsFax = SqlHelper.GetFieldIntNullable(reader, 24);
			entity.SheetsBlackPrint = SqlHelper.GetFieldIntNullable(reader, 25);
			entity.SheetsColorPrint = SqlHelper.GetFieldIntNullable(reader, 26);
			entity.SheetsBlackCopy = SqlHelper.GetFieldIntNullable(reader, 27);
			entity.SheetsColorCopy = SqlHelper.GetFieldIntNullable(reader, 28);
			entity.SheetsSession = SqlHelper.GetFieldIntNullable(reader, 29);
			entity.StatusUnreachable = SqlHelper.GetFieldIntNullable(reader, 30);
			entity.StatusError = SqlHelper.GetFieldIntNullable(reader, 31);
			entity.StatusOffline = SqlHelper.GetFieldIntNullable(reader, 32);
			entity.StatusPaused = SqlHelper.GetFieldIntNullable(reader, 33);
			entity.StatusPowerSave = SqlHelper.GetFieldIntNullable(reader, 34);
			entity.StatusReady = SqlHelper.GetFieldIntNullable(reader, 35);
			entity.StatusWarmingUp = SqlHelper.GetFieldIntNullable(reader, 36);
			entity.StatusProcessing = SqlHelper.GetFieldIntNullable(reader, 37);
			entity.LevelTonerBlack = SqlHelper.GetFieldIntNullable(reader, 38);
			entity.LevelTonerCyan = SqlHelper.GetFieldIntNullable(reader, 39);
			entity.LevelTonerMagenta = SqlHelper.GetFieldIntNullable(reader, 40);
			entity.LevelTonerYellow = SqlHelper.GetFieldIntNullable(reader, 41);
			entity.LevelDrumBlack = SqlHelper.GetFieldIntNullable(reader, 42);
			entity.LevelDrumCyan = SqlHelper.GetFieldIntNullable(reader, 43);
			entity.LevelDrumMagenta = SqlHelper.GetFieldIntNullable(reader, 44);
			entity.LevelDrumYellow = SqlHelper.GetFieldIntNullable(reader, 45);
			entity.LevelFuser = SqlHelper.GetFieldIntNullable(reader, 46);
			entity.LevelTransfer = SqlHelper.GetFieldIntNullable(reader, 47);
			entity.LevelWaste = SqlHelper.GetFieldIntNullable(reader, 48);
			entity.LevelStaples = SqlHelper.GetFieldIntNullable(reader, 49);
			entity.LevelInputTray1 = SqlHelper.GetFieldIntNullable(reader, 50);
			entity.LevelInputTray2 = SqlHelper.GetFieldIntNullable(reader, 51);
			entity.LevelInputTray3 = SqlHelper.GetFieldIntNullable(reader, 52);
			entity.LevelInputTray4 = SqlHelper.GetFieldIntNullable(reader, 53);
			entity.LevelInputManual = SqlHelper.GetFieldIntNullable(reader, 54);
			entity.LevelInputOther = SqlHelper.GetFieldIntNullable(reader, 55);
			entity.LevelOutputBin1 = SqlHelper.GetFieldIntNullable(reader, 56);
			entity.LevelOutputBin2 = SqlHelper.GetFieldIntNullable(reader, 57);
			entity.LevelOutputOther = SqlHelper.GetFieldIntNullable(reader, 58);
			entity.CoverageAverage = SqlHelper.GetFieldIntNullable(reader, 59);
			entity.CoverageBlack = SqlHelper.GetFieldIntNullable(reader, 60);
			entity.CoverageCyan = SqlHelper.GetFieldIntNullable(reader, 61);
			entity.CoverageMagenta = SqlHelper.GetFieldIntNullable(reader, 62);
			entity.CoverageYellow = SqlHelper.GetFieldIntNullable(reader, 63);
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 64);
			entity.IPAddress = SqlHelper.GetFieldString(reader, 65, null);
			entity.SheetsColorLow = SqlHelper.GetFieldIntNullable(reader, 66);
			entity.SheetsColorMedium = SqlHelper.GetFieldIntNullable(reader, 67);
			entity.SheetsColorHigh = SqlHelper.GetFieldIntNullable(reader, 68);
			entity.SheetsExtra1 = SqlHelper.GetFieldIntNullable(reader, 69);
			entity.SheetsExtra2 = SqlHelper.GetFieldIntNullable(reader, 70);
			return entity;
		}

		/// <summary>Retourne la position d'un champ à partir de son nom</summary>
		/// <param name="columnName">Nom du champ ("cntXXX")</param>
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
				case ColumnNameForPropertyMovedFlag: return 64;
				case ColumnNameForPropertyIPAddress: return 65;
				case ColumnNameForPropertySheetsColorLow: return 66;
				case ColumnNameForPropertySheetsColorMedium: return 67;
				case ColumnNameForPropertySheetsColorHigh: return 68;
				case ColumnNameForPropertySheetsExtra1: return 69;
				case ColumnNameForPropertySheetsExtra2: return 70;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity QueueCounter", "columnName");
			}

		}

		public static readonly string[] Columns = new string[]{ColumnNameForPropertyDate, ColumnNameForPropertyTimeslot, ColumnNameForPropertyLevel, ColumnNameForPropertyServerId, ColumnNameForPropertyQueueId, ColumnNameForPropertyGroupId, ColumnNameForPropertyHasSnmp, ColumnNameForPropertyUptime, ColumnNameForPropertyNetworkInbound, ColumnNameForPropertyNetworkOutbound, ColumnNameForPropertyPingTime, ColumnNameForPropertyPacketLoss, ColumnNameForPropertyStorageFreeDisk, ColumnNameForPropertyJobsQueued, ColumnNameForPropertyPagesQueued, ColumnNameForPropertySheetsTotal, ColumnNameForPropertySheetsBlack, ColumnNameForPropertySheetsColor, ColumnNameForPropertySheetsDuplex, ColumnNameForPropertySheetsA4, ColumnNameForPropertySheetsA3, ColumnNameForPropertySheetsPrint, ColumnNameForPropertySheetsCopy, ColumnNameForPropertySheetsScan, ColumnNameForPropertySheetsFax, ColumnNameForPropertySheetsBlackPrint, ColumnNameForPropertySheetsColorPrint, ColumnNameForPropertySheetsBlackCopy, ColumnNameForPropertySheetsColorCopy, ColumnNameForPropertySheetsSession, ColumnNameForPropertyStatusUnreachable, ColumnNameForPropertyStatusError, ColumnNameForPropertyStatusOffline, ColumnNameForPropertyStatusPaused, ColumnNameForPropertyStatusPowerSave, ColumnNameForPropertyStatusReady, ColumnNameForPropertyStatusWarmingUp, ColumnNameForPropertyStatusProcessing, ColumnNameForPropertyLevelTonerBlack, ColumnNameForPropertyLevelTonerCyan, ColumnNameForPropertyLevelTonerMagenta, ColumnNameForPropertyLevelTonerYellow, ColumnNameForPropertyLevelDrumBlack, ColumnNameForPropertyLevelDrumCyan, ColumnNameForPropertyLevelDrumMagenta, ColumnNameForPropertyLevelDrumYellow, ColumnNameForPropertyLevelFuser, ColumnNameForPropertyLevelTransfer, ColumnNameForPropertyLevelWaste, ColumnNameForPropertyLevelStaples, ColumnNameForPropertyLevelInputTray1, ColumnNameForPropertyLevelInputTray2, ColumnNameForPropertyLevelInputTray3, ColumnNameForPropertyLevelInputTray4, ColumnNameForPropertyLevelInputManual, ColumnNameForPropertyLevelInputOther, ColumnNameForPropertyLevelOutputBin1, ColumnNameForPropertyLevelOutputBin2, ColumnNameForPropertyLevelOutputOther, ColumnNameForPropertyCoverageAverage, ColumnNameForPropertyCoverageBlack, ColumnNameForPropertyCoverageCyan, ColumnNameForPropertyCoverageMagenta, ColumnNameForPropertyCoverageYellow, ColumnNameForPropertyMovedFlag, ColumnNameForPropertyIPAddress, ColumnNameForPropertySheetsColorLow, ColumnNameForPropertySheetsColorMedium, ColumnNameForPropertySheetsColorHigh, ColumnNameForPropertySheetsExtra1, ColumnNameForPropertySheetsExtra2};

		/// <summary>Retourne le nom du champ d'après sa position dans la table</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Retourne le nom du champ correspondant à une propriété de l'entité</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[QueuesCounters54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Retourne les noms des champs correspondants à un ensemble de propriétés de l'entité</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[QueuesCounters54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
		#endregion

	}

}

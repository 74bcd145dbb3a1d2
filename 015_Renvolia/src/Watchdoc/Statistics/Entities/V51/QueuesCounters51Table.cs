namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Data.Common;

	#region Entity...

	/// <summary>Wrapper class for the 'queuescounters' SQL Table</summary>
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("queuescounters", Version = 10, FieldPrefix = "cnt", SerializedSchema = "@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|cntQUEUE|cntQGROUP|?cntSNMP|#cntUPTIME|#cntNETWORKINBOUND|#cntNETWORKOUTBOUND|%cntPINGTIME|#cntPACKETLOSS|#cntSTORAGEFREE|#cntJOBSQUEUED|#cntPAGESQUEUED|#cntSHEETSTOTAL|#cntSHEETSBLACK|#cntSHEETSCOLOR|#cntSHEETSDUPLEX|#cntSHEETSA4|#cntSHEETSA3|#cntSHEETSPRINT|#cntSHEETSCOPY|#cntSHEETSSCAN|#cntSHEETSFAX|#cntSHEETSBLACKPRINT|#cntSHEETSCOLORPRINT|#cntSHEETSBLACKCOPY|#cntSHEETSCOLORCOPY|#cntSHEETSSESSION|#dltSTATUSUNREACHABLE|#dltSTATUSERROR|#dltSTATUSOFFLINE|#dltSTATUSPAUSED|#dltSTATUSPOWERSAVE|#dltSTATUSREADY|#dltSTATUSWARMINGUP|#dltSTATUSPROCESSING|#cntINKTONERBLACK|#cntINKTONERCYAN|#cntINKTONERMAGENTA|#cntINKTONERYELLOW|#cntINKDRUMBLACK|#cntINKDRUMCYAN|#cntINKDRUMMAGENTA|#cntINKDRUMYELLOW|#cntINKFUSER|#cntINKTRANSFER|#cntINKWASTE|#cntINKSTAPLES|#cntINPUTTRAY1|#cntINPUTTRAY2|#cntINPUTTRAY3|#cntINPUTTRAY4|#cntINPUTMANUAL|#cntINPUTOTHER|#cntOUTPUTBIN1|#cntOUTPUTBIN2|#cntOUTPUTOTHER|#cntCOVERAGEAVG|#cntCOVERAGEBLACK|#cntCOVERAGECYAN|#cntCOVERAGEMANGETA|#cntCOVERAGEYELLOW|#cntMOVED|cntIPADDRESS|#cntSHEETSCOLORLOW|#cntSHEETSCOLORMEDIUM|#cntSHEETSCOLORHIGH|#cntSHETTSEXTRA1|#cntSHETTSEXTRA2")]
	public sealed class QueuesCounters51Table : EntityStore<QueueCounter51Entity>
	{

		/// <summary>Name of the 'cntDATE' column in queuescounters (Date)</summary>
		public const string ColumnNameForPropertyDate = "cntDATE";

		/// <summary>Name of the 'cntTIMESLOT' column in queuescounters (Timeslot)</summary>
		public const string ColumnNameForPropertyTimeslot = "cntTIMESLOT";

		/// <summary>Name of the 'cntLEVEL' column in queuescounters (Level)</summary>
		public const string ColumnNameForPropertyLevel = "cntLEVEL";

		/// <summary>Name of the 'cntSERVER' column in queuescounters (ServerId)</summary>
		public const string ColumnNameForPropertyServerId = "cntSERVER";

		/// <summary>Name of the 'cntQUEUE' column in queuescounters (QueueId)</summary>
		public const string ColumnNameForPropertyQueueId = "cntQUEUE";

		/// <summary>Name of the 'cntQGROUP' column in queuescounters (GroupId)</summary>
		public const string ColumnNameForPropertyGroupId = "cntQGROUP";

		/// <summary>Name of the 'cntSNMP' column in queuescounters (HasSnmp)</summary>
		public const string ColumnNameForPropertyHasSnmp = "cntSNMP";

		/// <summary>Name of the 'cntUPTIME' column in queuescounters (Uptime)</summary>
		public const string ColumnNameForPropertyUptime = "cntUPTIME";

		/// <summary>Name of the 'cntNETWORKINBOUND' column in queuescounters (NetworkInbound)</summary>
		public const string ColumnNameForPropertyNetworkInbound = "cntNETWORKINBOUND";

		/// <summary>Name of the 'cntNETWORKOUTBOUND' column in queuescounters (NetworkOutbound)</summary>
		public const string ColumnNameForPropertyNetworkOutbound = "cntNETWORKOUTBOUND";

		/// <summary>Name of the 'cntPINGTIME' column in queuescounters (PingTime)</summary>
		public const string ColumnNameForPropertyPingTime = "cntPINGTIME";

		/// <summary>Name of the 'cntPACKETLOSS' column in queuescounters (PacketLoss)</summary>
		public const string ColumnNameForPropertyPacketLoss = "cntPACKETLOSS";

		/// <summary>Name of the 'cntSTORAGEFREE' column in queuescounters (StorageFreeDisk)</summary>
		public const string ColumnNameForPropertyStorageFreeDisk = "cntSTORAGEFREE";

		/// <summary>Name of the 'cntJOBSQUEUED' column in queuescounters (JobsQueued)</summary>
		public const string ColumnNameForPropertyJobsQueued = "cntJOBSQUEUED";

		/// <summary>Name of the 'cntPAGESQUEUED' column in queuescounters (PagesQueued)</summary>
		public const string ColumnNameForPropertyPagesQueued = "cntPAGESQUEUED";

		/// <summary>Name of the 'cntSHEETSTOTAL' column in queuescounters (SheetsTotal)</summary>
		public const string ColumnNameForPropertySheetsTotal = "cntSHEETSTOTAL";

		/// <summary>Name of the 'cntSHEETSBLACK' column in queuescounters (SheetsBlack)</summary>
		public const string ColumnNameForPropertySheetsBlack = "cntSHEETSBLACK";

		/// <summary>Name of the 'cntSHEETSCOLOR' column in queuescounters (SheetsColor)</summary>
		public const string ColumnNameForPropertySheetsColor = "cntSHEETSCOLOR";

		/// <summary>Name of the 'cntSHEETSDUPLEX' column in queuescounters (SheetsDuplex)</summary>
		public const string ColumnNameForPropertySheetsDuplex = "cntSHEETSDUPLEX";

		/// <summary>Name of the 'cntSHEETSA4' column in queuescounters (SheetsA4)</summary>
		public const string ColumnNameForPropertySheetsA4 = "cntSHEETSA4";

		/// <summary>Name of the 'cntSHEETSA3' column in queuescounters (SheetsA3)</summary>
		public const string ColumnNameForPropertySheetsA3 = "cntSHEETSA3";

		/// <summary>Name of the 'cntSHEETSPRINT' column in queuescounters (SheetsPrint)</summary>
		public const string ColumnNameForPropertySheetsPrint = "cntSHEETSPRINT";

		/// <summary>Name of the 'cntSHEETSCOPY' column in queuescounters (SheetsCopy)</summary>
		public const string ColumnNameForPropertySheetsCopy = "cntSHEETSCOPY";

		/// <summary>Name of the 'cntSHEETSSCAN' column in queuescounters (SheetsScan)</summary>
		public const string ColumnNameForPropertySheetsScan = "cntSHEETSSCAN";

		/// <summary>Name of the 'cntSHEETSFAX' column in queuescounters (SheetsFax)</summary>
		public const string ColumnNameForPropertySheetsFax = "cntSHEETSFAX";

		/// <summary>Name of the 'cntSHEETSBLACKPRINT' column in queuescounters (SheetsBlackPrint)</summary>
		public const string ColumnNameForPropertySheetsBlackPrint = "cntSHEETSBLACKPRINT";

		/// <summary>Name of the 'cntSHEETSCOLORPRINT' column in queuescounters (SheetsColorPrint)</summary>
		public const string ColumnNameForPropertySheetsColorPrint = "cntSHEETSCOLORPRINT";

		/// <summary>Name of the 'cntSHEETSBLACKCOPY' column in queuescounters (SheetsBlackCopy)</summary>
		public const string ColumnNameForPropertySheetsBlackCopy = "cntSHEETSBLACKCOPY";

		/// <summary>Name of the 'cntSHEETSCOLORCOPY' column in queuescounters (SheetsColorCopy)</summary>
		public const string ColumnNameForPropertySheetsColorCopy = "cntSHEETSCOLORCOPY";

		/// <summary>Name of the 'cntSHEETSSESSION' column in queuescounters (SheetsSession)</summary>
		public const string ColumnNameForPropertySheetsSession = "cntSHEETSSESSION";

		/// <summary>Name of the 'dltSTATUSUNREACHABLE' column in queuescounters (StatusUnreachable)</summary>
		public const string ColumnNameForPropertyStatusUnreachable = "dltSTATUSUNREACHABLE";

		/// <summary>Name of the 'dltSTATUSERROR' column in queuescounters (StatusError)</summary>
		public const string ColumnNameForPropertyStatusError = "dltSTATUSERROR";

		/// <summary>Name of the 'dltSTATUSOFFLINE' column in queuescounters (StatusOffline)</summary>
		public const string ColumnNameForPropertyStatusOffline = "dltSTATUSOFFLINE";

		/// <summary>Name of the 'dltSTATUSPAUSED' column in queuescounters (StatusPaused)</summary>
		public const string ColumnNameForPropertyStatusPaused = "dltSTATUSPAUSED";

		/// <summary>Name of the 'dltSTATUSPOWERSAVE' column in queuescounters (StatusPowerSave)</summary>
		public const string ColumnNameForPropertyStatusPowerSave = "dltSTATUSPOWERSAVE";

		/// <summary>Name of the 'dltSTATUSREADY' column in queuescounters (StatusReady)</summary>
		public const string ColumnNameForPropertyStatusReady = "dltSTATUSREADY";

		/// <summary>Name of the 'dltSTATUSWARMINGUP' column in queuescounters (StatusWarmingUp)</summary>
		public const string ColumnNameForPropertyStatusWarmingUp = "dltSTATUSWARMINGUP";

		/// <summary>Name of the 'dltSTATUSPROCESSING' column in queuescounters (StatusProcessing)</summary>
		public const string ColumnNameForPropertyStatusProcessing = "dltSTATUSPROCESSING";

		/// <summary>Name of the 'cntINKTONERBLACK' column in queuescounters (LevelTonerBlack)</summary>
		public const string ColumnNameForPropertyLevelTonerBlack = "cntINKTONERBLACK";

		/// <summary>Name of the 'cntINKTONERCYAN' column in queuescounters (LevelTonerCyan)</summary>
		public const string ColumnNameForPropertyLevelTonerCyan = "cntINKTONERCYAN";

		/// <summary>Name of the 'cntINKTONERMAGENTA' column in queuescounters (LevelTonerMagenta)</summary>
		public const string ColumnNameForPropertyLevelTonerMagenta = "cntINKTONERMAGENTA";

		/// <summary>Name of the 'cntINKTONERYELLOW' column in queuescounters (LevelTonerYellow)</summary>
		public const string ColumnNameForPropertyLevelTonerYellow = "cntINKTONERYELLOW";

		/// <summary>Name of the 'cntINKDRUMBLACK' column in queuescounters (LevelDrumBlack)</summary>
		public const string ColumnNameForPropertyLevelDrumBlack = "cntINKDRUMBLACK";

		/// <summary>Name of the 'cntINKDRUMCYAN' column in queuescounters (LevelDrumCyan)</summary>
		public const string ColumnNameForPropertyLevelDrumCyan = "cntINKDRUMCYAN";

		/// <summary>Name of the 'cntINKDRUMMAGENTA' column in queuescounters (LevelDrumMagenta)</summary>
		public const string ColumnNameForPropertyLevelDrumMagenta = "cntINKDRUMMAGENTA";

		/// <summary>Name of the 'cntINKDRUMYELLOW' column in queuescounters (LevelDrumYellow)</summary>
		public const string ColumnNameForPropertyLevelDrumYellow = "cntINKDRUMYELLOW";

		/// <summary>Name of the 'cntINKFUSER' column in queuescounters (LevelFuser)</summary>
		public const string ColumnNameForPropertyLevelFuser = "cntINKFUSER";

		/// <summary>Name of the 'cntINKTRANSFER' column in queuescounters (LevelTransfer)</summary>
		public const string ColumnNameForPropertyLevelTransfer = "cntINKTRANSFER";

		/// <summary>Name of the 'cntINKWASTE' column in queuescounters (LevelWaste)</summary>
		public const string ColumnNameForPropertyLevelWaste = "cntINKWASTE";

		/// <summary>Name of the 'cntINKSTAPLES' column in queuescounters (LevelStaples)</summary>
		public const string ColumnNameForPropertyLevelStaples = "cntINKSTAPLES";

		/// <summary>Name of the 'cntINPUTTRAY1' column in queuescounters (LevelInputTray1)</summary>
		public const string ColumnNameForPropertyLevelInputTray1 = "cntINPUTTRAY1";

		/// <summary>Name of the 'cntINPUTTRAY2' column in queuescounters (LevelInputTray2)</summary>
		public const string ColumnNameForPropertyLevelInputTray2 = "cntINPUTTRAY2";

		/// <summary>Name of the 'cntINPUTTRAY3' column in queuescounters (LevelInputTray3)</summary>
		public const string ColumnNameForPropertyLevelInputTray3 = "cntINPUTTRAY3";

		/// <summary>Name of the 'cntINPUTTRAY4' column in queuescounters (LevelInputTray4)</summary>
		public const string ColumnNameForPropertyLevelInputTray4 = "cntINPUTTRAY4";

		/// <summary>Name of the 'cntINPUTMANUAL' column in queuescounters (LevelInputManual)</summary>
		public const string ColumnNameForPropertyLevelInputManual = "cntINPUTMANUAL";

		/// <summary>Name of the 'cntINPUTOTHER' column in queuescounters (LevelInputOther)</summary>
		public const string ColumnNameForPropertyLevelInputOther = "cntINPUTOTHER";

		/// <summary>Name of the 'cntOUTPUTBIN1' column in queuescounters (LevelOutputBin1)</summary>
		public const string ColumnNameForPropertyLevelOutputBin1 = "cntOUTPUTBIN1";

		/// <summary>Name of the 'cntOUTPUTBIN2' column in queuescounters (LevelOutputBin2)</summary>
		public const string ColumnNameForPropertyLevelOutputBin2 = "cntOUTPUTBIN2";

		/// <summary>Name of the 'cntOUTPUTOTHER' column in queuescounters (LevelOutputOther)</summary>
		public const string ColumnNameForPropertyLevelOutputOther = "cntOUTPUTOTHER";

		/// <summary>Name of the 'cntCOVERAGEAVG' column in queuescounters (CoverageAverage)</summary>
		public const string ColumnNameForPropertyCoverageAverage = "cntCOVERAGEAVG";

		/// <summary>Name of the 'cntCOVERAGEBLACK' column in queuescounters (CoverageBlack)</summary>
		public const string ColumnNameForPropertyCoverageBlack = "cntCOVERAGEBLACK";

		/// <summary>Name of the 'cntCOVERAGECYAN' column in queuescounters (CoverageCyan)</summary>
		public const string ColumnNameForPropertyCoverageCyan = "cntCOVERAGECYAN";

		/// <summary>Name of the 'cntCOVERAGEMANGETA' column in queuescounters (CoverageMagenta)</summary>
		public const string ColumnNameForPropertyCoverageMagenta = "cntCOVERAGEMANGETA";

		/// <summary>Name of the 'cntCOVERAGEYELLOW' column in queuescounters (CoverageYellow)</summary>
		public const string ColumnNameForPropertyCoverageYellow = "cntCOVERAGEYELLOW";

		/// <summary>Name of the 'cntMOVED' column in queuescounters (MovedFlag)</summary>
		public const string ColumnNameForPropertyMovedFlag = "cntMOVED";

		/// <summary>Name of the 'cntIPADDRESS' column in queuescounters (IPAddress)</summary>
		public const string ColumnNameForPropertyIPAddress = "cntIPADDRESS";

		/// <summary>Name of the 'cntSHEETSCOLORLOW' column in queuescounters (SheetsColorLow)</summary>
		public const string ColumnNameForPropertySheetsColorLow = "cntSHEETSCOLORLOW";

		/// <summary>Name of the 'cntSHEETSCOLORMEDIUM' column in queuescounters (SheetsColorMedium)</summary>
		public const string ColumnNameForPropertySheetsColorMedium = "cntSHEETSCOLORMEDIUM";

		/// <summary>Name of the 'cntSHEETSCOLORHIGH' column in queuescounters (SheetsColorHigh)</summary>
		public const string ColumnNameForPropertySheetsColorHigh = "cntSHEETSCOLORHIGH";

		/// <summary>Name of the 'cntSHETTSEXTRA1' column in queuescounters (SheetsExtra1)</summary>
		public const string ColumnNameForPropertySheetsExtra1 = "cntSHETTSEXTRA1";

		/// <summary>Name of the 'cntSHETTSEXTRA2' column in queuescounters (SheetsExtra2)</summary>
		public const string ColumnNameForPropertySheetsExtra2 = "cntSHETTSEXTRA2";

		/// <summary>List of all the columns in the 'queuescounters' SQL Table</summary>
		[NotNull]
		public static readonly string[] Columns = new string[]
		{
			"cntDATE",
			"cntTIMESLOT",
			"cntLEVEL",
			"cntSERVER",
			"cntQUEUE",
			"cntQGROUP",
			"cntSNMP",
			"cntUPTIME",
			"cntNETWORKINBOUND",
			"cntNETWORKOUTBOUND",
			"cntPINGTIME",
			"cntPACKETLOSS",
			"cntSTORAGEFREE",
			"cntJOBSQUEUED",
			"cntPAGESQUEUED",
			"cntSHEETSTOTAL",
			"cntSHEETSBLACK",
			"cntSHEETSCOLOR",
			"cntSHEETSDUPLEX",
			"cntSHEETSA4",
			"cntSHEETSA3",
			"cntSHEETSPRINT",
			"cntSHEETSCOPY",
			"cntSHEETSSCAN",
			"cntSHEETSFAX",
			"cntSHEETSBLACKPRINT",
			"cntSHEETSCOLORPRINT",
			"cntSHEETSBLACKCOPY",
			"cntSHEETSCOLORCOPY",
			"cntSHEETSSESSION",
			"dltSTATUSUNREACHABLE",
			"dltSTATUSERROR",
			"dltSTATUSOFFLINE",
			"dltSTATUSPAUSED",
			"dltSTATUSPOWERSAVE",
			"dltSTATUSREADY",
			"dltSTATUSWARMINGUP",
			"dltSTATUSPROCESSING",
			"cntINKTONERBLACK",
			"cntINKTONERCYAN",
			"cntINKTONERMAGENTA",
			"cntINKTONERYELLOW",
			"cntINKDRUMBLACK",
			"cntINKDRUMCYAN",
			"cntINKDRUMMAGENTA",
			"cntINKDRUMYELLOW",
			"cntINKFUSER",
			"cntINKTRANSFER",
			"cntINKWASTE",
			"cntINKSTAPLES",
			"cntINPUTTRAY1",
			"cntINPUTTRAY2",
			"cntINPUTTRAY3",
			"cntINPUTTRAY4",
			"cntINPUTMANUAL",
			"cntINPUTOTHER",
			"cntOUTPUTBIN1",
			"cntOUTPUTBIN2",
			"cntOUTPUTOTHER",
			"cntCOVERAGEAVG",
			"cntCOVERAGEBLACK",
			"cntCOVERAGECYAN",
			"cntCOVERAGEMANGETA",
			"cntCOVERAGEYELLOW",
			"cntMOVED",
			"cntIPADDRESS",
			"cntSHEETSCOLORLOW",
			"cntSHEETSCOLORMEDIUM",
			"cntSHEETSCOLORHIGH",
			"cntSHETTSEXTRA1",
			"cntSHETTSEXTRA2",
		};

		public QueuesCounters51Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal QueuesCounters51Table([NotNull] QueuesCounters51Table source,
			[NotNull] EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		public override SqlSelectQuery GetSelectOneQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			q.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			q.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return q;
		}

		public override SqlInsertQuery GetInsertQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var q = proxy.CreateInsertQuery(this);

			q.FieldsCountHint = 71;
			q.AddValueOrNULL(entity.Date, DateTime.MinValue);
			q.AddValue(entity.Timeslot);
			q.AddValue(entity.Level);
			q.AddValueAscii(entity.ServerId, 64);
			q.AddValueAscii(entity.QueueId, 64);
			q.AddValueAscii(entity.GroupId, 64);
			q.AddValue(entity.HasSnmp);
			q.AddValue(entity.Uptime);
			q.AddValue(entity.NetworkInbound);
			q.AddValue(entity.NetworkOutbound);
			q.AddValue(entity.PingTime);
			q.AddValue(entity.PacketLoss);
			q.AddValue(entity.StorageFreeDisk);
			q.AddValue(entity.JobsQueued);
			q.AddValue(entity.PagesQueued);
			q.AddValue(entity.SheetsTotal);
			q.AddValue(entity.SheetsBlack);
			q.AddValue(entity.SheetsColor);
			q.AddValue(entity.SheetsDuplex);
			q.AddValue(entity.SheetsA4);
			q.AddValue(entity.SheetsA3);
			q.AddValue(entity.SheetsPrint);
			q.AddValue(entity.SheetsCopy);
			q.AddValue(entity.SheetsScan);
			q.AddValue(entity.SheetsFax);
			q.AddValue(entity.SheetsBlackPrint);
			q.AddValue(entity.SheetsColorPrint);
			q.AddValue(entity.SheetsBlackCopy);
			q.AddValue(entity.SheetsColorCopy);
			q.AddValue(entity.SheetsSession);
			q.AddValue(entity.StatusUnreachable);
			q.AddValue(entity.StatusError);
			q.AddValue(entity.StatusOffline);
			q.AddValue(entity.StatusPaused);
			q.AddValue(entity.StatusPowerSave);
			q.AddValue(entity.StatusReady);
			q.AddValue(entity.StatusWarmingUp);
			q.AddValue(entity.StatusProcessing);
			q.AddValue(entity.LevelTonerBlack);
			q.AddValue(entity.LevelTonerCyan);
			q.AddValue(entity.LevelTonerMagenta);
			q.AddValue(entity.LevelTonerYellow);
			q.AddValue(entity.LevelDrumBlack);
			q.AddValue(entity.LevelDrumCyan);
			q.AddValue(entity.LevelDrumMagenta);
			q.AddValue(entity.LevelDrumYellow);
			q.AddValue(entity.LevelFuser);
			q.AddValue(entity.LevelTransfer);
			q.AddValue(entity.LevelWaste);
			q.AddValue(entity.LevelStaples);
			q.AddValue(entity.LevelInputTray1);
			q.AddValue(entity.LevelInputTray2);
			q.AddValue(entity.LevelInputTray3);
			q.AddValue(entity.LevelInputTray4);
			q.AddValue(entity.LevelInputManual);
			q.AddValue(entity.LevelInputOther);
			q.AddValue(entity.LevelOutputBin1);
			q.AddValue(entity.LevelOutputBin2);
			q.AddValue(entity.LevelOutputOther);
			q.AddValue(entity.CoverageAverage);
			q.AddValue(entity.CoverageBlack);
			q.AddValue(entity.CoverageCyan);
			q.AddValue(entity.CoverageMagenta);
			q.AddValue(entity.CoverageYellow);
			q.AddValue(entity.MovedFlag);
			q.AddValueAscii(entity.IPAddress, 128);
			q.AddValue(entity.SheetsColorLow);
			q.AddValue(entity.SheetsColorMedium);
			q.AddValue(entity.SheetsColorHigh);
			q.AddValue(entity.SheetsExtra1);
			q.AddValue(entity.SheetsExtra2);

			return q;
		}

		public override SqlDeleteQuery GetDeleteQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			q.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			q.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return q;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter51Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter51Entity entity, [NotNull] QueueCounter51Entity previousState)
		{
			Contract.NotNull(previousState);

			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery([NotNull] SqlProxy proxy, [NotNull] QueueCounter51Entity entity, [CanBeNull] QueueCounter51Entity before)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var q = proxy.CreateUpdateQuery(this);
			bool full = before == null;

			q.ValuesCountHint = full ? 71 : 17;

			if (full || entity.ServerId != before.ServerId)
			{
				q.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			}

			if (full || entity.QueueId != before.QueueId)
			{
				q.AddSetValueAscii(ColumnNameForPropertyQueueId, entity.QueueId, 64);
			}

			if (full || entity.GroupId != before.GroupId)
			{
				q.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			}

			if (full || entity.HasSnmp != before.HasSnmp)
			{
				q.AddSetValue(ColumnNameForPropertyHasSnmp, entity.HasSnmp);
			}

			if (full || entity.Uptime != before.Uptime)
			{
				q.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			}

			if (full || entity.NetworkInbound != before.NetworkInbound)
			{
				q.AddSetValue(ColumnNameForPropertyNetworkInbound, entity.NetworkInbound);
			}

			if (full || entity.NetworkOutbound != before.NetworkOutbound)
			{
				q.AddSetValue(ColumnNameForPropertyNetworkOutbound, entity.NetworkOutbound);
			}

			if (full || entity.PingTime != before.PingTime)
			{
				q.AddSetValue(ColumnNameForPropertyPingTime, entity.PingTime);
			}

			if (full || entity.PacketLoss != before.PacketLoss)
			{
				q.AddSetValue(ColumnNameForPropertyPacketLoss, entity.PacketLoss);
			}

			if (full || entity.StorageFreeDisk != before.StorageFreeDisk)
			{
				q.AddSetValue(ColumnNameForPropertyStorageFreeDisk, entity.StorageFreeDisk);
			}

			if (full || entity.JobsQueued != before.JobsQueued)
			{
				q.AddSetValue(ColumnNameForPropertyJobsQueued, entity.JobsQueued);
			}

			if (full || entity.PagesQueued != before.PagesQueued)
			{
				q.AddSetValue(ColumnNameForPropertyPagesQueued, entity.PagesQueued);
			}

			if (full || entity.SheetsTotal != before.SheetsTotal)
			{
				q.AddSetValue(ColumnNameForPropertySheetsTotal, entity.SheetsTotal);
			}

			if (full || entity.SheetsBlack != before.SheetsBlack)
			{
				q.AddSetValue(ColumnNameForPropertySheetsBlack, entity.SheetsBlack);
			}

			if (full || entity.SheetsColor != before.SheetsColor)
			{
				q.AddSetValue(ColumnNameForPropertySheetsColor, entity.SheetsColor);
			}

			if (full || entity.SheetsDuplex != before.SheetsDuplex)
			{
				q.AddSetValue(ColumnNameForPropertySheetsDuplex, entity.SheetsDuplex);
			}

			if (full || entity.SheetsA4 != before.SheetsA4)
			{
				q.AddSetValue(ColumnNameForPropertySheetsA4, entity.SheetsA4);
			}

			if (full || entity.SheetsA3 != before.SheetsA3)
			{
				q.AddSetValue(ColumnNameForPropertySheetsA3, entity.SheetsA3);
			}

			if (full || entity.SheetsPrint != before.SheetsPrint)
			{
				q.AddSetValue(ColumnNameForPropertySheetsPrint, entity.SheetsPrint);
			}

			if (full || entity.SheetsCopy != before.SheetsCopy)
			{
				q.AddSetValue(ColumnNameForPropertySheetsCopy, entity.SheetsCopy);
			}

			if (full || entity.SheetsScan != before.SheetsScan)
			{
				q.AddSetValue(ColumnNameForPropertySheetsScan, entity.SheetsScan);
			}

			if (full || entity.SheetsFax != before.SheetsFax)
			{
				q.AddSetValue(ColumnNameForPropertySheetsFax, entity.SheetsFax);
			}

			if (full || entity.SheetsBlackPrint != before.SheetsBlackPrint)
			{
				q.AddSetValue(ColumnNameForPropertySheetsBlackPrint, entity.SheetsBlackPrint);
			}

			if (full || entity.SheetsColorPrint != before.SheetsColorPrint)
			{
				q.AddSetValue(ColumnNameForPropertySheetsColorPrint, entity.SheetsColorPrint);
			}

			if (full || entity.SheetsBlackCopy != before.SheetsBlackCopy)
			{
				q.AddSetValue(ColumnNameForPropertySheetsBlackCopy, entity.SheetsBlackCopy);
			}

			if (full || entity.SheetsColorCopy != before.SheetsColorCopy)
			{
				q.AddSetValue(ColumnNameForPropertySheetsColorCopy, entity.SheetsColorCopy);
			}

			if (full || entity.SheetsSession != before.SheetsSession)
			{
				q.AddSetValue(ColumnNameForPropertySheetsSession, entity.SheetsSession);
			}

			if (full || entity.StatusUnreachable != before.StatusUnreachable)
			{
				q.AddSetValue(ColumnNameForPropertyStatusUnreachable, entity.StatusUnreachable);
			}

			if (full || entity.StatusError != before.StatusError)
			{
				q.AddSetValue(ColumnNameForPropertyStatusError, entity.StatusError);
			}

			if (full || entity.StatusOffline != before.StatusOffline)
			{
				q.AddSetValue(ColumnNameForPropertyStatusOffline, entity.StatusOffline);
			}

			if (full || entity.StatusPaused != before.StatusPaused)
			{
				q.AddSetValue(ColumnNameForPropertyStatusPaused, entity.StatusPaused);
			}

			if (full || entity.StatusPowerSave != before.StatusPowerSave)
			{
				q.AddSetValue(ColumnNameForPropertyStatusPowerSave, entity.StatusPowerSave);
			}

			if (full || entity.StatusReady != before.StatusReady)
			{
				q.AddSetValue(ColumnNameForPropertyStatusReady, entity.StatusReady);
			}

			if (full || entity.StatusWarmingUp != before.StatusWarmingUp)
			{
				q.AddSetValue(ColumnNameForPropertyStatusWarmingUp, entity.StatusWarmingUp);
			}

			if (full || entity.StatusProcessing != before.StatusProcessing)
			{
				q.AddSetValue(ColumnNameForPropertyStatusProcessing, entity.StatusProcessing);
			}

			if (full || entity.LevelTonerBlack != before.LevelTonerBlack)
			{
				q.AddSetValue(ColumnNameForPropertyLevelTonerBlack, entity.LevelTonerBlack);
			}

			if (full || entity.LevelTonerCyan != before.LevelTonerCyan)
			{
				q.AddSetValue(ColumnNameForPropertyLevelTonerCyan, entity.LevelTonerCyan);
			}

			if (full || entity.LevelTonerMagenta != before.LevelTonerMagenta)
			{
				q.AddSetValue(ColumnNameForPropertyLevelTonerMagenta, entity.LevelTonerMagenta);
			}

			if (full || entity.LevelTonerYellow != before.LevelTonerYellow)
			{
				q.AddSetValue(ColumnNameForPropertyLevelTonerYellow, entity.LevelTonerYellow);
			}

			if (full || entity.LevelDrumBlack != before.LevelDrumBlack)
			{
				q.AddSetValue(ColumnNameForPropertyLevelDrumBlack, entity.LevelDrumBlack);
			}

			if (full || entity.LevelDrumCyan != before.LevelDrumCyan)
			{
				q.AddSetValue(ColumnNameForPropertyLevelDrumCyan, entity.LevelDrumCyan);
			}

			if (full || entity.LevelDrumMagenta != before.LevelDrumMagenta)
			{
				q.AddSetValue(ColumnNameForPropertyLevelDrumMagenta, entity.LevelDrumMagenta);
			}

			if (full || entity.LevelDrumYellow != before.LevelDrumYellow)
			{
				q.AddSetValue(ColumnNameForPropertyLevelDrumYellow, entity.LevelDrumYellow);
			}

			if (full || entity.LevelFuser != before.LevelFuser)
			{
				q.AddSetValue(ColumnNameForPropertyLevelFuser, entity.LevelFuser);
			}

			if (full || entity.LevelTransfer != before.LevelTransfer)
			{
				q.AddSetValue(ColumnNameForPropertyLevelTransfer, entity.LevelTransfer);
			}

			if (full || entity.LevelWaste != before.LevelWaste)
			{
				q.AddSetValue(ColumnNameForPropertyLevelWaste, entity.LevelWaste);
			}

			if (full || entity.LevelStaples != before.LevelStaples)
			{
				q.AddSetValue(ColumnNameForPropertyLevelStaples, entity.LevelStaples);
			}

			if (full || entity.LevelInputTray1 != before.LevelInputTray1)
			{
				q.AddSetValue(ColumnNameForPropertyLevelInputTray1, entity.LevelInputTray1);
			}

			if (full || entity.LevelInputTray2 != before.LevelInputTray2)
			{
				q.AddSetValue(ColumnNameForPropertyLevelInputTray2, entity.LevelInputTray2);
			}

			if (full || entity.LevelInputTray3 != before.LevelInputTray3)
			{
				q.AddSetValue(ColumnNameForPropertyLevelInputTray3, entity.LevelInputTray3);
			}

			if (full || entity.LevelInputTray4 != before.LevelInputTray4)
			{
				q.AddSetValue(ColumnNameForPropertyLevelInputTray4, entity.LevelInputTray4);
			}

			if (full || entity.LevelInputManual != before.LevelInputManual)
			{
				q.AddSetValue(ColumnNameForPropertyLevelInputManual, entity.LevelInputManual);
			}

			if (full || entity.LevelInputOther != before.LevelInputOther)
			{
				q.AddSetValue(ColumnNameForPropertyLevelInputOther, entity.LevelInputOther);
			}

			if (full || entity.LevelOutputBin1 != before.LevelOutputBin1)
			{
				q.AddSetValue(ColumnNameForPropertyLevelOutputBin1, entity.LevelOutputBin1);
			}

			if (full || entity.LevelOutputBin2 != before.LevelOutputBin2)
			{
				q.AddSetValue(ColumnNameForPropertyLevelOutputBin2, entity.LevelOutputBin2);
			}

			if (full || entity.LevelOutputOther != before.LevelOutputOther)
			{
				q.AddSetValue(ColumnNameForPropertyLevelOutputOther, entity.LevelOutputOther);
			}

			if (full || entity.CoverageAverage != before.CoverageAverage)
			{
				q.AddSetValue(ColumnNameForPropertyCoverageAverage, entity.CoverageAverage);
			}

			if (full || entity.CoverageBlack != before.CoverageBlack)
			{
				q.AddSetValue(ColumnNameForPropertyCoverageBlack, entity.CoverageBlack);
			}

			if (full || entity.CoverageCyan != before.CoverageCyan)
			{
				q.AddSetValue(ColumnNameForPropertyCoverageCyan, entity.CoverageCyan);
			}

			if (full || entity.CoverageMagenta != before.CoverageMagenta)
			{
				q.AddSetValue(ColumnNameForPropertyCoverageMagenta, entity.CoverageMagenta);
			}

			if (full || entity.CoverageYellow != before.CoverageYellow)
			{
				q.AddSetValue(ColumnNameForPropertyCoverageYellow, entity.CoverageYellow);
			}

			if (full || entity.MovedFlag != before.MovedFlag)
			{
				q.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}

			if (full || entity.IPAddress != before.IPAddress)
			{
				q.AddSetValueAscii(ColumnNameForPropertyIPAddress, entity.IPAddress, 128);
			}

			if (full || entity.SheetsColorLow != before.SheetsColorLow)
			{
				q.AddSetValue(ColumnNameForPropertySheetsColorLow, entity.SheetsColorLow);
			}

			if (full || entity.SheetsColorMedium != before.SheetsColorMedium)
			{
				q.AddSetValue(ColumnNameForPropertySheetsColorMedium, entity.SheetsColorMedium);
			}

			if (full || entity.SheetsColorHigh != before.SheetsColorHigh)
			{
				q.AddSetValue(ColumnNameForPropertySheetsColorHigh, entity.SheetsColorHigh);
			}

			if (full || entity.SheetsExtra1 != before.SheetsExtra1)
			{
				q.AddSetValue(ColumnNameForPropertySheetsExtra1, entity.SheetsExtra1);
			}

			if (full || entity.SheetsExtra2 != before.SheetsExtra2)
			{
				q.AddSetValue(ColumnNameForPropertySheetsExtra2, entity.SheetsExtra2);
			}

			if (!q.HasValues) return null;

			if (before != null && entity.Date != before.Date)
			{
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Date' has changed from '" + before.Date + "' to '" + entity.Date + "'!");
			}
			q.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);

			if (before != null && entity.Timeslot != before.Timeslot)
			{
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Timeslot' has changed from '" + before.Timeslot + "' to '" + entity.Timeslot + "'!");
			}
			q.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);

			if (before != null && entity.Level != before.Level)
			{
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Level' has changed from '" + before.Level + "' to '" + entity.Level + "'!");
			}
			q.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);

			return q;
		}

		public override QueueCounter51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static QueueCounter51Entity FromReader([NotNull] DbDataReader reader)
		{
			Contract.NotNull(reader);
			if (reader.FieldCount != 71)
			{
				throw new ArgumentException("Expecting 71 fields (got " + reader.FieldCount + "). Check that you are reading from a QueueCounter table, and that the Database version is correct", nameof(reader));
			}

			var entity = new QueueCounter51Entity();
			entity.Date = SqlHelper.GetFieldDate(reader, 0, DateTime.MinValue);
			entity.Timeslot = SqlHelper.GetFieldInt(reader, 1, (int)(0));
			entity.Level = SqlHelper.GetFieldInt(reader, 2, (int)(0));
			entity.ServerId = SqlHelper.GetFieldString(reader, 3);
			entity.QueueId = SqlHelper.GetFieldString(reader, 4);
			entity.GroupId = SqlHelper.GetFieldString(reader, 5);
			entity.HasSnmp = SqlHelper.GetFieldBool(reader, 6, (bool)(false));
			entity.Uptime = SqlHelper.GetFieldIntNullable(reader, 7, (int?)(null));
			entity.NetworkInbound = SqlHelper.GetFieldLongNullable(reader, 8, (long?)(null));
			entity.NetworkOutbound = SqlHelper.GetFieldLongNullable(reader, 9, (long?)(null));
			entity.PingTime = SqlHelper.GetFieldFloatNullable(reader, 10, (float?)(null));
			entity.PacketLoss = SqlHelper.GetFieldIntNullable(reader, 11, (int?)(null));
			entity.StorageFreeDisk = SqlHelper.GetFieldLongNullable(reader, 12, (long?)(null));
			entity.JobsQueued = SqlHelper.GetFieldIntNullable(reader, 13, (int?)(null));
			entity.PagesQueued = SqlHelper.GetFieldIntNullable(reader, 14, (int?)(null));
			entity.SheetsTotal = SqlHelper.GetFieldIntNullable(reader, 15, (int?)(null));
			entity.SheetsBlack = SqlHelper.GetFieldIntNullable(reader, 16, (int?)(null));
			entity.SheetsColor = SqlHelper.GetFieldIntNullable(reader, 17, (int?)(null));
			entity.SheetsDuplex = SqlHelper.GetFieldIntNullable(reader, 18, (int?)(null));
			entity.SheetsA4 = SqlHelper.GetFieldIntNullable(reader, 19, (int?)(null));
			entity.SheetsA3 = SqlHelper.GetFieldIntNullable(reader, 20, (int?)(null));
			entity.SheetsPrint = SqlHelper.GetFieldIntNullable(reader, 21, (int?)(null));
			entity.SheetsCopy = SqlHelper.GetFieldIntNullable(reader, 22, (int?)(null));
			entity.SheetsScan = SqlHelper.GetFieldIntNullable(reader, 23, (int?)(null));
			entity.SheetsFax = SqlHelper.GetFieldIntNullable(reader, 24, (int?)(null));
			entity.SheetsBlackPrint = SqlHelper.GetFieldIntNullable(reader, 25, (int?)(null));
			entity.SheetsColorPrint = SqlHelper.GetFieldIntNullable(reader, 26, (int?)(null));
			entity.SheetsBlackCopy = SqlHelper.GetFieldIntNullable(reader, 27, (int?)(null));
			entity.SheetsColorCopy = SqlHelper.GetFieldIntNullable(reader, 28, (int?)(null));
			entity.SheetsSession = SqlHelper.GetFieldIntNullable(reader, 29, (int?)(null));
			entity.StatusUnreachable = SqlHelper.GetFieldIntNullable(reader, 30, (int?)(null));
			entity.StatusError = SqlHelper.GetFieldIntNullable(reader, 31, (int?)(null));
			entity.StatusOffline = SqlHelper.GetFieldIntNullable(reader, 32, (int?)(null));
			entity.StatusPaused = SqlHelper.GetFieldIntNullable(reader, 33, (int?)(null));
			entity.StatusPowerSave = SqlHelper.GetFieldIntNullable(reader, 34, (int?)(null));
			entity.StatusReady = SqlHelper.GetFieldIntNullable(reader, 35, (int?)(null));
			entity.StatusWarmingUp = SqlHelper.GetFieldIntNullable(reader, 36, (int?)(null));
			entity.StatusProcessing = SqlHelper.GetFieldIntNullable(reader, 37, (int?)(null));
			entity.LevelTonerBlack = SqlHelper.GetFieldIntNullable(reader, 38, (int?)(null));
			entity.LevelTonerCyan = SqlHelper.GetFieldIntNullable(reader, 39, (int?)(null));
			entity.LevelTonerMagenta = SqlHelper.GetFieldIntNullable(reader, 40, (int?)(null));
			entity.LevelTonerYellow = SqlHelper.GetFieldIntNullable(reader, 41, (int?)(null));
			entity.LevelDrumBlack = SqlHelper.GetFieldIntNullable(reader, 42, (int?)(null));
			entity.LevelDrumCyan = SqlHelper.GetFieldIntNullable(reader, 43, (int?)(null));
			entity.LevelDrumMagenta = SqlHelper.GetFieldIntNullable(reader, 44, (int?)(null));
			entity.LevelDrumYellow = SqlHelper.GetFieldIntNullable(reader, 45, (int?)(null));
			entity.LevelFuser = SqlHelper.GetFieldIntNullable(reader, 46, (int?)(null));
			entity.LevelTransfer = SqlHelper.GetFieldIntNullable(reader, 47, (int?)(null));
			entity.LevelWaste = SqlHelper.GetFieldIntNullable(reader, 48, (int?)(null));
			entity.LevelStaples = SqlHelper.GetFieldIntNullable(reader, 49, (int?)(null));
			entity.LevelInputTray1 = SqlHelper.GetFieldIntNullable(reader, 50, (int?)(null));
			entity.LevelInputTray2 = SqlHelper.GetFieldIntNullable(reader, 51, (int?)(null));
			entity.LevelInputTray3 = SqlHelper.GetFieldIntNullable(reader, 52, (int?)(null));
			entity.LevelInputTray4 = SqlHelper.GetFieldIntNullable(reader, 53, (int?)(null));
			entity.LevelInputManual = SqlHelper.GetFieldIntNullable(reader, 54, (int?)(null));
			entity.LevelInputOther = SqlHelper.GetFieldIntNullable(reader, 55, (int?)(null));
			entity.LevelOutputBin1 = SqlHelper.GetFieldIntNullable(reader, 56, (int?)(null));
			entity.LevelOutputBin2 = SqlHelper.GetFieldIntNullable(reader, 57, (int?)(null));
			entity.LevelOutputOther = SqlHelper.GetFieldIntNullable(reader, 58, (int?)(null));
			entity.CoverageAverage = SqlHelper.GetFieldIntNullable(reader, 59, (int?)(null));
			entity.CoverageBlack = SqlHelper.GetFieldIntNullable(reader, 60, (int?)(null));
			entity.CoverageCyan = SqlHelper.GetFieldIntNullable(reader, 61, (int?)(null));
			entity.CoverageMagenta = SqlHelper.GetFieldIntNullable(reader, 62, (int?)(null));
			entity.CoverageYellow = SqlHelper.GetFieldIntNullable(reader, 63, (int?)(null));
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 64, (int?)(null));
			entity.IPAddress = SqlHelper.GetFieldString(reader, 65);
			entity.SheetsColorLow = SqlHelper.GetFieldIntNullable(reader, 66, (int?)(null));
			entity.SheetsColorMedium = SqlHelper.GetFieldIntNullable(reader, 67, (int?)(null));
			entity.SheetsColorHigh = SqlHelper.GetFieldIntNullable(reader, 68, (int?)(null));
			entity.SheetsExtra1 = SqlHelper.GetFieldIntNullable(reader, 69, (int?)(null));
			entity.SheetsExtra2 = SqlHelper.GetFieldIntNullable(reader, 70, (int?)(null));

			return entity;
		}

		public static int GetColumnIndex([NotNull] string columnName)
		{
			Contract.NotNull(columnName);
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
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity QueueCounter", nameof(columnName));
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			}

			return Columns[index];
		}

		[NotNull]
		public static string MapToColumn(string attributeName)
		{
			return Columns[QueuesCounters51Type.Instance.GetAttributeIndex(attributeName)];
		}

		[NotNull]
		public static string[] MapToColumns([NotNull] params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[QueuesCounters51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}

			return columns;
		}

	}

	#endregion

}

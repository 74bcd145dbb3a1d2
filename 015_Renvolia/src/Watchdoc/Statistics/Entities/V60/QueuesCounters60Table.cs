#pragma warning disable 1591 // don't warn on missing comments in generated code

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Data.Common;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Serialization.Xml;
	using System.CodeDom.Compiler;

	[EntitySqlSchema("queuescounters", Version = 10, FieldPrefix = "cnt", SerializedSchema =
		"@cntDATE!" +
		"|#cntTIMESLOT!" +
		"|#cntLEVEL!" +
		"|cntSERVER" +
		"|cntQUEUE" +
		"|cntQGROUP" +
		"|?cntSNMP" +
		"|#cntUPTIME" +
		"|#cntNETWORKINBOUND" +
		"|#cntNETWORKOUTBOUND" +
		"|%cntPINGTIME" +
		"|#cntPACKETLOSS" +
		"|#cntSTORAGEFREE" +
		"|#cntJOBSQUEUED" +
		"|#cntPAGESQUEUED" +
		"|#cntSHEETSTOTAL" +
		"|#cntSHEETSBLACK" +
		"|#cntSHEETSCOLOR" +
		"|#cntSHEETSDUPLEX" +
		"|#cntSHEETSA4" +
		"|#cntSHEETSA3" +
		"|#cntSHEETSPRINT" +
		"|#cntSHEETSCOPY" +
		"|#cntSHEETSSCAN" +
		"|#cntSHEETSFAX" +
		"|#cntSHEETSBLACKPRINT" +
		"|#cntSHEETSCOLORPRINT" +
		"|#cntSHEETSBLACKCOPY" +
		"|#cntSHEETSCOLORCOPY" +
		"|#cntSHEETSSESSION" +
		"|#dltSTATUSUNREACHABLE" +
		"|#dltSTATUSERROR" +
		"|#dltSTATUSOFFLINE" +
		"|#dltSTATUSPAUSED" +
		"|#dltSTATUSPOWERSAVE" +
		"|#dltSTATUSREADY" +
		"|#dltSTATUSWARMINGUP" +
		"|#dltSTATUSPROCESSING" +
		"|#cntINKTONERBLACK" +
		"|#cntINKTONERCYAN" +
		"|#cntINKTONERMAGENTA" +
		"|#cntINKTONERYELLOW" +
		"|#cntINKDRUMBLACK" +
		"|#cntINKDRUMCYAN" +
		"|#cntINKDRUMMAGENTA" +
		"|#cntINKDRUMYELLOW" +
		"|#cntINKFUSER" +
		"|#cntINKTRANSFER" +
		"|#cntINKWASTE" +
		"|#cntINKSTAPLES" +
		"|#cntINPUTTRAY1" +
		"|#cntINPUTTRAY2" +
		"|#cntINPUTTRAY3" +
		"|#cntINPUTTRAY4" +
		"|#cntINPUTMANUAL" +
		"|#cntINPUTOTHER" +
		"|#cntOUTPUTBIN1" +
		"|#cntOUTPUTBIN2" +
		"|#cntOUTPUTOTHER" +
		"|#cntCOVERAGEAVG" +
		"|#cntCOVERAGEBLACK" +
		"|#cntCOVERAGECYAN" +
		"|#cntCOVERAGEMANGETA" +
		"|#cntCOVERAGEYELLOW" +
		"|#cntMOVED" +
		"|cntIPADDRESS" +
		"|#cntSHEETSCOLORLOW" +
		"|#cntSHEETSCOLORMEDIUM" +
		"|#cntSHEETSCOLORHIGH" +
		"|#cntSHETTSEXTRA1" +
		"|#cntSHETTSEXTRA2" +
		"|cntSERIAL" +
		"|cntMACADDRESS" +
		"|#cntSHEETSSMALLTOTAL" +
		"|#cntSHEETSSMALLTOTALBLACK" +
		"|#cntSHEETSSMALLTOTALCOLOR" +
		"|#cntSHEETSSMALLIMPRESSIONBLACK" +
		"|#cntSHEETSSMALLIMPRESSIONCOLOR" +
		"|#cntSHEETSSMALLCOPYBLACK" +
		"|#cntSHEETSSMALLCOPYCOLOR" +
		"|#cntSHEETSSMALLFAXINBLACK" +
		"|#cntSHEETSSMALLFAXINCOLOR" +
		"|#cntSHEETSLARGETOTAL" +
		"|#cntSHEETSLARGETOTALBLACK" +
		"|#cntSHEETSLARGETOTALCOLOR" +
		"|#cntSHEETSLARGEIMPRESSIONBLACK" +
		"|#cntSHEETSLARGEIMPRESSIONCOLOR" +
		"|#cntSHEETSLARGECOPYBLACK" +
		"|#cntSHEETSLARGECOPYCOLOR" +
		"|#cntSHEETSLARGEFAXINBLACK" +
		"|#cntSHEETSLARGEFAXINCOLOR"
	)]
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class QueuesCounters60Table : EntityStore<QueueCounter60Entity>
	{

		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.Date"/></summary>
		public const string ColumnNameForPropertyDate = "cntDATE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.Timeslot"/></summary>
		public const string ColumnNameForPropertyTimeslot = "cntTIMESLOT";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.Level"/></summary>
		public const string ColumnNameForPropertyLevel = "cntLEVEL";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.ServerId"/></summary>
		public const string ColumnNameForPropertyServerId = "cntSERVER";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.QueueId"/></summary>
		public const string ColumnNameForPropertyQueueId = "cntQUEUE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.GroupId"/></summary>
		public const string ColumnNameForPropertyGroupId = "cntQGROUP";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.HasSnmp"/></summary>
		public const string ColumnNameForPropertyHasSnmp = "cntSNMP";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.Uptime"/></summary>
		public const string ColumnNameForPropertyUptime = "cntUPTIME";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.NetworkInbound"/></summary>
		public const string ColumnNameForPropertyNetworkInbound = "cntNETWORKINBOUND";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.NetworkOutbound"/></summary>
		public const string ColumnNameForPropertyNetworkOutbound = "cntNETWORKOUTBOUND";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.PingTime"/></summary>
		public const string ColumnNameForPropertyPingTime = "cntPINGTIME";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.PacketLoss"/></summary>
		public const string ColumnNameForPropertyPacketLoss = "cntPACKETLOSS";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StorageFreeDisk"/></summary>
		public const string ColumnNameForPropertyStorageFreeDisk = "cntSTORAGEFREE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.JobsQueued"/></summary>
		public const string ColumnNameForPropertyJobsQueued = "cntJOBSQUEUED";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.PagesQueued"/></summary>
		public const string ColumnNameForPropertyPagesQueued = "cntPAGESQUEUED";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsTotal"/></summary>
		public const string ColumnNameForPropertySheetsTotal = "cntSHEETSTOTAL";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsBlack"/></summary>
		public const string ColumnNameForPropertySheetsBlack = "cntSHEETSBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsColor"/></summary>
		public const string ColumnNameForPropertySheetsColor = "cntSHEETSCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsDuplex"/></summary>
		public const string ColumnNameForPropertySheetsDuplex = "cntSHEETSDUPLEX";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsA4"/></summary>
		public const string ColumnNameForPropertySheetsA4 = "cntSHEETSA4";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsA3"/></summary>
		public const string ColumnNameForPropertySheetsA3 = "cntSHEETSA3";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsPrint"/></summary>
		public const string ColumnNameForPropertySheetsPrint = "cntSHEETSPRINT";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsCopy"/></summary>
		public const string ColumnNameForPropertySheetsCopy = "cntSHEETSCOPY";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsScan"/></summary>
		public const string ColumnNameForPropertySheetsScan = "cntSHEETSSCAN";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsFax"/></summary>
		public const string ColumnNameForPropertySheetsFax = "cntSHEETSFAX";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsBlackPrint"/></summary>
		public const string ColumnNameForPropertySheetsBlackPrint = "cntSHEETSBLACKPRINT";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsColorPrint"/></summary>
		public const string ColumnNameForPropertySheetsColorPrint = "cntSHEETSCOLORPRINT";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsBlackCopy"/></summary>
		public const string ColumnNameForPropertySheetsBlackCopy = "cntSHEETSBLACKCOPY";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsColorCopy"/></summary>
		public const string ColumnNameForPropertySheetsColorCopy = "cntSHEETSCOLORCOPY";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSession"/></summary>
		public const string ColumnNameForPropertySheetsSession = "cntSHEETSSESSION";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusUnreachable"/></summary>
		public const string ColumnNameForPropertyStatusUnreachable = "dltSTATUSUNREACHABLE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusError"/></summary>
		public const string ColumnNameForPropertyStatusError = "dltSTATUSERROR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusOffline"/></summary>
		public const string ColumnNameForPropertyStatusOffline = "dltSTATUSOFFLINE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusPaused"/></summary>
		public const string ColumnNameForPropertyStatusPaused = "dltSTATUSPAUSED";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusPowerSave"/></summary>
		public const string ColumnNameForPropertyStatusPowerSave = "dltSTATUSPOWERSAVE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusReady"/></summary>
		public const string ColumnNameForPropertyStatusReady = "dltSTATUSREADY";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusWarmingUp"/></summary>
		public const string ColumnNameForPropertyStatusWarmingUp = "dltSTATUSWARMINGUP";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.StatusProcessing"/></summary>
		public const string ColumnNameForPropertyStatusProcessing = "dltSTATUSPROCESSING";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelTonerBlack"/></summary>
		public const string ColumnNameForPropertyLevelTonerBlack = "cntINKTONERBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelTonerCyan"/></summary>
		public const string ColumnNameForPropertyLevelTonerCyan = "cntINKTONERCYAN";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelTonerMagenta"/></summary>
		public const string ColumnNameForPropertyLevelTonerMagenta = "cntINKTONERMAGENTA";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelTonerYellow"/></summary>
		public const string ColumnNameForPropertyLevelTonerYellow = "cntINKTONERYELLOW";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelDrumBlack"/></summary>
		public const string ColumnNameForPropertyLevelDrumBlack = "cntINKDRUMBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelDrumCyan"/></summary>
		public const string ColumnNameForPropertyLevelDrumCyan = "cntINKDRUMCYAN";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelDrumMagenta"/></summary>
		public const string ColumnNameForPropertyLevelDrumMagenta = "cntINKDRUMMAGENTA";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelDrumYellow"/></summary>
		public const string ColumnNameForPropertyLevelDrumYellow = "cntINKDRUMYELLOW";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelFuser"/></summary>
		public const string ColumnNameForPropertyLevelFuser = "cntINKFUSER";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelTransfer"/></summary>
		public const string ColumnNameForPropertyLevelTransfer = "cntINKTRANSFER";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelWaste"/></summary>
		public const string ColumnNameForPropertyLevelWaste = "cntINKWASTE";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelStaples"/></summary>
		public const string ColumnNameForPropertyLevelStaples = "cntINKSTAPLES";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelInputTray1"/></summary>
		public const string ColumnNameForPropertyLevelInputTray1 = "cntINPUTTRAY1";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelInputTray2"/></summary>
		public const string ColumnNameForPropertyLevelInputTray2 = "cntINPUTTRAY2";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelInputTray3"/></summary>
		public const string ColumnNameForPropertyLevelInputTray3 = "cntINPUTTRAY3";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelInputTray4"/></summary>
		public const string ColumnNameForPropertyLevelInputTray4 = "cntINPUTTRAY4";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelInputManual"/></summary>
		public const string ColumnNameForPropertyLevelInputManual = "cntINPUTMANUAL";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelInputOther"/></summary>
		public const string ColumnNameForPropertyLevelInputOther = "cntINPUTOTHER";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelOutputBin1"/></summary>
		public const string ColumnNameForPropertyLevelOutputBin1 = "cntOUTPUTBIN1";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelOutputBin2"/></summary>
		public const string ColumnNameForPropertyLevelOutputBin2 = "cntOUTPUTBIN2";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.LevelOutputOther"/></summary>
		public const string ColumnNameForPropertyLevelOutputOther = "cntOUTPUTOTHER";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.CoverageAverage"/></summary>
		public const string ColumnNameForPropertyCoverageAverage = "cntCOVERAGEAVG";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.CoverageBlack"/></summary>
		public const string ColumnNameForPropertyCoverageBlack = "cntCOVERAGEBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.CoverageCyan"/></summary>
		public const string ColumnNameForPropertyCoverageCyan = "cntCOVERAGECYAN";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.CoverageMagenta"/></summary>
		public const string ColumnNameForPropertyCoverageMagenta = "cntCOVERAGEMANGETA";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.CoverageYellow"/></summary>
		public const string ColumnNameForPropertyCoverageYellow = "cntCOVERAGEYELLOW";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.MovedFlag"/></summary>
		public const string ColumnNameForPropertyMovedFlag = "cntMOVED";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.IPAddress"/></summary>
		public const string ColumnNameForPropertyIPAddress = "cntIPADDRESS";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsColorLow"/></summary>
		public const string ColumnNameForPropertySheetsColorLow = "cntSHEETSCOLORLOW";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsColorMedium"/></summary>
		public const string ColumnNameForPropertySheetsColorMedium = "cntSHEETSCOLORMEDIUM";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsColorHigh"/></summary>
		public const string ColumnNameForPropertySheetsColorHigh = "cntSHEETSCOLORHIGH";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsExtra1"/></summary>
		public const string ColumnNameForPropertySheetsExtra1 = "cntSHETTSEXTRA1";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsExtra2"/></summary>
		public const string ColumnNameForPropertySheetsExtra2 = "cntSHETTSEXTRA2";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.Serial"/></summary>
		public const string ColumnNameForPropertySerial = "cntSERIAL";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.MacAddress"/></summary>
		public const string ColumnNameForPropertyMacAddress = "cntMACADDRESS";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallTotal"/></summary>
		public const string ColumnNameForPropertySheetsSmallTotal = "cntSHEETSSMALLTOTAL";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallTotalBlack"/></summary>
		public const string ColumnNameForPropertySheetsSmallTotalBlack = "cntSHEETSSMALLTOTALBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallTotalColor"/></summary>
		public const string ColumnNameForPropertySheetsSmallTotalColor = "cntSHEETSSMALLTOTALCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallPrintBlack"/></summary>
		public const string ColumnNameForPropertySheetsSmallPrintBlack = "cntSHEETSSMALLIMPRESSIONBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallPrintColor"/></summary>
		public const string ColumnNameForPropertySheetsSmallPrintColor = "cntSHEETSSMALLIMPRESSIONCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallCopyBlack"/></summary>
		public const string ColumnNameForPropertySheetsSmallCopyBlack = "cntSHEETSSMALLCOPYBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallCopyColor"/></summary>
		public const string ColumnNameForPropertySheetsSmallCopyColor = "cntSHEETSSMALLCOPYCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallFaxInBlack"/></summary>
		public const string ColumnNameForPropertySheetsSmallFaxInBlack = "cntSHEETSSMALLFAXINBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsSmallFaxInColor"/></summary>
		public const string ColumnNameForPropertySheetsSmallFaxInColor = "cntSHEETSSMALLFAXINCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeTotal"/></summary>
		public const string ColumnNameForPropertySheetsLargeTotal = "cntSHEETSLARGETOTAL";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeTotalBlack"/></summary>
		public const string ColumnNameForPropertySheetsLargeTotalBlack = "cntSHEETSLARGETOTALBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeTotalColor"/></summary>
		public const string ColumnNameForPropertySheetsLargeTotalColor = "cntSHEETSLARGETOTALCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargePrintBlack"/></summary>
		public const string ColumnNameForPropertySheetsLargePrintBlack = "cntSHEETSLARGEIMPRESSIONBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargePrintColor"/></summary>
		public const string ColumnNameForPropertySheetsLargePrintColor = "cntSHEETSLARGEIMPRESSIONCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeCopyBlack"/></summary>
		public const string ColumnNameForPropertySheetsLargeCopyBlack = "cntSHEETSLARGECOPYBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeCopyColor"/></summary>
		public const string ColumnNameForPropertySheetsLargeCopyColor = "cntSHEETSLARGECOPYCOLOR";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeFaxInBlack"/></summary>
		public const string ColumnNameForPropertySheetsLargeFaxInBlack = "cntSHEETSLARGEFAXINBLACK";
		/// <summary>Name of the column that stores the value of <see cref="QueueCounter.SheetsLargeFaxInColor"/></summary>
		public const string ColumnNameForPropertySheetsLargeFaxInColor = "cntSHEETSLARGEFAXINCOLOR";
		/// <summary>List of the names of all the columns returned by this table </summary>
		public static readonly string[] Columns = new string[]
		{
			ColumnNameForPropertyDate,
			ColumnNameForPropertyTimeslot,
			ColumnNameForPropertyLevel,
			ColumnNameForPropertyServerId,
			ColumnNameForPropertyQueueId,
			ColumnNameForPropertyGroupId,
			ColumnNameForPropertyHasSnmp,
			ColumnNameForPropertyUptime,
			ColumnNameForPropertyNetworkInbound,
			ColumnNameForPropertyNetworkOutbound,
			ColumnNameForPropertyPingTime,
			ColumnNameForPropertyPacketLoss,
			ColumnNameForPropertyStorageFreeDisk,
			ColumnNameForPropertyJobsQueued,
			ColumnNameForPropertyPagesQueued,
			ColumnNameForPropertySheetsTotal,
			ColumnNameForPropertySheetsBlack,
			ColumnNameForPropertySheetsColor,
			ColumnNameForPropertySheetsDuplex,
			ColumnNameForPropertySheetsA4,
			ColumnNameForPropertySheetsA3,
			ColumnNameForPropertySheetsPrint,
			ColumnNameForPropertySheetsCopy,
			ColumnNameForPropertySheetsScan,
			ColumnNameForPropertySheetsFax,
			ColumnNameForPropertySheetsBlackPrint,
			ColumnNameForPropertySheetsColorPrint,
			ColumnNameForPropertySheetsBlackCopy,
			ColumnNameForPropertySheetsColorCopy,
			ColumnNameForPropertySheetsSession,
			ColumnNameForPropertyStatusUnreachable,
			ColumnNameForPropertyStatusError,
			ColumnNameForPropertyStatusOffline,
			ColumnNameForPropertyStatusPaused,
			ColumnNameForPropertyStatusPowerSave,
			ColumnNameForPropertyStatusReady,
			ColumnNameForPropertyStatusWarmingUp,
			ColumnNameForPropertyStatusProcessing,
			ColumnNameForPropertyLevelTonerBlack,
			ColumnNameForPropertyLevelTonerCyan,
			ColumnNameForPropertyLevelTonerMagenta,
			ColumnNameForPropertyLevelTonerYellow,
			ColumnNameForPropertyLevelDrumBlack,
			ColumnNameForPropertyLevelDrumCyan,
			ColumnNameForPropertyLevelDrumMagenta,
			ColumnNameForPropertyLevelDrumYellow,
			ColumnNameForPropertyLevelFuser,
			ColumnNameForPropertyLevelTransfer,
			ColumnNameForPropertyLevelWaste,
			ColumnNameForPropertyLevelStaples,
			ColumnNameForPropertyLevelInputTray1,
			ColumnNameForPropertyLevelInputTray2,
			ColumnNameForPropertyLevelInputTray3,
			ColumnNameForPropertyLevelInputTray4,
			ColumnNameForPropertyLevelInputManual,
			ColumnNameForPropertyLevelInputOther,
			ColumnNameForPropertyLevelOutputBin1,
			ColumnNameForPropertyLevelOutputBin2,
			ColumnNameForPropertyLevelOutputOther,
			ColumnNameForPropertyCoverageAverage,
			ColumnNameForPropertyCoverageBlack,
			ColumnNameForPropertyCoverageCyan,
			ColumnNameForPropertyCoverageMagenta,
			ColumnNameForPropertyCoverageYellow,
			ColumnNameForPropertyMovedFlag,
			ColumnNameForPropertyIPAddress,
			ColumnNameForPropertySheetsColorLow,
			ColumnNameForPropertySheetsColorMedium,
			ColumnNameForPropertySheetsColorHigh,
			ColumnNameForPropertySheetsExtra1,
			ColumnNameForPropertySheetsExtra2,
			ColumnNameForPropertySerial,
			ColumnNameForPropertyMacAddress,
			ColumnNameForPropertySheetsSmallTotal,
			ColumnNameForPropertySheetsSmallTotalBlack,
			ColumnNameForPropertySheetsSmallTotalColor,
			ColumnNameForPropertySheetsSmallPrintBlack,
			ColumnNameForPropertySheetsSmallPrintColor,
			ColumnNameForPropertySheetsSmallCopyBlack,
			ColumnNameForPropertySheetsSmallCopyColor,
			ColumnNameForPropertySheetsSmallFaxInBlack,
			ColumnNameForPropertySheetsSmallFaxInColor,
			ColumnNameForPropertySheetsLargeTotal,
			ColumnNameForPropertySheetsLargeTotalBlack,
			ColumnNameForPropertySheetsLargeTotalColor,
			ColumnNameForPropertySheetsLargePrintBlack,
			ColumnNameForPropertySheetsLargePrintColor,
			ColumnNameForPropertySheetsLargeCopyBlack,
			ColumnNameForPropertySheetsLargeCopyColor,
			ColumnNameForPropertySheetsLargeFaxInBlack,
			ColumnNameForPropertySheetsLargeFaxInColor
		};

		/// <inheritdoc />
		public QueuesCounters60Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		/// <summary>Clone the Queue_Counters60 table, when propagating changes on a new transaction</summary>
		/// <param name="source">Original table instance</param>
		/// <param name="repository">New repository that owns the copy of the table (it belongs to a new transaction)</param>
		internal QueuesCounters60Table(QueuesCounters60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		/// <returns>A builder instance representing a query that will return a single element from its primary key.</returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, QueueCounter60Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateSelectQuery("*", this);

			query.AddWhereEQ(ColumnNameForPropertyDate,entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot,entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel,entity.Level);

			return query;
		}

		/// <returns>A builder instance that represents an insertion into the table.</returns>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, QueueCounter60Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 91;

			query.AddValueOrNULL(entity.Date, System.DateTime.MinValue);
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
			query.AddValue(entity.Serial, 64);
			query.AddValue(entity.MacAddress, 64);
			query.AddValue(entity.SheetsSmallTotal);
			query.AddValue(entity.SheetsSmallTotalBlack);
			query.AddValue(entity.SheetsSmallTotalColor);
			query.AddValue(entity.SheetsSmallPrintBlack);
			query.AddValue(entity.SheetsSmallPrintColor);
			query.AddValue(entity.SheetsSmallCopyBlack);
			query.AddValue(entity.SheetsSmallCopyColor);
			query.AddValue(entity.SheetsSmallFaxInBlack);
			query.AddValue(entity.SheetsSmallFaxInColor);
			query.AddValue(entity.SheetsLargeTotal);
			query.AddValue(entity.SheetsLargeTotalBlack);
			query.AddValue(entity.SheetsLargeTotalColor);
			query.AddValue(entity.SheetsLargePrintBlack);
			query.AddValue(entity.SheetsLargePrintColor);
			query.AddValue(entity.SheetsLargeCopyBlack);
			query.AddValue(entity.SheetsLargeCopyColor);
			query.AddValue(entity.SheetsLargeFaxInBlack);
			query.AddValue(entity.SheetsLargeFaxInColor);

			return query;
		}

		/// <returns>A builder instance that represents a deletion of the table that match the primary key of the entity</returns>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, QueueCounter60Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateDeleteQuery(this);

			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);

			return query;
		}

		/// <returns>A builder instance that represents an update of the table that match the primary key of the document, and which updates all columns to their new value.</returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, QueueCounter60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <returns>A builder instance that represents an update of the table that match the primary key of the document, and which updates the columns of modified properties to their new value.</returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, QueueCounter60Entity entity, QueueCounter60Entity previousState)
		{
			Contract.NotNull(previousState);

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, QueueCounter60Entity entity, QueueCounter60Entity before)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateUpdateQuery(this);

			bool all = before == null;

			query.ValuesCountHint = all ? 91 : 22;

			if (all || entity.ServerId != before.ServerId) { query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64); }

			if (all || entity.QueueId != before.QueueId) { query.AddSetValueAscii(ColumnNameForPropertyQueueId, entity.QueueId, 64); }

			if (all || entity.GroupId != before.GroupId) { query.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64); }

			if (all || entity.HasSnmp != before.HasSnmp) { query.AddSetValue(ColumnNameForPropertyHasSnmp, entity.HasSnmp); }

			if (all || entity.Uptime != before.Uptime) { query.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime); }

			if (all || entity.NetworkInbound != before.NetworkInbound) { query.AddSetValue(ColumnNameForPropertyNetworkInbound, entity.NetworkInbound); }

			if (all || entity.NetworkOutbound != before.NetworkOutbound) { query.AddSetValue(ColumnNameForPropertyNetworkOutbound, entity.NetworkOutbound); }

			if (all || entity.PingTime != before.PingTime) { query.AddSetValue(ColumnNameForPropertyPingTime, entity.PingTime); }

			if (all || entity.PacketLoss != before.PacketLoss) { query.AddSetValue(ColumnNameForPropertyPacketLoss, entity.PacketLoss); }

			if (all || entity.StorageFreeDisk != before.StorageFreeDisk) { query.AddSetValue(ColumnNameForPropertyStorageFreeDisk, entity.StorageFreeDisk); }

			if (all || entity.JobsQueued != before.JobsQueued) { query.AddSetValue(ColumnNameForPropertyJobsQueued, entity.JobsQueued); }

			if (all || entity.PagesQueued != before.PagesQueued) { query.AddSetValue(ColumnNameForPropertyPagesQueued, entity.PagesQueued); }

			if (all || entity.SheetsTotal != before.SheetsTotal) { query.AddSetValue(ColumnNameForPropertySheetsTotal, entity.SheetsTotal); }

			if (all || entity.SheetsBlack != before.SheetsBlack) { query.AddSetValue(ColumnNameForPropertySheetsBlack, entity.SheetsBlack); }

			if (all || entity.SheetsColor != before.SheetsColor) { query.AddSetValue(ColumnNameForPropertySheetsColor, entity.SheetsColor); }

			if (all || entity.SheetsDuplex != before.SheetsDuplex) { query.AddSetValue(ColumnNameForPropertySheetsDuplex, entity.SheetsDuplex); }

			if (all || entity.SheetsA4 != before.SheetsA4) { query.AddSetValue(ColumnNameForPropertySheetsA4, entity.SheetsA4); }

			if (all || entity.SheetsA3 != before.SheetsA3) { query.AddSetValue(ColumnNameForPropertySheetsA3, entity.SheetsA3); }

			if (all || entity.SheetsPrint != before.SheetsPrint) { query.AddSetValue(ColumnNameForPropertySheetsPrint, entity.SheetsPrint); }

			if (all || entity.SheetsCopy != before.SheetsCopy) { query.AddSetValue(ColumnNameForPropertySheetsCopy, entity.SheetsCopy); }

			if (all || entity.SheetsScan != before.SheetsScan) { query.AddSetValue(ColumnNameForPropertySheetsScan, entity.SheetsScan); }

			if (all || entity.SheetsFax != before.SheetsFax) { query.AddSetValue(ColumnNameForPropertySheetsFax, entity.SheetsFax); }

			if (all || entity.SheetsBlackPrint != before.SheetsBlackPrint) { query.AddSetValue(ColumnNameForPropertySheetsBlackPrint, entity.SheetsBlackPrint); }

			if (all || entity.SheetsColorPrint != before.SheetsColorPrint) { query.AddSetValue(ColumnNameForPropertySheetsColorPrint, entity.SheetsColorPrint); }

			if (all || entity.SheetsBlackCopy != before.SheetsBlackCopy) { query.AddSetValue(ColumnNameForPropertySheetsBlackCopy, entity.SheetsBlackCopy); }

			if (all || entity.SheetsColorCopy != before.SheetsColorCopy) { query.AddSetValue(ColumnNameForPropertySheetsColorCopy, entity.SheetsColorCopy); }

			if (all || entity.SheetsSession != before.SheetsSession) { query.AddSetValue(ColumnNameForPropertySheetsSession, entity.SheetsSession); }

			if (all || entity.StatusUnreachable != before.StatusUnreachable) { query.AddSetValue(ColumnNameForPropertyStatusUnreachable, entity.StatusUnreachable); }

			if (all || entity.StatusError != before.StatusError) { query.AddSetValue(ColumnNameForPropertyStatusError, entity.StatusError); }

			if (all || entity.StatusOffline != before.StatusOffline) { query.AddSetValue(ColumnNameForPropertyStatusOffline, entity.StatusOffline); }

			if (all || entity.StatusPaused != before.StatusPaused) { query.AddSetValue(ColumnNameForPropertyStatusPaused, entity.StatusPaused); }

			if (all || entity.StatusPowerSave != before.StatusPowerSave) { query.AddSetValue(ColumnNameForPropertyStatusPowerSave, entity.StatusPowerSave); }

			if (all || entity.StatusReady != before.StatusReady) { query.AddSetValue(ColumnNameForPropertyStatusReady, entity.StatusReady); }

			if (all || entity.StatusWarmingUp != before.StatusWarmingUp) { query.AddSetValue(ColumnNameForPropertyStatusWarmingUp, entity.StatusWarmingUp); }

			if (all || entity.StatusProcessing != before.StatusProcessing) { query.AddSetValue(ColumnNameForPropertyStatusProcessing, entity.StatusProcessing); }

			if (all || entity.LevelTonerBlack != before.LevelTonerBlack) { query.AddSetValue(ColumnNameForPropertyLevelTonerBlack, entity.LevelTonerBlack); }

			if (all || entity.LevelTonerCyan != before.LevelTonerCyan) { query.AddSetValue(ColumnNameForPropertyLevelTonerCyan, entity.LevelTonerCyan); }

			if (all || entity.LevelTonerMagenta != before.LevelTonerMagenta) { query.AddSetValue(ColumnNameForPropertyLevelTonerMagenta, entity.LevelTonerMagenta); }

			if (all || entity.LevelTonerYellow != before.LevelTonerYellow) { query.AddSetValue(ColumnNameForPropertyLevelTonerYellow, entity.LevelTonerYellow); }

			if (all || entity.LevelDrumBlack != before.LevelDrumBlack) { query.AddSetValue(ColumnNameForPropertyLevelDrumBlack, entity.LevelDrumBlack); }

			if (all || entity.LevelDrumCyan != before.LevelDrumCyan) { query.AddSetValue(ColumnNameForPropertyLevelDrumCyan, entity.LevelDrumCyan); }

			if (all || entity.LevelDrumMagenta != before.LevelDrumMagenta) { query.AddSetValue(ColumnNameForPropertyLevelDrumMagenta, entity.LevelDrumMagenta); }

			if (all || entity.LevelDrumYellow != before.LevelDrumYellow) { query.AddSetValue(ColumnNameForPropertyLevelDrumYellow, entity.LevelDrumYellow); }

			if (all || entity.LevelFuser != before.LevelFuser) { query.AddSetValue(ColumnNameForPropertyLevelFuser, entity.LevelFuser); }

			if (all || entity.LevelTransfer != before.LevelTransfer) { query.AddSetValue(ColumnNameForPropertyLevelTransfer, entity.LevelTransfer); }

			if (all || entity.LevelWaste != before.LevelWaste) { query.AddSetValue(ColumnNameForPropertyLevelWaste, entity.LevelWaste); }

			if (all || entity.LevelStaples != before.LevelStaples) { query.AddSetValue(ColumnNameForPropertyLevelStaples, entity.LevelStaples); }

			if (all || entity.LevelInputTray1 != before.LevelInputTray1) { query.AddSetValue(ColumnNameForPropertyLevelInputTray1, entity.LevelInputTray1); }

			if (all || entity.LevelInputTray2 != before.LevelInputTray2) { query.AddSetValue(ColumnNameForPropertyLevelInputTray2, entity.LevelInputTray2); }

			if (all || entity.LevelInputTray3 != before.LevelInputTray3) { query.AddSetValue(ColumnNameForPropertyLevelInputTray3, entity.LevelInputTray3); }

			if (all || entity.LevelInputTray4 != before.LevelInputTray4) { query.AddSetValue(ColumnNameForPropertyLevelInputTray4, entity.LevelInputTray4); }

			if (all || entity.LevelInputManual != before.LevelInputManual) { query.AddSetValue(ColumnNameForPropertyLevelInputManual, entity.LevelInputManual); }

			if (all || entity.LevelInputOther != before.LevelInputOther) { query.AddSetValue(ColumnNameForPropertyLevelInputOther, entity.LevelInputOther); }

			if (all || entity.LevelOutputBin1 != before.LevelOutputBin1) { query.AddSetValue(ColumnNameForPropertyLevelOutputBin1, entity.LevelOutputBin1); }

			if (all || entity.LevelOutputBin2 != before.LevelOutputBin2) { query.AddSetValue(ColumnNameForPropertyLevelOutputBin2, entity.LevelOutputBin2); }

			if (all || entity.LevelOutputOther != before.LevelOutputOther) { query.AddSetValue(ColumnNameForPropertyLevelOutputOther, entity.LevelOutputOther); }

			if (all || entity.CoverageAverage != before.CoverageAverage) { query.AddSetValue(ColumnNameForPropertyCoverageAverage, entity.CoverageAverage); }

			if (all || entity.CoverageBlack != before.CoverageBlack) { query.AddSetValue(ColumnNameForPropertyCoverageBlack, entity.CoverageBlack); }

			if (all || entity.CoverageCyan != before.CoverageCyan) { query.AddSetValue(ColumnNameForPropertyCoverageCyan, entity.CoverageCyan); }

			if (all || entity.CoverageMagenta != before.CoverageMagenta) { query.AddSetValue(ColumnNameForPropertyCoverageMagenta, entity.CoverageMagenta); }

			if (all || entity.CoverageYellow != before.CoverageYellow) { query.AddSetValue(ColumnNameForPropertyCoverageYellow, entity.CoverageYellow); }

			if (all || entity.MovedFlag != before.MovedFlag) { query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag); }

			if (all || entity.IPAddress != before.IPAddress) { query.AddSetValueAscii(ColumnNameForPropertyIPAddress, entity.IPAddress, 128); }

			if (all || entity.SheetsColorLow != before.SheetsColorLow) { query.AddSetValue(ColumnNameForPropertySheetsColorLow, entity.SheetsColorLow); }

			if (all || entity.SheetsColorMedium != before.SheetsColorMedium) { query.AddSetValue(ColumnNameForPropertySheetsColorMedium, entity.SheetsColorMedium); }

			if (all || entity.SheetsColorHigh != before.SheetsColorHigh) { query.AddSetValue(ColumnNameForPropertySheetsColorHigh, entity.SheetsColorHigh); }

			if (all || entity.SheetsExtra1 != before.SheetsExtra1) { query.AddSetValue(ColumnNameForPropertySheetsExtra1, entity.SheetsExtra1); }

			if (all || entity.SheetsExtra2 != before.SheetsExtra2) { query.AddSetValue(ColumnNameForPropertySheetsExtra2, entity.SheetsExtra2); }

			if (all || entity.Serial != before.Serial) { query.AddSetValue(ColumnNameForPropertySerial, entity.Serial, 64); }

			if (all || entity.MacAddress != before.MacAddress) { query.AddSetValue(ColumnNameForPropertyMacAddress, entity.MacAddress, 64); }

			if (all || entity.SheetsSmallTotal != before.SheetsSmallTotal) { query.AddSetValue(ColumnNameForPropertySheetsSmallTotal, entity.SheetsSmallTotal); }

			if (all || entity.SheetsSmallTotalBlack != before.SheetsSmallTotalBlack) { query.AddSetValue(ColumnNameForPropertySheetsSmallTotalBlack, entity.SheetsSmallTotalBlack); }

			if (all || entity.SheetsSmallTotalColor != before.SheetsSmallTotalColor) { query.AddSetValue(ColumnNameForPropertySheetsSmallTotalColor, entity.SheetsSmallTotalColor); }

			if (all || entity.SheetsSmallPrintBlack != before.SheetsSmallPrintBlack) { query.AddSetValue(ColumnNameForPropertySheetsSmallPrintBlack, entity.SheetsSmallPrintBlack); }

			if (all || entity.SheetsSmallPrintColor != before.SheetsSmallPrintColor) { query.AddSetValue(ColumnNameForPropertySheetsSmallPrintColor, entity.SheetsSmallPrintColor); }

			if (all || entity.SheetsSmallCopyBlack != before.SheetsSmallCopyBlack) { query.AddSetValue(ColumnNameForPropertySheetsSmallCopyBlack, entity.SheetsSmallCopyBlack); }

			if (all || entity.SheetsSmallCopyColor != before.SheetsSmallCopyColor) { query.AddSetValue(ColumnNameForPropertySheetsSmallCopyColor, entity.SheetsSmallCopyColor); }

			if (all || entity.SheetsSmallFaxInBlack != before.SheetsSmallFaxInBlack) { query.AddSetValue(ColumnNameForPropertySheetsSmallFaxInBlack, entity.SheetsSmallFaxInBlack); }

			if (all || entity.SheetsSmallFaxInColor != before.SheetsSmallFaxInColor) { query.AddSetValue(ColumnNameForPropertySheetsSmallFaxInColor, entity.SheetsSmallFaxInColor); }

			if (all || entity.SheetsLargeTotal != before.SheetsLargeTotal) { query.AddSetValue(ColumnNameForPropertySheetsLargeTotal, entity.SheetsLargeTotal); }

			if (all || entity.SheetsLargeTotalBlack != before.SheetsLargeTotalBlack) { query.AddSetValue(ColumnNameForPropertySheetsLargeTotalBlack, entity.SheetsLargeTotalBlack); }

			if (all || entity.SheetsLargeTotalColor != before.SheetsLargeTotalColor) { query.AddSetValue(ColumnNameForPropertySheetsLargeTotalColor, entity.SheetsLargeTotalColor); }

			if (all || entity.SheetsLargePrintBlack != before.SheetsLargePrintBlack) { query.AddSetValue(ColumnNameForPropertySheetsLargePrintBlack, entity.SheetsLargePrintBlack); }

			if (all || entity.SheetsLargePrintColor != before.SheetsLargePrintColor) { query.AddSetValue(ColumnNameForPropertySheetsLargePrintColor, entity.SheetsLargePrintColor); }

			if (all || entity.SheetsLargeCopyBlack != before.SheetsLargeCopyBlack) { query.AddSetValue(ColumnNameForPropertySheetsLargeCopyBlack, entity.SheetsLargeCopyBlack); }

			if (all || entity.SheetsLargeCopyColor != before.SheetsLargeCopyColor) { query.AddSetValue(ColumnNameForPropertySheetsLargeCopyColor, entity.SheetsLargeCopyColor); }

			if (all || entity.SheetsLargeFaxInBlack != before.SheetsLargeFaxInBlack) { query.AddSetValue(ColumnNameForPropertySheetsLargeFaxInBlack, entity.SheetsLargeFaxInBlack); }

			if (all || entity.SheetsLargeFaxInColor != before.SheetsLargeFaxInColor) { query.AddSetValue(ColumnNameForPropertySheetsLargeFaxInColor, entity.SheetsLargeFaxInColor); }

			if (!query.HasValues)
			{ // Nothing was changed => No-Op
				return null;
			}

			if (before != null && entity.Date != before.Date)
			{
				// There was a primary key change ?
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Date' has changed from '" + before.Date + "' to '" + entity.Date + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);

			if (before != null && entity.Timeslot != before.Timeslot)
			{
				// There was a primary key change ?
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Timeslot' has changed from '" + before.Timeslot + "' to '" + entity.Timeslot + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);

			if (before != null && entity.Level != before.Level)
			{
				// There was a primary key change ?
				throw new InvalidOperationException("Cannot update entity QueueCounter because primary key 'Level' has changed from '" + before.Level + "' to '" + entity.Level + "'!");
			}
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);

			return query;
		}

		/// <inheritdoc />
		public override QueueCounter60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Convert the current row of a reader to an entity</summary>
		/// <param name="reader">Data Reader</param>
		/// <returns>Entity loaded from the database</returns>
		/// <remarks>Since the reader is not read or closed, you first need to call reader.Read() !</remarks>
		public static QueueCounter60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader);

			if (reader.FieldCount != 91) { throw new ArgumentException("Expecting 91 fields (got " + reader.FieldCount + "). Check that you are reading from a QueueCounter table, and that the Database version is correct", nameof(reader)); }

			var entity = new QueueCounter60Entity();

			entity.Date = SqlHelper.GetFieldDate(reader, 0, System.DateTime.MinValue);
			entity.Timeslot = SqlHelper.GetFieldInt(reader, 1, 0);
			entity.Level = SqlHelper.GetFieldInt(reader, 2, 0);
			entity.ServerId = SqlHelper.GetFieldString(reader, 3);
			entity.QueueId = SqlHelper.GetFieldString(reader, 4);
			entity.GroupId = SqlHelper.GetFieldString(reader, 5);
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
			entity.IPAddress = SqlHelper.GetFieldString(reader, 65);
			entity.SheetsColorLow = SqlHelper.GetFieldIntNullable(reader, 66);
			entity.SheetsColorMedium = SqlHelper.GetFieldIntNullable(reader, 67);
			entity.SheetsColorHigh = SqlHelper.GetFieldIntNullable(reader, 68);
			entity.SheetsExtra1 = SqlHelper.GetFieldIntNullable(reader, 69);
			entity.SheetsExtra2 = SqlHelper.GetFieldIntNullable(reader, 70);
			entity.Serial = SqlHelper.GetFieldString(reader, 71);
			entity.MacAddress = SqlHelper.GetFieldString(reader, 72);
			entity.SheetsSmallTotal = SqlHelper.GetFieldIntNullable(reader, 73);
			entity.SheetsSmallTotalBlack = SqlHelper.GetFieldIntNullable(reader, 74);
			entity.SheetsSmallTotalColor = SqlHelper.GetFieldIntNullable(reader, 75);
			entity.SheetsSmallPrintBlack = SqlHelper.GetFieldIntNullable(reader, 76);
			entity.SheetsSmallPrintColor = SqlHelper.GetFieldIntNullable(reader, 77);
			entity.SheetsSmallCopyBlack = SqlHelper.GetFieldIntNullable(reader, 78);
			entity.SheetsSmallCopyColor = SqlHelper.GetFieldIntNullable(reader, 79);
			entity.SheetsSmallFaxInBlack = SqlHelper.GetFieldIntNullable(reader, 80);
			entity.SheetsSmallFaxInColor = SqlHelper.GetFieldIntNullable(reader, 81);
			entity.SheetsLargeTotal = SqlHelper.GetFieldIntNullable(reader, 82);
			entity.SheetsLargeTotalBlack = SqlHelper.GetFieldIntNullable(reader, 83);
			entity.SheetsLargeTotalColor = SqlHelper.GetFieldIntNullable(reader, 84);
			entity.SheetsLargePrintBlack = SqlHelper.GetFieldIntNullable(reader, 85);
			entity.SheetsLargePrintColor = SqlHelper.GetFieldIntNullable(reader, 86);
			entity.SheetsLargeCopyBlack = SqlHelper.GetFieldIntNullable(reader, 87);
			entity.SheetsLargeCopyColor = SqlHelper.GetFieldIntNullable(reader, 88);
			entity.SheetsLargeFaxInBlack = SqlHelper.GetFieldIntNullable(reader, 89);
			entity.SheetsLargeFaxInColor = SqlHelper.GetFieldIntNullable(reader, 90);

			return entity;
		}

		/// <summary>Returns the position of a column</summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>Index of the column</returns>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName);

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
				case ColumnNameForPropertyIPAddress: return 65;
				case ColumnNameForPropertySheetsColorLow: return 66;
				case ColumnNameForPropertySheetsColorMedium: return 67;
				case ColumnNameForPropertySheetsColorHigh: return 68;
				case ColumnNameForPropertySheetsExtra1: return 69;
				case ColumnNameForPropertySheetsExtra2: return 70;
				case ColumnNameForPropertySerial: return 71;
				case ColumnNameForPropertyMacAddress: return 72;
				case ColumnNameForPropertySheetsSmallTotal: return 73;
				case ColumnNameForPropertySheetsSmallTotalBlack: return 74;
				case ColumnNameForPropertySheetsSmallTotalColor: return 75;
				case ColumnNameForPropertySheetsSmallPrintBlack: return 76;
				case ColumnNameForPropertySheetsSmallPrintColor: return 77;
				case ColumnNameForPropertySheetsSmallCopyBlack: return 78;
				case ColumnNameForPropertySheetsSmallCopyColor: return 79;
				case ColumnNameForPropertySheetsSmallFaxInBlack: return 80;
				case ColumnNameForPropertySheetsSmallFaxInColor: return 81;
				case ColumnNameForPropertySheetsLargeTotal: return 82;
				case ColumnNameForPropertySheetsLargeTotalBlack: return 83;
				case ColumnNameForPropertySheetsLargeTotalColor: return 84;
				case ColumnNameForPropertySheetsLargePrintBlack: return 85;
				case ColumnNameForPropertySheetsLargePrintColor: return 86;
				case ColumnNameForPropertySheetsLargeCopyBlack: return 87;
				case ColumnNameForPropertySheetsLargeCopyColor: return 88;
				case ColumnNameForPropertySheetsLargeFaxInBlack: return 89;
				case ColumnNameForPropertySheetsLargeFaxInColor: return 90;
			}

			throw new ArgumentException("The column '" + columnName + "' does not exist in entity QueueCounter", nameof(columnName));
		}

		/// <summary>Returns the name of the column at a given position</summary>
		/// <param name="index">index of the column</param>
		/// <returns>Name of the column</returns>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
			{
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			}
			return Columns[index];
		}

		/// <summary>Returns the name of the column that stores an attribute</summary>
		/// <param name="attributeName">Name of the property</param>
		public static string MapToColumn(string attributeName)
		{
			return Columns[QueuesCounters60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Returns the names of the columns that store a list of attributes</summary>
		/// <param name="attributeNames">Names of the properties</param>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] cols = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				cols[i] = Columns[QueuesCounters60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return cols;
		}
		
	}
}

using System;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	#region Entité

	[EntitySqlSchemaAttribute("documents", Version = 10, FieldPrefix = "doc", SerializedSchema = $"{@"#docID!|docQUEUE|#docJOBID|docKEY|docTITLE|docDOMAIN|docUSER|docSTATION|docSTATIONIP|docCODE|@docDATESPOOLED|#docPAGES|#docDENSITY|#docSATURATION|docMEDIA|#docSURFACE|#docSIZE|@docDATEOPERATION|docPRINTER|docSTATUS|?docPRINTED|#docTRANSACTION|?docCOLOR|docTYPE|#docCACHEYEAR|#docCACHEMONTH|#docCACHEDAY|#docCACHEHOUR|%docCOST|docFULLNAME|docQGROUP|docQSITE|docOS|docUID|docDESTINATION|#docCPAGES|#docLPAGES|%docVCOST|?docDUPLEX|?docSTAPLED|?docFOLDED|docPAPER|docTRAY|docFEATURES|docREDIRECTED|@docDATEUNBLOCKED|%docRCOST|docFILTER|?docECONOMODE|#docMOVED|#docPPAGES|docQSTATUS|#docQLOAD|#docSOURCEID|#docNUMCOPIES|docSPLFMT|#docSPLRPAGES|#docSPLRCOPIES|#docSPLRNUP|?docINCOLOR|#docINSHEETS|#docINLPAGES|#docINCPAGES|?docINDUPLEX|#docINNUMCOPIES|#docCUTCPAGES|%docTIMESPOOLING|%docTIMEWAITPARSING|%docTIMEPARSING|%docTIMEAUTHUSER|%docTIMEWAITUSER|%docTIMEWAITQUEUE|%docTIMEPRINTING"}")]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Serializable]
	public sealed class Documents51Table : IdentityBasedEntityStore<Document51Entity>
	{
		public Documents51Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{
		}
		internal Documents51Table(Documents51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#region Column Names...

		/// <summary>Column name ("docID") of the [Id] property</summary>
		public const string ColumnNameForPropertyId = "docID";
		/// <summary>Column name ("docQUEUE") of the [Queue] property</summary>
		public const string ColumnNameForPropertyQueue = "docQUEUE";
		/// <summary>Column name ("docJOBID") of the [JobId] property</summary>
		public const string ColumnNameForPropertyJobId = "docJOBID";
		/// <summary>Column name ("docKEY") of the [JobKey] property</summary>
		public const string ColumnNameForPropertyJobKey = "docKEY";
		/// <summary>Column name ("docTITLE") of the [Title] property</summary>
		public const string ColumnNameForPropertyTitle = "docTITLE";
		/// <summary>Column name ("docDOMAIN") of the [Domain] property</summary>
		public const string ColumnNameForPropertyDomain = "docDOMAIN";
		/// <summary>Column name ("docUSER") of the [User] property</summary>
		public const string ColumnNameForPropertyUser = "docUSER";
		/// <summary>Column name ("docSTATION") of the [StationId] property</summary>
		public const string ColumnNameForPropertyStationId = "docSTATION";
		/// <summary>Column name ("docSTATIONIP") of the [IpAddress] property</summary>
		public const string ColumnNameForPropertyIpAddress = "docSTATIONIP";
		/// <summary>Column name ("docCODE") of the [Code] property</summary>
		public const string ColumnNameForPropertyCode = "docCODE";
		/// <summary>Column name ("docDATESPOOLED") of the [DateSpooled] property</summary>
		public const string ColumnNameForPropertyDateSpooled = "docDATESPOOLED";
		/// <summary>Column name ("docPAGES") of the [Sheets] property</summary>
		public const string ColumnNameForPropertySheets = "docPAGES";
		/// <summary>Column name ("docDENSITY") of the [Density] property</summary>
		public const string ColumnNameForPropertyDensity = "docDENSITY";
		/// <summary>Column name ("docSATURATION") of the [Saturation] property</summary>
		public const string ColumnNameForPropertySaturation = "docSATURATION";
		/// <summary>Column name ("docMEDIA") of the [Media] property</summary>
		public const string ColumnNameForPropertyMedia = "docMEDIA";
		/// <summary>Column name ("docSURFACE") of the [Surface] property</summary>
		public const string ColumnNameForPropertySurface = "docSURFACE";
		/// <summary>Column name ("docSIZE") of the [Size] property</summary>
		public const string ColumnNameForPropertySize = "docSIZE";
		/// <summary>Column name ("docDATEOPERATION") of the [DateOperation] property</summary>
		public const string ColumnNameForPropertyDateOperation = "docDATEOPERATION";
		/// <summary>Column name ("docPRINTER") of the [Printer] property</summary>
		public const string ColumnNameForPropertyPrinter = "docPRINTER";
		/// <summary>Column name ("docSTATUS") of the [Status] property</summary>
		public const string ColumnNameForPropertyStatus = "docSTATUS";
		/// <summary>Column name ("docPRINTED") of the [IsPrinted] property</summary>
		public const string ColumnNameForPropertyIsPrinted = "docPRINTED";
		/// <summary>Column name ("docTRANSACTION") of the [TransactionId] property</summary>
		public const string ColumnNameForPropertyTransactionId = "docTRANSACTION";
		/// <summary>Column name ("docCOLOR") of the [IsColor] property</summary>
		public const string ColumnNameForPropertyIsColor = "docCOLOR";
		/// <summary>Column name ("docTYPE") of the [Type] property</summary>
		public const string ColumnNameForPropertyType = "docTYPE";
		/// <summary>Column name ("docCACHEYEAR") of the [CacheYear] property</summary>
		public const string ColumnNameForPropertyCacheYear = "docCACHEYEAR";
		/// <summary>Column name ("docCACHEMONTH") of the [CacheMonth] property</summary>
		public const string ColumnNameForPropertyCacheMonth = "docCACHEMONTH";
		/// <summary>Column name ("docCACHEDAY") of the [CacheDay] property</summary>
		public const string ColumnNameForPropertyCacheDay = "docCACHEDAY";
		/// <summary>Column name ("docCACHEHOUR") of the [CacheHour] property</summary>
		public const string ColumnNameForPropertyCacheHour = "docCACHEHOUR";
		/// <summary>Column name ("docCOST") of the [Price] property</summary>
		public const string ColumnNameForPropertyPrice = "docCOST";
		/// <summary>Column name ("docFULLNAME") of the [FullName] property</summary>
		public const string ColumnNameForPropertyFullName = "docFULLNAME";
		/// <summary>Column name ("docQGROUP") of the [GroupId] property</summary>
		public const string ColumnNameForPropertyGroupId = "docQGROUP";
		/// <summary>Column name ("docQSITE") of the [ServerId] property</summary>
		public const string ColumnNameForPropertyServerId = "docQSITE";
		/// <summary>Column name ("docOS") of the [OperatingSystem] property</summary>
		public const string ColumnNameForPropertyOperatingSystem = "docOS";
		/// <summary>Column name ("docUID") of the [JobUid] property</summary>
		public const string ColumnNameForPropertyJobUid = "docUID";
		/// <summary>Column name ("docDESTINATION") of the [Destination] property</summary>
		public const string ColumnNameForPropertyDestination = "docDESTINATION";
		/// <summary>Column name ("docCPAGES") of the [ColorPages] property</summary>
		public const string ColumnNameForPropertyColorPages = "docCPAGES";
		/// <summary>Column name ("docLPAGES") of the [LogicalPages] property</summary>
		public const string ColumnNameForPropertyLogicalPages = "docLPAGES";
		/// <summary>Column name ("docVCOST") of the [VirtualCost] property</summary>
		public const string ColumnNameForPropertyVirtualCost = "docVCOST";
		/// <summary>Column name ("docDUPLEX") of the [IsDuplex] property</summary>
		public const string ColumnNameForPropertyIsDuplex = "docDUPLEX";
		/// <summary>Column name ("docSTAPLED") of the [IsStapled] property</summary>
		public const string ColumnNameForPropertyIsStapled = "docSTAPLED";
		/// <summary>Column name ("docFOLDED") of the [IsFolded] property</summary>
		public const string ColumnNameForPropertyIsFolded = "docFOLDED";
		/// <summary>Column name ("docPAPER") of the [PaperType] property</summary>
		public const string ColumnNameForPropertyPaperType = "docPAPER";
		/// <summary>Column name ("docTRAY") of the [InputTray] property</summary>
		public const string ColumnNameForPropertyInputTray = "docTRAY";
		/// <summary>Column name ("docFEATURES") of the [Features] property</summary>
		public const string ColumnNameForPropertyFeatures = "docFEATURES";
		/// <summary>Column name ("docREDIRECTED") of the [RedirectedFrom] property</summary>
		public const string ColumnNameForPropertyRedirectedFrom = "docREDIRECTED";
		/// <summary>Column name ("docDATEUNBLOCKED") of the [DateUnblocked] property</summary>
		public const string ColumnNameForPropertyDateUnblocked = "docDATEUNBLOCKED";
		/// <summary>Column name ("docRCOST") of the [RealCost] property</summary>
		public const string ColumnNameForPropertyRealCost = "docRCOST";
		/// <summary>Column name ("docFILTER") of the [Filter] property</summary>
		public const string ColumnNameForPropertyFilter = "docFILTER";
		/// <summary>Column name ("docECONOMODE") of the [IsEconomode] property</summary>
		public const string ColumnNameForPropertyIsEconomode = "docECONOMODE";
		/// <summary>Column name ("docMOVED") of the [MovedFlag] property</summary>
		public const string ColumnNameForPropertyMovedFlag = "docMOVED";
		/// <summary>Column name ("docPPAGES") of the [PrintedPages] property</summary>
		public const string ColumnNameForPropertyPrintedPages = "docPPAGES";
		/// <summary>Column name ("docQSTATUS") of the [QueueStatus] property</summary>
		public const string ColumnNameForPropertyQueueStatus = "docQSTATUS";
		/// <summary>Column name ("docQLOAD") of the [QueueLoad] property</summary>
		public const string ColumnNameForPropertyQueueLoad = "docQLOAD";
		/// <summary>Column name ("docSOURCEID") of the [SourceId] property</summary>
		public const string ColumnNameForPropertySourceId = "docSOURCEID";
		/// <summary>Column name ("docNUMCOPIES") of the [NumCopies] property</summary>
		public const string ColumnNameForPropertyNumCopies = "docNUMCOPIES";
		/// <summary>Column name ("docSPLFMT") of the [SpoolFormat] property</summary>
		public const string ColumnNameForPropertySpoolFormat = "docSPLFMT";
		/// <summary>Column name ("docSPLRPAGES") of the [SpoolerPages] property</summary>
		public const string ColumnNameForPropertySpoolerPages = "docSPLRPAGES";
		/// <summary>Column name ("docSPLRCOPIES") of the [SpoolerCopies] property</summary>
		public const string ColumnNameForPropertySpoolerCopies = "docSPLRCOPIES";
		/// <summary>Column name ("docSPLRNUP") of the [SpoolerNup] property</summary>
		public const string ColumnNameForPropertySpoolerNup = "docSPLRNUP";
		/// <summary>Column name ("docINCOLOR") of the [InIsColor] property</summary>
		public const string ColumnNameForPropertyInIsColor = "docINCOLOR";
		/// <summary>Column name ("docINSHEETS") of the [InSheets] property</summary>
		public const string ColumnNameForPropertyInSheets = "docINSHEETS";
		/// <summary>Column name ("docINLPAGES") of the [InLogicalPages] property</summary>
		public const string ColumnNameForPropertyInLogicalPages = "docINLPAGES";
		/// <summary>Column name ("docINCPAGES") of the [InColorPages] property</summary>
		public const string ColumnNameForPropertyInColorPages = "docINCPAGES";
		/// <summary>Column name ("docINDUPLEX") of the [InIsDuplex] property</summary>
		public const string ColumnNameForPropertyInIsDuplex = "docINDUPLEX";
		/// <summary>Column name ("docINNUMCOPIES") of the [InNumCopies] property</summary>
		public const string ColumnNameForPropertyInNumCopies = "docINNUMCOPIES";
		/// <summary>Column name ("docCUTCPAGES") of the [CutPagesColorCount] property</summary>
		public const string ColumnNameForPropertyCutPagesColorCount = "docCUTCPAGES";
		/// <summary>Column name ("docTIMESPOOLING") of the [TimeSpooling] property</summary>
		public const string ColumnNameForPropertyTimeSpooling = "docTIMESPOOLING";
		/// <summary>Column name ("docTIMEWAITPARSING") of the [TimeWaitParsing] property</summary>
		public const string ColumnNameForPropertyTimeWaitParsing = "docTIMEWAITPARSING";
		/// <summary>Column name ("docTIMEPARSING") of the [TimeParsing] property</summary>
		public const string ColumnNameForPropertyTimeParsing = "docTIMEPARSING";
		/// <summary>Column name ("docTIMEAUTHUSER") of the [TimeAuthUser] property</summary>
		public const string ColumnNameForPropertyTimeAuthUser = "docTIMEAUTHUSER";
		/// <summary>Column name ("docTIMEWAITUSER") of the [TimeWaitUser] property</summary>
		public const string ColumnNameForPropertyTimeWaitUser = "docTIMEWAITUSER";
		/// <summary>Column name ("docTIMEWAITQUEUE") of the [TimeWaitQueue] property</summary>
		public const string ColumnNameForPropertyTimeWaitQueue = "docTIMEWAITQUEUE";
		/// <summary>Column name ("docTIMEPRINTING") of the [TimePrinting] property</summary>
		public const string ColumnNameForPropertyTimePrinting = "docTIMEPRINTING";

		/// <summary>List of all the columns from this table</summary>
		public static readonly string[] Columns =
		[
			/*[ 0]: */ "docID",
			/*[ 1]: */ "docQUEUE",
			/*[ 2]: */ "docJOBID",
			/*[ 3]: */ "docKEY",
			/*[ 4]: */ "docTITLE",
			/*[ 5]: */ "docDOMAIN",
			/*[ 6]: */ "docUSER",
			/*[ 7]: */ "docSTATION",
			/*[ 8]: */ "docSTATIONIP",
			/*[ 9]: */ "docCODE",
			/*[10]: */ "docDATESPOOLED",
			/*[11]: */ "docPAGES",
			/*[12]: */ "docDENSITY",
			/*[13]: */ "docSATURATION",
			/*[14]: */ "docMEDIA",
			/*[15]: */ "docSURFACE",
			/*[16]: */ "docSIZE",
			/*[17]: */ "docDATEOPERATION",
			/*[18]: */ "docPRINTER",
			/*[19]: */ "docSTATUS",
			/*[20]: */ "docPRINTED",
			/*[21]: */ "docTRANSACTION",
			/*[22]: */ "docCOLOR",
			/*[23]: */ "docTYPE",
			/*[24]: */ "docCACHEYEAR",
			/*[25]: */ "docCACHEMONTH",
			/*[26]: */ "docCACHEDAY",
			/*[27]: */ "docCACHEHOUR",
			/*[28]: */ "docCOST",
			/*[29]: */ "docFULLNAME",
			/*[30]: */ "docQGROUP",
			/*[31]: */ "docQSITE",
			/*[32]: */ "docOS",
			/*[33]: */ "docUID",
			/*[34]: */ "docDESTINATION",
			/*[35]: */ "docCPAGES",
			/*[36]: */ "docLPAGES",
			/*[37]: */ "docVCOST",
			/*[38]: */ "docDUPLEX",
			/*[39]: */ "docSTAPLED",
			/*[40]: */ "docFOLDED",
			/*[41]: */ "docPAPER",
			/*[42]: */ "docTRAY",
			/*[43]: */ "docFEATURES",
			/*[44]: */ "docREDIRECTED",
			/*[45]: */ "docDATEUNBLOCKED",
			/*[46]: */ "docRCOST",
			/*[47]: */ "docFILTER",
			/*[48]: */ "docECONOMODE",
			/*[49]: */ "docMOVED",
			/*[50]: */ "docPPAGES",
			/*[51]: */ "docQSTATUS",
			/*[52]: */ "docQLOAD",
			/*[53]: */ "docSOURCEID",
			/*[54]: */ "docNUMCOPIES",
			/*[55]: */ "docSPLFMT",
			/*[56]: */ "docSPLRPAGES",
			/*[57]: */ "docSPLRCOPIES",
			/*[58]: */ "docSPLRNUP",
			/*[59]: */ "docINCOLOR",
			/*[60]: */ "docINSHEETS",
			/*[61]: */ "docINLPAGES",
			/*[62]: */ "docINCPAGES",
			/*[63]: */ "docINDUPLEX",
			/*[64]: */ "docINNUMCOPIES",
			/*[65]: */ "docCUTCPAGES",
			/*[66]: */ "docTIMESPOOLING",
			/*[67]: */ "docTIMEWAITPARSING",
			/*[68]: */ "docTIMEPARSING",
			/*[69]: */ "docTIMEAUTHUSER",
			/*[70]: */ "docTIMEWAITUSER",
			/*[71]: */ "docTIMEWAITQUEUE",
			/*[72]: */ "docTIMEPRINTING" // NO COMMA
		];

		#endregion

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Document51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateSelectQuery("*", this)
				.AddWhereEQ(Documents51Table.ColumnNameForPropertyId, entity.Id);

			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Document51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 73;

			query.FirstIsSeed = true;

			query.AddValueAscii(entity.Queue, 64);
			query.AddValue(entity.JobId);
			query.AddValueAscii(entity.JobKey, 50);
			query.AddValue(entity.Title, 255);
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 128);
			query.AddValue(entity.StationId, 128);
			query.AddValueAscii(entity.IpAddress, 50);
			query.AddValue(entity.Code, 255);
			query.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue);
			query.AddValue(entity.Sheets);
			query.AddValue(entity.Density);
			query.AddValue(entity.Saturation);
			query.AddValueAscii(entity.Media, 50);
			query.AddValue(entity.Surface);
			query.AddValue(entity.Size);
			query.AddValueOrNULL(entity.DateOperation, DateTime.MinValue);
			query.AddValue(entity.Printer, 255);
			query.AddValueAscii(entity.Status, 50);
			query.AddValue(entity.IsPrinted);
			query.AddValue(entity.TransactionId);
			query.AddValue(entity.IsColor);
			query.AddValue(entity.Type, 64);
			query.AddValue(entity.CacheYear);
			query.AddValue(entity.CacheMonth);
			query.AddValue(entity.CacheDay);
			query.AddValue(entity.CacheHour);
			query.AddValue(entity.Price);
			query.AddValue(entity.FullName, 128);
			query.AddValueAscii(entity.GroupId, 64);
			query.AddValueAscii(entity.ServerId, 64);
			query.AddValueAscii(entity.OperatingSystem, 50);
			query.AddValueAscii(entity.JobUid, 255);
			query.AddValue(entity.Destination, 255);
			query.AddValue(entity.ColorPages);
			query.AddValue(entity.LogicalPages);
			query.AddValue(entity.VirtualCost);
			query.AddValue(entity.IsDuplex);
			query.AddValue(entity.IsStapled);
			query.AddValue(entity.IsFolded);
			query.AddValue(entity.PaperType, 64);
			query.AddValue(entity.InputTray, 32);
			query.AddValueAscii(entity.Features, 255);
			query.AddValueAscii(entity.RedirectedFrom, 64);
			query.AddValue(entity.DateUnblocked);
			query.AddValue(entity.RealCost);
			query.AddValueAscii(entity.Filter, 64);
			query.AddValue(entity.IsEconomode);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.PrintedPages);
			query.AddValueAscii(entity.QueueStatus, 16);
			query.AddValue(entity.QueueLoad);
			query.AddValue(entity.SourceId);
			query.AddValue(entity.NumCopies);
			query.AddValueAscii(entity.SpoolFormat, 20);
			query.AddValue(entity.SpoolerPages);
			query.AddValue(entity.SpoolerCopies);
			query.AddValue(entity.SpoolerNup);
			query.AddValue(entity.InIsColor);
			query.AddValue(entity.InSheets);
			query.AddValue(entity.InLogicalPages);
			query.AddValue(entity.InColorPages);
			query.AddValue(entity.InIsDuplex);
			query.AddValue(entity.InNumCopies);
			query.AddValue(entity.CutPagesColorCount);
			query.AddValue(entity.TimeSpooling);
			query.AddValue(entity.TimeWaitParsing);
			query.AddValue(entity.TimeParsing);
			query.AddValue(entity.TimeAuthUser);
			query.AddValue(entity.TimeWaitUser);
			query.AddValue(entity.TimeWaitQueue);
			query.AddValue(entity.TimePrinting);

			return query;
		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Document51Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 73;

			query.AddField(Documents51Table.ColumnNameForPropertyId);
			query.AddField(Documents51Table.ColumnNameForPropertyQueue);
			query.AddField(Documents51Table.ColumnNameForPropertyJobId);
			query.AddField(Documents51Table.ColumnNameForPropertyJobKey);
			query.AddField(Documents51Table.ColumnNameForPropertyTitle);
			query.AddField(Documents51Table.ColumnNameForPropertyDomain);
			query.AddField(Documents51Table.ColumnNameForPropertyUser);
			query.AddField(Documents51Table.ColumnNameForPropertyStationId);
			query.AddField(Documents51Table.ColumnNameForPropertyIpAddress);
			query.AddField(Documents51Table.ColumnNameForPropertyCode);
			query.AddField(Documents51Table.ColumnNameForPropertyDateSpooled);
			query.AddField(Documents51Table.ColumnNameForPropertySheets);
			query.AddField(Documents51Table.ColumnNameForPropertyDensity);
			query.AddField(Documents51Table.ColumnNameForPropertySaturation);
			query.AddField(Documents51Table.ColumnNameForPropertyMedia);
			query.AddField(Documents51Table.ColumnNameForPropertySurface);
			query.AddField(Documents51Table.ColumnNameForPropertySize);
			query.AddField(Documents51Table.ColumnNameForPropertyDateOperation);
			query.AddField(Documents51Table.ColumnNameForPropertyPrinter);
			query.AddField(Documents51Table.ColumnNameForPropertyStatus);
			query.AddField(Documents51Table.ColumnNameForPropertyIsPrinted);
			query.AddField(Documents51Table.ColumnNameForPropertyTransactionId);
			query.AddField(Documents51Table.ColumnNameForPropertyIsColor);
			query.AddField(Documents51Table.ColumnNameForPropertyType);
			query.AddField(Documents51Table.ColumnNameForPropertyCacheYear);
			query.AddField(Documents51Table.ColumnNameForPropertyCacheMonth);
			query.AddField(Documents51Table.ColumnNameForPropertyCacheDay);
			query.AddField(Documents51Table.ColumnNameForPropertyCacheHour);
			query.AddField(Documents51Table.ColumnNameForPropertyPrice);
			query.AddField(Documents51Table.ColumnNameForPropertyFullName);
			query.AddField(Documents51Table.ColumnNameForPropertyGroupId);
			query.AddField(Documents51Table.ColumnNameForPropertyServerId);
			query.AddField(Documents51Table.ColumnNameForPropertyOperatingSystem);
			query.AddField(Documents51Table.ColumnNameForPropertyJobUid);
			query.AddField(Documents51Table.ColumnNameForPropertyDestination);
			query.AddField(Documents51Table.ColumnNameForPropertyColorPages);
			query.AddField(Documents51Table.ColumnNameForPropertyLogicalPages);
			query.AddField(Documents51Table.ColumnNameForPropertyVirtualCost);
			query.AddField(Documents51Table.ColumnNameForPropertyIsDuplex);
			query.AddField(Documents51Table.ColumnNameForPropertyIsStapled);
			query.AddField(Documents51Table.ColumnNameForPropertyIsFolded);
			query.AddField(Documents51Table.ColumnNameForPropertyPaperType);
			query.AddField(Documents51Table.ColumnNameForPropertyInputTray);
			query.AddField(Documents51Table.ColumnNameForPropertyFeatures);
			query.AddField(Documents51Table.ColumnNameForPropertyRedirectedFrom);
			query.AddField(Documents51Table.ColumnNameForPropertyDateUnblocked);
			query.AddField(Documents51Table.ColumnNameForPropertyRealCost);
			query.AddField(Documents51Table.ColumnNameForPropertyFilter);
			query.AddField(Documents51Table.ColumnNameForPropertyIsEconomode);
			query.AddField(Documents51Table.ColumnNameForPropertyMovedFlag);
			query.AddField(Documents51Table.ColumnNameForPropertyPrintedPages);
			query.AddField(Documents51Table.ColumnNameForPropertyQueueStatus);
			query.AddField(Documents51Table.ColumnNameForPropertyQueueLoad);
			query.AddField(Documents51Table.ColumnNameForPropertySourceId);
			query.AddField(Documents51Table.ColumnNameForPropertyNumCopies);
			query.AddField(Documents51Table.ColumnNameForPropertySpoolFormat);
			query.AddField(Documents51Table.ColumnNameForPropertySpoolerPages);
			query.AddField(Documents51Table.ColumnNameForPropertySpoolerCopies);
			query.AddField(Documents51Table.ColumnNameForPropertySpoolerNup);
			query.AddField(Documents51Table.ColumnNameForPropertyInIsColor);
			query.AddField(Documents51Table.ColumnNameForPropertyInSheets);
			query.AddField(Documents51Table.ColumnNameForPropertyInLogicalPages);
			query.AddField(Documents51Table.ColumnNameForPropertyInColorPages);
			query.AddField(Documents51Table.ColumnNameForPropertyInIsDuplex);
			query.AddField(Documents51Table.ColumnNameForPropertyInNumCopies);
			query.AddField(Documents51Table.ColumnNameForPropertyCutPagesColorCount);
			query.AddField(Documents51Table.ColumnNameForPropertyTimeSpooling);
			query.AddField(Documents51Table.ColumnNameForPropertyTimeWaitParsing);
			query.AddField(Documents51Table.ColumnNameForPropertyTimeParsing);
			query.AddField(Documents51Table.ColumnNameForPropertyTimeAuthUser);
			query.AddField(Documents51Table.ColumnNameForPropertyTimeWaitUser);
			query.AddField(Documents51Table.ColumnNameForPropertyTimeWaitQueue);
			query.AddField(Documents51Table.ColumnNameForPropertyTimePrinting);

			query.AddValueOrNULL(entity.Id, -1L);
			query.AddValueAscii(entity.Queue, 64);
			query.AddValue(entity.JobId);
			query.AddValueAscii(entity.JobKey, 50);
			query.AddValue(entity.Title, 255);
			query.AddValueAscii(entity.Domain, 64);
			query.AddValue(entity.User, 128);
			query.AddValue(entity.StationId, 128);
			query.AddValueAscii(entity.IpAddress, 50);
			query.AddValue(entity.Code, 255);
			query.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue);
			query.AddValue(entity.Sheets);
			query.AddValue(entity.Density);
			query.AddValue(entity.Saturation);
			query.AddValueAscii(entity.Media, 50);
			query.AddValue(entity.Surface);
			query.AddValue(entity.Size);
			query.AddValueOrNULL(entity.DateOperation, DateTime.MinValue);
			query.AddValue(entity.Printer, 255);
			query.AddValueAscii(entity.Status, 50);
			query.AddValue(entity.IsPrinted);
			query.AddValue(entity.TransactionId);
			query.AddValue(entity.IsColor);
			query.AddValue(entity.Type, 64);
			query.AddValue(entity.CacheYear);
			query.AddValue(entity.CacheMonth);
			query.AddValue(entity.CacheDay);
			query.AddValue(entity.CacheHour);
			query.AddValue(entity.Price);
			query.AddValue(entity.FullName, 128);
			query.AddValueAscii(entity.GroupId, 64);
			query.AddValueAscii(entity.ServerId, 64);
			query.AddValueAscii(entity.OperatingSystem, 50);
			query.AddValueAscii(entity.JobUid, 255);
			query.AddValue(entity.Destination, 255);
			query.AddValue(entity.ColorPages);
			query.AddValue(entity.LogicalPages);
			query.AddValue(entity.VirtualCost);
			query.AddValue(entity.IsDuplex);
			query.AddValue(entity.IsStapled);
			query.AddValue(entity.IsFolded);
			query.AddValue(entity.PaperType, 64);
			query.AddValue(entity.InputTray, 32);
			query.AddValueAscii(entity.Features, 255);
			query.AddValueAscii(entity.RedirectedFrom, 64);
			query.AddValue(entity.DateUnblocked);
			query.AddValue(entity.RealCost);
			query.AddValueAscii(entity.Filter, 64);
			query.AddValue(entity.IsEconomode);
			query.AddValue(entity.MovedFlag);
			query.AddValue(entity.PrintedPages);
			query.AddValueAscii(entity.QueueStatus, 16);
			query.AddValue(entity.QueueLoad);
			query.AddValue(entity.SourceId);
			query.AddValue(entity.NumCopies);
			query.AddValueAscii(entity.SpoolFormat, 20);
			query.AddValue(entity.SpoolerPages);
			query.AddValue(entity.SpoolerCopies);
			query.AddValue(entity.SpoolerNup);
			query.AddValue(entity.InIsColor);
			query.AddValue(entity.InSheets);
			query.AddValue(entity.InLogicalPages);
			query.AddValue(entity.InColorPages);
			query.AddValue(entity.InIsDuplex);
			query.AddValue(entity.InNumCopies);
			query.AddValue(entity.CutPagesColorCount);
			query.AddValue(entity.TimeSpooling);
			query.AddValue(entity.TimeWaitParsing);
			query.AddValue(entity.TimeParsing);
			query.AddValue(entity.TimeAuthUser);
			query.AddValue(entity.TimeWaitUser);
			query.AddValue(entity.TimeWaitQueue);
			query.AddValue(entity.TimePrinting);

			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Document51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Document51Entity entity, Document51Entity previousState)
		{
			Contract.NotNull(previousState);

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Document51Entity entity, Document51Entity? before)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var forceAll = before is null;
			var query = proxy.CreateUpdateQuery(this);
			query.ValuesCountHint = forceAll ? 73 : 18;

			if (forceAll || entity.Queue != before!.Queue)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyQueue, entity.Queue, 64);
			}
			if (forceAll || entity.JobId != before!.JobId)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyJobId, entity.JobId);
			}
			if (forceAll || entity.JobKey != before!.JobKey)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyJobKey, entity.JobKey, 50);
			}
			if (forceAll || entity.Title != before!.Title)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTitle, entity.Title, 255);
			}
			if (forceAll || entity.Domain != before!.Domain)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyDomain, entity.Domain, 64);
			}
			if (forceAll || entity.User != before!.User)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyUser, entity.User, 128);
			}
			if (forceAll || entity.StationId != before!.StationId)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyStationId, entity.StationId, 128);
			}
			if (forceAll || entity.IpAddress != before!.IpAddress)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyIpAddress, entity.IpAddress, 50);
			}
			if (forceAll || entity.Code != before!.Code)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyCode, entity.Code, 255);
			}
			if (forceAll || entity.DateSpooled != before!.DateSpooled)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyDateSpooled, entity.DateSpooled);
			}
			if (forceAll || entity.Sheets != before!.Sheets)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySheets, entity.Sheets);
			}
			if (forceAll || entity.Density != before!.Density)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyDensity, entity.Density);
			}
			if (forceAll || entity.Saturation != before!.Saturation)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySaturation, entity.Saturation);
			}
			if (forceAll || entity.Media != before!.Media)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyMedia, entity.Media, 50);
			}
			if (forceAll || entity.Surface != before!.Surface)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySurface, entity.Surface);
			}
			if (forceAll || entity.Size != before!.Size)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySize, entity.Size);
			}
			if (forceAll || entity.DateOperation != before!.DateOperation)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyDateOperation, entity.DateOperation);
			}
			if (forceAll || entity.Printer != before!.Printer)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyPrinter, entity.Printer, 255);
			}
			if (forceAll || entity.Status != before!.Status)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyStatus, entity.Status, 50);
			}
			if (forceAll || entity.IsPrinted != before!.IsPrinted)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyIsPrinted, entity.IsPrinted);
			}
			if (forceAll || entity.TransactionId != before!.TransactionId)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTransactionId, entity.TransactionId);
			}
			if (forceAll || entity.IsColor != before!.IsColor)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyIsColor, entity.IsColor);
			}
			if (forceAll || entity.Type != before!.Type)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyType, entity.Type, 64);
			}
			if (forceAll || entity.CacheYear != before!.CacheYear)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyCacheYear, entity.CacheYear);
			}
			if (forceAll || entity.CacheMonth != before!.CacheMonth)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			}
			if (forceAll || entity.CacheDay != before!.CacheDay)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyCacheDay, entity.CacheDay);
			}
			if (forceAll || entity.CacheHour != before!.CacheHour)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyCacheHour, entity.CacheHour);
			}
			if (forceAll || entity.Price != before!.Price)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyPrice, entity.Price);
			}
			if (forceAll || entity.FullName != before!.FullName)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyFullName, entity.FullName, 128);
			}
			if (forceAll || entity.GroupId != before!.GroupId)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyGroupId, entity.GroupId, 64);
			}
			if (forceAll || entity.ServerId != before!.ServerId)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyServerId, entity.ServerId, 64);
			}
			if (forceAll || entity.OperatingSystem != before!.OperatingSystem)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyOperatingSystem, entity.OperatingSystem, 50);
			}
			if (forceAll || entity.JobUid != before!.JobUid)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyJobUid, entity.JobUid, 255);
			}
			if (forceAll || entity.Destination != before!.Destination)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyDestination, entity.Destination, 255);
			}
			if (forceAll || entity.ColorPages != before!.ColorPages)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyColorPages, entity.ColorPages);
			}
			if (forceAll || entity.LogicalPages != before!.LogicalPages)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyLogicalPages, entity.LogicalPages);
			}
			if (forceAll || entity.VirtualCost != before!.VirtualCost)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyVirtualCost, entity.VirtualCost);
			}
			if (forceAll || entity.IsDuplex != before!.IsDuplex)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			}
			if (forceAll || entity.IsStapled != before!.IsStapled)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyIsStapled, entity.IsStapled);
			}
			if (forceAll || entity.IsFolded != before!.IsFolded)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyIsFolded, entity.IsFolded);
			}
			if (forceAll || entity.PaperType != before!.PaperType)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyPaperType, entity.PaperType, 64);
			}
			if (forceAll || entity.InputTray != before!.InputTray)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInputTray, entity.InputTray, 32);
			}
			if (forceAll || entity.Features != before!.Features)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyFeatures, entity.Features, 255);
			}
			if (forceAll || entity.RedirectedFrom != before!.RedirectedFrom)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyRedirectedFrom, entity.RedirectedFrom, 64);
			}
			if (forceAll || entity.DateUnblocked != before!.DateUnblocked)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyDateUnblocked, entity.DateUnblocked);
			}
			if (forceAll || entity.RealCost != before!.RealCost)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyRealCost, entity.RealCost);
			}
			if (forceAll || entity.Filter != before!.Filter)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyFilter, entity.Filter, 64);
			}
			if (forceAll || entity.IsEconomode != before!.IsEconomode)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyIsEconomode, entity.IsEconomode);
			}
			if (forceAll || entity.MovedFlag != before!.MovedFlag)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}
			if (forceAll || entity.PrintedPages != before!.PrintedPages)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyPrintedPages, entity.PrintedPages);
			}
			if (forceAll || entity.QueueStatus != before!.QueueStatus)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertyQueueStatus, entity.QueueStatus, 16);
			}
			if (forceAll || entity.QueueLoad != before!.QueueLoad)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyQueueLoad, entity.QueueLoad);
			}
			if (forceAll || entity.SourceId != before!.SourceId)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySourceId, entity.SourceId);
			}
			if (forceAll || entity.NumCopies != before!.NumCopies)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyNumCopies, entity.NumCopies);
			}
			if (forceAll || entity.SpoolFormat != before!.SpoolFormat)
			{
				query.AddSetValueAscii(Documents51Table.ColumnNameForPropertySpoolFormat, entity.SpoolFormat, 20);
			}
			if (forceAll || entity.SpoolerPages != before!.SpoolerPages)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySpoolerPages, entity.SpoolerPages);
			}
			if (forceAll || entity.SpoolerCopies != before!.SpoolerCopies)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySpoolerCopies, entity.SpoolerCopies);
			}
			if (forceAll || entity.SpoolerNup != before!.SpoolerNup)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertySpoolerNup, entity.SpoolerNup);
			}
			if (forceAll || entity.InIsColor != before!.InIsColor)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInIsColor, entity.InIsColor);
			}
			if (forceAll || entity.InSheets != before!.InSheets)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInSheets, entity.InSheets);
			}
			if (forceAll || entity.InLogicalPages != before!.InLogicalPages)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInLogicalPages, entity.InLogicalPages);
			}
			if (forceAll || entity.InColorPages != before!.InColorPages)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInColorPages, entity.InColorPages);
			}
			if (forceAll || entity.InIsDuplex != before!.InIsDuplex)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInIsDuplex, entity.InIsDuplex);
			}
			if (forceAll || entity.InNumCopies != before!.InNumCopies)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyInNumCopies, entity.InNumCopies);
			}
			if (forceAll || entity.CutPagesColorCount != before!.CutPagesColorCount)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyCutPagesColorCount, entity.CutPagesColorCount);
			}
			if (forceAll || entity.TimeSpooling != before!.TimeSpooling)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimeSpooling, entity.TimeSpooling);
			}
			if (forceAll || entity.TimeWaitParsing != before!.TimeWaitParsing)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimeWaitParsing, entity.TimeWaitParsing);
			}
			if (forceAll || entity.TimeParsing != before!.TimeParsing)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimeParsing, entity.TimeParsing);
			}
			if (forceAll || entity.TimeAuthUser != before!.TimeAuthUser)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimeAuthUser, entity.TimeAuthUser);
			}
			if (forceAll || entity.TimeWaitUser != before!.TimeWaitUser)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimeWaitUser, entity.TimeWaitUser);
			}
			if (forceAll || entity.TimeWaitQueue != before!.TimeWaitQueue)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimeWaitQueue, entity.TimeWaitQueue);
			}
			if (forceAll || entity.TimePrinting != before!.TimePrinting)
			{
				query.AddSetValue(Documents51Table.ColumnNameForPropertyTimePrinting, entity.TimePrinting);
			}
			if (!query.HasValues) return null;

			if (before is not null && entity.Id != before.Id)
			{
				throw new InvalidOperationException($"Cannot update entity Document because primary key '{nameof(Document51Entity.Id)}' has changed from '{before.Id}' to '{entity.Id}'!");
			}
			query.AddWhereEQ(Documents51Table.ColumnNameForPropertyId, entity.Id);

			return query;
		}

		public override Document51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Document51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader);

			if (reader.FieldCount != 73) throw new ArgumentException("Expecting 73 fields (got " + reader.FieldCount + "). Check that you are reading from a Document table, and that the Database version is correct", nameof(reader));

			var entity = new Document51Entity();
			/*[ 0]: */ entity.Id = SqlHelper.GetFieldLong(reader, 0, -1L);
			/*[ 1]: */ entity.Queue = SqlHelper.GetFieldString(reader, 1, null!);
			/*[ 2]: */ entity.JobId = SqlHelper.GetFieldInt(reader, 2, 0);
			/*[ 3]: */ entity.JobKey = SqlHelper.GetFieldString(reader, 3, null!);
			/*[ 4]: */ entity.Title = SqlHelper.GetFieldString(reader, 4, null!);
			/*[ 5]: */ entity.Domain = SqlHelper.GetFieldString(reader, 5, null!);
			/*[ 6]: */ entity.User = SqlHelper.GetFieldString(reader, 6, null!);
			/*[ 7]: */ entity.StationId = SqlHelper.GetFieldString(reader, 7, null!);
			/*[ 8]: */ entity.IpAddress = SqlHelper.GetFieldString(reader, 8, null!);
			/*[ 9]: */ entity.Code = SqlHelper.GetFieldString(reader, 9, null!);
			/*[10]: */ entity.DateSpooled = SqlHelper.GetFieldDate(reader, 10, DateTime.MinValue);
			/*[11]: */ entity.Sheets = SqlHelper.GetFieldInt(reader, 11, 0);
			/*[12]: */ entity.Density = SqlHelper.GetFieldIntNullable(reader, 12);
			/*[13]: */ entity.Saturation = SqlHelper.GetFieldIntNullable(reader, 13);
			/*[14]: */ entity.Media = SqlHelper.GetFieldString(reader, 14, null!);
			/*[15]: */ entity.Surface = SqlHelper.GetFieldLong(reader, 15, 0L);
			/*[16]: */ entity.Size = SqlHelper.GetFieldLongNullable(reader, 16);
			/*[17]: */ entity.DateOperation = SqlHelper.GetFieldDate(reader, 17, DateTime.MinValue);
			/*[18]: */ entity.Printer = SqlHelper.GetFieldString(reader, 18, null!);
			/*[19]: */ entity.Status = SqlHelper.GetFieldString(reader, 19, null!);
			/*[20]: */ entity.IsPrinted = SqlHelper.GetFieldBool(reader, 20, false);
			/*[21]: */ entity.TransactionId = SqlHelper.GetFieldLongNullable(reader, 21);
			/*[22]: */ entity.IsColor = SqlHelper.GetFieldBool(reader, 22, false);
			/*[23]: */ entity.Type = SqlHelper.GetFieldString(reader, 23, null!);
			/*[24]: */ entity.CacheYear = SqlHelper.GetFieldInt(reader, 24, 0);
			/*[25]: */ entity.CacheMonth = SqlHelper.GetFieldInt(reader, 25, 0);
			/*[26]: */ entity.CacheDay = SqlHelper.GetFieldInt(reader, 26, 0);
			/*[27]: */ entity.CacheHour = SqlHelper.GetFieldInt(reader, 27, 0);
			/*[28]: */ entity.Price = SqlHelper.GetFieldDoubleNullable(reader, 28);
			/*[29]: */ entity.FullName = SqlHelper.GetFieldString(reader, 29, null!);
			/*[30]: */ entity.GroupId = SqlHelper.GetFieldString(reader, 30, null!);
			/*[31]: */ entity.ServerId = SqlHelper.GetFieldString(reader, 31, null!);
			/*[32]: */ entity.OperatingSystem = SqlHelper.GetFieldString(reader, 32, null!);
			/*[33]: */ entity.JobUid = SqlHelper.GetFieldString(reader, 33, null!);
			/*[34]: */ entity.Destination = SqlHelper.GetFieldString(reader, 34, null!);
			/*[35]: */ entity.ColorPages = SqlHelper.GetFieldInt(reader, 35, 0);
			/*[36]: */ entity.LogicalPages = SqlHelper.GetFieldInt(reader, 36, 0);
			/*[37]: */ entity.VirtualCost = SqlHelper.GetFieldDoubleNullable(reader, 37);
			/*[38]: */ entity.IsDuplex = SqlHelper.GetFieldBool(reader, 38, false);
			/*[39]: */ entity.IsStapled = SqlHelper.GetFieldBool(reader, 39, false);
			/*[40]: */ entity.IsFolded = SqlHelper.GetFieldBool(reader, 40, false);
			/*[41]: */ entity.PaperType = SqlHelper.GetFieldString(reader, 41, null!);
			/*[42]: */ entity.InputTray = SqlHelper.GetFieldString(reader, 42, null!);
			/*[43]: */ entity.Features = SqlHelper.GetFieldString(reader, 43, null!);
			/*[44]: */ entity.RedirectedFrom = SqlHelper.GetFieldString(reader, 44, null!);
			/*[45]: */ entity.DateUnblocked = SqlHelper.GetFieldDateNullable(reader, 45);
			/*[46]: */ entity.RealCost = SqlHelper.GetFieldDoubleNullable(reader, 46);
			/*[47]: */ entity.Filter = SqlHelper.GetFieldString(reader, 47, null!);
			/*[48]: */ entity.IsEconomode = SqlHelper.GetFieldBool(reader, 48, false);
			/*[49]: */ entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 49);
			/*[50]: */ entity.PrintedPages = SqlHelper.GetFieldInt(reader, 50, 0);
			/*[51]: */ entity.QueueStatus = SqlHelper.GetFieldString(reader, 51, null!);
			/*[52]: */ entity.QueueLoad = SqlHelper.GetFieldIntNullable(reader, 52);
			/*[53]: */ entity.SourceId = SqlHelper.GetFieldLongNullable(reader, 53);
			/*[54]: */ entity.NumCopies = SqlHelper.GetFieldInt(reader, 54, 0);
			/*[55]: */ entity.SpoolFormat = SqlHelper.GetFieldString(reader, 55, null!);
			/*[56]: */ entity.SpoolerPages = SqlHelper.GetFieldIntNullable(reader, 56);
			/*[57]: */ entity.SpoolerCopies = SqlHelper.GetFieldIntNullable(reader, 57);
			/*[58]: */ entity.SpoolerNup = SqlHelper.GetFieldIntNullable(reader, 58);
			/*[59]: */ entity.InIsColor = SqlHelper.GetFieldBoolNullable(reader, 59);
			/*[60]: */ entity.InSheets = SqlHelper.GetFieldIntNullable(reader, 60);
			/*[61]: */ entity.InLogicalPages = SqlHelper.GetFieldIntNullable(reader, 61);
			/*[62]: */ entity.InColorPages = SqlHelper.GetFieldIntNullable(reader, 62);
			/*[63]: */ entity.InIsDuplex = SqlHelper.GetFieldBoolNullable(reader, 63);
			/*[64]: */ entity.InNumCopies = SqlHelper.GetFieldIntNullable(reader, 64);
			/*[65]: */ entity.CutPagesColorCount = SqlHelper.GetFieldIntNullable(reader, 65);
			/*[66]: */ entity.TimeSpooling = SqlHelper.GetFieldFloatNullable(reader, 66);
			/*[67]: */ entity.TimeWaitParsing = SqlHelper.GetFieldFloatNullable(reader, 67);
			/*[68]: */ entity.TimeParsing = SqlHelper.GetFieldFloatNullable(reader, 68);
			/*[69]: */ entity.TimeAuthUser = SqlHelper.GetFieldFloatNullable(reader, 69);
			/*[70]: */ entity.TimeWaitUser = SqlHelper.GetFieldFloatNullable(reader, 70);
			/*[71]: */ entity.TimeWaitQueue = SqlHelper.GetFieldFloatNullable(reader, 71);
			/*[72]: */ entity.TimePrinting = SqlHelper.GetFieldFloatNullable(reader, 72);

			return entity;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName);

			switch (columnName)
			{
				case Documents51Table.ColumnNameForPropertyId: return 0;
				case Documents51Table.ColumnNameForPropertyQueue: return 1;
				case Documents51Table.ColumnNameForPropertyJobId: return 2;
				case Documents51Table.ColumnNameForPropertyJobKey: return 3;
				case Documents51Table.ColumnNameForPropertyTitle: return 4;
				case Documents51Table.ColumnNameForPropertyDomain: return 5;
				case Documents51Table.ColumnNameForPropertyUser: return 6;
				case Documents51Table.ColumnNameForPropertyStationId: return 7;
				case Documents51Table.ColumnNameForPropertyIpAddress: return 8;
				case Documents51Table.ColumnNameForPropertyCode: return 9;
				case Documents51Table.ColumnNameForPropertyDateSpooled: return 10;
				case Documents51Table.ColumnNameForPropertySheets: return 11;
				case Documents51Table.ColumnNameForPropertyDensity: return 12;
				case Documents51Table.ColumnNameForPropertySaturation: return 13;
				case Documents51Table.ColumnNameForPropertyMedia: return 14;
				case Documents51Table.ColumnNameForPropertySurface: return 15;
				case Documents51Table.ColumnNameForPropertySize: return 16;
				case Documents51Table.ColumnNameForPropertyDateOperation: return 17;
				case Documents51Table.ColumnNameForPropertyPrinter: return 18;
				case Documents51Table.ColumnNameForPropertyStatus: return 19;
				case Documents51Table.ColumnNameForPropertyIsPrinted: return 20;
				case Documents51Table.ColumnNameForPropertyTransactionId: return 21;
				case Documents51Table.ColumnNameForPropertyIsColor: return 22;
				case Documents51Table.ColumnNameForPropertyType: return 23;
				case Documents51Table.ColumnNameForPropertyCacheYear: return 24;
				case Documents51Table.ColumnNameForPropertyCacheMonth: return 25;
				case Documents51Table.ColumnNameForPropertyCacheDay: return 26;
				case Documents51Table.ColumnNameForPropertyCacheHour: return 27;
				case Documents51Table.ColumnNameForPropertyPrice: return 28;
				case Documents51Table.ColumnNameForPropertyFullName: return 29;
				case Documents51Table.ColumnNameForPropertyGroupId: return 30;
				case Documents51Table.ColumnNameForPropertyServerId: return 31;
				case Documents51Table.ColumnNameForPropertyOperatingSystem: return 32;
				case Documents51Table.ColumnNameForPropertyJobUid: return 33;
				case Documents51Table.ColumnNameForPropertyDestination: return 34;
				case Documents51Table.ColumnNameForPropertyColorPages: return 35;
				case Documents51Table.ColumnNameForPropertyLogicalPages: return 36;
				case Documents51Table.ColumnNameForPropertyVirtualCost: return 37;
				case Documents51Table.ColumnNameForPropertyIsDuplex: return 38;
				case Documents51Table.ColumnNameForPropertyIsStapled: return 39;
				case Documents51Table.ColumnNameForPropertyIsFolded: return 40;
				case Documents51Table.ColumnNameForPropertyPaperType: return 41;
				case Documents51Table.ColumnNameForPropertyInputTray: return 42;
				case Documents51Table.ColumnNameForPropertyFeatures: return 43;
				case Documents51Table.ColumnNameForPropertyRedirectedFrom: return 44;
				case Documents51Table.ColumnNameForPropertyDateUnblocked: return 45;
				case Documents51Table.ColumnNameForPropertyRealCost: return 46;
				case Documents51Table.ColumnNameForPropertyFilter: return 47;
				case Documents51Table.ColumnNameForPropertyIsEconomode: return 48;
				case Documents51Table.ColumnNameForPropertyMovedFlag: return 49;
				case Documents51Table.ColumnNameForPropertyPrintedPages: return 50;
				case Documents51Table.ColumnNameForPropertyQueueStatus: return 51;
				case Documents51Table.ColumnNameForPropertyQueueLoad: return 52;
				case Documents51Table.ColumnNameForPropertySourceId: return 53;
				case Documents51Table.ColumnNameForPropertyNumCopies: return 54;
				case Documents51Table.ColumnNameForPropertySpoolFormat: return 55;
				case Documents51Table.ColumnNameForPropertySpoolerPages: return 56;
				case Documents51Table.ColumnNameForPropertySpoolerCopies: return 57;
				case Documents51Table.ColumnNameForPropertySpoolerNup: return 58;
				case Documents51Table.ColumnNameForPropertyInIsColor: return 59;
				case Documents51Table.ColumnNameForPropertyInSheets: return 60;
				case Documents51Table.ColumnNameForPropertyInLogicalPages: return 61;
				case Documents51Table.ColumnNameForPropertyInColorPages: return 62;
				case Documents51Table.ColumnNameForPropertyInIsDuplex: return 63;
				case Documents51Table.ColumnNameForPropertyInNumCopies: return 64;
				case Documents51Table.ColumnNameForPropertyCutPagesColorCount: return 65;
				case Documents51Table.ColumnNameForPropertyTimeSpooling: return 66;
				case Documents51Table.ColumnNameForPropertyTimeWaitParsing: return 67;
				case Documents51Table.ColumnNameForPropertyTimeParsing: return 68;
				case Documents51Table.ColumnNameForPropertyTimeAuthUser: return 69;
				case Documents51Table.ColumnNameForPropertyTimeWaitUser: return 70;
				case Documents51Table.ColumnNameForPropertyTimeWaitQueue: return 71;
				case Documents51Table.ColumnNameForPropertyTimePrinting: return 72;
				   default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Document", nameof(columnName));
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Returns the name of the SQL column associated with a Property</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Documents51Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var names = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				names[i] = Columns[Documents51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return names;
		}
	}

	#endregion

}

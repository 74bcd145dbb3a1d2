namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.Data.Common;
	using System.CodeDom.Compiler;
	using Renvolia;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), EntitySqlSchema("documents", Version = 10, FieldPrefix = "doc", SerializedSchema = "#docID!|docQUEUE|#docJOBID|docKEY|docTITLE|docDOMAIN|docUSER|docSTATION|docSTATIONIP|docCODE|@docDATESPOOLED|#docPAGES|#docDENSITY|#docSATURATION|docMEDIA|#docSURFACE|#docSIZE|@docDATEOPERATION|docPRINTER|docSTATUS|?docPRINTED|#docTRANSACTION|?docCOLOR|docTYPE|#docCACHEYEAR|#docCACHEMONTH|#docCACHEDAY|#docCACHEHOUR|%docCOST|docFULLNAME|docQGROUP|docQSITE|docOS|docUID|docDESTINATION|#docCPAGES|#docLPAGES|%docVCOST|?docDUPLEX|?docSTAPLED|?docFOLDED|docPAPER|docTRAY|docFEATURES|docREDIRECTED|@docDATEUNBLOCKED|%docRCOST|docFILTER|?docECONOMODE|#docMOVED|#docPPAGES|docQSTATUS|#docQLOAD|#docSOURCEID|#docNUMCOPIES|docSPLFMT|#docSPLRPAGES|#docSPLRCOPIES|#docSPLRNUP|?docINCOLOR|#docINSHEETS|#docINLPAGES|#docINCPAGES|?docINDUPLEX|#docINNUMCOPIES|#docCUTCPAGES|%docTIMESPOOLING|%docTIMEWAITPARSING|%docTIMEPARSING|%docTIMEAUTHUSER|%docTIMEWAITUSER|%docTIMEWAITQUEUE|%docTIMEPRINTING|?docCOMPLETED|#docMODIFIED|?docPHYSICALIN|?docPHYSICALOUT|?docSAVING|docTRANSFOPROFILE|docSPLRJOBID|docSPLRUSERID|docSPLRSRVID|docSPLRSRVTYPE|docSPLRSRVVER|@docSPLRDATE|#docSPLRRETRIES|docACTORTYPE|docACTORVER|docACTORORIGIN|docACTORUSERID|docACTORTARGETTYPE|docACTORTARGETINTO")]
	public sealed class Documents54Table : IdentityBasedEntityStore<Document54Entity>
	{

		/// <summary>Liste des colonnes de cette table</summary>
		public static readonly string[] Columns = new string[]
		{
			"docID",
		    "docQUEUE",
		    "docJOBID",
		    "docKEY",
		    "docTITLE",
		    "docDOMAIN",
		    "docUSER",
		    "docSTATION",
		    "docSTATIONIP",
		    "docCODE",
		    "docDATESPOOLED",
		    "docPAGES",
		    "docDENSITY",
		    "docSATURATION",
		    "docMEDIA",
		    "docSURFACE",
		    "docSIZE",
		    "docDATEOPERATION",
		    "docPRINTER",
		    "docSTATUS",
		    "docPRINTED",
		    "docTRANSACTION",
		    "docCOLOR",
		    "docTYPE",
		    "docCACHEYEAR",
		    "docCACHEMONTH",
		    "docCACHEDAY",
		    "docCACHEHOUR",
		    "docCOST",
		    "docFULLNAME",
		    "docQGROUP",
		    "docQSITE",
		    "docOS",
		    "docUID",
		    "docDESTINATION",
		    "docCPAGES",
		    "docLPAGES",
		    "docVCOST",
		    "docDUPLEX",
		    "docSTAPLED",
		    "docFOLDED",
		    "docPAPER",
		    "docTRAY",
		    "docFEATURES",
		    "docREDIRECTED",
		    "docDATEUNBLOCKED",
		    "docRCOST",
		    "docFILTER",
		    "docECONOMODE",
		    "docMOVED",
		    "docPPAGES",
		    "docQSTATUS",
		    "docQLOAD",
		    "docSOURCEID",
		    "docNUMCOPIES",
		    "docSPLFMT",
		    "docSPLRPAGES",
		    "docSPLRCOPIES",
		    "docSPLRNUP",
		    "docINCOLOR",
		    "docINSHEETS",
		    "docINLPAGES",
		    "docINCPAGES",
		    "docINDUPLEX",
		    "docINNUMCOPIES",
		    "docCUTCPAGES",
		    "docTIMESPOOLING",
		    "docTIMEWAITPARSING",
		    "docTIMEPARSING",
		    "docTIMEAUTHUSER",
		    "docTIMEWAITUSER",
		    "docTIMEWAITQUEUE",
		    "docTIMEPRINTING",
		    "docCOMPLETED",
		    "docMODIFIED",
		    "docPHYSICALIN",
		    "docPHYSICALOUT",
		    "docSAVING",
		    "docTRANSFOPROFILE",
		    "docSPLRJOBID",
		    "docSPLRUSERID",
		    "docSPLRSRVID",
		    "docSPLRSRVTYPE",
		    "docSPLRSRVVER",
		    "docSPLRDATE",
		    "docSPLRRETRIES",
		    "docACTORTYPE",
		    "docACTORVER",
		    "docACTORORIGIN",
		    "docACTORUSERID",
		    "docACTORTARGETTYPE",
		    "docACTORTARGETINTO",
		};

		public const string ColumnNameForPropertyId = "docID";
		public const string ColumnNameForPropertyQueue = "docQUEUE";
		public const string ColumnNameForPropertyJobId = "docJOBID";
		public const string ColumnNameForPropertyJobKey = "docKEY";
		public const string ColumnNameForPropertyTitle = "docTITLE";
		public const string ColumnNameForPropertyDomain = "docDOMAIN";
		public const string ColumnNameForPropertyUser = "docUSER";
		public const string ColumnNameForPropertyStationId = "docSTATION";
		public const string ColumnNameForPropertyIpAddress = "docSTATIONIP";
		public const string ColumnNameForPropertyCode = "docCODE";
		public const string ColumnNameForPropertyDateSpooled = "docDATESPOOLED";
		public const string ColumnNameForPropertySheets = "docPAGES";
		public const string ColumnNameForPropertyDensity = "docDENSITY";
		public const string ColumnNameForPropertySaturation = "docSATURATION";
		public const string ColumnNameForPropertyMedia = "docMEDIA";
		public const string ColumnNameForPropertySurface = "docSURFACE";
		public const string ColumnNameForPropertySize = "docSIZE";
		public const string ColumnNameForPropertyDateOperation = "docDATEOPERATION";
		public const string ColumnNameForPropertyPrinter = "docPRINTER";
		public const string ColumnNameForPropertyStatus = "docSTATUS";
		public const string ColumnNameForPropertyIsPrinted = "docPRINTED";
		public const string ColumnNameForPropertyTransactionId = "docTRANSACTION";
		public const string ColumnNameForPropertyIsColor = "docCOLOR";
		public const string ColumnNameForPropertyType = "docTYPE";
		public const string ColumnNameForPropertyCacheYear = "docCACHEYEAR";
		public const string ColumnNameForPropertyCacheMonth = "docCACHEMONTH";
		public const string ColumnNameForPropertyCacheDay = "docCACHEDAY";
		public const string ColumnNameForPropertyCacheHour = "docCACHEHOUR";
		public const string ColumnNameForPropertyPrice = "docCOST";
		public const string ColumnNameForPropertyFullName = "docFULLNAME";
		public const string ColumnNameForPropertyGroupId = "docQGROUP";
		public const string ColumnNameForPropertyServerId = "docQSITE";
		public const string ColumnNameForPropertyOperatingSystem = "docOS";
		public const string ColumnNameForPropertyJobUid = "docUID";
		public const string ColumnNameForPropertyDestination = "docDESTINATION";
		public const string ColumnNameForPropertyColorPages = "docCPAGES";
		public const string ColumnNameForPropertyLogicalPages = "docLPAGES";
		public const string ColumnNameForPropertyVirtualCost = "docVCOST";
		public const string ColumnNameForPropertyIsDuplex = "docDUPLEX";
		public const string ColumnNameForPropertyIsStapled = "docSTAPLED";
		public const string ColumnNameForPropertyIsFolded = "docFOLDED";
		public const string ColumnNameForPropertyPaperType = "docPAPER";
		public const string ColumnNameForPropertyInputTray = "docTRAY";
		public const string ColumnNameForPropertyFeatures = "docFEATURES";
		public const string ColumnNameForPropertyRedirectedFrom = "docREDIRECTED";
		public const string ColumnNameForPropertyDateUnblocked = "docDATEUNBLOCKED";
		public const string ColumnNameForPropertyRealCost = "docRCOST";
		public const string ColumnNameForPropertyFilter = "docFILTER";
		public const string ColumnNameForPropertyIsEconomode = "docECONOMODE";
		public const string ColumnNameForPropertyMovedFlag = "docMOVED";
		public const string ColumnNameForPropertyPrintedPages = "docPPAGES";
		public const string ColumnNameForPropertyQueueStatus = "docQSTATUS";
		public const string ColumnNameForPropertyQueueLoad = "docQLOAD";
		public const string ColumnNameForPropertySourceId = "docSOURCEID";
		public const string ColumnNameForPropertyNumCopies = "docNUMCOPIES";
		public const string ColumnNameForPropertySpoolFormat = "docSPLFMT";
		public const string ColumnNameForPropertySpoolerPages = "docSPLRPAGES";
		public const string ColumnNameForPropertySpoolerCopies = "docSPLRCOPIES";
		public const string ColumnNameForPropertySpoolerNup = "docSPLRNUP";
		public const string ColumnNameForPropertyInIsColor = "docINCOLOR";
		public const string ColumnNameForPropertyInSheets = "docINSHEETS";
		public const string ColumnNameForPropertyInLogicalPages = "docINLPAGES";
		public const string ColumnNameForPropertyInColorPages = "docINCPAGES";
		public const string ColumnNameForPropertyInIsDuplex = "docINDUPLEX";
		public const string ColumnNameForPropertyInNumCopies = "docINNUMCOPIES";
		public const string ColumnNameForPropertyCutPagesColorCount = "docCUTCPAGES";
		public const string ColumnNameForPropertyTimeSpooling = "docTIMESPOOLING";
		public const string ColumnNameForPropertyTimeWaitParsing = "docTIMEWAITPARSING";
		public const string ColumnNameForPropertyTimeParsing = "docTIMEPARSING";
		public const string ColumnNameForPropertyTimeAuthUser = "docTIMEAUTHUSER";
		public const string ColumnNameForPropertyTimeWaitUser = "docTIMEWAITUSER";
		public const string ColumnNameForPropertyTimeWaitQueue = "docTIMEWAITQUEUE";
		public const string ColumnNameForPropertyTimePrinting = "docTIMEPRINTING";
		public const string ColumnNameForPropertyCompleted = "docCOMPLETED";
		public const string ColumnNameForPropertyModified = "docMODIFIED";
		public const string ColumnNameForPropertyPhysicalInput = "docPHYSICALIN";
		public const string ColumnNameForPropertyPhysicalOutput = "docPHYSICALOUT";
		public const string ColumnNameForPropertySaving = "docSAVING";
		public const string ColumnNameForPropertyTransfoProfile = "docTRANSFOPROFILE";
		public const string ColumnNameForPropertySpoolerJobId = "docSPLRJOBID";
		public const string ColumnNameForPropertySpoolerUserId = "docSPLRUSERID";
		public const string ColumnNameForPropertySpoolerServerId = "docSPLRSRVID";
		public const string ColumnNameForPropertySpoolerServerType = "docSPLRSRVTYPE";
		public const string ColumnNameForPropertySpoolerServerVersion = "docSPLRSRVVER";
		public const string ColumnNameForPropertySpoolerDate = "docSPLRDATE";
		public const string ColumnNameForPropertySpoolerRetries = "docSPLRRETRIES";
		public const string ColumnNameForPropertyActorType = "docACTORTYPE";
		public const string ColumnNameForPropertyActorVer = "docACTORVER";
		public const string ColumnNameForPropertyActorOrigin = "docACTORORIGIN";
		public const string ColumnNameForPropertyActorUserId = "docACTORUSERID";
		public const string ColumnNameForPropertyActorTargetType = "docACTORTARGETTYPE";
		public const string ColumnNameForPropertyActorTargetInfo = "docACTORTARGETINTO";

		public Documents54Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{ }

		internal Documents54Table(Documents54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Document54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			SqlSelectQuery builder = proxy.CreateSelectQuery("*", this);
			builder.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return builder;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Document54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 92;
			q.FirstIsSeed = true;
			q.AddValueAscii(entity.Queue, 64);
			q.AddValue(entity.JobId);
			q.AddValueAscii(entity.JobKey, 50);
			q.AddValue(entity.Title, 255);
			q.AddValueAscii(entity.Domain, 64);
			q.AddValue(entity.User, 128);
			q.AddValue(entity.StationId, 128);
			q.AddValueAscii(entity.IpAddress, 50);
			q.AddValue(entity.Code, 255);
			q.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue);
			q.AddValue(entity.Sheets);
			q.AddValue(entity.Density);
			q.AddValue(entity.Saturation);
			q.AddValueAscii(entity.Media, 50);
			q.AddValue(entity.Surface);
			q.AddValue(entity.Size);
			q.AddValueOrNULL(entity.DateOperation, DateTime.MinValue);
			q.AddValue(entity.Printer, 255);
			q.AddValueAscii(entity.Status, 50);
			q.AddValue(entity.IsPrinted);
			q.AddValue(entity.TransactionId);
			q.AddValue(entity.IsColor);
			q.AddValue(entity.Type, 64);
			q.AddValue(entity.CacheYear);
			q.AddValue(entity.CacheMonth);
			q.AddValue(entity.CacheDay);
			q.AddValue(entity.CacheHour);
			q.AddValue(entity.Price);
			q.AddValue(entity.FullName, 128);
			q.AddValueAscii(entity.GroupId, 64);
			q.AddValueAscii(entity.ServerId, 64);
			q.AddValueAscii(entity.OperatingSystem, 50);
			q.AddValueAscii(entity.JobUid, 255);
			q.AddValue(entity.Destination, 255);
			q.AddValue(entity.ColorPages);
			q.AddValue(entity.LogicalPages);
			q.AddValue(entity.VirtualCost);
			q.AddValue(entity.IsDuplex);
			q.AddValue(entity.IsStapled);
			q.AddValue(entity.IsFolded);
			q.AddValue(entity.PaperType, 64);
			q.AddValue(entity.InputTray, 32);
			q.AddValueAscii(entity.Features, 255);
			q.AddValueAscii(entity.RedirectedFrom, 64);
			q.AddValue(entity.DateUnblocked);
			q.AddValue(entity.RealCost);
			q.AddValueAscii(entity.Filter, 64);
			q.AddValue(entity.IsEconomode);
			q.AddValue(entity.MovedFlag);
			q.AddValue(entity.PrintedPages);
			q.AddValueAscii(entity.QueueStatus, 16);
			q.AddValue(entity.QueueLoad);
			q.AddValue(entity.SourceId);
			q.AddValue(entity.NumCopies);
			q.AddValueAscii(entity.SpoolFormat, 20);
			q.AddValue(entity.SpoolerPages);
			q.AddValue(entity.SpoolerCopies);
			q.AddValue(entity.SpoolerNup);
			q.AddValue(entity.InIsColor);
			q.AddValue(entity.InSheets);
			q.AddValue(entity.InLogicalPages);
			q.AddValue(entity.InColorPages);
			q.AddValue(entity.InIsDuplex);
			q.AddValue(entity.InNumCopies);
			q.AddValue(entity.CutPagesColorCount);
			q.AddValue(entity.TimeSpooling);
			q.AddValue(entity.TimeWaitParsing);
			q.AddValue(entity.TimeParsing);
			q.AddValue(entity.TimeAuthUser);
			q.AddValue(entity.TimeWaitUser);
			q.AddValue(entity.TimeWaitQueue);
			q.AddValue(entity.TimePrinting);
			q.AddValue(entity.Completed);
			q.AddValue(entity.Modified);
			q.AddValue(entity.PhysicalInput);
			q.AddValue(entity.PhysicalOutput);
			q.AddValue(entity.Saving);
			q.AddValueAscii(entity.TransfoProfile, 128);
			q.AddValueAscii(entity.SpoolerJobId, 64);
			q.AddValue(entity.SpoolerUserId, 128);
			q.AddValueAscii(entity.SpoolerServerId, 64);
			q.AddValueAscii(entity.SpoolerServerType, 16);
			q.AddValueAscii(entity.SpoolerServerVersion, 32);
			q.AddValue(entity.SpoolerDate);
			q.AddValue(entity.SpoolerRetries);
			q.AddValueAscii(entity.ActorType, 32);
			q.AddValueAscii(entity.ActorVer, 32);
			q.AddValueAscii(entity.ActorOrigin, 32);
			q.AddValue(entity.ActorUserId, 128);
			q.AddValueAscii(entity.ActorTargetType, 32);
			q.AddValue(entity.ActorTargetInfo, 128);
			return q;
		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Document54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 92;
			q.AddField(ColumnNameForPropertyId);
			q.AddField(ColumnNameForPropertyQueue);
			q.AddField(ColumnNameForPropertyJobId);
			q.AddField(ColumnNameForPropertyJobKey);
			q.AddField(ColumnNameForPropertyTitle);
			q.AddField(ColumnNameForPropertyDomain);
			q.AddField(ColumnNameForPropertyUser);
			q.AddField(ColumnNameForPropertyStationId);
			q.AddField(ColumnNameForPropertyIpAddress);
			q.AddField(ColumnNameForPropertyCode);
			q.AddField(ColumnNameForPropertyDateSpooled);
			q.AddField(ColumnNameForPropertySheets);
			q.AddField(ColumnNameForPropertyDensity);
			q.AddField(ColumnNameForPropertySaturation);
			q.AddField(ColumnNameForPropertyMedia);
			q.AddField(ColumnNameForPropertySurface);
			q.AddField(ColumnNameForPropertySize);
			q.AddField(ColumnNameForPropertyDateOperation);
			q.AddField(ColumnNameForPropertyPrinter);
			q.AddField(ColumnNameForPropertyStatus);
			q.AddField(ColumnNameForPropertyIsPrinted);
			q.AddField(ColumnNameForPropertyTransactionId);
			q.AddField(ColumnNameForPropertyIsColor);
			q.AddField(ColumnNameForPropertyType);
			q.AddField(ColumnNameForPropertyCacheYear);
			q.AddField(ColumnNameForPropertyCacheMonth);
			q.AddField(ColumnNameForPropertyCacheDay);
			q.AddField(ColumnNameForPropertyCacheHour);
			q.AddField(ColumnNameForPropertyPrice);
			q.AddField(ColumnNameForPropertyFullName);
			q.AddField(ColumnNameForPropertyGroupId);
			q.AddField(ColumnNameForPropertyServerId);
			q.AddField(ColumnNameForPropertyOperatingSystem);
			q.AddField(ColumnNameForPropertyJobUid);
			q.AddField(ColumnNameForPropertyDestination);
			q.AddField(ColumnNameForPropertyColorPages);
			q.AddField(ColumnNameForPropertyLogicalPages);
			q.AddField(ColumnNameForPropertyVirtualCost);
			q.AddField(ColumnNameForPropertyIsDuplex);
			q.AddField(ColumnNameForPropertyIsStapled);
			q.AddField(ColumnNameForPropertyIsFolded);
			q.AddField(ColumnNameForPropertyPaperType);
			q.AddField(ColumnNameForPropertyInputTray);
			q.AddField(ColumnNameForPropertyFeatures);
			q.AddField(ColumnNameForPropertyRedirectedFrom);
			q.AddField(ColumnNameForPropertyDateUnblocked);
			q.AddField(ColumnNameForPropertyRealCost);
			q.AddField(ColumnNameForPropertyFilter);
			q.AddField(ColumnNameForPropertyIsEconomode);
			q.AddField(ColumnNameForPropertyMovedFlag);
			q.AddField(ColumnNameForPropertyPrintedPages);
			q.AddField(ColumnNameForPropertyQueueStatus);
			q.AddField(ColumnNameForPropertyQueueLoad);
			q.AddField(ColumnNameForPropertySourceId);
			q.AddField(ColumnNameForPropertyNumCopies);
			q.AddField(ColumnNameForPropertySpoolFormat);
			q.AddField(ColumnNameForPropertySpoolerPages);
			q.AddField(ColumnNameForPropertySpoolerCopies);
			q.AddField(ColumnNameForPropertySpoolerNup);
			q.AddField(ColumnNameForPropertyInIsColor);
			q.AddField(ColumnNameForPropertyInSheets);
			q.AddField(ColumnNameForPropertyInLogicalPages);
			q.AddField(ColumnNameForPropertyInColorPages);
			q.AddField(ColumnNameForPropertyInIsDuplex);
			q.AddField(ColumnNameForPropertyInNumCopies);
			q.AddField(ColumnNameForPropertyCutPagesColorCount);
			q.AddField(ColumnNameForPropertyTimeSpooling);
			q.AddField(ColumnNameForPropertyTimeWaitParsing);
			q.AddField(ColumnNameForPropertyTimeParsing);
			q.AddField(ColumnNameForPropertyTimeAuthUser);
			q.AddField(ColumnNameForPropertyTimeWaitUser);
			q.AddField(ColumnNameForPropertyTimeWaitQueue);
			q.AddField(ColumnNameForPropertyTimePrinting);
			q.AddField(ColumnNameForPropertyCompleted);
			q.AddField(ColumnNameForPropertyModified);
			q.AddField(ColumnNameForPropertyPhysicalInput);
			q.AddField(ColumnNameForPropertyPhysicalOutput);
			q.AddField(ColumnNameForPropertySaving);
			q.AddField(ColumnNameForPropertyTransfoProfile);
			q.AddField(ColumnNameForPropertySpoolerJobId);
			q.AddField(ColumnNameForPropertySpoolerUserId);
			q.AddField(ColumnNameForPropertySpoolerServerId);
			q.AddField(ColumnNameForPropertySpoolerServerType);
			q.AddField(ColumnNameForPropertySpoolerServerVersion);
			q.AddField(ColumnNameForPropertySpoolerDate);
			q.AddField(ColumnNameForPropertySpoolerRetries);
			q.AddField(ColumnNameForPropertyActorType);
			q.AddField(ColumnNameForPropertyActorVer);
			q.AddField(ColumnNameForPropertyActorOrigin);
			q.AddField(ColumnNameForPropertyActorUserId);
			q.AddField(ColumnNameForPropertyActorTargetType);
			q.AddField(ColumnNameForPropertyActorTargetInfo);
			q.AddValueOrNULL(entity.Id, -1L);
			q.AddValueAscii(entity.Queue, 64);
			q.AddValue(entity.JobId);
			q.AddValueAscii(entity.JobKey, 50);
			q.AddValue(entity.Title, 255);
			q.AddValueAscii(entity.Domain, 64);
			q.AddValue(entity.User, 128);
			q.AddValue(entity.StationId, 128);
			q.AddValueAscii(entity.IpAddress, 50);
			q.AddValue(entity.Code, 255);
			q.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue);
			q.AddValue(entity.Sheets);
			q.AddValue(entity.Density);
			q.AddValue(entity.Saturation);
			q.AddValueAscii(entity.Media, 50);
			q.AddValue(entity.Surface);
			q.AddValue(entity.Size);
			q.AddValueOrNULL(entity.DateOperation, DateTime.MinValue);
			q.AddValue(entity.Printer, 255);
			q.AddValueAscii(entity.Status, 50);
			q.AddValue(entity.IsPrinted);
			q.AddValue(entity.TransactionId);
			q.AddValue(entity.IsColor);
			q.AddValue(entity.Type, 64);
			q.AddValue(entity.CacheYear);
			q.AddValue(entity.CacheMonth);
			q.AddValue(entity.CacheDay);
			q.AddValue(entity.CacheHour);
			q.AddValue(entity.Price);
			q.AddValue(entity.FullName, 128);
			q.AddValueAscii(entity.GroupId, 64);
			q.AddValueAscii(entity.ServerId, 64);
			q.AddValueAscii(entity.OperatingSystem, 50);
			q.AddValueAscii(entity.JobUid, 255);
			q.AddValue(entity.Destination, 255);
			q.AddValue(entity.ColorPages);
			q.AddValue(entity.LogicalPages);
			q.AddValue(entity.VirtualCost);
			q.AddValue(entity.IsDuplex);
			q.AddValue(entity.IsStapled);
			q.AddValue(entity.IsFolded);
			q.AddValue(entity.PaperType, 64);
			q.AddValue(entity.InputTray, 32);
			q.AddValueAscii(entity.Features, 255);
			q.AddValueAscii(entity.RedirectedFrom, 64);
			q.AddValue(entity.DateUnblocked);
			q.AddValue(entity.RealCost);
			q.AddValueAscii(entity.Filter, 64);
			q.AddValue(entity.IsEconomode);
			q.AddValue(entity.MovedFlag);
			q.AddValue(entity.PrintedPages);
			q.AddValueAscii(entity.QueueStatus, 16);
			q.AddValue(entity.QueueLoad);
			q.AddValue(entity.SourceId);
			q.AddValue(entity.NumCopies);
			q.AddValueAscii(entity.SpoolFormat, 20);
			q.AddValue(entity.SpoolerPages);
			q.AddValue(entity.SpoolerCopies);
			q.AddValue(entity.SpoolerNup);
			q.AddValue(entity.InIsColor);
			q.AddValue(entity.InSheets);
			q.AddValue(entity.InLogicalPages);
			q.AddValue(entity.InColorPages);
			q.AddValue(entity.InIsDuplex);
			q.AddValue(entity.InNumCopies);
			q.AddValue(entity.CutPagesColorCount);
			q.AddValue(entity.TimeSpooling);
			q.AddValue(entity.TimeWaitParsing);
			q.AddValue(entity.TimeParsing);
			q.AddValue(entity.TimeAuthUser);
			q.AddValue(entity.TimeWaitUser);
			q.AddValue(entity.TimeWaitQueue);
			q.AddValue(entity.TimePrinting);
			q.AddValue(entity.Completed);
			q.AddValue(entity.Modified);
			q.AddValue(entity.PhysicalInput);
			q.AddValue(entity.PhysicalOutput);
			q.AddValue(entity.Saving);
			q.AddValueAscii(entity.TransfoProfile, 128);
			q.AddValueAscii(entity.SpoolerJobId, 64);
			q.AddValue(entity.SpoolerUserId, 128);
			q.AddValueAscii(entity.SpoolerServerId, 64);
			q.AddValueAscii(entity.SpoolerServerType, 16);
			q.AddValueAscii(entity.SpoolerServerVersion, 32);
			q.AddValue(entity.SpoolerDate);
			q.AddValue(entity.SpoolerRetries);
			q.AddValueAscii(entity.ActorType, 32);
			q.AddValueAscii(entity.ActorVer, 32);
			q.AddValueAscii(entity.ActorOrigin, 32);
			q.AddValue(entity.ActorUserId, 128);
			q.AddValueAscii(entity.ActorTargetType, 32);
			q.AddValue(entity.ActorTargetInfo, 128);
			return q;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Document54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Document54Entity entity, Document54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Document54Entity entity, Document54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			SqlUpdateQuery q = proxy.CreateUpdateQuery(this);
			bool all = before == null;
			q.ValuesCountHint = all ? 92 : 23;
			if (all || entity.Queue != before.Queue) q.AddSetValueAscii(ColumnNameForPropertyQueue, entity.Queue, 64);
			if (all || entity.JobId != before.JobId) q.AddSetValue(ColumnNameForPropertyJobId, entity.JobId);
			if (all || entity.JobKey != before.JobKey) q.AddSetValueAscii(ColumnNameForPropertyJobKey, entity.JobKey, 50);
			if (all || entity.Title != before.Title) q.AddSetValue(ColumnNameForPropertyTitle, entity.Title, 255);
			if (all || entity.Domain != before.Domain) q.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
			if (all || entity.User != before.User) q.AddSetValue(ColumnNameForPropertyUser, entity.User, 128);
			if (all || entity.StationId != before.StationId) q.AddSetValue(ColumnNameForPropertyStationId, entity.StationId, 128);
			if (all || entity.IpAddress != before.IpAddress) q.AddSetValueAscii(ColumnNameForPropertyIpAddress, entity.IpAddress, 50);
			if (all || entity.Code != before.Code) q.AddSetValue(ColumnNameForPropertyCode, entity.Code, 255);
			if (all || entity.DateSpooled != before.DateSpooled) q.AddSetValue(ColumnNameForPropertyDateSpooled, entity.DateSpooled);
			if (all || entity.Sheets != before.Sheets) q.AddSetValue(ColumnNameForPropertySheets, entity.Sheets);
			if (all || entity.Density != before.Density) q.AddSetValue(ColumnNameForPropertyDensity, entity.Density);
			if (all || entity.Saturation != before.Saturation) q.AddSetValue(ColumnNameForPropertySaturation, entity.Saturation);
			if (all || entity.Media != before.Media) q.AddSetValueAscii(ColumnNameForPropertyMedia, entity.Media, 50);
			if (all || entity.Surface != before.Surface) q.AddSetValue(ColumnNameForPropertySurface, entity.Surface);
			if (all || entity.Size != before.Size) q.AddSetValue(ColumnNameForPropertySize, entity.Size);
			if (all || entity.DateOperation != before.DateOperation) q.AddSetValue(ColumnNameForPropertyDateOperation, entity.DateOperation);
			if (all || entity.Printer != before.Printer) q.AddSetValue(ColumnNameForPropertyPrinter, entity.Printer, 255);
			if (all || entity.Status != before.Status) q.AddSetValueAscii(ColumnNameForPropertyStatus, entity.Status, 50);
			if (all || entity.IsPrinted != before.IsPrinted) q.AddSetValue(ColumnNameForPropertyIsPrinted, entity.IsPrinted);
			if (all || entity.TransactionId != before.TransactionId) q.AddSetValue(ColumnNameForPropertyTransactionId, entity.TransactionId);
			if (all || entity.IsColor != before.IsColor) q.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
			if (all || entity.Type != before.Type) q.AddSetValue(ColumnNameForPropertyType, entity.Type, 64);
			if (all || entity.CacheYear != before.CacheYear) q.AddSetValue(ColumnNameForPropertyCacheYear, entity.CacheYear);
			if (all || entity.CacheMonth != before.CacheMonth) q.AddSetValue(ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			if (all || entity.CacheDay != before.CacheDay) q.AddSetValue(ColumnNameForPropertyCacheDay, entity.CacheDay);
			if (all || entity.CacheHour != before.CacheHour) q.AddSetValue(ColumnNameForPropertyCacheHour, entity.CacheHour);
			if (all || entity.Price != before.Price) q.AddSetValue(ColumnNameForPropertyPrice, entity.Price);
			if (all || entity.FullName != before.FullName) q.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 128);
			if (all || entity.GroupId != before.GroupId) q.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			if (all || entity.ServerId != before.ServerId) q.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			if (all || entity.OperatingSystem != before.OperatingSystem) q.AddSetValueAscii(ColumnNameForPropertyOperatingSystem, entity.OperatingSystem, 50);
			if (all || entity.JobUid != before.JobUid) q.AddSetValueAscii(ColumnNameForPropertyJobUid, entity.JobUid, 255);
			if (all || entity.Destination != before.Destination) q.AddSetValue(ColumnNameForPropertyDestination, entity.Destination, 255);
			if (all || entity.ColorPages != before.ColorPages) q.AddSetValue(ColumnNameForPropertyColorPages, entity.ColorPages);
			if (all || entity.LogicalPages != before.LogicalPages) q.AddSetValue(ColumnNameForPropertyLogicalPages, entity.LogicalPages);
			if (all || entity.VirtualCost != before.VirtualCost) q.AddSetValue(ColumnNameForPropertyVirtualCost, entity.VirtualCost);
			if (all || entity.IsDuplex != before.IsDuplex) q.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			if (all || entity.IsStapled != before.IsStapled) q.AddSetValue(ColumnNameForPropertyIsStapled, entity.IsStapled);
			if (all || entity.IsFolded != before.IsFolded) q.AddSetValue(ColumnNameForPropertyIsFolded, entity.IsFolded);
			if (all || entity.PaperType != before.PaperType) q.AddSetValue(ColumnNameForPropertyPaperType, entity.PaperType, 64);
			if (all || entity.InputTray != before.InputTray) q.AddSetValue(ColumnNameForPropertyInputTray, entity.InputTray, 32);
			if (all || entity.Features != before.Features) q.AddSetValueAscii(ColumnNameForPropertyFeatures, entity.Features, 255);
			if (all || entity.RedirectedFrom != before.RedirectedFrom) q.AddSetValueAscii(ColumnNameForPropertyRedirectedFrom, entity.RedirectedFrom, 64);
			if (all || entity.DateUnblocked != before.DateUnblocked) q.AddSetValue(ColumnNameForPropertyDateUnblocked, entity.DateUnblocked);
			if (all || entity.RealCost != before.RealCost) q.AddSetValue(ColumnNameForPropertyRealCost, entity.RealCost);
			if (all || entity.Filter != before.Filter) q.AddSetValueAscii(ColumnNameForPropertyFilter, entity.Filter, 64);
			if (all || entity.IsEconomode != before.IsEconomode) q.AddSetValue(ColumnNameForPropertyIsEconomode, entity.IsEconomode);
			if (all || entity.MovedFlag != before.MovedFlag) q.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (all || entity.PrintedPages != before.PrintedPages) q.AddSetValue(ColumnNameForPropertyPrintedPages, entity.PrintedPages);
			if (all || entity.QueueStatus != before.QueueStatus) q.AddSetValueAscii(ColumnNameForPropertyQueueStatus, entity.QueueStatus, 16);
			if (all || entity.QueueLoad != before.QueueLoad) q.AddSetValue(ColumnNameForPropertyQueueLoad, entity.QueueLoad);
			if (all || entity.SourceId != before.SourceId) q.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);
			if (all || entity.NumCopies != before.NumCopies) q.AddSetValue(ColumnNameForPropertyNumCopies, entity.NumCopies);
			if (all || entity.SpoolFormat != before.SpoolFormat) q.AddSetValueAscii(ColumnNameForPropertySpoolFormat, entity.SpoolFormat, 20);
			if (all || entity.SpoolerPages != before.SpoolerPages) q.AddSetValue(ColumnNameForPropertySpoolerPages, entity.SpoolerPages);
			if (all || entity.SpoolerCopies != before.SpoolerCopies) q.AddSetValue(ColumnNameForPropertySpoolerCopies, entity.SpoolerCopies);
			if (all || entity.SpoolerNup != before.SpoolerNup) q.AddSetValue(ColumnNameForPropertySpoolerNup, entity.SpoolerNup);
			if (all || entity.InIsColor != before.InIsColor) q.AddSetValue(ColumnNameForPropertyInIsColor, entity.InIsColor);
			if (all || entity.InSheets != before.InSheets) q.AddSetValue(ColumnNameForPropertyInSheets, entity.InSheets);
			if (all || entity.InLogicalPages != before.InLogicalPages) q.AddSetValue(ColumnNameForPropertyInLogicalPages, entity.InLogicalPages);
			if (all || entity.InColorPages != before.InColorPages) q.AddSetValue(ColumnNameForPropertyInColorPages, entity.InColorPages);
			if (all || entity.InIsDuplex != before.InIsDuplex) q.AddSetValue(ColumnNameForPropertyInIsDuplex, entity.InIsDuplex);
			if (all || entity.InNumCopies != before.InNumCopies) q.AddSetValue(ColumnNameForPropertyInNumCopies, entity.InNumCopies);
			if (all || entity.CutPagesColorCount != before.CutPagesColorCount) q.AddSetValue(ColumnNameForPropertyCutPagesColorCount, entity.CutPagesColorCount);
			if (all || entity.TimeSpooling != before.TimeSpooling) q.AddSetValue(ColumnNameForPropertyTimeSpooling, entity.TimeSpooling);
			if (all || entity.TimeWaitParsing != before.TimeWaitParsing) q.AddSetValue(ColumnNameForPropertyTimeWaitParsing, entity.TimeWaitParsing);
			if (all || entity.TimeParsing != before.TimeParsing) q.AddSetValue(ColumnNameForPropertyTimeParsing, entity.TimeParsing);
			if (all || entity.TimeAuthUser != before.TimeAuthUser) q.AddSetValue(ColumnNameForPropertyTimeAuthUser, entity.TimeAuthUser);
			if (all || entity.TimeWaitUser != before.TimeWaitUser) q.AddSetValue(ColumnNameForPropertyTimeWaitUser, entity.TimeWaitUser);
			if (all || entity.TimeWaitQueue != before.TimeWaitQueue) q.AddSetValue(ColumnNameForPropertyTimeWaitQueue, entity.TimeWaitQueue);
			if (all || entity.TimePrinting != before.TimePrinting) q.AddSetValue(ColumnNameForPropertyTimePrinting, entity.TimePrinting);
			if (all || entity.Completed != before.Completed) q.AddSetValue(ColumnNameForPropertyCompleted, entity.Completed);
			if (all || entity.Modified != before.Modified) q.AddSetValue(ColumnNameForPropertyModified, entity.Modified);
			if (all || entity.PhysicalInput != before.PhysicalInput) q.AddSetValue(ColumnNameForPropertyPhysicalInput, entity.PhysicalInput);
			if (all || entity.PhysicalOutput != before.PhysicalOutput) q.AddSetValue(ColumnNameForPropertyPhysicalOutput, entity.PhysicalOutput);
			if (all || entity.Saving != before.Saving) q.AddSetValue(ColumnNameForPropertySaving, entity.Saving);
			if (all || entity.TransfoProfile != before.TransfoProfile) q.AddSetValueAscii(ColumnNameForPropertyTransfoProfile, entity.TransfoProfile, 128);
			if (all || entity.SpoolerJobId != before.SpoolerJobId) q.AddSetValueAscii(ColumnNameForPropertySpoolerJobId, entity.SpoolerJobId, 64);
			if (all || entity.SpoolerUserId != before.SpoolerUserId) q.AddSetValue(ColumnNameForPropertySpoolerUserId, entity.SpoolerUserId, 128);
			if (all || entity.SpoolerServerId != before.SpoolerServerId) q.AddSetValueAscii(ColumnNameForPropertySpoolerServerId, entity.SpoolerServerId, 64);
			if (all || entity.SpoolerServerType != before.SpoolerServerType) q.AddSetValueAscii(ColumnNameForPropertySpoolerServerType, entity.SpoolerServerType, 16);
			if (all || entity.SpoolerServerVersion != before.SpoolerServerVersion) q.AddSetValueAscii(ColumnNameForPropertySpoolerServerVersion, entity.SpoolerServerVersion, 32);
			if (all || entity.SpoolerDate != before.SpoolerDate) q.AddSetValue(ColumnNameForPropertySpoolerDate, entity.SpoolerDate);
			if (all || entity.SpoolerRetries != before.SpoolerRetries) q.AddSetValue(ColumnNameForPropertySpoolerRetries, entity.SpoolerRetries);
			if (all || entity.ActorType != before.ActorType) q.AddSetValueAscii(ColumnNameForPropertyActorType, entity.ActorType, 32);
			if (all || entity.ActorVer != before.ActorVer) q.AddSetValueAscii(ColumnNameForPropertyActorVer, entity.ActorVer, 32);
			if (all || entity.ActorOrigin != before.ActorOrigin) q.AddSetValueAscii(ColumnNameForPropertyActorOrigin, entity.ActorOrigin, 32);
			if (all || entity.ActorUserId != before.ActorUserId) q.AddSetValue(ColumnNameForPropertyActorUserId, entity.ActorUserId, 128);
			if (all || entity.ActorTargetType != before.ActorTargetType) q.AddSetValueAscii(ColumnNameForPropertyActorTargetType, entity.ActorTargetType, 32);
			if (all || entity.ActorTargetInfo != before.ActorTargetInfo) q.AddSetValue(ColumnNameForPropertyActorTargetInfo, entity.ActorTargetInfo, 128);
			if (!q.HasValues) return null;
			if (before != null && entity.Id != before.Id) throw new InvalidOperationException("Cannot update entity Document because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return q;
		}

		public override Document54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static Document54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 92) throw new ArgumentException("Expecting 92 fields (got " + reader.FieldCount + "). Check that you are reading from a Document table, and that the Database version is correct", nameof(reader));
			Document54Entity entity = new Document54Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1L);
			entity.Queue = SqlHelper.GetFieldString(reader, 1);
			entity.JobId = SqlHelper.GetFieldInt(reader, 2);
			entity.JobKey = SqlHelper.GetFieldString(reader, 3);
			entity.Title = SqlHelper.GetFieldString(reader, 4);
			entity.Domain = SqlHelper.GetFieldString(reader, 5);
			entity.User = SqlHelper.GetFieldString(reader, 6);
			entity.StationId = SqlHelper.GetFieldString(reader, 7);
			entity.IpAddress = SqlHelper.GetFieldString(reader, 8);
			entity.Code = SqlHelper.GetFieldString(reader, 9);
			entity.DateSpooled = SqlHelper.GetFieldDate(reader, 10);
			entity.Sheets = SqlHelper.GetFieldInt(reader, 11);
			entity.Density = SqlHelper.GetFieldIntNullable(reader, 12);
			entity.Saturation = SqlHelper.GetFieldIntNullable(reader, 13);
			entity.Media = SqlHelper.GetFieldString(reader, 14);
			entity.Surface = SqlHelper.GetFieldLong(reader, 15);
			entity.Size = SqlHelper.GetFieldLongNullable(reader, 16);
			entity.DateOperation = SqlHelper.GetFieldDate(reader, 17);
			entity.Printer = SqlHelper.GetFieldString(reader, 18);
			entity.Status = SqlHelper.GetFieldString(reader, 19);
			entity.IsPrinted = SqlHelper.GetFieldBool(reader, 20);
			entity.TransactionId = SqlHelper.GetFieldLongNullable(reader, 21);
			entity.IsColor = SqlHelper.GetFieldBool(reader, 22);
			entity.Type = SqlHelper.GetFieldString(reader, 23);
			entity.CacheYear = SqlHelper.GetFieldInt(reader, 24);
			entity.CacheMonth = SqlHelper.GetFieldInt(reader, 25);
			entity.CacheDay = SqlHelper.GetFieldInt(reader, 26);
			entity.CacheHour = SqlHelper.GetFieldInt(reader, 27);
			entity.Price = SqlHelper.GetFieldDoubleNullable(reader, 28);
			entity.FullName = SqlHelper.GetFieldString(reader, 29);
			entity.GroupId = SqlHelper.GetFieldString(reader, 30);
			entity.ServerId = SqlHelper.GetFieldString(reader, 31);
			entity.OperatingSystem = SqlHelper.GetFieldString(reader, 32);
			entity.JobUid = SqlHelper.GetFieldString(reader, 33);
			entity.Destination = SqlHelper.GetFieldString(reader, 34);
			entity.ColorPages = SqlHelper.GetFieldInt(reader, 35);
			entity.LogicalPages = SqlHelper.GetFieldInt(reader, 36);
			entity.VirtualCost = SqlHelper.GetFieldDoubleNullable(reader, 37);
			entity.IsDuplex = SqlHelper.GetFieldBool(reader, 38);
			entity.IsStapled = SqlHelper.GetFieldBool(reader, 39);
			entity.IsFolded = SqlHelper.GetFieldBool(reader, 40);
			entity.PaperType = SqlHelper.GetFieldString(reader, 41);
			entity.InputTray = SqlHelper.GetFieldString(reader, 42);
			entity.Features = SqlHelper.GetFieldString(reader, 43);
			entity.RedirectedFrom = SqlHelper.GetFieldString(reader, 44);
			entity.DateUnblocked = SqlHelper.GetFieldDateNullable(reader, 45);
			entity.RealCost = SqlHelper.GetFieldDoubleNullable(reader, 46);
			entity.Filter = SqlHelper.GetFieldString(reader, 47);
			entity.IsEconomode = SqlHelper.GetFieldBool(reader, 48);
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 49);
			entity.PrintedPages = SqlHelper.GetFieldInt(reader, 50);
			entity.QueueStatus = SqlHelper.GetFieldString(reader, 51);
			entity.QueueLoad = SqlHelper.GetFieldIntNullable(reader, 52);
			entity.SourceId = SqlHelper.GetFieldLongNullable(reader, 53);
			entity.NumCopies = SqlHelper.GetFieldInt(reader, 54);
			entity.SpoolFormat = SqlHelper.GetFieldString(reader, 55);
			entity.SpoolerPages = SqlHelper.GetFieldIntNullable(reader, 56);
			entity.SpoolerCopies = SqlHelper.GetFieldIntNullable(reader, 57);
			entity.SpoolerNup = SqlHelper.GetFieldIntNullable(reader, 58);
			entity.InIsColor = SqlHelper.GetFieldBoolNullable(reader, 59);
			entity.InSheets = SqlHelper.GetFieldIntNullable(reader, 60);
			entity.InLogicalPages = SqlHelper.GetFieldIntNullable(reader, 61);
			entity.InColorPages = SqlHelper.GetFieldIntNullable(reader, 62);
			entity.InIsDuplex = SqlHelper.GetFieldBoolNullable(reader, 63);
			entity.InNumCopies = SqlHelper.GetFieldIntNullable(reader, 64);
			entity.CutPagesColorCount = SqlHelper.GetFieldIntNullable(reader, 65);
			entity.TimeSpooling = SqlHelper.GetFieldFloatNullable(reader, 66);
			entity.TimeWaitParsing = SqlHelper.GetFieldFloatNullable(reader, 67);
			entity.TimeParsing = SqlHelper.GetFieldFloatNullable(reader, 68);
			entity.TimeAuthUser = SqlHelper.GetFieldFloatNullable(reader, 69);
			entity.TimeWaitUser = SqlHelper.GetFieldFloatNullable(reader, 70);
			entity.TimeWaitQueue = SqlHelper.GetFieldFloatNullable(reader, 71);
			entity.TimePrinting = SqlHelper.GetFieldFloatNullable(reader, 72);
			entity.Completed = SqlHelper.GetFieldBoolNullable(reader, 73);
			entity.Modified = SqlHelper.GetFieldIntNullable(reader, 74);
			entity.PhysicalInput = SqlHelper.GetFieldBoolNullable(reader, 75);
			entity.PhysicalOutput = SqlHelper.GetFieldBoolNullable(reader, 76);
			entity.Saving = SqlHelper.GetFieldBoolNullable(reader, 77);
			entity.TransfoProfile = SqlHelper.GetFieldString(reader, 78);
			entity.SpoolerJobId = SqlHelper.GetFieldString(reader, 79);
			entity.SpoolerUserId = SqlHelper.GetFieldString(reader, 80);
			entity.SpoolerServerId = SqlHelper.GetFieldString(reader, 81);
			entity.SpoolerServerType = SqlHelper.GetFieldString(reader, 82);
			entity.SpoolerServerVersion = SqlHelper.GetFieldString(reader, 83);
			entity.SpoolerDate = SqlHelper.GetFieldDateNullable(reader, 84);
			entity.SpoolerRetries = SqlHelper.GetFieldIntNullable(reader, 85);
			entity.ActorType = SqlHelper.GetFieldString(reader, 86);
			entity.ActorVer = SqlHelper.GetFieldString(reader, 87);
			entity.ActorOrigin = SqlHelper.GetFieldString(reader, 88);
			entity.ActorUserId = SqlHelper.GetFieldString(reader, 89);
			entity.ActorTargetType = SqlHelper.GetFieldString(reader, 90);
			entity.ActorTargetInfo = SqlHelper.GetFieldString(reader, 91);
			return entity;
		}

		/// <summary>Retourne l'index d'une colonne par son nom</summary>
		/// <param name="columnName">Nom (exact) de la colonne</param>
		/// <returns>Index de la colonne</returns>
		/// <exception cref="System.ArgumentException">Si le nom de la colonne n'est pas valide</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case ColumnNameForPropertyId: return 0;
				case ColumnNameForPropertyQueue: return 1;
				case ColumnNameForPropertyJobId: return 2;
				case ColumnNameForPropertyJobKey: return 3;
				case ColumnNameForPropertyTitle: return 4;
				case ColumnNameForPropertyDomain: return 5;
				case ColumnNameForPropertyUser: return 6;
				case ColumnNameForPropertyStationId: return 7;
				case ColumnNameForPropertyIpAddress: return 8;
				case ColumnNameForPropertyCode: return 9;
				case ColumnNameForPropertyDateSpooled: return 10;
				case ColumnNameForPropertySheets: return 11;
				case ColumnNameForPropertyDensity: return 12;
				case ColumnNameForPropertySaturation: return 13;
				case ColumnNameForPropertyMedia: return 14;
				case ColumnNameForPropertySurface: return 15;
				case ColumnNameForPropertySize: return 16;
				case ColumnNameForPropertyDateOperation: return 17;
				case ColumnNameForPropertyPrinter: return 18;
				case ColumnNameForPropertyStatus: return 19;
				case ColumnNameForPropertyIsPrinted: return 20;
				case ColumnNameForPropertyTransactionId: return 21;
				case ColumnNameForPropertyIsColor: return 22;
				case ColumnNameForPropertyType: return 23;
				case ColumnNameForPropertyCacheYear: return 24;
				case ColumnNameForPropertyCacheMonth: return 25;
				case ColumnNameForPropertyCacheDay: return 26;
				case ColumnNameForPropertyCacheHour: return 27;
				case ColumnNameForPropertyPrice: return 28;
				case ColumnNameForPropertyFullName: return 29;
				case ColumnNameForPropertyGroupId: return 30;
				case ColumnNameForPropertyServerId: return 31;
				case ColumnNameForPropertyOperatingSystem: return 32;
				case ColumnNameForPropertyJobUid: return 33;
				case ColumnNameForPropertyDestination: return 34;
				case ColumnNameForPropertyColorPages: return 35;
				case ColumnNameForPropertyLogicalPages: return 36;
				case ColumnNameForPropertyVirtualCost: return 37;
				case ColumnNameForPropertyIsDuplex: return 38;
				case ColumnNameForPropertyIsStapled: return 39;
				case ColumnNameForPropertyIsFolded: return 40;
				case ColumnNameForPropertyPaperType: return 41;
				case ColumnNameForPropertyInputTray: return 42;
				case ColumnNameForPropertyFeatures: return 43;
				case ColumnNameForPropertyRedirectedFrom: return 44;
				case ColumnNameForPropertyDateUnblocked: return 45;
				case ColumnNameForPropertyRealCost: return 46;
				case ColumnNameForPropertyFilter: return 47;
				case ColumnNameForPropertyIsEconomode: return 48;
				case ColumnNameForPropertyMovedFlag: return 49;
				case ColumnNameForPropertyPrintedPages: return 50;
				case ColumnNameForPropertyQueueStatus: return 51;
				case ColumnNameForPropertyQueueLoad: return 52;
				case ColumnNameForPropertySourceId: return 53;
				case ColumnNameForPropertyNumCopies: return 54;
				case ColumnNameForPropertySpoolFormat: return 55;
				case ColumnNameForPropertySpoolerPages: return 56;
				case ColumnNameForPropertySpoolerCopies: return 57;
				case ColumnNameForPropertySpoolerNup: return 58;
				case ColumnNameForPropertyInIsColor: return 59;
				case ColumnNameForPropertyInSheets: return 60;
				case ColumnNameForPropertyInLogicalPages: return 61;
				case ColumnNameForPropertyInColorPages: return 62;
				case ColumnNameForPropertyInIsDuplex: return 63;
				case ColumnNameForPropertyInNumCopies: return 64;
				case ColumnNameForPropertyCutPagesColorCount: return 65;
				case ColumnNameForPropertyTimeSpooling: return 66;
				case ColumnNameForPropertyTimeWaitParsing: return 67;
				case ColumnNameForPropertyTimeParsing: return 68;
				case ColumnNameForPropertyTimeAuthUser: return 69;
				case ColumnNameForPropertyTimeWaitUser: return 70;
				case ColumnNameForPropertyTimeWaitQueue: return 71;
				case ColumnNameForPropertyTimePrinting: return 72;
				case ColumnNameForPropertyCompleted: return 73;
				case ColumnNameForPropertyModified: return 74;
				case ColumnNameForPropertyPhysicalInput: return 75;
				case ColumnNameForPropertyPhysicalOutput: return 76;
				case ColumnNameForPropertySaving: return 77;
				case ColumnNameForPropertyTransfoProfile: return 78;
				case ColumnNameForPropertySpoolerJobId: return 79;
				case ColumnNameForPropertySpoolerUserId: return 80;
				case ColumnNameForPropertySpoolerServerId: return 81;
				case ColumnNameForPropertySpoolerServerType: return 82;
				case ColumnNameForPropertySpoolerServerVersion: return 83;
				case ColumnNameForPropertySpoolerDate: return 84;
				case ColumnNameForPropertySpoolerRetries: return 85;
				case ColumnNameForPropertyActorType: return 86;
				case ColumnNameForPropertyActorVer: return 87;
				case ColumnNameForPropertyActorOrigin: return 88;
				case ColumnNameForPropertyActorUserId: return 89;
				case ColumnNameForPropertyActorTargetType: return 90;
				case ColumnNameForPropertyActorTargetInfo: return 91;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Document", nameof(columnName));
		}

		/// <summary>Retourne le nom d'une colonne à partir de son index</summary>
		/// <param name="index">Index de la colonne dans le tableau Fields</param>
		/// <returns>Nom de la colonne</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">Si l'index n'est pas valide</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Transforme le nom d'une propriété d'entité en une colonne de la table</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Documents54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Transforme une liste de noms de propriétés d'entité en un tableau de noms de colonnes de la table</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var cols = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				cols[i] = Columns[Documents54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return cols;
		}
	}

}

#pragma warning disable 1591 // ignore missing xmldoc
namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Data;
	using Renvolia.Data.Entities;

	[Serializable]
	[EntitySqlSchema("documents_migrate", Version = 10, FieldPrefix = "doc", SerializedSchema = "#docID!|docQUEUE|#docJOBID|docKEY|docTITLE|docDOMAIN|docUSER|docSTATION|docSTATIONIP|docCODE|@docDATESPOOLED|#docPAGES|#docDENSITY|#docSATURATION|docMEDIA|#docSURFACE|#docSIZE|@docDATEOPERATION|docPRINTER|docSTATUS|?docPRINTED|#docTRANSACTION|?docCOLOR|docTYPE|#docCACHEYEAR|#docCACHEMONTH|#docCACHEDAY|#docCACHEHOUR|%docCOST|docFULLNAME|docQGROUP|docQSITE|docOS|docUID|docDESTINATION|#docCPAGES|#docLPAGES|%docVCOST|?docDUPLEX|?docSTAPLED|?docFOLDED|docPAPER|docTRAY|docFEATURES|docREDIRECTED|@docDATEUNBLOCKED|%docRCOST|docFILTER|?docECONOMODE|#docMOVED|#docPPAGES|docQSTATUS|#docQLOAD|#docSOURCEID|#docNUMCOPIES|docSPLFMT|#docSPLRPAGES|#docSPLRCOPIES|#docSPLRNUP|?docINCOLOR|#docINSHEETS|#docINLPAGES|#docINCPAGES|?docINDUPLEX|#docINNUMCOPIES|#docCUTCPAGES|%docTIMESPOOLING|%docTIMEWAITPARSING|%docTIMEPARSING|%docTIMEAUTHUSER|%docTIMEWAITUSER|%docTIMEWAITQUEUE|%docTIMEPRINTING")]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class DocumentMigrate51To54Table : IdentityBasedEntityStore<DocumentMigrate51To54Entity>
	{

		#region Constructors...

		/// <summary>
		/// Create a new Store for Entities of type DocumentMigrate51
		/// </summary>
		/// <param name="repository"></param>
		public DocumentMigrate51To54Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{ }

		/// <summary>
		/// Create a new Store for Entities of type DocumentMigrate51, using the same table and mapping as the source instance, but with a potentially different Transaction
		/// </summary>
		/// <param name="source">Existing table that is the source of the mapping</param>
		/// <param name="repository">New repository</param>
		internal DocumentMigrate51To54Table(DocumentMigrate51To54Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region SQL queries...

		/// <summary>
		/// Create a SELECT query that can fetch this instance based on it's mapped primary key
		/// WHERE (`docID` = <paramref name="entity"/>.<see cref="UniqueKeyEntityInfo{TKey}.Id"/>)
		/// </summary>
		/// <param name="proxy">Sql proxy to use (and to who's transaction the query will be bound)</param>
		/// <param name="entity">Sample entity from which to extract the primary key value</param>
		/// <returns>SELECT query with the correct table, fields and WHERE clause</returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, DocumentMigrate51To54Entity entity)
		{
			//note: inlined some code from GetPrimaryKeySelectQuery() and GetPrimaryKeyWhereQuery() to reduce object creation

			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id); // if it crashes here due to empty list, it probably means the entity.Id was not set correctly from the mapper!
			return q;
		}

		/// <summary>
		/// Create an INSERT query that will create the associated row in the table
		/// </summary>
		/// <param name="proxy">Sql proxy to use (and to who's transaction the query will be bound)</param>
		/// <param name="entity">Entity to insert into the database</param>
		/// <returns>INSERT query that will set ALL fields of the associated row</returns>
		/// <remarks>Will insert values for ALL mapped columns, including the primary key!</remarks>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, DocumentMigrate51To54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			//note: inlined some code to reduce object creation

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 73;
			q.FirstIsSeed = true;

				q.AddValueAscii(entity.Queue, 64); //docQUEUE
				q.AddValue(entity.JobId); //docJOBID
				q.AddValueAscii(entity.JobKey, 50); //docKEY
				q.AddValue(entity.Title, 255); //docTITLE
				q.AddValueAscii(entity.Domain, 64); //docDOMAIN
				q.AddValue(entity.User, 128); //docUSER
				q.AddValue(entity.StationId, 128); //docSTATION
				q.AddValueAscii(entity.IpAddress, 50); //docSTATIONIP
				q.AddValue(entity.Code, 255); //docCODE
				q.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue); //docDATESPOOLED
				q.AddValue(entity.Sheets); //docPAGES
				q.AddValue(entity.Density); //docDENSITY
				q.AddValue(entity.Saturation); //docSATURATION
				q.AddValueAscii(entity.Media, 50); //docMEDIA
				q.AddValue(entity.Surface); //docSURFACE
				q.AddValue(entity.Size); //docSIZE
				q.AddValueOrNULL(entity.DateOperation, DateTime.MinValue); //docDATEOPERATION
				q.AddValue(entity.Printer, 255); //docPRINTER
				q.AddValueAscii(entity.Status, 50); //docSTATUS
				q.AddValue(entity.IsPrinted); //docPRINTED
				q.AddValue(entity.TransactionId); //docTRANSACTION
				q.AddValue(entity.IsColor); //docCOLOR
				q.AddValue(entity.Type, 64); //docTYPE
				q.AddValue(entity.CacheYear); //docCACHEYEAR
				q.AddValue(entity.CacheMonth); //docCACHEMONTH
				q.AddValue(entity.CacheDay); //docCACHEDAY
				q.AddValue(entity.CacheHour); //docCACHEHOUR
				q.AddValue(entity.Price); //docCOST
				q.AddValue(entity.FullName, 128); //docFULLNAME
				q.AddValueAscii(entity.GroupId, 64); //docQGROUP
				q.AddValueAscii(entity.ServerId, 64); //docQSITE
				q.AddValueAscii(entity.OperatingSystem, 50); //docOS
				q.AddValueAscii(entity.JobUid, 255); //docUID
				q.AddValue(entity.Destination, 255); //docDESTINATION
				q.AddValue(entity.ColorPages); //docCPAGES
				q.AddValue(entity.LogicalPages); //docLPAGES
				q.AddValue(entity.VirtualCost); //docVCOST
				q.AddValue(entity.IsDuplex); //docDUPLEX
				q.AddValue(entity.IsStapled); //docSTAPLED
				q.AddValue(entity.IsFolded); //docFOLDED
				q.AddValue(entity.PaperType, 64); //docPAPER
				q.AddValue(entity.InputTray, 32); //docTRAY
				q.AddValueAscii(entity.Features, 255); //docFEATURES
				q.AddValueAscii(entity.RedirectedFrom, 64); //docREDIRECTED
				q.AddValue(entity.DateUnblocked); //docDATEUNBLOCKED
				q.AddValue(entity.RealCost); //docRCOST
				q.AddValueAscii(entity.Filter, 64); //docFILTER
				q.AddValue(entity.IsEconomode); //docECONOMODE
				q.AddValue(entity.MovedFlag); //docMOVED
				q.AddValue(entity.PrintedPages); //docPPAGES
				q.AddValueAscii(entity.QueueStatus, 16); //docQSTATUS
				q.AddValue(entity.QueueLoad); //docQLOAD
				q.AddValue(entity.SourceId); //docSOURCEID
				q.AddValue(entity.NumCopies); //docNUMCOPIES
				q.AddValueAscii(entity.SpoolFormat, 20); //docSPLFMT
				q.AddValue(entity.SpoolerPages); //docSPLRPAGES
				q.AddValue(entity.SpoolerCopies); //docSPLRCOPIES
				q.AddValue(entity.SpoolerNup); //docSPLRNUP
				q.AddValue(entity.InIsColor); //docINCOLOR
				q.AddValue(entity.InSheets); //docINSHEETS
				q.AddValue(entity.InLogicalPages); //docINLPAGES
				q.AddValue(entity.InColorPages); //docINCPAGES
				q.AddValue(entity.InIsDuplex); //docINDUPLEX
				q.AddValue(entity.InNumCopies); //docINNUMCOPIES
				q.AddValue(entity.CutPagesColorCount); //docCUTCPAGES
				q.AddValue(entity.TimeSpooling); //docTIMESPOOLING
				q.AddValue(entity.TimeWaitParsing); //docTIMEWAITPARSING
				q.AddValue(entity.TimeParsing); //docTIMEPARSING
				q.AddValue(entity.TimeAuthUser); //docTIMEAUTHUSER
				q.AddValue(entity.TimeWaitUser); //docTIMEWAITUSER
				q.AddValue(entity.TimeWaitQueue); //docTIMEWAITQUEUE
				q.AddValue(entity.TimePrinting); //docTIMEPRINTING

			return q;
		}

		/// <summary>
		/// Create an INSERT query that will create the associated row in the table and return the generated identity value
		/// </summary>
		/// <param name="proxy">Sql proxy to use (and to who's transaction the query will be bound)</param>
		/// <param name="entity">Entity to insert into the database</param>
		/// <returns>INSERT query that will set ALL fields of the associated row</returns>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, DocumentMigrate51To54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			//note: inlined some code to reduce object creation

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 73;

				q.AddField(ColumnNameForPropertyId);
				q.AddField(ColumnNameForPropertyQueue); //docQUEUE
				q.AddField(ColumnNameForPropertyJobId); //docJOBID
				q.AddField(ColumnNameForPropertyJobKey); //docKEY
				q.AddField(ColumnNameForPropertyTitle); //docTITLE
				q.AddField(ColumnNameForPropertyDomain); //docDOMAIN
				q.AddField(ColumnNameForPropertyUser); //docUSER
				q.AddField(ColumnNameForPropertyStationId); //docSTATION
				q.AddField(ColumnNameForPropertyIpAddress); //docSTATIONIP
				q.AddField(ColumnNameForPropertyCode); //docCODE
				q.AddField(ColumnNameForPropertyDateSpooled); //docDATESPOOLED
				q.AddField(ColumnNameForPropertySheets); //docPAGES
				q.AddField(ColumnNameForPropertyDensity); //docDENSITY
				q.AddField(ColumnNameForPropertySaturation); //docSATURATION
				q.AddField(ColumnNameForPropertyMedia); //docMEDIA
				q.AddField(ColumnNameForPropertySurface); //docSURFACE
				q.AddField(ColumnNameForPropertySize); //docSIZE
				q.AddField(ColumnNameForPropertyDateOperation); //docDATEOPERATION
				q.AddField(ColumnNameForPropertyPrinter); //docPRINTER
				q.AddField(ColumnNameForPropertyStatus); //docSTATUS
				q.AddField(ColumnNameForPropertyIsPrinted); //docPRINTED
				q.AddField(ColumnNameForPropertyTransactionId); //docTRANSACTION
				q.AddField(ColumnNameForPropertyIsColor); //docCOLOR
				q.AddField(ColumnNameForPropertyType); //docTYPE
				q.AddField(ColumnNameForPropertyCacheYear); //docCACHEYEAR
				q.AddField(ColumnNameForPropertyCacheMonth); //docCACHEMONTH
				q.AddField(ColumnNameForPropertyCacheDay); //docCACHEDAY
				q.AddField(ColumnNameForPropertyCacheHour); //docCACHEHOUR
				q.AddField(ColumnNameForPropertyPrice); //docCOST
				q.AddField(ColumnNameForPropertyFullName); //docFULLNAME
				q.AddField(ColumnNameForPropertyGroupId); //docQGROUP
				q.AddField(ColumnNameForPropertyServerId); //docQSITE
				q.AddField(ColumnNameForPropertyOperatingSystem); //docOS
				q.AddField(ColumnNameForPropertyJobUid); //docUID
				q.AddField(ColumnNameForPropertyDestination); //docDESTINATION
				q.AddField(ColumnNameForPropertyColorPages); //docCPAGES
				q.AddField(ColumnNameForPropertyLogicalPages); //docLPAGES
				q.AddField(ColumnNameForPropertyVirtualCost); //docVCOST
				q.AddField(ColumnNameForPropertyIsDuplex); //docDUPLEX
				q.AddField(ColumnNameForPropertyIsStapled); //docSTAPLED
				q.AddField(ColumnNameForPropertyIsFolded); //docFOLDED
				q.AddField(ColumnNameForPropertyPaperType); //docPAPER
				q.AddField(ColumnNameForPropertyInputTray); //docTRAY
				q.AddField(ColumnNameForPropertyFeatures); //docFEATURES
				q.AddField(ColumnNameForPropertyRedirectedFrom); //docREDIRECTED
				q.AddField(ColumnNameForPropertyDateUnblocked); //docDATEUNBLOCKED
				q.AddField(ColumnNameForPropertyRealCost); //docRCOST
				q.AddField(ColumnNameForPropertyFilter); //docFILTER
				q.AddField(ColumnNameForPropertyIsEconomode); //docECONOMODE
				q.AddField(ColumnNameForPropertyMovedFlag); //docMOVED
				q.AddField(ColumnNameForPropertyPrintedPages); //docPPAGES
				q.AddField(ColumnNameForPropertyQueueStatus); //docQSTATUS
				q.AddField(ColumnNameForPropertyQueueLoad); //docQLOAD
				q.AddField(ColumnNameForPropertySourceId); //docSOURCEID
				q.AddField(ColumnNameForPropertyNumCopies); //docNUMCOPIES
				q.AddField(ColumnNameForPropertySpoolFormat); //docSPLFMT
				q.AddField(ColumnNameForPropertySpoolerPages); //docSPLRPAGES
				q.AddField(ColumnNameForPropertySpoolerCopies); //docSPLRCOPIES
				q.AddField(ColumnNameForPropertySpoolerNup); //docSPLRNUP
				q.AddField(ColumnNameForPropertyInIsColor); //docINCOLOR
				q.AddField(ColumnNameForPropertyInSheets); //docINSHEETS
				q.AddField(ColumnNameForPropertyInLogicalPages); //docINLPAGES
				q.AddField(ColumnNameForPropertyInColorPages); //docINCPAGES
				q.AddField(ColumnNameForPropertyInIsDuplex); //docINDUPLEX
				q.AddField(ColumnNameForPropertyInNumCopies); //docINNUMCOPIES
				q.AddField(ColumnNameForPropertyCutPagesColorCount); //docCUTCPAGES
				q.AddField(ColumnNameForPropertyTimeSpooling); //docTIMESPOOLING
				q.AddField(ColumnNameForPropertyTimeWaitParsing); //docTIMEWAITPARSING
				q.AddField(ColumnNameForPropertyTimeParsing); //docTIMEPARSING
				q.AddField(ColumnNameForPropertyTimeAuthUser); //docTIMEAUTHUSER
				q.AddField(ColumnNameForPropertyTimeWaitUser); //docTIMEWAITUSER
				q.AddField(ColumnNameForPropertyTimeWaitQueue); //docTIMEWAITQUEUE
				q.AddField(ColumnNameForPropertyTimePrinting); //docTIMEPRINTING

				q.AddValueOrNULL(entity.Id, -1); //docID
				q.AddValueAscii(entity.Queue, 64); //docQUEUE
				q.AddValue(entity.JobId); //docJOBID
				q.AddValueAscii(entity.JobKey, 50); //docKEY
				q.AddValue(entity.Title, 255); //docTITLE
				q.AddValueAscii(entity.Domain, 64); //docDOMAIN
				q.AddValue(entity.User, 128); //docUSER
				q.AddValue(entity.StationId, 128); //docSTATION
				q.AddValueAscii(entity.IpAddress, 50); //docSTATIONIP
				q.AddValue(entity.Code, 255); //docCODE
				q.AddValueOrNULL(entity.DateSpooled, DateTime.MinValue); //docDATESPOOLED
				q.AddValue(entity.Sheets); //docPAGES
				q.AddValue(entity.Density); //docDENSITY
				q.AddValue(entity.Saturation); //docSATURATION
				q.AddValueAscii(entity.Media, 50); //docMEDIA
				q.AddValue(entity.Surface); //docSURFACE
				q.AddValue(entity.Size); //docSIZE
				q.AddValueOrNULL(entity.DateOperation, DateTime.MinValue); //docDATEOPERATION
				q.AddValue(entity.Printer, 255); //docPRINTER
				q.AddValueAscii(entity.Status, 50); //docSTATUS
				q.AddValue(entity.IsPrinted); //docPRINTED
				q.AddValue(entity.TransactionId); //docTRANSACTION
				q.AddValue(entity.IsColor); //docCOLOR
				q.AddValue(entity.Type, 64); //docTYPE
				q.AddValue(entity.CacheYear); //docCACHEYEAR
				q.AddValue(entity.CacheMonth); //docCACHEMONTH
				q.AddValue(entity.CacheDay); //docCACHEDAY
				q.AddValue(entity.CacheHour); //docCACHEHOUR
				q.AddValue(entity.Price); //docCOST
				q.AddValue(entity.FullName, 128); //docFULLNAME
				q.AddValueAscii(entity.GroupId, 64); //docQGROUP
				q.AddValueAscii(entity.ServerId, 64); //docQSITE
				q.AddValueAscii(entity.OperatingSystem, 50); //docOS
				q.AddValueAscii(entity.JobUid, 255); //docUID
				q.AddValue(entity.Destination, 255); //docDESTINATION
				q.AddValue(entity.ColorPages); //docCPAGES
				q.AddValue(entity.LogicalPages); //docLPAGES
				q.AddValue(entity.VirtualCost); //docVCOST
				q.AddValue(entity.IsDuplex); //docDUPLEX
				q.AddValue(entity.IsStapled); //docSTAPLED
				q.AddValue(entity.IsFolded); //docFOLDED
				q.AddValue(entity.PaperType, 64); //docPAPER
				q.AddValue(entity.InputTray, 32); //docTRAY
				q.AddValueAscii(entity.Features, 255); //docFEATURES
				q.AddValueAscii(entity.RedirectedFrom, 64); //docREDIRECTED
				q.AddValue(entity.DateUnblocked); //docDATEUNBLOCKED
				q.AddValue(entity.RealCost); //docRCOST
				q.AddValueAscii(entity.Filter, 64); //docFILTER
				q.AddValue(entity.IsEconomode); //docECONOMODE
				q.AddValue(entity.MovedFlag); //docMOVED
				q.AddValue(entity.PrintedPages); //docPPAGES
				q.AddValueAscii(entity.QueueStatus, 16); //docQSTATUS
				q.AddValue(entity.QueueLoad); //docQLOAD
				q.AddValue(entity.SourceId); //docSOURCEID
				q.AddValue(entity.NumCopies); //docNUMCOPIES
				q.AddValueAscii(entity.SpoolFormat, 20); //docSPLFMT
				q.AddValue(entity.SpoolerPages); //docSPLRPAGES
				q.AddValue(entity.SpoolerCopies); //docSPLRCOPIES
				q.AddValue(entity.SpoolerNup); //docSPLRNUP
				q.AddValue(entity.InIsColor); //docINCOLOR
				q.AddValue(entity.InSheets); //docINSHEETS
				q.AddValue(entity.InLogicalPages); //docINLPAGES
				q.AddValue(entity.InColorPages); //docINCPAGES
				q.AddValue(entity.InIsDuplex); //docINDUPLEX
				q.AddValue(entity.InNumCopies); //docINNUMCOPIES
				q.AddValue(entity.CutPagesColorCount); //docCUTCPAGES
				q.AddValue(entity.TimeSpooling); //docTIMESPOOLING
				q.AddValue(entity.TimeWaitParsing); //docTIMEWAITPARSING
				q.AddValue(entity.TimeParsing); //docTIMEPARSING
				q.AddValue(entity.TimeAuthUser); //docTIMEAUTHUSER
				q.AddValue(entity.TimeWaitUser); //docTIMEWAITUSER
				q.AddValue(entity.TimeWaitQueue); //docTIMEWAITQUEUE
				q.AddValue(entity.TimePrinting); //docTIMEPRINTING

			return q;
		}

		/// <summary>
		/// Create an UPDATE query that will update ALL the columns of the associated table row
		/// WHERE `docID` = <paramref name="entity"/>.<see cref="UniqueKeyEntityInfo{TKey}.Id"/>
		/// </summary>
		/// <param name="proxy">Sql proxy to use (and to who's transaction the query will be bound)</param>
		/// <param name="entity">Entity to update in the database</param>
		/// <returns>UPDATE query that will update (almost) all the columns of the associated row</returns>
		/// <remarks>Will update all set values except the primary key!</remarks>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, DocumentMigrate51To54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>
		/// Create an UPDATE query that will update ALL the columns of the associated table row, and make sure that the other fields did/have not changed in the database
		/// WHERE `docID` = <paramref name="entity"/>.<see cref="UniqueKeyEntityInfo{TKey}.Id"/> AND ...
		/// </summary>
		/// <param name="proxy">Sql proxy to use (and to who's transaction the query will be bound)</param>
		/// <param name="entity">Entity to update in the database</param>
		/// <param name="previousState">Copy of a previous snapshop of the entity (before modification) that must be found in the database.</param>
		/// <returns>UPDATE query, or NULL if no field has changed.</returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, DocumentMigrate51To54Entity entity, DocumentMigrate51To54Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, DocumentMigrate51To54Entity entity, DocumentMigrate51To54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateUpdateQuery(this);
			bool doAll = before == null;
			q.ValuesCountHint = doAll ? 73 : 18;

				if (doAll || entity.Queue != before.Queue) //docQUEUE
				{
					q.AddSetValueAscii(ColumnNameForPropertyQueue, entity.Queue, 64);
				}
				if (doAll || entity.JobId != before.JobId) //docJOBID
				{
					q.AddSetValue(ColumnNameForPropertyJobId, entity.JobId);
				}
				if (doAll || entity.JobKey != before.JobKey) //docKEY
				{
					q.AddSetValueAscii(ColumnNameForPropertyJobKey, entity.JobKey, 50);
				}
				if (doAll || entity.Title != before.Title) //docTITLE
				{
					q.AddSetValue(ColumnNameForPropertyTitle, entity.Title, 255);
				}
				if (doAll || entity.Domain != before.Domain) //docDOMAIN
				{
					q.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
				}
				if (doAll || entity.User != before.User) //docUSER
				{
					q.AddSetValue(ColumnNameForPropertyUser, entity.User, 128);
				}
				if (doAll || entity.StationId != before.StationId) //docSTATION
				{
					q.AddSetValue(ColumnNameForPropertyStationId, entity.StationId, 128);
				}
				if (doAll || entity.IpAddress != before.IpAddress) //docSTATIONIP
				{
					q.AddSetValueAscii(ColumnNameForPropertyIpAddress, entity.IpAddress, 50);
				}
				if (doAll || entity.Code != before.Code) //docCODE
				{
					q.AddSetValue(ColumnNameForPropertyCode, entity.Code, 255);
				}
				if (doAll || entity.DateSpooled != before.DateSpooled) //docDATESPOOLED
				{
					q.AddSetValue(ColumnNameForPropertyDateSpooled, entity.DateSpooled);
				}
				if (doAll || entity.Sheets != before.Sheets) //docPAGES
				{
					q.AddSetValue(ColumnNameForPropertySheets, entity.Sheets);
				}
				if (doAll || entity.Density != before.Density) //docDENSITY
				{
					q.AddSetValue(ColumnNameForPropertyDensity, entity.Density);
				}
				if (doAll || entity.Saturation != before.Saturation) //docSATURATION
				{
					q.AddSetValue(ColumnNameForPropertySaturation, entity.Saturation);
				}
				if (doAll || entity.Media != before.Media) //docMEDIA
				{
					q.AddSetValueAscii(ColumnNameForPropertyMedia, entity.Media, 50);
				}
				if (doAll || entity.Surface != before.Surface) //docSURFACE
				{
					q.AddSetValue(ColumnNameForPropertySurface, entity.Surface);
				}
				if (doAll || entity.Size != before.Size) //docSIZE
				{
					q.AddSetValue(ColumnNameForPropertySize, entity.Size);
				}
				if (doAll || entity.DateOperation != before.DateOperation) //docDATEOPERATION
				{
					q.AddSetValue(ColumnNameForPropertyDateOperation, entity.DateOperation);
				}
				if (doAll || entity.Printer != before.Printer) //docPRINTER
				{
					q.AddSetValue(ColumnNameForPropertyPrinter, entity.Printer, 255);
				}
				if (doAll || entity.Status != before.Status) //docSTATUS
				{
					q.AddSetValueAscii(ColumnNameForPropertyStatus, entity.Status, 50);
				}
				if (doAll || entity.IsPrinted != before.IsPrinted) //docPRINTED
				{
					q.AddSetValue(ColumnNameForPropertyIsPrinted, entity.IsPrinted);
				}
				if (doAll || entity.TransactionId != before.TransactionId) //docTRANSACTION
				{
					q.AddSetValue(ColumnNameForPropertyTransactionId, entity.TransactionId);
				}
				if (doAll || entity.IsColor != before.IsColor) //docCOLOR
				{
					q.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
				}
				if (doAll || entity.Type != before.Type) //docTYPE
				{
					q.AddSetValue(ColumnNameForPropertyType, entity.Type, 64);
				}
				if (doAll || entity.CacheYear != before.CacheYear) //docCACHEYEAR
				{
					q.AddSetValue(ColumnNameForPropertyCacheYear, entity.CacheYear);
				}
				if (doAll || entity.CacheMonth != before.CacheMonth) //docCACHEMONTH
				{
					q.AddSetValue(ColumnNameForPropertyCacheMonth, entity.CacheMonth);
				}
				if (doAll || entity.CacheDay != before.CacheDay) //docCACHEDAY
				{
					q.AddSetValue(ColumnNameForPropertyCacheDay, entity.CacheDay);
				}
				if (doAll || entity.CacheHour != before.CacheHour) //docCACHEHOUR
				{
					q.AddSetValue(ColumnNameForPropertyCacheHour, entity.CacheHour);
				}
				if (doAll || entity.Price != before.Price) //docCOST
				{
					q.AddSetValue(ColumnNameForPropertyPrice, entity.Price);
				}
				if (doAll || entity.FullName != before.FullName) //docFULLNAME
				{
					q.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 128);
				}
				if (doAll || entity.GroupId != before.GroupId) //docQGROUP
				{
					q.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
				}
				if (doAll || entity.ServerId != before.ServerId) //docQSITE
				{
					q.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
				}
				if (doAll || entity.OperatingSystem != before.OperatingSystem) //docOS
				{
					q.AddSetValueAscii(ColumnNameForPropertyOperatingSystem, entity.OperatingSystem, 50);
				}
				if (doAll || entity.JobUid != before.JobUid) //docUID
				{
					q.AddSetValueAscii(ColumnNameForPropertyJobUid, entity.JobUid, 255);
				}
				if (doAll || entity.Destination != before.Destination) //docDESTINATION
				{
					q.AddSetValue(ColumnNameForPropertyDestination, entity.Destination, 255);
				}
				if (doAll || entity.ColorPages != before.ColorPages) //docCPAGES
				{
					q.AddSetValue(ColumnNameForPropertyColorPages, entity.ColorPages);
				}
				if (doAll || entity.LogicalPages != before.LogicalPages) //docLPAGES
				{
					q.AddSetValue(ColumnNameForPropertyLogicalPages, entity.LogicalPages);
				}
				if (doAll || entity.VirtualCost != before.VirtualCost) //docVCOST
				{
					q.AddSetValue(ColumnNameForPropertyVirtualCost, entity.VirtualCost);
				}
				if (doAll || entity.IsDuplex != before.IsDuplex) //docDUPLEX
				{
					q.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
				}
				if (doAll || entity.IsStapled != before.IsStapled) //docSTAPLED
				{
					q.AddSetValue(ColumnNameForPropertyIsStapled, entity.IsStapled);
				}
				if (doAll || entity.IsFolded != before.IsFolded) //docFOLDED
				{
					q.AddSetValue(ColumnNameForPropertyIsFolded, entity.IsFolded);
				}
				if (doAll || entity.PaperType != before.PaperType) //docPAPER
				{
					q.AddSetValue(ColumnNameForPropertyPaperType, entity.PaperType, 64);
				}
				if (doAll || entity.InputTray != before.InputTray) //docTRAY
				{
					q.AddSetValue(ColumnNameForPropertyInputTray, entity.InputTray, 32);
				}
				if (doAll || entity.Features != before.Features) //docFEATURES
				{
					q.AddSetValueAscii(ColumnNameForPropertyFeatures, entity.Features, 255);
				}
				if (doAll || entity.RedirectedFrom != before.RedirectedFrom) //docREDIRECTED
				{
					q.AddSetValueAscii(ColumnNameForPropertyRedirectedFrom, entity.RedirectedFrom, 64);
				}
				if (doAll || entity.DateUnblocked != before.DateUnblocked) //docDATEUNBLOCKED
				{
					q.AddSetValue(ColumnNameForPropertyDateUnblocked, entity.DateUnblocked);
				}
				if (doAll || entity.RealCost != before.RealCost) //docRCOST
				{
					q.AddSetValue(ColumnNameForPropertyRealCost, entity.RealCost);
				}
				if (doAll || entity.Filter != before.Filter) //docFILTER
				{
					q.AddSetValueAscii(ColumnNameForPropertyFilter, entity.Filter, 64);
				}
				if (doAll || entity.IsEconomode != before.IsEconomode) //docECONOMODE
				{
					q.AddSetValue(ColumnNameForPropertyIsEconomode, entity.IsEconomode);
				}
				if (doAll || entity.MovedFlag != before.MovedFlag) //docMOVED
				{
					q.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
				}
				if (doAll || entity.PrintedPages != before.PrintedPages) //docPPAGES
				{
					q.AddSetValue(ColumnNameForPropertyPrintedPages, entity.PrintedPages);
				}
				if (doAll || entity.QueueStatus != before.QueueStatus) //docQSTATUS
				{
					q.AddSetValueAscii(ColumnNameForPropertyQueueStatus, entity.QueueStatus, 16);
				}
				if (doAll || entity.QueueLoad != before.QueueLoad) //docQLOAD
				{
					q.AddSetValue(ColumnNameForPropertyQueueLoad, entity.QueueLoad);
				}
				if (doAll || entity.SourceId != before.SourceId) //docSOURCEID
				{
					q.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);
				}
				if (doAll || entity.NumCopies != before.NumCopies) //docNUMCOPIES
				{
					q.AddSetValue(ColumnNameForPropertyNumCopies, entity.NumCopies);
				}
				if (doAll || entity.SpoolFormat != before.SpoolFormat) //docSPLFMT
				{
					q.AddSetValueAscii(ColumnNameForPropertySpoolFormat, entity.SpoolFormat, 20);
				}
				if (doAll || entity.SpoolerPages != before.SpoolerPages) //docSPLRPAGES
				{
					q.AddSetValue(ColumnNameForPropertySpoolerPages, entity.SpoolerPages);
				}
				if (doAll || entity.SpoolerCopies != before.SpoolerCopies) //docSPLRCOPIES
				{
					q.AddSetValue(ColumnNameForPropertySpoolerCopies, entity.SpoolerCopies);
				}
				if (doAll || entity.SpoolerNup != before.SpoolerNup) //docSPLRNUP
				{
					q.AddSetValue(ColumnNameForPropertySpoolerNup, entity.SpoolerNup);
				}
				if (doAll || entity.InIsColor != before.InIsColor) //docINCOLOR
				{
					q.AddSetValue(ColumnNameForPropertyInIsColor, entity.InIsColor);
				}
				if (doAll || entity.InSheets != before.InSheets) //docINSHEETS
				{
					q.AddSetValue(ColumnNameForPropertyInSheets, entity.InSheets);
				}
				if (doAll || entity.InLogicalPages != before.InLogicalPages) //docINLPAGES
				{
					q.AddSetValue(ColumnNameForPropertyInLogicalPages, entity.InLogicalPages);
				}
				if (doAll || entity.InColorPages != before.InColorPages) //docINCPAGES
				{
					q.AddSetValue(ColumnNameForPropertyInColorPages, entity.InColorPages);
				}
				if (doAll || entity.InIsDuplex != before.InIsDuplex) //docINDUPLEX
				{
					q.AddSetValue(ColumnNameForPropertyInIsDuplex, entity.InIsDuplex);
				}
				if (doAll || entity.InNumCopies != before.InNumCopies) //docINNUMCOPIES
				{
					q.AddSetValue(ColumnNameForPropertyInNumCopies, entity.InNumCopies);
				}
				if (doAll || entity.CutPagesColorCount != before.CutPagesColorCount) //docCUTCPAGES
				{
					q.AddSetValue(ColumnNameForPropertyCutPagesColorCount, entity.CutPagesColorCount);
				}
				if (doAll || entity.TimeSpooling != before.TimeSpooling) //docTIMESPOOLING
				{
					q.AddSetValue(ColumnNameForPropertyTimeSpooling, entity.TimeSpooling);
				}
				if (doAll || entity.TimeWaitParsing != before.TimeWaitParsing) //docTIMEWAITPARSING
				{
					q.AddSetValue(ColumnNameForPropertyTimeWaitParsing, entity.TimeWaitParsing);
				}
				if (doAll || entity.TimeParsing != before.TimeParsing) //docTIMEPARSING
				{
					q.AddSetValue(ColumnNameForPropertyTimeParsing, entity.TimeParsing);
				}
				if (doAll || entity.TimeAuthUser != before.TimeAuthUser) //docTIMEAUTHUSER
				{
					q.AddSetValue(ColumnNameForPropertyTimeAuthUser, entity.TimeAuthUser);
				}
				if (doAll || entity.TimeWaitUser != before.TimeWaitUser) //docTIMEWAITUSER
				{
					q.AddSetValue(ColumnNameForPropertyTimeWaitUser, entity.TimeWaitUser);
				}
				if (doAll || entity.TimeWaitQueue != before.TimeWaitQueue) //docTIMEWAITQUEUE
				{
					q.AddSetValue(ColumnNameForPropertyTimeWaitQueue, entity.TimeWaitQueue);
				}
				if (doAll || entity.TimePrinting != before.TimePrinting) //docTIMEPRINTING
				{
					q.AddSetValue(ColumnNameForPropertyTimePrinting, entity.TimePrinting);
				}

			if (!q.HasValues)
			{ // all values are the same !
				return null;
			}

			if (before != null && entity.Id != before.Id)
			{
				throw new InvalidOperationException("Cannot update entity DocumentMigrate51 because primary key 'Id' has changed from '" + before.Id.ToString() + "' to '" + entity.Id.ToString() + "'!");
			}

			q.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return q;
		}


		#endregion

		/// <summary>
		/// Return the Column Names for ALL the fields mapped to this table.
		/// </summary>
		/// <remarks>
		/// This array should be kept in the same order as the query that was generated by the DataBinder !
		/// That order can be obtained by calling EntityTypeOf&lt;DocumentMigrate>().GetAttributes()
		/// </remarks>
		public static readonly string[] Columns = new string[] { 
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
			"docTIMEPRINTING"
		};

		#region Column Names...

		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Id"/></summary>
		public const string ColumnNameForPropertyId = "docID";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Queue"/></summary>
		public const string ColumnNameForPropertyQueue = "docQUEUE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.JobId"/></summary>
		public const string ColumnNameForPropertyJobId = "docJOBID";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.JobKey"/></summary>
		public const string ColumnNameForPropertyJobKey = "docKEY";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Title"/></summary>
		public const string ColumnNameForPropertyTitle = "docTITLE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Domain"/></summary>
		public const string ColumnNameForPropertyDomain = "docDOMAIN";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.User"/></summary>
		public const string ColumnNameForPropertyUser = "docUSER";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.StationId"/></summary>
		public const string ColumnNameForPropertyStationId = "docSTATION";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IpAddress"/></summary>
		public const string ColumnNameForPropertyIpAddress = "docSTATIONIP";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Code"/></summary>
		public const string ColumnNameForPropertyCode = "docCODE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.DateSpooled"/></summary>
		public const string ColumnNameForPropertyDateSpooled = "docDATESPOOLED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Sheets"/></summary>
		public const string ColumnNameForPropertySheets = "docPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Density"/></summary>
		public const string ColumnNameForPropertyDensity = "docDENSITY";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Saturation"/></summary>
		public const string ColumnNameForPropertySaturation = "docSATURATION";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Media"/></summary>
		public const string ColumnNameForPropertyMedia = "docMEDIA";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Surface"/></summary>
		public const string ColumnNameForPropertySurface = "docSURFACE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Size"/></summary>
		public const string ColumnNameForPropertySize = "docSIZE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.DateOperation"/></summary>
		public const string ColumnNameForPropertyDateOperation = "docDATEOPERATION";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Printer"/></summary>
		public const string ColumnNameForPropertyPrinter = "docPRINTER";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Status"/></summary>
		public const string ColumnNameForPropertyStatus = "docSTATUS";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IsPrinted"/></summary>
		public const string ColumnNameForPropertyIsPrinted = "docPRINTED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TransactionId"/></summary>
		public const string ColumnNameForPropertyTransactionId = "docTRANSACTION";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IsColor"/></summary>
		public const string ColumnNameForPropertyIsColor = "docCOLOR";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Type"/></summary>
		public const string ColumnNameForPropertyType = "docTYPE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.CacheYear"/></summary>
		public const string ColumnNameForPropertyCacheYear = "docCACHEYEAR";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.CacheMonth"/></summary>
		public const string ColumnNameForPropertyCacheMonth = "docCACHEMONTH";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.CacheDay"/></summary>
		public const string ColumnNameForPropertyCacheDay = "docCACHEDAY";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.CacheHour"/></summary>
		public const string ColumnNameForPropertyCacheHour = "docCACHEHOUR";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Price"/></summary>
		public const string ColumnNameForPropertyPrice = "docCOST";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.FullName"/></summary>
		public const string ColumnNameForPropertyFullName = "docFULLNAME";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.GroupId"/></summary>
		public const string ColumnNameForPropertyGroupId = "docQGROUP";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.ServerId"/></summary>
		public const string ColumnNameForPropertyServerId = "docQSITE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.OperatingSystem"/></summary>
		public const string ColumnNameForPropertyOperatingSystem = "docOS";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.JobUid"/></summary>
		public const string ColumnNameForPropertyJobUid = "docUID";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Destination"/></summary>
		public const string ColumnNameForPropertyDestination = "docDESTINATION";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.ColorPages"/></summary>
		public const string ColumnNameForPropertyColorPages = "docCPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.LogicalPages"/></summary>
		public const string ColumnNameForPropertyLogicalPages = "docLPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.VirtualCost"/></summary>
		public const string ColumnNameForPropertyVirtualCost = "docVCOST";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IsDuplex"/></summary>
		public const string ColumnNameForPropertyIsDuplex = "docDUPLEX";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IsStapled"/></summary>
		public const string ColumnNameForPropertyIsStapled = "docSTAPLED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IsFolded"/></summary>
		public const string ColumnNameForPropertyIsFolded = "docFOLDED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.PaperType"/></summary>
		public const string ColumnNameForPropertyPaperType = "docPAPER";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InputTray"/></summary>
		public const string ColumnNameForPropertyInputTray = "docTRAY";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Features"/></summary>
		public const string ColumnNameForPropertyFeatures = "docFEATURES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.RedirectedFrom"/></summary>
		public const string ColumnNameForPropertyRedirectedFrom = "docREDIRECTED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.DateUnblocked"/></summary>
		public const string ColumnNameForPropertyDateUnblocked = "docDATEUNBLOCKED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.RealCost"/></summary>
		public const string ColumnNameForPropertyRealCost = "docRCOST";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.Filter"/></summary>
		public const string ColumnNameForPropertyFilter = "docFILTER";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.IsEconomode"/></summary>
		public const string ColumnNameForPropertyIsEconomode = "docECONOMODE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.MovedFlag"/></summary>
		public const string ColumnNameForPropertyMovedFlag = "docMOVED";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.PrintedPages"/></summary>
		public const string ColumnNameForPropertyPrintedPages = "docPPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.QueueStatus"/></summary>
		public const string ColumnNameForPropertyQueueStatus = "docQSTATUS";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.QueueLoad"/></summary>
		public const string ColumnNameForPropertyQueueLoad = "docQLOAD";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.SourceId"/></summary>
		public const string ColumnNameForPropertySourceId = "docSOURCEID";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.NumCopies"/></summary>
		public const string ColumnNameForPropertyNumCopies = "docNUMCOPIES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.SpoolFormat"/></summary>
		public const string ColumnNameForPropertySpoolFormat = "docSPLFMT";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.SpoolerPages"/></summary>
		public const string ColumnNameForPropertySpoolerPages = "docSPLRPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.SpoolerCopies"/></summary>
		public const string ColumnNameForPropertySpoolerCopies = "docSPLRCOPIES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.SpoolerNup"/></summary>
		public const string ColumnNameForPropertySpoolerNup = "docSPLRNUP";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InIsColor"/></summary>
		public const string ColumnNameForPropertyInIsColor = "docINCOLOR";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InSheets"/></summary>
		public const string ColumnNameForPropertyInSheets = "docINSHEETS";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InLogicalPages"/></summary>
		public const string ColumnNameForPropertyInLogicalPages = "docINLPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InColorPages"/></summary>
		public const string ColumnNameForPropertyInColorPages = "docINCPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InIsDuplex"/></summary>
		public const string ColumnNameForPropertyInIsDuplex = "docINDUPLEX";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.InNumCopies"/></summary>
		public const string ColumnNameForPropertyInNumCopies = "docINNUMCOPIES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.CutPagesColorCount"/></summary>
		public const string ColumnNameForPropertyCutPagesColorCount = "docCUTCPAGES";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimeSpooling"/></summary>
		public const string ColumnNameForPropertyTimeSpooling = "docTIMESPOOLING";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimeWaitParsing"/></summary>
		public const string ColumnNameForPropertyTimeWaitParsing = "docTIMEWAITPARSING";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimeParsing"/></summary>
		public const string ColumnNameForPropertyTimeParsing = "docTIMEPARSING";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimeAuthUser"/></summary>
		public const string ColumnNameForPropertyTimeAuthUser = "docTIMEAUTHUSER";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimeWaitUser"/></summary>
		public const string ColumnNameForPropertyTimeWaitUser = "docTIMEWAITUSER";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimeWaitQueue"/></summary>
		public const string ColumnNameForPropertyTimeWaitQueue = "docTIMEWAITQUEUE";
		/// <summary>Name of the column that matches the field <see cref="DocumentMigrate51To54Entity.TimePrinting"/></summary>
		public const string ColumnNameForPropertyTimePrinting = "docTIMEPRINTING";

		#endregion 


		#region FromReader...

		/// <summary>Read from an (autoselected) row</summary>
		/// <param name="reader">Data Reader where</param>
		/// <returns>Hydrated entity</returns>
		/// <remarks>Unsafe method (skips some precondition checks).</remarks>
		public override DocumentMigrate51To54Entity LoadItem(System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Read from an (autoselected) row and return its corresponding entity</summary>
		/// <param name="reader">Data Reader where</param>
		/// <returns>Hydratedentity</returns>
		public static DocumentMigrate51To54Entity FromReader(System.Data.Common.DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 73) throw new ArgumentException($"Expecting 73 fields (got {reader.FieldCount}). Check that you are reading from a DocumentMigrate51 table, and that the Database version is correct", nameof(reader));
			var entity = new DocumentMigrate51To54Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1); //docID
			entity.Queue = SqlHelper.GetFieldString(reader, 1, null); //docQUEUE
			entity.JobId = SqlHelper.GetFieldInt(reader, 2, 0); //docJOBID
			entity.JobKey = SqlHelper.GetFieldString(reader, 3, null); //docKEY
			entity.Title = SqlHelper.GetFieldString(reader, 4, null); //docTITLE
			entity.Domain = SqlHelper.GetFieldString(reader, 5, null); //docDOMAIN
			entity.User = SqlHelper.GetFieldString(reader, 6, null); //docUSER
			entity.StationId = SqlHelper.GetFieldString(reader, 7, null); //docSTATION
			entity.IpAddress = SqlHelper.GetFieldString(reader, 8, null); //docSTATIONIP
			entity.Code = SqlHelper.GetFieldString(reader, 9, null); //docCODE
			entity.DateSpooled = SqlHelper.GetFieldDate(reader, 10, DateTime.MinValue); //docDATESPOOLED
			entity.Sheets = SqlHelper.GetFieldInt(reader, 11, 0); //docPAGES
			entity.Density = SqlHelper.GetFieldIntNullable(reader, 12); //docDENSITY
			entity.Saturation = SqlHelper.GetFieldIntNullable(reader, 13); //docSATURATION
			entity.Media = SqlHelper.GetFieldString(reader, 14, null); //docMEDIA
			entity.Surface = SqlHelper.GetFieldLong(reader, 15, 0); //docSURFACE
			entity.Size = SqlHelper.GetFieldLongNullable(reader, 16); //docSIZE
			entity.DateOperation = SqlHelper.GetFieldDate(reader, 17, DateTime.MinValue); //docDATEOPERATION
			entity.Printer = SqlHelper.GetFieldString(reader, 18, null); //docPRINTER
			entity.Status = SqlHelper.GetFieldString(reader, 19, null); //docSTATUS
			entity.IsPrinted = SqlHelper.GetFieldBool(reader, 20, false); //docPRINTED
			entity.TransactionId = SqlHelper.GetFieldLongNullable(reader, 21); //docTRANSACTION
			entity.IsColor = SqlHelper.GetFieldBool(reader, 22, false); //docCOLOR
			entity.Type = SqlHelper.GetFieldString(reader, 23, null); //docTYPE
			entity.CacheYear = SqlHelper.GetFieldInt(reader, 24, 0); //docCACHEYEAR
			entity.CacheMonth = SqlHelper.GetFieldInt(reader, 25, 0); //docCACHEMONTH
			entity.CacheDay = SqlHelper.GetFieldInt(reader, 26, 0); //docCACHEDAY
			entity.CacheHour = SqlHelper.GetFieldInt(reader, 27, 0); //docCACHEHOUR
			entity.Price = SqlHelper.GetFieldDoubleNullable(reader, 28); //docCOST
			entity.FullName = SqlHelper.GetFieldString(reader, 29, null); //docFULLNAME
			entity.GroupId = SqlHelper.GetFieldString(reader, 30, null); //docQGROUP
			entity.ServerId = SqlHelper.GetFieldString(reader, 31, null); //docQSITE
			entity.OperatingSystem = SqlHelper.GetFieldString(reader, 32, null); //docOS
			entity.JobUid = SqlHelper.GetFieldString(reader, 33, null); //docUID
			entity.Destination = SqlHelper.GetFieldString(reader, 34, null); //docDESTINATION
			entity.ColorPages = SqlHelper.GetFieldInt(reader, 35, 0); //docCPAGES
			entity.LogicalPages = SqlHelper.GetFieldInt(reader, 36, 0); //docLPAGES
			entity.VirtualCost = SqlHelper.GetFieldDoubleNullable(reader, 37); //docVCOST
			entity.IsDuplex = SqlHelper.GetFieldBool(reader, 38, false); //docDUPLEX
			entity.IsStapled = SqlHelper.GetFieldBool(reader, 39, false); //docSTAPLED
			entity.IsFolded = SqlHelper.GetFieldBool(reader, 40, false); //docFOLDED
			entity.PaperType = SqlHelper.GetFieldString(reader, 41, null); //docPAPER
			entity.InputTray = SqlHelper.GetFieldString(reader, 42, null); //docTRAY
			entity.Features = SqlHelper.GetFieldString(reader, 43, null); //docFEATURES
			entity.RedirectedFrom = SqlHelper.GetFieldString(reader, 44, null); //docREDIRECTED
			entity.DateUnblocked = SqlHelper.GetFieldDateNullable(reader, 45); //docDATEUNBLOCKED
			entity.RealCost = SqlHelper.GetFieldDoubleNullable(reader, 46); //docRCOST
			entity.Filter = SqlHelper.GetFieldString(reader, 47, null); //docFILTER
			entity.IsEconomode = SqlHelper.GetFieldBool(reader, 48, false); //docECONOMODE
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 49); //docMOVED
			entity.PrintedPages = SqlHelper.GetFieldInt(reader, 50, 0); //docPPAGES
			entity.QueueStatus = SqlHelper.GetFieldString(reader, 51, null); //docQSTATUS
			entity.QueueLoad = SqlHelper.GetFieldIntNullable(reader, 52); //docQLOAD
			entity.SourceId = SqlHelper.GetFieldLongNullable(reader, 53); //docSOURCEID
			entity.NumCopies = SqlHelper.GetFieldInt(reader, 54, 0); //docNUMCOPIES
			entity.SpoolFormat = SqlHelper.GetFieldString(reader, 55, null); //docSPLFMT
			entity.SpoolerPages = SqlHelper.GetFieldIntNullable(reader, 56); //docSPLRPAGES
			entity.SpoolerCopies = SqlHelper.GetFieldIntNullable(reader, 57); //docSPLRCOPIES
			entity.SpoolerNup = SqlHelper.GetFieldIntNullable(reader, 58); //docSPLRNUP
			entity.InIsColor = SqlHelper.GetFieldBoolNullable(reader, 59); //docINCOLOR
			entity.InSheets = SqlHelper.GetFieldIntNullable(reader, 60); //docINSHEETS
			entity.InLogicalPages = SqlHelper.GetFieldIntNullable(reader, 61); //docINLPAGES
			entity.InColorPages = SqlHelper.GetFieldIntNullable(reader, 62); //docINCPAGES
			entity.InIsDuplex = SqlHelper.GetFieldBoolNullable(reader, 63); //docINDUPLEX
			entity.InNumCopies = SqlHelper.GetFieldIntNullable(reader, 64); //docINNUMCOPIES
			entity.CutPagesColorCount = SqlHelper.GetFieldIntNullable(reader, 65); //docCUTCPAGES
			entity.TimeSpooling = SqlHelper.GetFieldFloatNullable(reader, 66); //docTIMESPOOLING
			entity.TimeWaitParsing = SqlHelper.GetFieldFloatNullable(reader, 67); //docTIMEWAITPARSING
			entity.TimeParsing = SqlHelper.GetFieldFloatNullable(reader, 68); //docTIMEPARSING
			entity.TimeAuthUser = SqlHelper.GetFieldFloatNullable(reader, 69); //docTIMEAUTHUSER
			entity.TimeWaitUser = SqlHelper.GetFieldFloatNullable(reader, 70); //docTIMEWAITUSER
			entity.TimeWaitQueue = SqlHelper.GetFieldFloatNullable(reader, 71); //docTIMEWAITQUEUE
			entity.TimePrinting = SqlHelper.GetFieldFloatNullable(reader, 72); //docTIMEPRINTING
			return entity;
		}

		#endregion

		/// <summary>
		/// Get the ORDINAL index of the column mapped to the specified attribute
		/// </summary>
		/// <param name="columnName">Attribute name (case-sensitive!)</param>
		/// <returns>Index of the corresponding column in the SELECT query</returns>
		/// <exception cref="System.ArgumentException">If the column is unknown</exception>
		/// <example>
		/// <code>
		/// WHERE tbl.${GetColumnName("personID")} = :id
		/// </code>
		/// </example>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch(columnName)
			{
				case "docID": return 0;
				case "docQUEUE": return 1;
				case "docJOBID": return 2;
				case "docKEY": return 3;
				case "docTITLE": return 4;
				case "docDOMAIN": return 5;
				case "docUSER": return 6;
				case "docSTATION": return 7;
				case "docSTATIONIP": return 8;
				case "docCODE": return 9;
				case "docDATESPOOLED": return 10;
				case "docPAGES": return 11;
				case "docDENSITY": return 12;
				case "docSATURATION": return 13;
				case "docMEDIA": return 14;
				case "docSURFACE": return 15;
				case "docSIZE": return 16;
				case "docDATEOPERATION": return 17;
				case "docPRINTER": return 18;
				case "docSTATUS": return 19;
				case "docPRINTED": return 20;
				case "docTRANSACTION": return 21;
				case "docCOLOR": return 22;
				case "docTYPE": return 23;
				case "docCACHEYEAR": return 24;
				case "docCACHEMONTH": return 25;
				case "docCACHEDAY": return 26;
				case "docCACHEHOUR": return 27;
				case "docCOST": return 28;
				case "docFULLNAME": return 29;
				case "docQGROUP": return 30;
				case "docQSITE": return 31;
				case "docOS": return 32;
				case "docUID": return 33;
				case "docDESTINATION": return 34;
				case "docCPAGES": return 35;
				case "docLPAGES": return 36;
				case "docVCOST": return 37;
				case "docDUPLEX": return 38;
				case "docSTAPLED": return 39;
				case "docFOLDED": return 40;
				case "docPAPER": return 41;
				case "docTRAY": return 42;
				case "docFEATURES": return 43;
				case "docREDIRECTED": return 44;
				case "docDATEUNBLOCKED": return 45;
				case "docRCOST": return 46;
				case "docFILTER": return 47;
				case "docECONOMODE": return 48;
				case "docMOVED": return 49;
				case "docPPAGES": return 50;
				case "docQSTATUS": return 51;
				case "docQLOAD": return 52;
				case "docSOURCEID": return 53;
				case "docNUMCOPIES": return 54;
				case "docSPLFMT": return 55;
				case "docSPLRPAGES": return 56;
				case "docSPLRCOPIES": return 57;
				case "docSPLRNUP": return 58;
				case "docINCOLOR": return 59;
				case "docINSHEETS": return 60;
				case "docINLPAGES": return 61;
				case "docINCPAGES": return 62;
				case "docINDUPLEX": return 63;
				case "docINNUMCOPIES": return 64;
				case "docCUTCPAGES": return 65;
				case "docTIMESPOOLING": return 66;
				case "docTIMEWAITPARSING": return 67;
				case "docTIMEPARSING": return 68;
				case "docTIMEAUTHUSER": return 69;
				case "docTIMEWAITUSER": return 70;
				case "docTIMEWAITQUEUE": return 71;
				case "docTIMEPRINTING": return 72;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity DocumentMigrate51", nameof(columnName));
			}
		}

		/// <summary>
		/// Return the name of the table column at the specified <paramref name="index"/>
		/// </summary>
		/// <param name="index">Index of the column in the SELECT query</param>
		/// <returns>Column name at the specified <paramref name="index"/>, ready to be injected in a request as an identifier.</returns>
		/// <example>
		/// <code>
		/// WHERE tbl.${"personID"} = :id
		/// </code>
		/// </example>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
				throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");

			return Columns[index];
		}

		/// <summary>
		/// Convert the name of an entity attribute into the corresponding column name
		/// </summary>
		/// <param name="attributeName">Name of the attribute</param>
		/// <returns>Corresponding column name</returns>
		/// <example>
		/// <code>
		/// var q = ctx.SqlSelectQuery("tbl." + GetColumnName(nameof(personID)), this);
		/// store.AddWhere(q, GetColumnName(nameof(id))).EQ(id);
		/// </code>
		/// </example>
		public static string MapToColumn(string attributeName)
		{
			return Columns[DocumentMigrate51To54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>
		/// Convert the names of several entity attributes into the corresponding column names
		/// </summary>
		/// <param name="attributeNames">Names of the attributes to convert</param>
		/// <returns>Array of column names</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var res = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				res[i] = Columns[DocumentMigrate51To54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return res;
		}

	}

}

#pragma warning restore 1591 // ignore missing xmldoc

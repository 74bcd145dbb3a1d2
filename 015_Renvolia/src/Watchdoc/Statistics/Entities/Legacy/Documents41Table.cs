///////////////////////////////////////////////////////////////////////////////////////
//
// This file has been generated automatically by Renvolia.Data.Entities.Designer.exe
// Any changes made to this file will be lost if the code is regenerated.
//
///////////////////////////////////////////////////////////////////////////////////////

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using Renvolia;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data;
	using Renvolia.Data.Entities;

	/// <summary>Represents a SQL table that holds entities of type <see cref="Document41Entity">Document41</see> (<code>documents</code>)</summary>
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchemaAttribute("documents", Version = 10, FieldPrefix = "doc", SerializedSchema = "#docID!|docQUEUE|#docJOBID|docKEY|docTITLE|docDOMAIN|docUSER|docSTATION|docSTATIONIP|docCODE|@docDATESPOOLED|#docPAGES|#docDENSITY|#docSATURATION|docMEDIA|#docSURFACE|#docSIZE|@docDATEOPERATION|docPRINTER|docSTATUS|?docPRINTED|#docTRANSACTION|?docCOLOR|docTYPE|#docCACHEYEAR|#docCACHEMONTH|#docCACHEDAY|#docCACHEHOUR|%docCOST|docFULLNAME|docQGROUP|docQSITE|docOS|docUID|docDESTINATION|#docCPAGES|#docLPAGES|%docVCOST|?docDUPLEX|?docSTAPLED|?docFOLDED|docPAPER|docTRAY|docFEATURES|docREDIRECTED|@docDATEUNBLOCKED|%docRCOST|docFILTER|?docECONOMODE|#docMOVED|#docPPAGES|docQSTATUS|#docQLOAD")]
	public sealed class Documents41Table : IdentityBasedEntityStore<Document41Entity>
	{
		#region Constants...

		/// <summary>Explicit list of columns, in the same order that they are defined in the associated TypeDef</summary>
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
			"docQLOAD"};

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

		#endregion

		#region Constructors...

		/// <summary>Create a new Document table</summary>
		/// <param name="repository">Parent repository</param>
		public Documents41Table(EntitySqlRepository repository)
			: base(repository, ColumnNameForPropertyId)
		{ }

		internal Documents41Table(Documents41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		#endregion

		#region GetSelectOneQuery()...

		/// <summary>Create a SQL query that can select a single <see cref="Document41Entity">Document41</see>, by Id</summary>
		/// <param name="proxy">Sql Proxy</param>
		/// <param name="entity">Entity that must be loaded</param>
		/// <returns>SQL Query to select the entity from the database</returns>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Document41Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return query;
		}

		#endregion

		#region GetInsertQuery()...

		/// <summary>Create a SQL query that will insert a new <see cref="Document41Entity">Document41</see> into the database</summary>
		/// <param name="proxy">Sql Proxy</param>
		/// <param name="entity">Entity that must be inserted</param>
		/// <returns>SQL Query to insert the entity into the database</returns>
		/// <remarks>Faster version that the Identity column of of the table is not involved (auto-generated)</remarks>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Document41Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 53;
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
			return query;
		}

		/// <summary>Create a SQL query that will insert a new <see cref="Document41Entity">Document41</see> into the database</summary>
		/// <param name="proxy">Sql Proxy</param>
		/// <param name="entity">Entity that must be inserted</param>
		/// <returns>SQL Query to insert the entity into the database</returns>
		/// <remarks>Slowest version that the content of the Identity column is explicitely inserted into the table</remarks>
		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Document41Entity entity)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 53;
			query.AddField(ColumnNameForPropertyId );
			query.AddField(ColumnNameForPropertyQueue );
			query.AddField(ColumnNameForPropertyJobId );
			query.AddField(ColumnNameForPropertyJobKey );
			query.AddField(ColumnNameForPropertyTitle );
			query.AddField(ColumnNameForPropertyDomain );
			query.AddField(ColumnNameForPropertyUser );
			query.AddField(ColumnNameForPropertyStationId );
			query.AddField(ColumnNameForPropertyIpAddress );
			query.AddField(ColumnNameForPropertyCode );
			query.AddField(ColumnNameForPropertyDateSpooled );
			query.AddField(ColumnNameForPropertySheets );
			query.AddField(ColumnNameForPropertyDensity );
			query.AddField(ColumnNameForPropertySaturation );
			query.AddField(ColumnNameForPropertyMedia );
			query.AddField(ColumnNameForPropertySurface );
			query.AddField(ColumnNameForPropertySize );
			query.AddField(ColumnNameForPropertyDateOperation );
			query.AddField(ColumnNameForPropertyPrinter );
			query.AddField(ColumnNameForPropertyStatus );
			query.AddField(ColumnNameForPropertyIsPrinted );
			query.AddField(ColumnNameForPropertyTransactionId );
			query.AddField(ColumnNameForPropertyIsColor );
			query.AddField(ColumnNameForPropertyType );
			query.AddField(ColumnNameForPropertyCacheYear );
			query.AddField(ColumnNameForPropertyCacheMonth );
			query.AddField(ColumnNameForPropertyCacheDay );
			query.AddField(ColumnNameForPropertyCacheHour );
			query.AddField(ColumnNameForPropertyPrice );
			query.AddField(ColumnNameForPropertyFullName );
			query.AddField(ColumnNameForPropertyGroupId );
			query.AddField(ColumnNameForPropertyServerId );
			query.AddField(ColumnNameForPropertyOperatingSystem );
			query.AddField(ColumnNameForPropertyJobUid );
			query.AddField(ColumnNameForPropertyDestination );
			query.AddField(ColumnNameForPropertyColorPages );
			query.AddField(ColumnNameForPropertyLogicalPages );
			query.AddField(ColumnNameForPropertyVirtualCost );
			query.AddField(ColumnNameForPropertyIsDuplex );
			query.AddField(ColumnNameForPropertyIsStapled );
			query.AddField(ColumnNameForPropertyIsFolded );
			query.AddField(ColumnNameForPropertyPaperType );
			query.AddField(ColumnNameForPropertyInputTray );
			query.AddField(ColumnNameForPropertyFeatures );
			query.AddField(ColumnNameForPropertyRedirectedFrom );
			query.AddField(ColumnNameForPropertyDateUnblocked );
			query.AddField(ColumnNameForPropertyRealCost );
			query.AddField(ColumnNameForPropertyFilter );
			query.AddField(ColumnNameForPropertyIsEconomode );
			query.AddField(ColumnNameForPropertyMovedFlag );
			query.AddField(ColumnNameForPropertyPrintedPages );
			query.AddField(ColumnNameForPropertyQueueStatus );
			query.AddField(ColumnNameForPropertyQueueLoad );

			query.AddValueOrNULL(entity.Id, -1); // Id (IDENTITY)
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
			return query;
		}

		#endregion

		#region GetUpdateQuery()

		/// <summary>Create a SQL query that can update all the fields of an existing <see cref="Document41Entity">Document41</see></summary>
		/// <param name="proxy">Sql Proxy</param>
		/// <param name="entity">Entity that must be updated</param>
		/// <returns>SQL Query to update the entity in the database, or null if all the columns are readonly</returns>
		/// <remarks>This overload is used when the original state of the entity is not available and that an "update all columns" query must be generated. Most implementations should instead copy all the column values.</remarks>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Document41Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, previousState: null);
		}

		/// <summary>Create a SQL query that can update the updated fields of an existing <see cref="Document41Entity">Document41</see></summary>
		/// <param name="proxy">Sql Proxy</param>
		/// <param name="entity">Entity that must be updated</param>
		/// <param name="previousState">Previous state of the entity</param>
		/// <returns>SQL Query to update the entity in the database, or null if the entity has not changed since its creation</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="previousState"/> is missing</exception>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Document41Entity entity, Document41Entity previousState)
		{
			Contract.NotNull(previousState);
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>Create a SQL query that can update an existing <see cref="Document41Entity">Document41</see></summary>
		/// <param name="proxy">Sql Proxy</param>
		/// <param name="entity">Entity that must be updated</param>
		/// <param name="previousState">Previous state of the entity, or null to update all columns</param>
		/// <returns>SQL Query that can insert the entity into the database, or null if no changes were detected</returns>
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Document41Entity entity, Document41Entity previousState)
		{
			Contract.NotNull(proxy);
			Contract.NotNull(entity);

			var before = previousState;
			var query = proxy.CreateUpdateQuery(this);
			query.ValuesCountHint = (before == null ? 53 : 13);
			if (before == null || entity.Queue != before.Queue)
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueue, entity.Queue, 64);
			}
			if (before == null || entity.JobId != before.JobId)
			{
				query.AddSetValue(ColumnNameForPropertyJobId, entity.JobId);
			}
			if (before == null || entity.JobKey != before.JobKey)
			{
				query.AddSetValueAscii(ColumnNameForPropertyJobKey, entity.JobKey, 50);
			}
			if (before == null || entity.Title != before.Title)
			{
				query.AddSetValue(ColumnNameForPropertyTitle, entity.Title, 255);
			}
			if (before == null || entity.Domain != before.Domain)
			{
				query.AddSetValueAscii(ColumnNameForPropertyDomain, entity.Domain, 64);
			}
			if (before == null || entity.User != before.User)
			{
				query.AddSetValue(ColumnNameForPropertyUser, entity.User, 128);
			}
			if (before == null || entity.StationId != before.StationId)
			{
				query.AddSetValue(ColumnNameForPropertyStationId, entity.StationId, 128);
			}
			if (before == null || entity.IpAddress != before.IpAddress)
			{
				query.AddSetValueAscii(ColumnNameForPropertyIpAddress, entity.IpAddress, 50);
			}
			if (before == null || entity.Code != before.Code)
			{
				query.AddSetValue(ColumnNameForPropertyCode, entity.Code, 255);
			}
			if (before == null || entity.DateSpooled != before.DateSpooled)
			{
				query.AddSetValue(ColumnNameForPropertyDateSpooled, entity.DateSpooled);
			}
			if (before == null || entity.Sheets != before.Sheets)
			{
				query.AddSetValue(ColumnNameForPropertySheets, entity.Sheets);
			}
			if (before == null || !entity.Density.Equals(before.Density))
			{
				query.AddSetValue(ColumnNameForPropertyDensity, entity.Density);
			}
			if (before == null || !entity.Saturation.Equals(before.Saturation))
			{
				query.AddSetValue(ColumnNameForPropertySaturation, entity.Saturation);
			}
			if (before == null || entity.Media != before.Media)
			{
				query.AddSetValueAscii(ColumnNameForPropertyMedia, entity.Media, 50);
			}
			if (before == null || entity.Surface != before.Surface)
			{
				query.AddSetValue(ColumnNameForPropertySurface, entity.Surface);
			}
			if (before == null || !entity.Size.Equals(before.Size))
			{
				query.AddSetValue(ColumnNameForPropertySize, entity.Size);
			}
			if (before == null || entity.DateOperation != before.DateOperation)
			{
				query.AddSetValue(ColumnNameForPropertyDateOperation, entity.DateOperation);
			}
			if (before == null || entity.Printer != before.Printer)
			{
				query.AddSetValue(ColumnNameForPropertyPrinter, entity.Printer, 255);
			}
			if (before == null || entity.Status != before.Status)
			{
				query.AddSetValueAscii(ColumnNameForPropertyStatus, entity.Status, 50);
			}
			if (before == null || entity.IsPrinted != before.IsPrinted)
			{
				query.AddSetValue(ColumnNameForPropertyIsPrinted, entity.IsPrinted);
			}
			if (before == null || !entity.TransactionId.Equals(before.TransactionId))
			{
				query.AddSetValue(ColumnNameForPropertyTransactionId, entity.TransactionId);
			}
			if (before == null || entity.IsColor != before.IsColor)
			{
				query.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
			}
			if (before == null || entity.Type != before.Type)
			{
				query.AddSetValue(ColumnNameForPropertyType, entity.Type, 64);
			}
			if (before == null || entity.CacheYear != before.CacheYear)
			{
				query.AddSetValue(ColumnNameForPropertyCacheYear, entity.CacheYear);
			}
			if (before == null || entity.CacheMonth != before.CacheMonth)
			{
				query.AddSetValue(ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			}
			if (before == null || entity.CacheDay != before.CacheDay)
			{
				query.AddSetValue(ColumnNameForPropertyCacheDay, entity.CacheDay);
			}
			if (before == null || entity.CacheHour != before.CacheHour)
			{
				query.AddSetValue(ColumnNameForPropertyCacheHour, entity.CacheHour);
			}

			if (before == null || !entity.Price.Equals(before.Price))
			{
				query.AddSetValue(ColumnNameForPropertyPrice, entity.Price);
			}
			if (before == null || entity.FullName != before.FullName)
			{
				query.AddSetValue(ColumnNameForPropertyFullName, entity.FullName, 128);
			}
			if (before == null || entity.GroupId != before.GroupId)
			{
				query.AddSetValueAscii(ColumnNameForPropertyGroupId, entity.GroupId, 64);
			}
			if (before == null || entity.ServerId != before.ServerId)
			{
				query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			}
			if (before == null || entity.OperatingSystem != before.OperatingSystem)
			{
				query.AddSetValueAscii(ColumnNameForPropertyOperatingSystem, entity.OperatingSystem, 50);
			}
			if (before == null || entity.JobUid != before.JobUid)
			{
				query.AddSetValueAscii(ColumnNameForPropertyJobUid, entity.JobUid, 255);
			}
			if (before == null || entity.Destination != before.Destination)
			{
				query.AddSetValue(ColumnNameForPropertyDestination, entity.Destination, 255);
			}
			if (before == null || entity.ColorPages != before.ColorPages)
			{
				query.AddSetValue(ColumnNameForPropertyColorPages, entity.ColorPages);
			}
			if (before == null || entity.LogicalPages != before.LogicalPages)
			{
				query.AddSetValue(ColumnNameForPropertyLogicalPages, entity.LogicalPages);
			}
			if (before == null || !entity.VirtualCost.Equals(before.VirtualCost))
			{
				query.AddSetValue(ColumnNameForPropertyVirtualCost, entity.VirtualCost);
			}
			if (before == null || entity.IsDuplex != before.IsDuplex)
			{
				query.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			}
			if (before == null || entity.IsStapled != before.IsStapled)
			{
				query.AddSetValue(ColumnNameForPropertyIsStapled, entity.IsStapled);
			}
			if (before == null || entity.IsFolded != before.IsFolded)
			{
				query.AddSetValue(ColumnNameForPropertyIsFolded, entity.IsFolded);
			}
			if (before == null || entity.PaperType != before.PaperType)
			{
				query.AddSetValue(ColumnNameForPropertyPaperType, entity.PaperType, 64);
			}
			if (before == null || entity.InputTray != before.InputTray)
			{
				query.AddSetValue(ColumnNameForPropertyInputTray, entity.InputTray, 32);
			}
			if (before == null || entity.Features != before.Features)
			{
				query.AddSetValueAscii(ColumnNameForPropertyFeatures, entity.Features, 255);
			}
			if (before == null || entity.RedirectedFrom != before.RedirectedFrom)
			{
				query.AddSetValueAscii(ColumnNameForPropertyRedirectedFrom, entity.RedirectedFrom, 64);
			}
			if (before == null || entity.DateUnblocked != before.DateUnblocked)
			{
				query.AddSetValue(ColumnNameForPropertyDateUnblocked, entity.DateUnblocked);
			}
			if (before == null || !entity.RealCost.Equals(before.RealCost))
			{
				query.AddSetValue(ColumnNameForPropertyRealCost, entity.RealCost);
			}
			if (before == null || entity.Filter != before.Filter)
			{
				query.AddSetValueAscii(ColumnNameForPropertyFilter, entity.Filter, 64);
			}
			if (before == null || entity.IsEconomode != before.IsEconomode)
			{
				query.AddSetValue(ColumnNameForPropertyIsEconomode, entity.IsEconomode);
			}
			if (before == null || !entity.MovedFlag.Equals(before.MovedFlag))
			{
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}
			if (before == null || entity.PrintedPages != before.PrintedPages)
			{
				query.AddSetValue(ColumnNameForPropertyPrintedPages, entity.PrintedPages);
			}
			if (before == null || entity.QueueStatus != before.QueueStatus)
			{
				query.AddSetValueAscii(ColumnNameForPropertyQueueStatus, entity.QueueStatus, 16);
			}
			if (before == null || !entity.QueueLoad.Equals(before.QueueLoad))
			{
				query.AddSetValue(ColumnNameForPropertyQueueLoad, entity.QueueLoad);
			}
			if (!query.HasValues)
			{ // no actual changes were detected (and all columns were skipped for being readonly)
				return null;
			}
			if (before != null && entity.Id != before.Id)
			{ // special case, the primary key has changed
				throw new InvalidOperationException("Cannot update entity Document because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			}

			// Add Primary Key in the WHERE clause
			query.AddWhereEQ(ColumnNameForPropertyId, entity.Id);

			return query;
		}

		#endregion

		/// <summary>Create a new entity from the values of the current record in a data reader</summary>
		/// <param name="reader">Reader pointing at the data that must be bound</param>
		/// <returns>A new entity that is bound to the current record</returns>
		public override Document41Entity LoadItem(System.Data.Common.DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Create a new entity from the values of the current record in a data reader</summary>
		/// <param name="reader">Reader pointing at the data that must be bound</param>
		/// <returns>A new entity that is bound to the current record</returns>
		public static Document41Entity FromReader(System.Data.Common.DbDataReader reader)
		{
			Contract.NotNull(reader);

			if (reader.FieldCount != 53) throw new ArgumentException("Expecting 53 fields (got " + reader.FieldCount + "). Check that you are reading from a Document table, and that the Database version is correct", nameof(reader));

			var entity = new Document41Entity();
			entity.Id = SqlHelper.GetFieldLong(reader, 0, -1 );
			entity.Queue = SqlHelper.GetFieldString(reader, 1);
			entity.JobId = SqlHelper.GetFieldInt(reader, 2, 0);
			entity.JobKey = SqlHelper.GetFieldString(reader, 3);
			entity.Title = SqlHelper.GetFieldString(reader, 4);
			entity.Domain = SqlHelper.GetFieldString(reader, 5);
			entity.User = SqlHelper.GetFieldString(reader, 6);
			entity.StationId = SqlHelper.GetFieldString(reader, 7);
			entity.IpAddress = SqlHelper.GetFieldString(reader, 8);
			entity.Code = SqlHelper.GetFieldString(reader, 9);
			entity.DateSpooled = SqlHelper.GetFieldDate(reader, 10, DateTime.MinValue );
			entity.Sheets = SqlHelper.GetFieldInt(reader, 11, 0);
			entity.Density = SqlHelper.GetFieldIntNullable(reader, 12);
			entity.Saturation = SqlHelper.GetFieldIntNullable(reader, 13);
			entity.Media = SqlHelper.GetFieldString(reader, 14);
			entity.Surface = SqlHelper.GetFieldLong(reader, 15, 0);
			entity.Size = SqlHelper.GetFieldLongNullable(reader, 16);
			entity.DateOperation = SqlHelper.GetFieldDate(reader, 17, DateTime.MinValue );
			entity.Printer = SqlHelper.GetFieldString(reader, 18);
			entity.Status = SqlHelper.GetFieldString(reader, 19);
			entity.IsPrinted = SqlHelper.GetFieldBool(reader, 20);
			entity.TransactionId = SqlHelper.GetFieldLongNullable(reader, 21);
			entity.IsColor = SqlHelper.GetFieldBool(reader, 22);
			entity.Type = SqlHelper.GetFieldString(reader, 23);
			entity.CacheYear = SqlHelper.GetFieldInt(reader, 24, 0);
			entity.CacheMonth = SqlHelper.GetFieldInt(reader, 25, 0);
			entity.CacheDay = SqlHelper.GetFieldInt(reader, 26, 0);
			entity.CacheHour = SqlHelper.GetFieldInt(reader, 27, 0);
			entity.Price = SqlHelper.GetFieldDoubleNullable(reader, 28);
			entity.FullName = SqlHelper.GetFieldString(reader, 29);
			entity.GroupId = SqlHelper.GetFieldString(reader, 30);
			entity.ServerId = SqlHelper.GetFieldString(reader, 31);
			entity.OperatingSystem = SqlHelper.GetFieldString(reader, 32);
			entity.JobUid = SqlHelper.GetFieldString(reader, 33);
			entity.Destination = SqlHelper.GetFieldString(reader, 34);
			entity.ColorPages = SqlHelper.GetFieldInt(reader, 35, 0);
			entity.LogicalPages = SqlHelper.GetFieldInt(reader, 36, 0);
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
			entity.PrintedPages = SqlHelper.GetFieldInt(reader, 50, 0);
			entity.QueueStatus = SqlHelper.GetFieldString(reader, 51);
			entity.QueueLoad = SqlHelper.GetFieldIntNullable(reader, 52);
			return entity;
		}

		/// <summary>Get the position of a column in a <see cref="Documents41Table">Document</see> table, by name. </summary>
		/// <param name="columnName">Name of the column</param>
		/// <returns>0-based index of this column</returns>
		/// <exception cref="System.ArgumentException">The column <paramref name="columnName"/> does not exist in <see cref="Documents41Table">Document</see> table.</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName)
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
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity Document", nameof(columnName));
		}

		/// <summary>Retrieve the name of a column in a <see cref="Documents41Table">Document</see> table, given its position</summary>
		/// <param name="index">Column index (should be between 0 and 52)</param>
		/// <returns>The corresponding column name</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is negative or greater than 52</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Maps the name of a property used in <see cref="Documents41Type">Document</see> to the name of the corresponding column</summary>
		/// <param name="attributeName">Name of the property in <see cref="Documents41Type">Document</see></param>
		/// <returns>Actual name of the databse column that holds the content for that property</returns>
		/// <exception cref="System.IndexOutOfRangeException">If <paramref name="attributeName"/> with the name '<paramref name="attributeName"/>' does not exist in type <see cref="Documents41Type">Document</see></exception>
		public static string MapToColumn(string attributeName)
		{
			return Columns[Documents41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Maps a list of property names used in <see cref="Documents41Type">Document</see> to the names of the corresponding columns</summary>
		/// <param name="attributeNames">Names of the properties in <see cref="Documents41Type">Document</see></param>
		/// <returns>Array with the actual names of the databse columns that hold the content for those properties</returns>
		/// <exception cref="System.IndexOutOfRangeException">If any attribute in <paramref name="attributeNames"/> does not exist in type <see cref="Documents41Type">Document</see></exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Documents41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	}

}
